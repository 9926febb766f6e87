/*
 * Runs once after index damage has been detected. It stops the agent's jobs and the database,
 * deletes the pgrn files, starts the database again, drops the full-text index of every active log
 * table, restarts the jobs, and then saves AllPgrnDroped so CreatePgrnIndex can rebuild. Progress
 * is published in six steps through the static Message, and IsDuaringJob stays true for as long as
 * Message holds text. While database processes are still alive, exec returns true to be called
 * again, with param.Count counting the retries across calls. With the ONLY_DROP status, stopping,
 * killing, file deletion and starting are skipped, and only the index drop and the job restart are
 * done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bravolia.Audit;
using System.Diagnostics;
using Bravolia.Audit.DB;
using System.IO;
using Common;
using AgentService.wcf;
using AgentService.job;
using AgentService.job.periodic;

namespace AgentService.Restoration
{
    /// <summary>
    /// インデックス破損を検出した際に1回実行するジョブ。
    /// 内部処理とデータベースを停止し、pgroongaのファイルとインデックスを削除した後、
    /// データベースと内部処理を再起動する。
    /// 処理中はログインできない旨のメッセージを保持する。
    /// </summary>
    public class DropAllPgrn : AbstBatchThread<RestorationParam>
    {
        private static ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// Set at each step and cleared only on success. On failure it keeps the error text, so
        /// IsDuaringJob stays true and logins stay refused.
        /// </summary>
        public static string Message { private set; get; }

        public static bool IsDuaringJob
        {
            get
            {
                return !string.IsNullOrEmpty(Message);
            }
        }

        /// <summary>
        /// Prefix placed before each step's status text.
        /// </summary>
        private const string MessageHeader = "ログインできません。\r\n"
            + "ログデータのインデックス破損を検出したため、インデックスを削除しています。\r\n"
            + "削除処理が完了するまでVAビューアーにログインできません。\r\n"
            + "状態：\r\n";
        /// <summary>
        /// Denominator shown in the "(n/6)" progress text. It matches the six Message steps in
        /// exec.
        /// </summary>
        private static int totalFlow = 6; 
        private static DropAllPgrn _instance = null;

        private DropAllPgrn() { }

        public static DropAllPgrn getInstance()
        {
            if (_instance == null)
                _instance = new DropAllPgrn();
            return _instance;
        }

        /// <summary>
        /// Stops the jobs that write to the database. MaintenanceLogTable is disposed rather than
        /// stopped, and RestartAll starts it again.
        /// </summary>
        public void StopDBChangeJob()
        {
            DataRegisterBatch.getInstance().Stop();
            MonitoringDetect.getInstance().Stop();
            RestoreTableBatch.getInstance().Stop();
            MaintenanceLogTable.getInstance().Dispose();
            BackUpTableBatch.getInstance().Stop();
        }

        /// <summary>
        /// Disposes the jobs that only read or report, and turns off the license lapse check.
        /// RestartAll turns the check back on.
        /// </summary>
        public void StopDBAccessJob()
        {
            MonitoringDetectReporter.getInstance().Dispose();
            job.periodic.MAConnect.getInstance().Dispose();
            job.periodic.EnvCheck.getInstance().Dispose();
            job.periodic.DairyReport.getInstance().Dispose();
            LicenseInfoBean.isLapseCheck = false;
        }

        /// <summary>
        /// Deletes every file whose name contains "pgrn" directly in the base/16384 folder under
        /// the data directory; subfolders are not touched. The first failure aborts with an
        /// exception naming the file, and files deleted before it stay deleted. It must run while
        /// the database is stopped.
        /// </summary>
        public void recovDB(DBSetting setting)
        {
            string path = Path.Combine(setting.DB_Data_Dir,
                "base", "16384");
            DirectoryInfo info = new DirectoryInfo(path);

            IEnumerable<FileInfo> list
                = info.EnumerateFiles("*pgrn*", SearchOption.TopDirectoryOnly);
            
            foreach (FileInfo fiTe in list)
            {
                try
                {
                    logger.DebugFormat("{0}の削除実行", fiTe.Name);
                    fiTe.Delete();
                }
                catch (Exception e)
                {
                    throw new Exception(
                        fiTe.Name + "の削除に失敗", e);
                }
            }
        }

        /// <summary>
        /// The drop list is cleared first and rebuilt by status. Deleted tables are skipped. Unused
        /// tables are dropped. RestoreError and DuringRestore tables are marked Unused and then
        /// dropped. Every other table loses its index and is added as NecessaryToReindex, so the
        /// list ends up holding only the tables that need a rebuild.
        /// </summary>
        public void DropAllPgrnIndex(RestorationSetting rs)
        {
            rs.ClearPgrnDropTables();
            List<EventLogTableBean> tables = null;
            using (var mngr = new AuditDBManager())
            {
                // The table list is read on one connection that closes before the loop, and each
                // action below opens its own.
                tables = mngr.getAllActiveEventTable();
            }
            foreach (EventLogTableBean bean in tables)
            {
                switch (bean.DataStatus)
                {
                    case EventLogTableDataStatus.Deleted:
                        
                        break;
                    case EventLogTableDataStatus.Unused:
                        AuditDBManager.DropAuditTable(bean);
                        break;
                    case EventLogTableDataStatus.RestoreError:
                    case EventLogTableDataStatus.DuringRestore:
                        using (AuditDBManager smngr = new AuditDBManager())
                        {
                            smngr.updateEventLogTableStatus(
                                bean.table_type, 
                                bean.table_number, 
                                EventLogTableDataStatus.Unused);
                        }
                        AuditDBManager.DropAuditTable(bean);
                        break;
                    default:
                        using (var mngr = new AuditDBManager())
                        {
                            mngr.dropFTSIndex(bean);
                        }
                        rs.AddPgrnDropTables(bean,
                            EventLogTableDataStatus.NecessaryToReindex);
                        break;
                }
            }
        }

        /// <summary>
        /// Starts the stopped jobs again. MonitoringDetect starts only when the delay mode is None.
        /// The 30-second wait holds back the return before logins resume.
        /// </summary>
        public void RestartAll()
        {
            AgentSetting settg = SettingManager.getInstance()
                .getSetting<AgentSetting>();
            DataRegisterBatch.getInstance().Start();
            MAConnect.getInstance().Start();
            LicenseChecker.getInstance().Start();
            job.periodic.EnvCheck.getInstance().Start();
            BackUpTableBatch.getInstance().Start();
            MaintenanceLogTable.getInstance().Start();
            RestoreTableBatch.getInstance().Start();
            job.periodic.DairyReport.getInstance().Start();
            if (settg.Basic.DBRegDelayMode == PerformanceDelayMode.None)
            {
                MonitoringDetect.getInstance().Start();
            }
            MonitoringDetectReporter.getInstance().Start();
            LicenseInfoBean.isLapseCheck = true;
            base.wait(30); //業務プログラムのログイン開始までの時間を少し調整
        }

        public override void Start(RestorationParam param)
        {
            if (param == null)
                param = new RestorationParam();
            base.Start(param);
        }

        protected override bool exec(RestorationParam param)
        {
            try
            {
                // Stamped on every call, so each retry's report covers only that call.
                param.start = DateTime.Now;

                RestorationSetting rs = SettingManager.getInstance().
                    getSetting<RestorationSetting>();
                bool onlyDrop = rs.RestorationStatusEnum == RestorationStatus.ONLY_DROP;
                // Any status other than DetectPgrnDamage or ONLY_DROP means there is nothing to
                // do, and the job ends.
                if (rs.RestorationStatusEnum != RestorationStatus.DetectPgrnDamage && !onlyDrop)
                {
                    logger.Info("破損状態からの初期化は不要です："
                        + rs.RestorationStatusEnum.ToString());
                    return false;
                }

                try
                {
                    // The damage error is added only on the first call (Count 0), so retries do
                    // not report it again.
                    if (param.Count == 0 && !onlyDrop) //インデックス種別の変更とDB停止待ちの繰り返しでは破損を通知しない
                        param.addDetectDBDamageError("");
                }catch(FailDBControleException) { }

                try
                {
                    // Sends the damage notice now, while the mail path still works, before the
                    // services are stopped.
                    param.complete();
                }
                catch (Exception e)
                {
                    logger.Warn("破損エラーの通知でエラーが発生しました。無視して続行します。",e);
                }

                Message = MessageHeader + "(1/" + totalFlow.ToString() + " 内部処理を停止しています）";
                logger.Info(Message);
                StopDBChangeJob();
                var wcf = WcfPermanentManager.getInstance();
                // Kills the application whose path the WCF manager holds before database writes
                // are disabled.
                ApplicationManager.getInstance().kill(wcf.ExePath);
                // Stays false while the database is down and is set true again at step 6.
                WarnObstacleManager.IsDBWrite = false;
                StopDBAccessJob();
                AgentSetting ags = SettingManager.getInstance().
                    getSetting<AgentSetting>();
                Message = MessageHeader + "(2/" + totalFlow.ToString() + " データべースを停止しています）";
                logger.Info(Message);
                // A normal stop is tried first and a forced stop if it throws. The step is skipped
                // when the database is not running or in ONLY_DROP.
                if (!onlyDrop && PgCtrl.status(ags.DB))
                {
                    try
                    {
                        PgCtrl.stop(ags.DB, false);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("通常のDB停止処理でエラー→強制停止へ", e);
                        PgCtrl.stop(ags.DB, true);
                    }
                }

                List<Process> processes = null;
                try
                {
                    // Finds processes still running from the PostgreSQL executable path. A lookup
                    // failure counts as no processes.
                    processes = onlyDrop ? new List<Process>() : ProcessUtil.getProcByPath(ags.DB.PostgreExePath);
                }
                catch(Exception e)
                {
                    logger.Warn("プロセスの抽出処理でエラーが発生しました。環境の問題である可能性が高いので、無視して続行します。",e);
                    processes = new List<Process>();
                }
                if (processes.Count() > 0)
                {
                    // Count is incremented before the check. Calls 1 to 14 wait 60 seconds and
                    // return true. Counts 15 to 29 kill the processes and wait again. At count 30
                    // the exception ends the job. Each retry repeats steps 1 and 2.
                    if (++param.Count < 15)//15分待機
                    {
                        base.wait(60);
                        return true;
                    }
                    else if(param.Count < 30)
                    {
                        foreach (var p in processes)
                        {
                            try
                            {
                                p.Kill();
                            }catch(Exception e)
                            {
                                logger.Warn("PostgreプロセスのKillでエラー：" + p.Id, e);
                            }
                        }
                        base.wait(60);
                        return true;
                    }
                    else
                    {
                        throw new Exception("データベースプロセスを停止することが出来ません");
                    }
                }

                Message = MessageHeader + "(3/" + totalFlow.ToString() + " 破損ファイルを削除しています）";
                logger.Info(Message);
                // Runs only once no database process remains, so no file is in use.
                if (!onlyDrop) recovDB(ags.DB);

                Message = MessageHeader + "(4/" + totalFlow.ToString() + " データベースを起動しています）";
                logger.Info(Message);
                if (!onlyDrop) PgCtrl.start(ags.DB);

                Message = MessageHeader + "(5/" + totalFlow.ToString() + " インデックスを削除しています）";
                logger.Info(Message);
                // Needs the database that was just started.
                DropAllPgrnIndex(rs);

                Message = MessageHeader + "(6/" + totalFlow.ToString() + " 内部処理を起動しています）";
                logger.Info(Message);
                WarnObstacleManager.IsDBWrite = true;
                RestartAll();

                // Message is cleared before the status is saved, which lets logins resume.
                // AllPgrnDroped enables CreatePgrnIndex, and resetting Count makes the next damage
                // run start fresh.
                Message = null;
                rs.RestorationStatusEnum = RestorationStatus.AllPgrnDroped;
                SettingManager.getInstance().saveSettingFile(rs);
                logger.Info("Pgroongaの初期化に成功しました。");
                param.addDropIndexSuccess("");
                param.Count = 0;
            }
            catch (Exception e)
            {
                // Replaces the progress text and stays in place, keeping logins refused until a
                // later run succeeds.
                Message = "ログインできません。\r\n"
                    + "ログデータのインデックス削除に失敗しました。\r\n"
                    + "削除処理が完了するまでVAビューアーにログインできません。\r\n"
                    + "対応：\r\n"
                    + "関連プロセスの終了に失敗、または関連ファイルの削除に失敗した可能性があります。\r\n"
                    + "サーバーを再起動してみてください。※次回起動時に再度削除処理が実行されます。\r\n"
                    + "しばらく待ってもログインできない場合は、テクニカルサポートへお問合せください。\r\n"
                    + e.Message;
                logger.Error("復旧処理でエラー発生",e);
                try
                {
                    param.addIndexDropError(Message);
                }catch(Exception e2)
                {
                    logger.Warn("復旧処理の通知準備でエラーが発生しました。無視して続行します。", e2);
                }
            }
            finally
            {
                // This runs on every exit, including the retry returns of true, so each call sends
                // whatever entries it collected.
                try
                {
                    param.complete();
                }
                catch(Exception e)
                {
                    logger.Warn("復旧処理の通知でエラーが発生しました。",e);
                }
            }
            // False ends the job after success or failure; only the wait paths above return true.
            return false;
        }
    }
}
