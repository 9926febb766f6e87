/*
 * Periodically runs the group-export executable found in ExeDir, passing it the Group.ves path,
 * and kills it if it runs one minute less than the interval. Start loads the existing group file
 * to decide whether the first run is immediate and enforces a minimum interval of 2 minutes. exec
 * launches the process, forwards its console output to the root logger, reloads the file and
 * records success or failure through WarnObstacleManager. Stop kills the last launched process
 * before stopping the timer.
 */
using System;
using Bravolia.Audit;
using Common;
using System.IO;
using System.Diagnostics;

namespace AgentService.job.periodic
{
    /// <summary>
    /// グループ情報を、VVAULTAUDITOutputGroups.exe　を起動して取得する。<br />
    /// 作業がタイムアウトしたら、VVAULTAUDITOutputGroups.exeを終了させる。<br />
    /// シングルトンとして動作する。
    /// </summary>
    class ReloadGroupMap : TimerBase
    {
        /// <summary>
        /// ログ
        /// </summary>
        private static ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// ルートログ
        /// </summary>
        private static ILogger rootlogger = LogManager.GetRootLogger();

        /// <summary>
        /// グループ情報を取得する実行ファイルの名称
        /// </summary>
        private const string EXE_GROUP = "VVAULTAUDITOutputGroups.exe";

        /// <summary>
        /// ExeDir
        /// </summary>
        public string ExeDir = null;

        /// <summary>
        /// 現在の実行プロセスID
        /// </summary>
        private int? CurrentPID = null;

        /// <summary>
        /// プライベートコンストラクタ
        /// </summary>
        private ReloadGroupMap()
            : base()
        { }

        /// <summary>
        /// シングルトン　インスタンス
        /// </summary>
        private static ReloadGroupMap instance = null;

        /// <summary>
        /// インスタンスを返します。<br/>
        /// TimerBaseでインスタンスの生成が行われていなければ無条件で生成されます
        /// </summary>
        /// <returns>ReloadGroupMapインスタンス</returns>
        public static ReloadGroupMap getInstance()
        {
            if (ReloadGroupMap.instance == null) ReloadGroupMap.instance = new ReloadGroupMap();

            return ReloadGroupMap.instance;
        }

        /// <summary>
        /// スケジュール実行を開始します
        /// </summary>
        public void Start(string exeDir, AgentSetting setting)
        {
            ExeDir = exeDir;
            // The current group file is loaded only to see whether it holds any entries.
            UserGroupMap ugmap = Common.SettingManager.getInstance().loadSettingFile<UserGroupMap>(Path.Combine(InfFolderSetting.FolderPath, "Group.ves"));

            // The minimum of 2 keeps the process timeout in exec, which is the interval minus one
            // minute, at one minute or more.
            if (setting.Get_Group_Interval_M < 2)
            {
                logger.Warn("Get_Group_Interval_Mに2未満の数値を指定するとグループ情報取得が正常に行われなくなります。2が指定されたものとして運用開始します。");
                setting.Get_Group_Interval_M = 2;
            }

            // An empty group map starts the first run immediately; otherwise the first run waits
            // one full interval.
            TimeSpan span = ugmap.UGMap.Count == 0 ? TimeSpan.Zero : new TimeSpan(0, setting.Get_Group_Interval_M, 0);
            base.Start(DateTime.Now.Add(span), new TimeSpan(0, setting.Get_Group_Interval_M, 0));
        }

        /// <summary>
        /// グループ情報を取得します。
        /// </summary>
        protected override void exec(object state)
        {
            // The manager tracks warnings for the user-group job: cleared on success, added on
            // failure and mailed at the end.
            WarnObstacleManager wom = new WarnObstacleManager(WarnObstacleJobType.UserBelongGroup);
            try
            {
                string grouppath = Path.Combine(InfFolderSetting.FolderPath, "Group.ves");

                //VVAULTAUDITOutputGroups.exeを起動する。
                using (ApplicationLauncher al1 = ApplicationManager.getInstance().createLauncher(Path.Combine(this.ExeDir, ReloadGroupMap.EXE_GROUP)))
                {
                    // Console reading is enabled so that the handler below receives the process
                    // output line by line.
                    al1.IsConsoleRead = true;
                    // Messages on the error stream are logged as errors and all other output as
                    // info, each tagged with the process ID.
                    al1.ConsoleMessageReceived += (ApplicationLauncher proc, string message, bool isError) =>
                        {
                            if (isError)
                            {
                                rootlogger.ErrorFormat("GroupList({0}) {1}",al1.ProcessId, message);
                            }
                            else
                            {
                                rootlogger.InfoFormat("GroupList({0}) {1}", al1.ProcessId, message);
                            }
                        };

                    //引数にファイルパスを渡す。
                    al1.start(string.Format("-p \"{0}\"", grouppath));
                    // Remembered so that Stop can kill a process that is still running.
                    CurrentPID = al1.ProcessId;

                    // The wait below uses the interval minus one minute in milliseconds; for
                    // example, 5 minutes gives 240000, so a run ends before the next one is due.
                    AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();

                    //プロセス終了まで待つ
                    if (!al1.waitForExit((setting.Get_Group_Interval_M - 1) * 60 * 1000))
                    {
                        //VVAULTAUDITOutputGroups.exeのプロセスを終了させる。
                        ApplicationManager.getInstance().kill(al1.ProcessId);

                        // After the kill, an interruption is reported as such rather than as a
                        // timeout error.
                        base.checkInterrupt();
                        throw new Exception("グループ一覧取得プロセスがタイムアウトしました");
                    }

                }

                // An interruption after the process exits skips reloading the file.
                base.checkInterrupt();

                // Reloads the file written by the process; any load failure goes to the error
                // handler and is recorded as a warning.
                UserGroupMap nugmap = Common.SettingManager.getInstance().loadSettingFile<UserGroupMap>(grouppath);
                // A successful run clears the recorded warning for this job, and a failure adds
                // one with -1.
                wom.delete();
            }
            catch (InterupptException)
            {
                logger.Debug("グループ情報の取得を中断しました");
            }
            catch (Exception e)
            {
                logger.Error("グループ情報の取得に失敗しました", e);
                wom.add(-1);
            }

            // Reached on every path, including interruption, after the warning state has been
            // updated.
            wom.sendMail(null, null);
        }

        /// <summary>
        /// グループ取得ルーチンを止めます
        /// </summary>
        public override void Stop()
        {
            // The child process is killed before the timer stops, so an export in progress does
            // not outlive Stop.
            if (CurrentPID.HasValue) ApplicationManager.getInstance().kill(CurrentPID.Value);

            base.Stop();
        }
    }
}
