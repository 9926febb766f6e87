/*
 * Runs one application server per viewer login. It reads the DB connection, host, timeout, user
 * and one-time password from the command line, connects back to the agent's IPC object, opens the
 * WCF services under the host plus its own process id, and prints HostOpen. It then polls the
 * agent every five seconds until the inactivity timeout passes or a call to the agent fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AppServer.diverge;
using Bravolia.Audit;
using Bravolia.Audit.Wcf;
using Common;

namespace AppServer
{
    /// <summary>
    /// アプリサーバ：ビューアのログインごとにエージェントが起動し、ビューアのWCFサービスを &lt;-h&gt;/&lt;pid&gt; で公開する。
    /// -s DB接続(DBSetting.ToPlaneString) -h ホスト -t 無操作タイムアウト[分] -l ユーザ -p ワンタイムパスワード -u エージェントのIPC -m [-d]
    /// 公開したら標準出力に HostOpen。無操作タイムアウトかエージェントが無くなったら終了する
    /// </summary>
    class Program
    {
        private static readonly ILogger logger = LogManager.GetLogger();

        static int Main(string[] args)
        {
            ConsoleParamList param = new ConsoleParamList();
            param.AddAll(args);
            LogManager.setConsole(param.isExist("-d"));
            VAuditWcfManagerApp manager = null;
            try
            {
                DBManagerBase.setConnectionStr(new DBSetting(param.Get("-s").Value).createConnectionStr());
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(dir, RootFolderSetting.AgentSettingFileName));
                WCFServiceLocal.remote = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(param.Get("-u").Value));
                // This first check makes an unreachable agent end the process with -1 before
                // anything is opened.
                WCFServiceLocal.remote.check();

                int timeout = int.Parse(param.Get("-t").Value);
                int pid = Process.GetCurrentProcess().Id;
                manager = new VAuditWcfManagerApp(typeof(WCFServiceLocal)) { UserName = param.Get("-l").Value, PassWd = param.Get("-p").Value };
                manager.setTimeOut(timeout, new CancellationTokenSource());
                // A trailing slash on -h is dropped first, so "<host>/" and "<host>" both give
                // "<host>/<pid>".
                manager.Open(param.Get("-h").Value.TrimEnd('/') + "/" + pid);
                Console.Out.WriteLine("HostOpen");
                // Flushed at once, since the launching process waits for this line.
                Console.Out.Flush();

                while (true)
                {
                    Thread.Sleep(5000);
                    DateTime checkedDate;
                    // The agent records, keyed by pid, when each session was last seen. Copying
                    // that time into the manager keeps the timeout counted from the latest viewer
                    // activity.
                    if (WCFServiceLocal.remote.lastCheckedDate.TryGetValue(pid, out checkedDate)) manager.updateLastAccess(checkedDate);
                    if (manager.isTimeOut()) break;
                    // Throws once the agent is gone, which leaves the loop through the catch with
                    // -1; Close runs in finally in both the timeout and the failure case.
                    WCFServiceLocal.remote.check();
                }
                logger.Info("無操作タイムアウトで終了します");
                return 0;
            }
            catch (Exception e)
            {
                logger.Error("アプリサーバを終了します", e);
                return -1;
            }
            finally
            {
                if (manager != null) manager.Close();
            }
        }
    }
}
