/*
 * Runs a daily maintenance pass on a TimerBase schedule. It always prompts the CSV export job, and
 * when both archive flags are set it archives and drops recorded event tables older than the
 * retention limit. Audit tables are handled first and monitoring tables second, each through the
 * same sequence: dump, hash and status update, drop, then Deleted status. Each failure is recorded
 * under the table number in a WarnObstacleManager, each success clears that entry, and one mail
 * summarises the run. The dump and drop helpers are public static and take the mode and token as
 * arguments instead of using instance state.
 */
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AgentService.job
{
    /// <summary>アーカイブの実行モード</summary>
    internal enum ExecuteMode
    {
        /// <summary>
        /// The only member; its numeric value is passed as mode to the backup helpers and appears
        /// in the start log.
        /// </summary>
        automatic
    }

    /// <summary>
    /// 毎日 Maintenance_Job_Start_HM に動くテーブル保守ジョブ。
    /// 定期CSV出力を起こし、自動アーカイブが有効なら保存期間（Table_Maintenance_W 週）を過ぎた記録済みのテーブルを
    /// アーカイブ（pg_dump）してDBから削除する
    /// </summary>
    internal class MaintenanceLogTable : TimerBase
    {
        private static ILogger logger = LogManager.GetLogger();
        private static MaintenanceLogTable _instance;

        /// <summary>pg_dump の圧縮レベル（カスタム形式の既定）</summary>
        private const int COMPRESS = 6;

        private MaintenanceLogTable() { }

        /// <summary>
        /// Lazily creates the single instance on the first call.
        /// </summary>
        public static MaintenanceLogTable getInstance()
        {
            if (_instance == null)
                _instance = new MaintenanceLogTable();
            return _instance;
        }

        public void Start()
        {
            // Expects the "H:M" form, e.g. "02:30" gives Start(2, 30). A value without a colon, or
            // with non-numeric parts, throws here before the timer starts.
            string[] hm = SettingManager.getInstance().getSetting<AgentSetting>().Maintenance_Job_Start_HM.Split(':');
            base.Start(int.Parse(hm[0]), int.Parse(hm[1]));
        }

        protected override void exec(object state)
        {
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            // The CSV export is notified on every run, even when archiving is switched off below.
            ExtracteCSV.getInstance().Notice();
            if (!setting.Basic.Arc_Maintenance_Exec || !setting.Basic.EnableAutoArchive) return;

            DateTime start = DateTime.Now;
            // The limit is the table number for the date Table_Maintenance_W weeks back, with
            // weeks counted from the install day of week. For example, a setting of 4 gives the
            // date 28 days before start.
            int limit = QueryEventLogTable.createTableNumber(start.AddDays(-7 * setting.Basic.Table_Maintenance_W), (DayOfWeek)setting.Install_DOW);
            WarnObstacleManager warn = new WarnObstacleManager(WarnObstacleJobType.TableBackup);
            // false selects audit tables and true selects monitoring tables. Each list is read on
            // its own short-lived connection, which is closed before any dump runs.
            foreach (bool isMonitor in new bool[] { false, true })
            {
                List<EventLogTableBean> tables;
                using (AuditDBManager db = new AuditDBManager())
                {
                    tables = isMonitor ? db.getEventTableListAM(limit, EventLogTableDataStatus.Recorded, null, false) : db.getEventTableList(limit, EventLogTableDataStatus.Recorded, false);
                }
                foreach (EventLogTableBean table in tables)
                {
                    // Checked once per table, between dumps, not inside a running dump.
                    checkInterrupt();
                    // Separate warning codes keep audit and monitoring failures for the same table
                    // number apart.
                    int code = isMonitor ? BackUpTableBatchParam.CODE_ERROR_AM : BackUpTableBatchParam.CODE_ERROR;
                    string path, error_detail;
                    if (isMonitor ? backupMonitoringTable(setting, table, (int)ExecuteMode.automatic, CancellationToken.None, out path, out error_detail)
                                  : backupAuditTable(setting, table, (int)ExecuteMode.automatic, CancellationToken.None, out path, out error_detail))
                    {
                        // The hash is stored with the status before the table is dropped, so the
                        // table's row already carries it if the drop then throws.
                        string hash = Common.crypto.HashConverter.ComputeHashStr(Common.crypto.AlgorithmName.SHA256, path);
                        using (AuditDBManager db = new AuditDBManager())
                        {
                            if (isMonitor) db.updateEventLogTableMonitoringStatus(table, null, null, hash);
                            else db.updateEventLogTableStatus(table.table_type, table.table_number, null, null, hash);
                        }
                        if (isMonitor) deleteMonitoringDBTable(table);
                        else deleteAuditDBTable(table);
                        // A success clears any warning left from an earlier failed run for this
                        // table.
                        warn.delete(code, table.table_number.ToString());
                    }
                    else
                    {
                        // On failure the table is neither updated nor dropped, so it keeps its
                        // Recorded status for the next run.
                        warn.add(code, table.table_number.ToString(), error_detail);
                    }
                }
            }
            // One mail covers the whole run and every table added to warn.
            warn.sendMail(start, DateTime.Now);
        }

        /// <summary>共有アクセスのテーブルをアーカイブ（ダンプ）する</summary>
        public static bool backupAuditTable(AgentSetting setting, EventLogTableBean table, int mode, CancellationToken token, out string path, out string error_detail)
        {
            // path is set before the dump starts, so callers get it even when backup returns
            // false.
            path = setting.Basic.getAuditDmpFilePath(table, false);
            return backup(setting, table.getTableName(), path, setting.Basic.getAuditDmpLogFilePath(table), mode, token, out error_detail);
        }

        /// <summary>検知結果のテーブルをアーカイブ（ダンプ）する</summary>
        public static bool backupMonitoringTable(AgentSetting setting, EventLogTableBean table, int mode, CancellationToken token, out string path, out string error_detail)
        {
            path = setting.Basic.getMonitoringDmpFilePath(table);
            return backup(setting, table.getTableNameAM(), path, setting.Basic.getMonitoringDmpLogFilePath(table), mode, token, out error_detail);
        }

        private static bool backup(AgentSetting setting, string table_name, string path, string log_path, int mode, CancellationToken token, out string error_detail)
        {
            error_detail = null;
            try
            {
                // A cancelled token lands in the catch below, so cancellation is reported as false
                // with the exception message instead of being thrown.
                token.ThrowIfCancellationRequested();
                // An int outside ExecuteMode is logged as the plain number.
                logger.InfoFormat("アーカイブ開始({0})：{1}", (ExecuteMode)mode, table_name);
                if (PgCtrl.backupTable(setting.DB, table_name, path, log_path, COMPRESS)) return true;
                // A false result from PgCtrl carries no exception, so the dump log path is given
                // for the details.
                error_detail = "ダンプに失敗しました。ログ：" + log_path;
            }
            catch (Exception e)
            {
                logger.Error("アーカイブでエラー：" + table_name, e);
                error_detail = e.Message;
            }
            return false;
        }

        /// <summary>共有アクセスのテーブルをDBから削除する</summary>
        public static void deleteAuditDBTable(EventLogTableBean table)
        {
            // The status becomes Deleted only after the drop returns; if the drop throws, the
            // status set earlier stays.
            AuditDBManager.DropAuditTable(table);
            using (AuditDBManager db = new AuditDBManager())
            {
                db.updateEventLogTableStatus(table.table_type, table.table_number, EventLogTableDataStatus.Deleted);
            }
        }

        /// <summary>検知結果のテーブルをDBから削除する</summary>
        public static void deleteMonitoringDBTable(EventLogTableBean table)
        {
            AuditDBManager.DropMonitoringTable(table);
            using (AuditDBManager db = new AuditDBManager())
            {
                db.updateEventLogTableMonitoringStatus(table, EventLogTableDataStatus.Deleted);
            }
        }
    }
}
