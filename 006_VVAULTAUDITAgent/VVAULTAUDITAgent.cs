/*
 * Hosts the agent process. Main chooses between running under the service host and a console mode
 * that waits for Enter, end of standard input, or a termination signal. OnStart loads every
 * setting file into the shared SettingManager and sets the DB connection before any job starts. It
 * then starts the license checker, the DB jobs and the periodic jobs, opens the viewer login
 * service, and finally launches event log collection. OnStop undoes this in reverse, so jobs
 * started later stop first.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Common;
using Bravolia.Audit;
using AgentService.job;
using AgentService.job.periodic;
using AgentService.job.periodic.support;
using AgentService.license;
using AgentService.Restoration;
using AgentService.wcf;

namespace AgentService
{
    /// <summary>
    /// エージェントのサービス。ジョブを依存の順に開始し、逆の順に止める
    /// </summary>
    public class VVAULTAUDITAgent : ServiceBase
    {
        private static ILogger logger = LogManager.GetLogger();
        private static readonly string ExeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public VVAULTAUDITAgent()
        {
            ServiceName = "VVAULTAUDITAgent";
        }

        /// <summary>
        /// サービスとして（mono-service）、または --console でコンソールから実行する。
        /// コンソールでは Enter、標準入力の終了、SIGTERM、SIGINT で停止する
        /// </summary>
        static void Main(string[] args)
        {
            var cpl = new ConsoleParamList();
            cpl.AddAll(args);
            var agent = new VVAULTAUDITAgent();
            // Service mode is chosen only when the process is non-interactive and --console is
            // absent; either condition alone leads to console mode.
            if (!Environment.UserInteractive && !cpl.isExist("--console"))
            {
                ServiceBase.Run(agent);
                return;
            }
            agent.OnStart(args);
            var stop = new ManualResetEvent(false);
            // Console.ReadLine returns on Enter and also returns null at end of input, so a closed
            // stdin stops the agent too. Both watcher threads are background threads, so the one
            // that never fires does not keep the process alive.
            new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) }); stop.Set(); }) { IsBackground = true }.Start();
            // Blocks until whichever watcher fires first; OnStop then runs on this main thread.
            stop.WaitOne();
            agent.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            // ConfigureAndWatch reloads the log4net configuration whenever that file changes while
            // the agent runs.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(ExeDir, RootFolderSetting.AgentLogSettingFileName)));
            logger.Info("サービスを開始します");

            // 設定（各ジョブが getSetting で読む）と DB の接続先
            SettingManager sm = SettingManager.getInstance();
            // Only the AgentSetting return value is kept here. The jobs read the others back
            // through getSetting, so all four loads must come before any Start call.
            AgentSetting setting = sm.loadSettingFile<AgentSetting>(Path.Combine(ExeDir, RootFolderSetting.AgentSettingFileName));
            sm.loadSettingFile<MASetting>(Path.Combine(ExeDir, RootFolderSetting.MAServersFileName));
            sm.loadSettingFile<RestorationSetting>(Path.Combine(ExeDir, RootFolderSetting.RestorationFileName));
            sm.loadSettingFile<UserGroupMap>(Path.Combine(InfFolderSetting.FolderPath, InfFolderSetting.UserBelongGroupFileName));
            // Set before any job starts, since every later step may open the database.
            DBManagerBase.setConnectionStr(setting.DB.createConnectionStr());

            // ライセンス（読めなければライセンスで制限される機能は動かないまま、収集は続ける）
            try
            {
                LicenseManager.setDirPath(ExeDir);
            }
            catch (Exception e)
            {
                logger.Error("ライセンスを読み込めません", e);
            }
            // Started even when the license could not be read.
            LicenseChecker.getInstance().Start();

            // 他のジョブから呼ばれるもの
            AccumulateEventlog eventlog = AccumulateEventlog.getInstance(ExeDir);
            // Init runs here, well before the Start further down, so the batch is already set up
            // for the jobs started in between.
            DataRegisterBatch.getInstance().Init(ExeDir, setting);

            // DB のジョブ（インデックス破損の復旧を先に）
            DropAllPgrn.getInstance().Start();
            CreatePgrnIndex.getInstance().Start();
            RestoreTableBatch.getInstance().Start();
            BackUpTableBatch.getInstance().Start();
            ExtracteCSV.getInstance().Start();
            // MonitoringDetect runs only when DBRegDelayMode is None; with any other delay mode it
            // is not started.
            if (setting.Basic.DBRegDelayMode == PerformanceDelayMode.None) MonitoringDetect.getInstance().Start();
            DataRegisterBatch.getInstance().Start();

            // 定期ジョブ
            ReloadGroupMap.getInstance().Start(ExeDir, setting);
            EnvCheck.getInstance().Start();
            DairyReport.getInstance().Start();
            MAConnect.getInstance().Start();
            MonitoringDetectReporter.getInstance().Start();
            LogImportChecker.getInstance().Start();
            SettingOutputter.getInstance().Start();
            AttackDetection.getInstance().Start();
            MaintenanceLogTable.getInstance().Start();

            // ビューアのログイン（アプリサーバから上のジョブを操作する）
            WcfPermanentManager.ExeDir = ExeDir;
            // Opened only after every job has started, so requests arriving through the login
            // service find the jobs running.
            WcfPermanentManager.getInstance().Open(setting.Login_Url);

            // イベントログの収集（EventSurveillant を起動し、終了ごとに DataRegisterBatch へ通知）
            eventlog.ExecSurveillant();
        }

        protected override void OnStop()
        {
            logger.Info("サービスを停止します");
            // The login service closes first so that no new viewer requests reach jobs that are
            // about to stop. The event log collector is then forced to exit before the jobs that
            // consume its output stop.
            WcfPermanentManager.getInstance().Close();
            AccumulateEventlog.getInstance().ForceExit();

            MaintenanceLogTable.getInstance().Stop();
            AttackDetection.getInstance().Stop();
            SettingOutputter.getInstance().Stop();
            LogImportChecker.getInstance().Stop();
            MonitoringDetectReporter.getInstance().Stop();
            // Logging out of every managed agent happens while MAConnect is still running, before
            // its timer stops.
            MAConnect.getInstance().logoutAll();
            MAConnect.getInstance().Stop();
            DairyReport.getInstance().Stop();
            EnvCheck.getInstance().Stop();
            ReloadGroupMap.getInstance().Stop();

            DataRegisterBatch.getInstance().Stop();
            MonitoringDetect.getInstance().Stop();
            ExtracteCSV.getInstance().Stop();
            BackUpTableBatch.getInstance().Stop();
            RestoreTableBatch.getInstance().Stop();
            CreatePgrnIndex.getInstance().Stop();
            DropAllPgrn.getInstance().Stop();
            // Stopped last, mirroring its start before every other job.
            LicenseChecker.getInstance().Stop();
            logger.Info("サービスを停止しました");
        }
    }
}
