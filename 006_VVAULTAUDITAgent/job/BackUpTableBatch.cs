/*
 * Queues event tables for a forced backup, and a batch thread processes them one table per exec
 * call. Set skips a table already queued with the same type, number and monitor flag, clears the
 * earlier warning for that table, and calls Notice. exec takes one table and runs the monitoring
 * backup or the audit backup. On success it stores a SHA-256 hash of the produced file; on failure
 * it records an error in the parameter. When the queue is empty, complete mails the collected
 * errors and exec returns false.
 */
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace AgentService.job
{
    /// <summary>
    /// Collects backup errors over one batch run. The code is -2 for monitoring tables and -1 for
    /// audit tables, and code_ext holds the table number.
    /// </summary>
    internal class BackUpTableBatchParam
    {
        internal const int CODE_ERROR = -1;
        internal const int CODE_ERROR_AM = -2;

        public void addError(string code_ext, string msg)
        {
            error.add(CODE_ERROR, code_ext, msg);
        }
        public void addErrorAM(string code_ext, string msg)
        {
            error.add(CODE_ERROR_AM, code_ext, msg);
        }

        public void complete()
        {
            // The collected errors are mailed with the start and end of the run, and then the
            // error list and start are reset, so the next table begins a new run.
            DateTime? end = DateTime.Now;
            error.sendMail(start, end);
            error.init();
            start = null;
        }

        public override string ToString()
        {
            // Successes are not counted; only the number of errors is reported.
            return string.Format("成功：{0}, 失敗：{1}", "未カウント", error.Count);
        }

        WarnObstacleManager error = new WarnObstacleManager(WarnObstacleJobType.TableBackup);
        public DateTime? start = null;
    }

    internal class BackUpTableBatch : AbstBatchThread<BackUpTableBatchParam>
    {
        private static BackUpTableBatch _instance;
        private static ILogger logger = LogManager.GetLogger();

        private object lcobj = new object();
        /// <summary>
        /// Shared between Set and exec, and accessed only while lcobj is locked.
        /// </summary>
        private Queue<EventLogTableBean> tables = new Queue<EventLogTableBean>();
        private CancellationTokenSource Cancel = null;

        private BackUpTableBatch() { }

        /// <summary>
        /// バッチのインスタンスを取得する
        /// </summary>
        /// <returns>インスタンス</returns>
        public static BackUpTableBatch getInstance()
        {
            if (_instance == null)
                _instance = new BackUpTableBatch();
            return _instance;
        }

        /// <summary>
        /// バックアップ対象のテーブルを登録する
        /// </summary>
        public void Set(EventLogTableBean bean, bool isMonitor)
        {
            try
            {
                lock (lcobj)
                {
                    // The duplicate check includes isMonitor, so one table can be queued once for
                    // each backup kind.
                    if (tables.Where(x => x.table_type.Equals(bean.table_type) && x.table_number == bean.table_number && x.IsExecMonitor == isMonitor).FirstOrDefault() != null)
                        return;

                    bean.IsExecMonitor = isMonitor;

                    tables.Enqueue(bean);
                }

                WarnObstacleManager warnObstacle = new WarnObstacleManager(WarnObstacleJobType.TableBackup);
                try
                {
                    // Removes the earlier warning entry for this table under the code of its
                    // backup kind, so a queued retry does not leave the old failure listed.
                    if (isMonitor)
                        warnObstacle.delete(BackUpTableBatchParam.CODE_ERROR_AM, bean.table_number.ToString());
                    else
                        warnObstacle.delete(BackUpTableBatchParam.CODE_ERROR, bean.table_number.ToString());
                }
                catch (Exception e)
                {
                    logger.Error("警告障害一覧のリセットに失敗しました。 " + bean.table_number.ToString(), e);
                }
            }
            finally
            {
                // Notice runs in finally, so it is also called when the table was already queued.
                Notice();
            }
        }

        /// <summary>
        /// バッチを開始する。
        /// </summary>
        public override void Start(BackUpTableBatchParam param)
        {
            if (param == null)
                param = new BackUpTableBatchParam();
            base.Start(param);
        }


        protected override bool exec(BackUpTableBatchParam param)
        {

            if (!param.start.HasValue)
                param.start = DateTime.Now;

            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            string database_dir = setting.Basic.Arc_Dir;
            // Without an archive folder, exec returns false before taking a table, so the queue is
            // kept.
            if (string.IsNullOrEmpty(database_dir))
            {
                return false;
            }

            EventLogTableBean table = null;
            lock (lcobj)
            {
                using (AuditDBManager db = new AuditDBManager())
                {
                    try
                    {
                        // An empty queue throws InvalidOperationException. This is treated as the
                        // end of the run: the result is logged, the errors are mailed, and exec
                        // returns false.
                        table = tables.Dequeue();
                    }
                    catch (InvalidOperationException)
                    {
                        logger.InfoFormat("強制バックアップジョブ完了　{0}", param.ToString());
                        param.complete();
                        return false;
                    }
                }
            }

            checkStop();

            // バックアップ処理を行う
            string path = null;
            string error_detail = null;
            try
            {
                // A new token source is created for each table and cleared in finally, so Cancel
                // is set only while a backup is running.
                Cancel = new CancellationTokenSource();

                if (table.IsExecMonitor)
                {
                    // A successful monitoring backup stores the SHA-256 hash of the file at path.
                    // A failure records error_detail under CODE_ERROR_AM, keyed by table number.
                    if (MaintenanceLogTable.backupMonitoringTable(setting, table, (int)ExecuteMode.automatic, Cancel.Token, out path, out error_detail))
                    {
                        // ハッシュ算出
                        string hash = Common.crypto.HashConverter.ComputeHashStr(Common.crypto.AlgorithmName.SHA256, path);

                        // バックアップ成功したので状態を更新
                        using (AuditDBManager db = new AuditDBManager())
                        {
                            db.updateEventLogTableMonitoringStatus(table, null, null, hash);
                        }
                        logger.InfoFormat("バックアップ＠記録成功：{0}", table.getTableName());
                    }
                    else
                    {
                        logger.ErrorFormat("バックアップ＠記録失敗：{0}", table.getTableName());
                        param.addErrorAM(table.table_number.ToString(), error_detail);
                    }
                }
                else
                {
                    // The audit backup follows the same path, updating the table status by type
                    // and number and recording failures under CODE_ERROR.
                    if (MaintenanceLogTable.backupAuditTable(setting, table, (int)ExecuteMode.automatic, Cancel.Token, out path, out error_detail))
                    {
                        // ハッシュ算出
                        string hash = Common.crypto.HashConverter.ComputeHashStr(Common.crypto.AlgorithmName.SHA256, path);

                        // バックアップ成功したので状態を更新
                        using (AuditDBManager db = new AuditDBManager())
                        {
                            db.updateEventLogTableStatus(table.table_type, table.table_number, null, null, hash);
                        }
                        logger.InfoFormat("バックアップ＠記録成功：{0}", table.getTableName());
                    }
                    else
                    {
                        logger.ErrorFormat("バックアップ＠記録失敗：{0}", table.getTableName());
                        param.addError(table.table_number.ToString(), error_detail);
                    }
                }
            }
            finally
            {
                Cancel = null;
            }

            // true is returned even after a failed backup, so one failure does not stop the
            // remaining queued tables.
            return true;
        }
    }
}
