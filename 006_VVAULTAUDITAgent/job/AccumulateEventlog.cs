/*
 * Runs the external event-log surveillance executable in a loop and restarts it when it ends or
 * stalls. A public ExecSurveillant overload picks the scan start date and force flag. The private
 * overload registers an IPC remote object once, then starts a thread that launches the process and
 * waits for it to exit. When the process reports its end, EndESV decides whether to relaunch and
 * blocks until the new process reports that it has started. Meanwhile the nested WatchProcess
 * timer checks the last launched PID and kills and relaunches a process that has vanished or run
 * too long.
 */
using System;
using System.Threading;
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using System.IO;

namespace AgentService.job
{
    /// <summary>
    /// イベントの監視
    /// </summary>
    public class AccumulateEventlog
    {
        /// <summary>
        /// イベントログ監視プロセス実行ファイル名
        /// </summary>
        private const string EXE_ESV = "VVAULTAUDITEventSurveillant.exe";
        /// <summary>
        /// Used for the -l argument: 20 digits, running from the four-digit year down to six
        /// fractional-second digits.
        /// </summary>
        const string DateFMT = "yyyyMMddHHmmssffffff";
        /// <summary>
        /// 正常に完了した最後の時刻（Tick）
        /// </summary>
        public long LastSuccess
        {
            get { return _lastSuccess; }
            // Exit callbacks and the WatchProcess timer thread write this, so the write is an
            // atomic exchange.
            set { System.Threading.Interlocked.Exchange(ref _lastSuccess, value); }
        }
        /// <summary>
        /// 標準ロガー
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// Written by ExecESV after each launch and read by WatchProcess; -1 means no process to
        /// watch, and every kill path resets it to -1.
        /// </summary>
        private static int last_exec_PID = -1;
        /// <summary>
        /// Tells WatchProcess whether the last launch used --force, which changes how an overlong
        /// run is judged.
        /// </summary>
        private static bool last_exec_force = false;

        /// <summary>
        /// 管理プロセスのExeを保存するディレクトリパス
        /// </summary>
        private string exeDir = null;
        /// <summary>
        /// 監視プロセスの状態を監視します
        /// </summary>
        public WatchProcess ProcessMonitor
        {
            get;
            private set;
        }
        /// <summary>
        /// Replaced on every getInstance(string) call, so the parameterless getInstance returns the
        /// most recently created instance.
        /// </summary>
        private static AccumulateEventlog _instance = null;

        private Thread th = null;
        /// <summary>
        /// Starts at construction time, so a fresh instance counts as having just succeeded.
        /// </summary>
        private long _lastSuccess = DateTime.Now.Ticks;
        /// <summary>
        /// Created on the first private ExecSurveillant call and reused for later runs; ForceExit
        /// and EndESV call it directly.
        /// </summary>
        private ESVRemoteObject esvObj = null;
        private AccumulateEventlog(string exeDirPath)
        {
            exeDir = exeDirPath;
            // The monitor's restart event is wired to EndESV, so a forced restart takes the same
            // relaunch path as a reported end.
            ProcessMonitor = new WatchProcess(new ESVRemoteObject.EndSurveillantEventHandler(EndESV));
        }
        public static AccumulateEventlog getInstance(string exeDirPath)
        {
            // Builds a new instance even when one exists, so the instance that earlier callers
            // hold no longer matches the static one.
            _instance = new AccumulateEventlog(exeDirPath);
            return _instance;

        }
        public static AccumulateEventlog getInstance()
        {
            if (_instance == null) throw new InvalidOperationException("先にgetInstance(string exeDirPath)を実行してください");
            return _instance;
        }

        /// <summary>
        /// Stays null until the remote object is published; the private ExecSurveillant uses that
        /// null as its "not yet registered" test.
        /// </summary>
        private Uri SurveillantIcpUri
        {
            get;
            set;
        }
        /// <summary>
        /// テーブル番号が含まれていない時は、前回出力したイベントログテーブルを利用する
        /// </summary>
        public void ExecSurveillant()
        {
            logger.InfoFormat("イベントログの走査開始日時指定無し");
            ExecSurveillant(new ESVBean() { IsForce = false });
        }

        /// <summary>
        /// テーブル番号が含まれる時は、テーブル番号で特定したイベントログテーブルの終了日付を利用する
        /// </summary>
        public void ExecSurveillant(string table_number)
        {
            logger.InfoFormat("イベントログの走査開始日時指定＠テーブル番号：{0}" , table_number);
            DateTime? dt = null;
            try
            {
                using (AuditDBManager manager = new AuditDBManager())
                {
                    // int.Parse throws on a non-numeric table_number; the catch below then leaves
                    // dt null.
                    EventLogTableBean eventk1 = manager.getEventTable(typeof(Bravolia.Audit.ShareContentAccess).FullName, int.Parse(table_number));

                    dt = eventk1.end_date;
                }
            
            }catch (Exception e){
                // With dt still null, the forced run gets no -l argument, so no start date is
                // passed.
                logger.Warn("取り込み開始日時のイベントログテーブルからの取得に失敗。無制限とします。",e);
            }
            ExecSurveillant(new ESVBean(){ IsForce = true, SearchStartDate = dt});
        }
        public void ExecSurveillant(int limitWeek)
        {
            if(limitWeek<1) throw new ArgumentOutOfRangeException("limitWeek","limitWeekには1以上の整数を指定して下さい："+ limitWeek.ToString());
            logger.InfoFormat("イベントログの走査開始日時指定＠週数：{0}" , limitWeek);
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

            // Steps back whole weeks from the reference day for the install weekday; limitWeek 2
            // gives a start date 14 days before that reference day.
            DateTime dd = EventLogUtil.getReferenceDay(DateTime.Now, (DayOfWeek)setting.Install_DOW).AddDays(-7 * limitWeek);
            ESVBean bean = new ESVBean(){ IsForce = true, SearchStartDate = dd};
            ExecSurveillant(bean);
        }
        
        private void ExecSurveillant(ESVBean bean)
        {
            // Registration happens only once; later runs reuse the same IPC URI, and the end and
            // start events stay wired to EndESV and StartSrv.
            if (SurveillantIcpUri == null)
            {
                esvObj = new ESVRemoteObject();
                esvObj.OnEndSurveillant += new ESVRemoteObject.EndSurveillantEventHandler(EndESV);
                esvObj.OnStartSurveillant += StartSrv;
                SurveillantIcpUri = IPCObjectManager.getServerInstance().setObject(esvObj);
            }
            // Each run gets its own thread, because ExecESV blocks until the process exits.
            th = new Thread(new ParameterizedThreadStart(ExecESV));
            th.Start(bean);
            // The monitor ignores Start while its status is RUN, so repeated calls do not stack
            // timers.
            ProcessMonitor.Start();
        }
        public void ForceExit()
        {
            // esvObj is set only after an ExecSurveillant call. Interrupt runs first, then the
            // launcher thread is aborted, and then the executable is killed by path.
            esvObj.Interrupt();
            try
            {
                th.Abort();
            }
            catch (Exception e)
            {
                logger.Warn("スレッドの強制終了に失敗しました。", e);
            }
            // Kills the executable by its full path, because the thread abort above does not end
            // the child process.
            ApplicationManager.getInstance().kill(Path.Combine(exeDir, EXE_ESV));
            ProcessMonitor.Dispose();
        }

        private void ExecESV(object param)
        {
            ESVBean paramObj = (ESVBean)param;

            try
            {
                AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

                // Debug logging in the agent turns on -d for the child process.
                string debugOption = logger.IsDebugEnabled ? " -d":"";
                string forceOption = paramObj.IsForce? " --force":"";
                ApplicationLauncher al1 = ApplicationManager.getInstance().createLauncher(Path.Combine(exeDir, EXE_ESV));
                al1.IsConsoleRead = true;
                string errmsg = null;
                // Each console line is logged with the child's PID, at error level for the error
                // stream and at info level otherwise.
                al1.ConsoleMessageReceived += (proc, message, isError) =>
                {
                    if (isError)
                    {
                        errmsg += message;
                        logger.ErrorFormat("EventSurveillant({0}) {1}", al1.ProcessId, message);
                    }
                    else
                    {
                        logger.InfoFormat("EventSurveillant({0}) {1}", al1.ProcessId, message);
                    }
                };
                // Runs when the child exits. Its exit code decides success, the warning list and
                // the notice to DataRegisterBatch.
                al1.setExitedEvent(new EventHandler((sender, e) =>
                {
                try
                {
                    var p = sender as System.Diagnostics.Process;
                    // The callback can arrive before the process object reports that it has
                    // exited, so it waits before reading the code.
                    if (!p.HasExited)
                    {
                        logger.DebugFormat("{1}({0}) 未だ終了していないので待機します", p.Id, EXE_ESV);
                        p.WaitForExit();
                    }
                    int res = al1.getExitCode();
                    logger.DebugFormat("{2}({0}) ExitCode:{1}", p.Id, res, EXE_ESV);
                    var warn = new WarnObstacleManager(WarnObstacleJobType.EventSurveillant);

                    // A positive code updates LastSuccess, notifies DataRegisterBatch and clears
                    // the warning. A negative code records that value as a warning. Zero clears
                    // the warning and updates LastSuccess but sends no notice.
                    if (res > 0)
                    {
                        LastSuccess = DateTime.Now.Ticks;
                        DataRegisterBatch.getInstance().Notice();
                        warn.delete();
                    }
                    else if (res < 0)
                    {
                        logger.ErrorFormat("一時ファイル書き出しでエラー発生[{0}]", res);
                        warn.add(res);
                    }
                    else
                    {
                        warn.delete();
                        LastSuccess = DateTime.Now.Ticks;
                    }

                    // Mail goes out on every exit path that reaches this line, whatever the exit
                    // code.
                    warn.sendMail();
                }
                catch (FailDBControleException eee)
                {
                    // An empty ErrorCode yields a short log: the message alone, or the inner
                    // exception's message when there is one; otherwise the whole exception is
                    // logged.
                    if (string.IsNullOrEmpty(eee.ErrorCode))
                    {
                        if (eee.InnerException == null)
                            logger.Warn("DBエラー（警告・障害一覧）：" + eee.Message);
                        else
                            logger.Warn("DB接続失敗（警告・障害一覧）：" + eee.InnerException.Message);
                    }
                    else
                    {
                        logger.Warn("警告・障害一覧の操作に失敗", eee);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Process details could not be read at exit, so the run is not judged and only
                    // the data registration notice is sent.
                    logger.Warn("終了時にプロセス情報の取得が出来なかったので、データ登録処理への通知のみ実行します" + al1.ProcessId);
                    DataRegisterBatch.getInstance().Notice();
                }
                catch (Exception ee2)
                {
                    logger.Fatal("終了時エラー", ee2);
                }

                }));

                string skipStr = null;
                if (paramObj.SearchStartDate.HasValue)
                {
                    // For example, a start date passes as -l followed by the 20-digit DateFMT
                    // form; with no date the argument is left out.
                    skipStr = "-l " + paramObj.SearchStartDate.Value.ToString(DateFMT);
                    logger.InfoFormat("イベントログの走査開始日時が{0}に指定されました。", paramObj.SearchStartDate.Value.ToString("o"));
                }
                else
                {
                    skipStr = "";
                }

                try
                {
                    logger.DebugFormat("一時ファイル保存先 Path={0}", setting.Basic.Tmp_Dir);
                    // Arguments in order: interval minutes, limit, temp directory with the
                    // trailing backslash trimmed, the IPC URI, the optional -l, the share filter,
                    // then --force and -d when set.
                    al1.start(string.Format("-m {0} -c {1} -p \"{2}\" -u \"{3}\" {4} -e {5}",
                        setting.ESV_Exec_Interval_M,
                        setting.ESV_Exec_Limit,
                        setting.Basic.Tmp_Dir.TrimEnd('\\'),
                        SurveillantIcpUri.AbsoluteUri,
                        skipStr,
                        setting.Basic.ExportFilter_Share)
                        + forceOption
                        + debugOption);

                    // Recorded only after a successful start, so WatchProcess never watches a PID
                    // from a failed launch.
                    last_exec_PID = al1.ProcessId;
                    last_exec_force = paramObj.IsForce;
                }
                catch (ApplicationLauncher.ProcessReuseException)
                {
                    // Rethrown to the outer catch, which logs it as unexpected; the thread ends
                    // without waiting or incrementing count.
                    logger.Fatal("プロセスが不正な状態です:"+ count.ToString());
                    throw;
                }
                // Blocks this thread until the child exits; the exit callback above handles the
                // outcome.
                al1.waitForExit();
                // count tallies launches whose waits have finished; it is shared across instances
                // because it is static.
                count++;
            }
            catch (ThreadAbortException)
            {
                //完全終了
            }
            catch (Exception ee)
            {
                logger.Error("予期しないエラー",ee);
            }
        }
        /// <summary>
        /// The parameter passed to ExecESV: the optional scan start date and whether to add
        /// --force.
        /// </summary>
        private class ESVBean
        {
            public DateTime? SearchStartDate;
            public bool IsForce = false;
        }
        static int count = 0;
        /// <summary>
        /// ESVからのESVの監視終了イベント
        /// </summary>
        /// <param name="stat">終了ステータス</param>
        /// <param name="count">起動回数</param>
        private void EndESV(ESVRemoteObject.SurveillantEndStatus stat, int count)
        {
            // When check fails, the status is overridden to NOT_CONTINUE, so no relaunch follows.
            if (!esvObj.check())
            {
                logger.Info(string.Format("停止が実行されているので監視終了時ステータスを{0}から「継続不可」に変更します", stat));
                stat = ESVRemoteObject.SurveillantEndStatus.NOT_CONTINUE;
            }

            string level;
            //ステータスの変更
            bool fforce = false;
            switch (stat)
            {
                case ESVRemoteObject.SurveillantEndStatus.NORMAL://正常終了
                    level = "正常";
                    break;
                case ESVRemoteObject.SurveillantEndStatus.ERROR_LIMIT://イベントログ取得エラー
                    level = "大量出力エラー";
                    // After a limit error the next run is launched with --force.
                    fforce = true;
                    break;
                case ESVRemoteObject.SurveillantEndStatus.ERROR_OTHER://ファイル書き出し時エラー
                    level = "その他エラー";
                    break;
                case ESVRemoteObject.SurveillantEndStatus.DISK_FULL://空き容量不足（監視の再開で再実行）
                case ESVRemoteObject.SurveillantEndStatus.NOT_CONTINUE://強制終了（停止以外）
                    // Disk-full and not-continue stop the monitor without relaunching;
                    // WatchProcess.Restart can resume later.
                    ProcessMonitor.Stop();
                    return;


                default:
                    level = "予期しないコード: " + stat.ToString();
                    break;
            }

            // Nothing ever sets this event; the wait below ends only when the token is cancelled.
            ManualResetEventSlim evt = new ManualResetEventSlim();

            // Created before the thread starts, so a start signal that arrives right away still
            // cancels the token this wait uses.
            tokenSource = new CancellationTokenSource();
            th = new Thread(new ParameterizedThreadStart(ExecESV));
            logger.DebugFormat("監視開始待ち [{0},{1}]", level, count);
            // The relaunch never passes a start date, only the force flag from the switch.
            ESVBean eb = new ESVBean() { IsForce = fforce };
            th.Start(eb);

            try
            {
                // Cancelling a token that is already cancelled makes Wait throw at once, so an
                // early StartSrv still releases this call.
                evt.Wait(tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                logger.DebugFormat("監視開始待ち終了");
            }
            finally
            {
                tokenSource.Dispose();
                // A fresh source is left in place, so later start signals cancel a token that
                // nobody waits on.
                tokenSource = new CancellationTokenSource();
            }
        }
        private CancellationTokenSource tokenSource = null;
        private void StartSrv(long pid)
        {
            // Null until the first EndESV runs, so start signals from the first launch are
            // ignored.
            if (tokenSource == null) return;

            tokenSource.Cancel();
        }

        /// <summary>
        /// A timer that polls the last launched surveillance process and, through the restart
        /// event, asks the outer class to relaunch it when it is gone or stuck.
        /// </summary>
        public class WatchProcess : TimerBase
        {
            private event ESVRemoteObject.EndSurveillantEventHandler OnRestartSurveillant;
            /// <summary>
            /// DateTime.MaxValue means "no failure in progress"; otherwise it holds the time the
            /// current run of failures began.
            /// </summary>
            private DateTime lastErr = DateTime.MaxValue;
            public WatchProcess(ESVRemoteObject.EndSurveillantEventHandler restart)
            {
                OnRestartSurveillant += restart;
                Status = EventSurveillantMonitorStatus.STOP;
            }
            /// <summary>
            /// Runs on each timer tick. When checkInterrupt throws InterupptException the tick ends
            /// quietly; other failures go to the error branch below.
            /// </summary>
            protected override void exec(object state)
            {
                try
                {
                    checkInterrupt();
                    if (last_exec_PID == -1) return;
                    // GetProcessById throws when no process has this PID, which sends the tick
                    // into the error branch.
                    var p = System.Diagnostics.Process.GetProcessById(last_exec_PID);
                    // Reaching here means the process was found, so the failure streak is reset.
                    lastErr = DateTime.MaxValue;
                    AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

                    // A wait limit of zero or less turns off the run-time check entirely.
                    if (setting.ESV_Wait_Limit_M > 0 && !p.HasExited)
                    {
                        if ((DateTime.Now - p.StartTime).TotalMinutes > setting.ESV_Wait_Limit_M)
                        {
                            // A forced run may legitimately run long, so it counts as stuck only
                            // when the temp files have stopped changing.
                            if (last_exec_force){
                                var dir = new DirectoryInfo(setting.Basic.Tmp_Dir);
                                FileInfo[] list = dir.GetFiles("tmp_*.tmp");
                                bool is_change = false;
                                try
                                {
                                    foreach (FileInfo f in list)
                                    {
                                        // Any tmp_*.tmp file written within the last three minutes
                                        // counts as progress.
                                        if ((DateTime.Now - f.LastWriteTime).TotalMinutes < 3)
                                        {
                                            is_change = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // An error while reading file times is treated as progress, so
                                    // no kill follows.
                                    is_change = true;
                                }
                                if (is_change)
                                {
                                    // Progress refreshes LastSuccess even though the process is
                                    // still running.
                                    AccumulateEventlog.getInstance().LastSuccess = DateTime.Now.Ticks;

                                }
                                else
                                {
                                    logger.Warn(string.Format("一時ファイルが3分以上更新されていません。プロセスがハングアップしたものと見做し強制的に再起動します:{0}, {1}",
                                                   p.Id, new DateTime(AccumulateEventlog.getInstance().LastSuccess).ToString("f")));
                                    try
                                    {
                                        // Uses the launcher manager's kill when it tracks this
                                        // PID; otherwise it kills the Process object directly.
                                        if (ApplicationManager.getInstance().isExecuting(p.Id))
                                        {
                                            ApplicationManager.getInstance().kill(p.Id);
                                        }
                                        else
                                        {
                                            if (!p.HasExited) p.Kill();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        logger.Warn(string.Format("プロセスの強制終了に失敗しました:{0}, {1}",
                                                   p.Id, new DateTime(AccumulateEventlog.getInstance().LastSuccess).ToString("f")));
                                    }
                                    // Cleared before the restart, so later ticks return early
                                    // until ExecESV records the new PID.
                                    last_exec_PID = -1;
                                    checkInterrupt();
                                    // Raises the restart event with ERROR_OTHER, which EndESV
                                    // handles as a relaunch without --force.
                                    this.OnRestartSurveillant(ESVRemoteObject.SurveillantEndStatus.ERROR_OTHER, AccumulateEventlog.count);
                                }
                            }else{
                                logger.Warn(string.Format("プロセスが3分以上稼働しているので強制的に再起動します:{0}, {1}",
                                               p.Id, new DateTime(AccumulateEventlog.getInstance().LastSuccess).ToString("f")));
                                try
                                {
                                    if (ApplicationManager.getInstance().isExecuting(p.Id))
                                    {
                                        ApplicationManager.getInstance().kill(p.Id);
                                    }
                                    else
                                    {
                                        if (!p.HasExited) p.Kill();
                                    }
                                }
                                catch (Exception)
                                {
                                    logger.Warn(string.Format("プロセスの強制終了に失敗しました:{0}, {1}",
                                               p.Id, new DateTime(AccumulateEventlog.getInstance().LastSuccess).ToString("f")));
                                }
                                last_exec_PID = -1;
                                checkInterrupt();
                                this.OnRestartSurveillant(ESVRemoteObject.SurveillantEndStatus.ERROR_OTHER, AccumulateEventlog.count);
                            }
                        }
                    }
                }
                catch (InterupptException)
                {
                    return;
                }
                catch (Exception)
                {
                    logger.Error("一時ファイル書き出しプロセスが検知できません：" + last_exec_PID);

                    if (lastErr.Equals(DateTime.MaxValue)) {
                        // Only the first failure of a streak is timestamped; later ticks compare
                        // against it.
                        lastErr = DateTime.Now;
                    }

                      //同じエラーを1分ごとに連続して出力してしまった場合のみプロセスを強制的に再起動する
                    if ((DateTime.Now - lastErr).TotalMinutes > 1)
                    {
                        // Reached only after failures that keep coming for over a minute; with the
                        // default 10-second ticks, that is about the seventh failing tick in a
                        // row.
                        try
                        {
                            logger.Error("一時ファイル書き出しプロセスを強制的に再起動します");
                            checkInterrupt();

                            var warn = new WarnObstacleManager(WarnObstacleJobType.EventSurveillant);
                            // Records warning code -1 and mails it before killing and relaunching.
                            warn.add(-1);
                            warn.sendMail();
                            try
                            {
                                // A kill failure here is swallowed so that the relaunch still goes
                                // ahead.
                                if (ApplicationManager.getInstance().isExecuting(last_exec_PID))
                                {
                                    ApplicationManager.getInstance().kill(last_exec_PID);
                                }
                            }
                            catch (Exception )
                            {
                            }
                            last_exec_PID = -1;
                            checkInterrupt();
                            this.OnRestartSurveillant(ESVRemoteObject.SurveillantEndStatus.ERROR_OTHER, AccumulateEventlog.count);
                        }
                        catch (InterupptException)
                        {
                            return;
                        }
                        catch (Exception eee)
                        {
                            logger.Error("一時ファイル書き出しプロセスの再起動に失敗しました：" + last_exec_PID, eee);
                        }
                    }
                }
            }
            public EventSurveillantMonitorStatus Status
            {
                get;
                private set;
            }
            /// <summary>
            /// The RUN check stops a second start while the timer is already running.
            /// </summary>
            public void Start(DateTime start , TimeSpan interval)
            {
                if(Status == EventSurveillantMonitorStatus.RUN) return;
                Status = EventSurveillantMonitorStatus.RUN;
                base.Start(start, interval);
            }
            public void Start()
            {
                // First tick comes 10 seconds from now, then every 10 seconds.
                Start(DateTime.Now.AddSeconds(10), new TimeSpan(0, 0, 10));
            }
            public void Start(int hour, int min)
            {
                if (Status == EventSurveillantMonitorStatus.RUN) return; 
                Status = EventSurveillantMonitorStatus.RUN;
                base.Start(hour, min);
            }
            /// <summary>
            /// Does nothing while running. Otherwise it clears warning code -4, relaunches through
            /// the restart event (which blocks until the start signal), and then starts the timer
            /// again.
            /// </summary>
            public void Restart()
            {
                if (Status == EventSurveillantMonitorStatus.RUN) return;
                WarnObstacleManager warn = new WarnObstacleManager(WarnObstacleJobType.EventSurveillant);
                warn.delete(-4);

                this.OnRestartSurveillant(ESVRemoteObject.SurveillantEndStatus.ERROR_OTHER, AccumulateEventlog.count);              
                Start();
            }
            public override void Stop()
            {
                // Stopping twice is a no-op; the status is set before the base timer is stopped.
                if (Status == EventSurveillantMonitorStatus.STOP) return;
                Status = EventSurveillantMonitorStatus.STOP;
                base.Stop();
            }
        }

    }
}
