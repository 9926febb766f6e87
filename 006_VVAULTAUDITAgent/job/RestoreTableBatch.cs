/*
 * Restores archived event-log tables one at a time from dump files, for both the audit tables and
 * their monitoring tables. Set and SetMonitoring mark a table as waiting for restore in the DB and
 * wake the thread. Each exec then picks one waiting table, recreates it, checks the license and
 * the dump's SHA-256 hash, and loads the data with pg_restore. The outcome is written back as the
 * table's status, and a failed attempt leaves the table truncated or dropped.
 * RestoreTableBatchParam collects successes and failures until the queue is empty and then mails
 * both lists. InterruptCurrent stops the running pg_restore for the current table, or marks a
 * waiting table as failed.
 */
using System;
using System.IO;
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;

namespace AgentService.job
{
    /// <summary>復元処理のパラメータクラス</summary>
    internal class RestoreTableBatchParam
    {
        /// <summary>
        /// Codes for the warning records: 1 and -1 for audit table restores, 2 and -2 for
        /// monitoring table restores. Negative values are failures.
        /// </summary>
        internal const int CODE_ERROR = -1;
        internal const int CODE_SUCCESS = 1;
        internal const int CODE_ERROR_AM = -2;
        internal const int CODE_SUCCESS_AM = 2;
        /// <summary>
        /// Successes and failures go to separate managers so complete can mail each list on its
        /// own. Both are reset after mailing.
        /// </summary>
        private WarnObstacleManager success = new WarnObstacleManager(WarnObstacleJobType.TableRestore);
        private WarnObstacleManager error = new WarnObstacleManager(WarnObstacleJobType.TableRestore);
        /// <summary>復元処理開始時間</summary>
        public DateTime? start = null;

        /// <summary>
        /// Each add call stores the table number as code_ext. Failures also store the error text,
        /// while successes store an empty message.
        /// </summary>
        public void addError(string code_ext, string msg)
        {
            error.add(CODE_ERROR, code_ext, msg);
        }
        public void addSuccess(string code_ext)
        {
            success.add(CODE_SUCCESS, code_ext, "");
        }
        public void addErrorAM(string code_ext, string msg)
        {
            error.add(CODE_ERROR_AM, code_ext, msg);
        }
        public void addSuccessAM(string code_ext)
        {
            success.add(CODE_SUCCESS_AM, code_ext, "");
        }
        /// <summary>
        /// Called by exec when no table is left waiting. It ends the run by mailing both lists for
        /// the period from start to now, then clears them and start, so the next queued table
        /// begins a new period.
        /// </summary>
        public void complete()
        {
            DateTime? end = DateTime.Now;
            success.sendMail(start, end);
            error.sendMail(start, end);
            success.init();
            error.init();
            start = null;
        }
        public override string ToString()
        {
            // Entry counts of each manager, used in the completion log line.
            return string.Format("成功：{0}, 失敗：{1}", success.Count, error.Count);
        }
    }

    /// <summary>
    /// 常に１パラメータの１テーブルを対象に復元処理を行う
    /// </summary>
    internal class RestoreTableBatch : AbstBatchThread<RestoreTableBatchParam>
    {
        private static Common.ILogger logger = Common.LogManager.GetLogger();

        /// <summary>
        /// Thrown by checkCancele when InterruptCurrent has flagged the current table. exec catches
        /// it and stores RestoreError.
        /// </summary>
        private class ThreadCancelException : Exception
        {
            public ThreadCancelException() { }
        }

        /// <summary>インスタンス</summary>
        private static RestoreTableBatch _instance;

        /// <summary>現在処理中のテーブル</summary>
        public EventLogTableBean Current { get; private set; }
        /// <summary>
        /// The pg_restore launcher while it runs. InterruptCurrent stops it, and restoreDump clears
        /// it in its finally block.
        /// </summary>
        private ApplicationLauncher CurrentApp { get; set; }
        /// <summary>
        /// Guards the choice of Current and the isCanceled reset in exec against InterruptCurrent,
        /// so a cancel is matched against the table actually selected.
        /// </summary>
        private object lcobj = new object();
        /// <summary>
        /// Set by InterruptCurrent for the current table, and cleared when the next table is
        /// selected or after a cancel is handled.
        /// </summary>
        private bool isCanceled = false;

        /// <summary>
        /// Cancel point used between steps: runs the base checkStop first, then turns a pending
        /// cancel into ThreadCancelException.
        /// </summary>
        private void checkCancele()
        {
            checkStop();
            if (isCanceled) throw new ThreadCancelException();
        }

        //コンストラクタ外部から呼び出し不可（インスタンスを複数作らせないため）
        private RestoreTableBatch() { }

        /// <summary>
        /// Lazily created single instance.
        /// </summary>
        public static RestoreTableBatch getInstance()
        {
            if (_instance == null) _instance = new RestoreTableBatch();
            return _instance;
        }

        /// <summary>
        /// 現在復元中のスレッドを停止する
        /// </summary>
        public void InterruptCurrent(string table_type, int table_number, bool isMonitor)
        {
            logger.Warn("復元キャンセル：：" + table_number);
            // A request made while exec holds the lock during selection and table creation waits
            // here until that step ends.
            lock (lcobj)
            {
                // Matches only the same table on the same side. For example, a request for audit
                // table 12 while monitoring table 12 is restoring goes to the else branch.
                if (Current != null 
                    && table_type.Equals(Current.table_type)
                    && table_number == Current.table_number
                    && Current.IsExecMonitor == isMonitor)
                {
                    //実際に復元しているプロセスをだめにする。
                    isCanceled = true;
                    // CurrentApp is null before pg_restore starts and after it ends. In that case
                    // only the flag is set, and the next checkCancele raises the cancel.
                    if (CurrentApp != null)
                    {
                        logger.Warn("復元中のRESTOREコマンドに対して強制終了を試行します：" + table_number);
                        CurrentApp.stop();
                    }
                }
                else
                {
                    // The table is not being restored right now, so its waiting status is replaced
                    // by RestoreError directly. exec only selects DuringRestore tables, so it is
                    // then skipped.
                    using (var adm = new AuditDBManager())
                    {
                        //キャンセルされる場合エラー票をつけて戻す
                        if (isMonitor)
                        {
                            adm.updateEventLogTableMonitoringStatus(new EventLogTableBean() { table_type = table_type, table_number = table_number }, EventLogTableDataStatus.RestoreError);
                        }
                        else
                        {
                            adm.updateEventLogTableStatus(table_type, table_number, EventLogTableDataStatus.RestoreError);
                        }
                    }
                }
            }
        }

        /// <summary>復元の実処理。監視復元と業務FW側復元は内容がほぼ同じため
        /// このクラスで共通処理になっています。</summary>
        /// <param name="param">処理パラメータ</param>
        /// <returns></returns>
        protected override bool exec(RestoreTableBatchParam param)
        {
            // The result written in finally. It stays Deleted when pg_restore fails or an
            // unexpected exception occurs, becomes Restored on success, and becomes RestoreError
            // on cancel.
            EventLogTableDataStatus status = EventLogTableDataStatus.Deleted;
            try
            {
                // start is kept across calls until complete clears it, so one mail covers every
                // table of the run.
                if (!param.start.HasValue) param.start = DateTime.Now;

                AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();

                //アーカイブパスがなければ終了
                string archivePathSetting = setting.Basic.Arc_Dir;
                // Without an archive directory nothing is restored. Returning before selection
                // leaves Current null, so the finally block does nothing.
                if (string.IsNullOrEmpty(archivePathSetting))
                {
                    return false;
                }

                string table_name;
                // The cancel flag is reset inside the lock, before the next table is chosen.
                lock (lcobj)
                {
                    //前のテーブルへのキャンセルを次のテーブルに持ち越さない
                    isCanceled = false;
                    using (var m = new AuditDBManager())
                    {
                        // Both waiting lists are read each time: audit tables and monitoring
                        // tables in DuringRestore.
                        var results = m.getEventTableList(int.MaxValue, EventLogTableDataStatus.DuringRestore, true);
                        var results2 = m.getEventTableListAM(int.MaxValue, EventLogTableDataStatus.DuringRestore, null, true);
                        // Only the first entry of each list is compared, and the monitoring table
                        // is taken when its number is larger. For example, audit 12 and monitoring
                        // 15 selects monitoring 15, while audit 15 and monitoring 12, or equal
                        // numbers, select the audit table.
                        if (results.Count > 0)
                        {
                            if (results2.Count > 0 && results[0].table_number < results2[0].table_number)
                            {
                                Current = results2[0];
                                Current.IsExecMonitor = true;
                            }
                            else
                            {
                                Current = results[0];
                                Current.IsExecMonitor = false;
                            }
                        }
                        else if (results2.Count > 0)
                        {
                            Current = results2[0];
                            Current.IsExecMonitor = true;
                        }
                        else
                        {
                            // An empty queue ends the run: the summary is logged, complete mails
                            // and resets param, and false is returned.
                            logger.InfoFormat("復元ジョブ完了　{0}", param.ToString());
                            param.complete();
                            return false;
                        }
                        try
                        {
                            logger.DebugFormat("テーブル作成実行：{0}, {1}", Current.table_number, Current.IsExecMonitor ? "Monitor" : "Audit");
                            // Creates the target table first, because pg_restore below runs with
                            // -a and only loads data.
                            m.createAuditTable(Current, setting.Basic.ConvertedIndexType);
                        }
                        //PGROONGAのエラー時は１度だけ再試行する
                        catch (PGROONGAException) { m.createAuditTable(Current, setting.Basic.ConvertedIndexType); }
                        wait(10);
                    }
                    logger.DebugFormat("リストア＠対象テーブル：{0}", Current.getTableName());

                    // Still inside the lock, so a cancel that arrived during selection or table
                    // creation is raised before the restore starts.
                    checkCancele();
                }

                string error_message = null;

                //Restore
                table_name = Current.IsExecMonitor ? (Current.getTableNameAM()) : Current.getTableName();
                // Monitoring restores use the monitoring table name, dump path, log path and hash.
                // Audit restores use the audit ones.
                if (restoreTable(setting.DB, 
                    Current.IsExecMonitor ? setting.Basic.getMonitoringDmpFilePath(Current) : setting.Basic.getAuditDmpFilePath(Current, true), 
                    Current.IsExecMonitor ? setting.Basic.getMonitoringDmpLogFilePath(Current) : setting.Basic.getAuditDmpLogFilePath(Current), 
                    Current.IsExecMonitor ? Current.monitoring_arc_hash : Current.arc_hash,
                    table_name, out error_message))
                {
                    logger.DebugFormat("復元成功：{0}", table_name);

                    status = EventLogTableDataStatus.Restored;
                    if (Current.IsExecMonitor)
                    {
                        param.addSuccessAM(Current.table_number.ToString());
                    }
                    else
                    {
                        param.addSuccess(Current.table_number.ToString());
                    }

                    //統計情報再取得
                    try
                    {
                        // Statistics are refreshed on a separate connection. A failure here is
                        // only logged, so the table stays Restored and is counted as a success.
                        using (var m = new AuditDBManager())
                        {
                            var asize = m.getAnalyzeTableSize(table_name, true);
                            if (Current.IsExecMonitor)
                            {
                                m.updateEventLogTableAtMonitoringComp(Current, asize);
                            }
                            else
                            {
                                // With the PGROONGA index type, the audit table's index size also
                                // includes the size read from the DB data directory.
                                if (setting.Basic.ConvertedIndexType == IndexType.PGROONGA) asize.index_size += m.getPGROONGAIndexSize(setting.DB.DB_Data_Dir, table_name);
                                m.updateEventLogTableAtDatComp(Current, asize);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("統計情報の再取得に失敗しました:" + table_name, ex);
                    }
                }
                else
                {
                    logger.ErrorFormat("復元失敗：{0}", table_name);
                    // The failure entry carries the text from restoreTable: a license message, a
                    // missing or damaged dump, or the pg_restore output. status stays Deleted.
                    if (Current.IsExecMonitor)
                    {
                        param.addErrorAM(Current.table_number.ToString(), error_message);
                    }
                    else
                    {
                        param.addError(Current.table_number.ToString(), error_message);
                    }
                }
            }
            catch (ThreadCancelException ex)
            {
                // A cancel adds nothing to the mail lists. It resets the flag and stores
                // RestoreError for the table.
                logger.WarnFormat("復元キャンセル：{0}", Current == null ? "-" : Current.getTableName());
                isCanceled = false;
                status = EventLogTableDataStatus.RestoreError;
            }
            catch (Exception ex)
            {
                string msg = string.Format("予期しないエラー::{0}", Current == null ? "-" : Current.getTableName());
                logger.Error(msg, ex);
                if (Current != null)
                {
                    if (Current.IsExecMonitor)
                    {
                        param.addErrorAM(Current.table_number.ToString(), msg + "\r\n" + ex.ToString());
                    }
                    else
                    {
                        param.addError(Current.table_number.ToString(), msg + "\r\n" + ex.ToString());
                    }
                }
                // Pauses with wait(60) before returning, so a repeating error is not retried
                // immediately.
                wait(60);
            }
            finally
            {
                //処理結果のステータスを反映する
                if (Current != null)
                {
                    try
                    {
                        // The restored side gets the new status. On any result other than
                        // Restored, the other side's status decides the cleanup: both tables are
                        // dropped if that side already ended in RestoreError, otherwise only this
                        // side's table is truncated.
                        if (Current.IsExecMonitor)
                        {
                            using (var m = new AuditDBManager())
                            {
                                m.updateEventLogTableMonitoringStatus(Current, status);
                            }
                            //ゴミデータを削除
                            if (status != EventLogTableDataStatus.Restored)
                            {
                                logger.DebugFormat("ごみデータ削除：{0}", Current.getTableName());
                                // DataStatus is the audit side's status as it was read when the
                                // table was selected.
                                if (Current.DataStatus == EventLogTableDataStatus.RestoreError)
                                {
                                    AuditDBManager.DropAuditTable(Current);
                                    AuditDBManager.DropMonitoringTable(Current);
                                }
                                else
                                {
                                    AuditDBManager.TruncateTable(Current.getTableNameAM());
                                }
                            }
                        }
                        else
                        {
                            using (var m = new AuditDBManager())
                            {
                                m.updateEventLogTableStatus(Current.table_type, Current.table_number, status);
                            }
                            if (status != EventLogTableDataStatus.Restored)
                            {
                                logger.DebugFormat("ごみデータ削除：{0}", Current.getTableName());
                                // MonitoringDataStatus is the monitoring side's status as it was
                                // read when the table was selected.
                                if (Current.MonitoringDataStatus == EventLogTableDataStatus.RestoreError)
                                {
                                    AuditDBManager.DropAuditTable(Current);
                                    AuditDBManager.DropMonitoringTable(Current);
                                }
                                else
                                {
                                    AuditDBManager.TruncateTable(Current.getTableName());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("予期しないエラー::" + Current.getTableName(), ex);
                    }
                    // Cleared after every attempt, so InterruptCurrent no longer matches this
                    // table.
                    Current = null;
                }
            }
            // Returns true after each attempted table. Only the missing archive directory and the
            // empty queue return false.
            return true;
        }

        /// <summary>復元呼び出し</summary>
        /// <param name="setting">DB設定</param>
        /// <param name="dfpath">ダンプファイルのパス</param>
        /// <param name="lfpath">比較ファイルのパス</param>
        /// <param name="hash">ダンプファイルのHash値</param>
        /// <param name="table_name">復元先テーブル名</param>
        private bool restoreTable(DBSetting setting, string dfpath, string lfpath, string hash, string table_name, out string error_message)
        {
            // An empty install directory throws, which exec handles as an unexpected error.
            if (string.IsNullOrEmpty(setting.DB_Install_Dir)) throw new ArgumentNullException("setting.DB_Install_Dir");
            error_message = null;
            var lm = license.LicenseManager.getInstance();
            try
            {
                // License validation errors, and a license without the restore right, are returned
                // as error_message and false instead of being thrown.
                lm.validate();
            }
            catch (Exception ex)
            {
                error_message = "【ライセンス】" + ex.Message;
                return false;
            }
            if (!lm.getLicenseInf<LicenseInfoBean>().restore)
            {
                error_message = "【ライセンス】復元機能の使用が許可されていません";
                return false;
            }
            return restoreDump(setting, dfpath, lfpath, hash, table_name, out error_message);
        }

        /// <summary>ライセンス確認後の復元：ダンプファイルを検証し、pg_restore でデータを読み込む</summary>
        private bool restoreDump(DBSetting setting, string dfpath, string lfpath, string hash, string table_name, out string error_message)
        {
            error_message = null;
            bool ret = false;
            try
            {
                // Early returns below still pass through finally, which deletes the password file
                // and logs error_message.
                FileInfo dmpfile = new FileInfo(dfpath);
                if (!dmpfile.Exists)
                {
                    error_message = "ダンプファイルが存在しません：" + dfpath;
                    return false;
                }
                //Hash値が渡された場合のみ、整合性を検証する
                if (!string.IsNullOrEmpty(hash))
                {
                    // The file's SHA-256 hash string must equal the stored value exactly, or the
                    // dump is rejected.
                    string currHash = Common.crypto.HashConverter.ComputeHashStr(Common.crypto.AlgorithmName.SHA256, dfpath);
                    if (!currHash.Equals(hash))
                    {
                        error_message = "ダンプファイルが破損しています：" + dfpath;
                        return false;
                    }
                }
                // Collects every console line pg_restore writes, normal and error. The text
                // becomes error_message after the process ends.
                System.Text.StringBuilder errorLog = new System.Text.StringBuilder();
                // The password file lets pg_restore connect with -w, which never prompts. It is
                // removed in finally.
                PgCtrl.CreatePasswordFile(setting);
                checkCancele();
                using (ApplicationLauncher launcher = ApplicationManager.getInstance().createLauncher(Path.Combine(setting.DB_Install_Dir, @"bin\pg_restore.exe")))
                {
                    launcher.IsConsoleRead = true;
                    launcher.ConsoleMessageReceived += (ApplicationLauncher proc, string message, bool isError) =>
                    {
                        errorLog.AppendLine(message);
                    };
                    // Published so InterruptCurrent can stop the process in the middle of a
                    // restore.
                    CurrentApp = launcher;

                    // -Fc reads a custom-format archive, -t limits the restore to the named table,
                    // -a loads data only into the table created earlier, -w never prompts for a
                    // password, and -v adds verbose output when debug logging is on.
                    System.Text.StringBuilder args = new System.Text.StringBuilder(" -Fc");
                    if (logger.IsDebugEnabled) args.Append(" -v");
                    args.Append(" -d ").Append(quoteArg(setting.Database));
                    args.Append(" -h ").Append(quoteArg(setting.Server));
                    args.Append(" -p ").Append(quoteArg(setting.Port));
                    args.Append(" -U ").Append(quoteArg(setting.User_id));
                    args.Append(" -t ").Append(quoteArg(table_name));
                    args.Append(" -w -a ");
                    args.Append(" ").Append(quoteArg(dfpath));

                    launcher.start(args.ToString());
                    launcher.waitForExit();
                    // Only exit code 0 counts as success.
                    ret = (launcher.getExitCode() == 0);
                    logger.InfoFormat("テーブルのリストアが{0}で終了しました", launcher.getExitCode());
                }
                // A cancel during the run is raised here as ThreadCancelException even when the
                // exit code was 0. error_message is then left unfilled.
                checkCancele();
                error_message = errorLog.ToString();
            }
            finally
            {
                // Cleared first, so InterruptCurrent cannot stop a finished launcher.
                CurrentApp = null;

                PgCtrl.DeletePasswordFile();
                if (ret)
                {
                    // The log file at lfpath is deleted only after a successful restore.
                    new FileInfo(lfpath).Delete();
                }
                else
                {
                    logger.ErrorFormat("復元エラー：{0}", error_message);
                }
            }
            return ret;
        }

        /// <summary>コマンドライン引数を１つの値として扱える様に引用符で囲む</summary>
        private static string quoteArg(object value)
        {
            // Follows Windows command-line parsing rules: backslashes right before a quote are
            // doubled and the quote is escaped, and trailing backslashes are doubled so they
            // cannot escape the closing quote. For example, a\"b becomes "a\\\"b", C:\dir\ becomes
            // "C:\dir\\", and null becomes "".
            string s = value == null ? "" : value.ToString();
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(\\*)""", @"$1$1\""");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(\\+)$", @"$1$1");
            return "\"" + s + "\"";
        }

        public void Set(EventLogTableBean table)
        {
            using (var m = new AuditDBManager())
            {
                // Queues the audit table by setting DuringRestore, and exec picks it at its next
                // selection.
                m.updateEventLogTableStatus(table.table_type, table.table_number, EventLogTableDataStatus.DuringRestore);
            }
            var mgr = new WarnObstacleManager(WarnObstacleJobType.TableRestore);
            try
            {
                // Clears an earlier -1 record for this table number, so a new failure is reported
                // afresh. If clearing fails it is only logged, and the table stays queued.
                mgr.delete(RestoreTableBatchParam.CODE_ERROR, table.table_number.ToString());
            }
            catch (Exception ex)
            {
                logger.Error("警告障害一覧(ログ)のリセットに失敗しました。" + table.table_number, ex);
            }
            //スレッドのウェイトを解除
            Notice();
        }
        public void SetMonitoring(EventLogTableBean table)
        {
            using (var m = new AuditDBManager())
            {
                // Same as Set, for the monitoring side: the monitoring status becomes
                // DuringRestore and the -2 record for the table is cleared.
                m.updateEventLogTableMonitoringStatus(table, EventLogTableDataStatus.DuringRestore);
            }
            //警告レコードもここで確実にリセットしましょう。
            var mgr = new WarnObstacleManager(WarnObstacleJobType.TableRestore);
            try
            {
                mgr.delete(RestoreTableBatchParam.CODE_ERROR_AM, table.table_number.ToString());
            }
            catch (Exception ex)
            {
                logger.Error("警告障害一覧(監視)のリセットに失敗しました。" + table.table_number, ex);
            }
            //スレッドのウェイトを解除
            Notice();
        }

        //復元待ちステータスをリセットして始めます
        protected override void init(RestoreTableBatchParam param)
        {
            using (var m = new AuditDBManager())
            {
                // When the thread starts, every table still in DuringRestore on either side goes
                // back to Deleted, so tables queued before a restart must be queued again.
                m.updateEventLogTableStatus(EventLogTableDataStatus.DuringRestore, EventLogTableDataStatus.Deleted);
                //監視ステータスも同時にリセットする
                m.updateEventLogTableMonitoringStatus(EventLogTableDataStatus.DuringRestore, EventLogTableDataStatus.Deleted);
            }
            base.init(param);
        }

        public override void Start(RestoreTableBatchParam param)
        {
            // A null parameter becomes an empty result collector with no start time.
            if (param == null) param = new RestoreTableBatchParam();
            base.Start(param);
        }

        public override void Notice()
        {
            logger.Debug("復元スレッド再開");
            base.Notice();
        }
    }
}
