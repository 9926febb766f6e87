/*
 * Integration tests that run a copy of the agent, built from the test binaries, as a console
 * process against a throwaway database, and check its collection, login and shutdown. Each
 * instance creates its own temporary folder holding the install copy and an empty Security.xml,
 * and points the settings at the test DB and a free port. Dispose removes both the folder and the
 * DB. Start, Stop and Text manage the child process and its captured output, and Until polls
 * conditions. The app server helpers read the IPC address from the agent's log to launch an
 * application server beside it. Other test classes reuse these helpers through the internal
 * constructors and static methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Common;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// エージェントを Main からコンソールで起動する。インストールフォルダは bin/ の写し（inf, tmp, logs は空から）、
    /// DB は create-db で作った vaudit_ag_…、イベントログはテストのフォルダの Security.xml
    /// </summary>
    [Collection("DataRegister")]
    public partial class AgentTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        internal readonly DBSetting db;
        /// <summary>
        /// A new Guid per instance keeps parallel or repeated runs in separate folders.
        /// </summary>
        internal readonly string dir = Path.Combine(Path.GetTempPath(), "va-ag-" + Guid.NewGuid().ToString("N"));
        internal readonly string inst;

        public AgentTests() : this("vaudit_ag_")
        {
        }

        // 他のテストからも使う。prefix は作るDBの名前の頭
        internal AgentTests(string prefix) : this(DataRegisterTests.CreateDb(prefix))
        {
        }

        // db（ポートも）を使うエージェント
        internal AgentTests(DBSetting db)
        {
            this.db = db;
            inst = Path.Combine(dir, "inst");
            // inf, tmp and archive start empty, and only the top-level files of Bin are copied,
            // not its subfolders.
            foreach (string sub in new[] { "inf", "tmp", "archive" }) Directory.CreateDirectory(Path.Combine(inst, sub));
            foreach (string file in Directory.GetFiles(Bin)) File.Copy(file, Path.Combine(inst, Path.GetFileName(file)));
            // An empty file that the agent reads as its event log; tests append events to it.
            File.WriteAllText(Path.Combine(dir, "Security.xml"), "");

            // EventSurveillant は監視中にイベントが1件でも書かれたら書き出す（既定は1万件か1分）。ログインサービスは空いているポートで
            EditSetting(setting =>
            {
                setting.DB.Port = db.Port;
                setting.DB.Database = db.Database;
                setting.DB.User_id = db.User_id;
                setting.DB.planePassword = db.planePassword;
                setting.ESV_Exec_Limit = 0;
                setting.Basic.Tmp_Dir = Path.Combine(inst, "tmp");   // 読んだ既定値はこのテストの bin/tmp
                setting.Basic.Arc_Dir = Path.Combine(inst, "archive");
                // loginUrl is assigned inside the lambda, so it holds the same URL that was
                // written to the settings file.
                setting.Login_Url = loginUrl = "http://127.0.0.1:" + FreePort();
            });
        }

        // インストールフォルダの設定ファイルを読み、change で変えて書き戻す（書いた設定を返す）
        internal AgentSetting EditSetting(Action<AgentSetting> change)
        {
            // The file lives in the install copy, and edits made before Start are what the agent
            // loads in OnStart.
            var io = new XMLIO<AgentSetting>(Path.Combine(inst, RootFolderSetting.AgentSettingFileName));
            AgentSetting setting = io.Read();
            change(setting);
            io.Write(setting);
            return setting;
        }

        public void Dispose()
        {
            // The DB is dropped before the folder is deleted, so a failure in DropDb leaves the
            // folder behind.
            DataRegisterTests.DropDb(db);
            Directory.Delete(dir, true);
        }

        // インストールフォルダの写しから動いているプロセス（エージェント、EventSurveillant, DataRegister）
        private string[] Children()
        {
            // Each cmdline under /proc separates arguments with NUL, which is replaced by spaces
            // here. Entries without a readable cmdline, including processes that exit during the
            // scan, count as empty. Matching inst plus a slash finds only processes run from this
            // test's copy.
            return Directory.GetDirectories("/proc").Select(p => { try { return File.ReadAllText(Path.Combine(p, "cmdline")).Replace('\0', ' '); } catch (IOException) { return ""; } })
                .Where(c => c.Contains(inst + "/")).ToArray();
        }

        internal static bool Until(Func<bool> done, int seconds)
        {
            // done is evaluated before each deadline check, so it is tried at least once and once
            // more after the deadline passes. For example, 10 seconds allows about 21 tries at 500
            // ms apart.
            for (DateTime limit = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(500))
                if (DateTime.Now > limit) return false;
            return true;
        }

        internal string loginUrl;

        // Mono の設定フォルダ（~/.config の代わり：https の証明書 .mono/httplistener と信頼ストア .mono/new-certs）。null なら既定
        internal string ConfigHome;

        // エージェントを --console で起動する（標準出力・エラーは output へ）。user があればそのユーザで（runuser）
        internal Process Start(StringBuilder output, string user = null)
        {
            string exe = Path.Combine(inst, "VVAULTAUDITAgent.exe");
            // With a user, runuser starts mono explicitly as that user; without one, the exe path
            // itself is started.
            var info = user == null ? new ProcessStartInfo(exe, "--console") : new ProcessStartInfo("runuser", "-u " + user + " -- mono \"" + exe + "\" --console");
            info.UseShellExecute = false;
            // Standard input is redirected so Stop can send Enter; output and error go into the
            // same builder.
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            // Tells the agent which folder holds Security.xml.
            info.EnvironmentVariables["VVAULT_EVENTLOG_DIR"] = dir;
            if (ConfigHome != null) info.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            Process agent = new Process() { StartInfo = info };
            // These handlers run on reader threads, so every append here and every read in Text
            // locks the same builder.
            agent.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            agent.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            agent.Start();
            agent.BeginOutputReadLine();
            agent.BeginErrorReadLine();
            return agent;
        }

        // 読み取りのスレッドが書き足している出力
        internal static string Text(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        // Enter で停止する
        internal static void Stop(Process agent, StringBuilder output)
        {
            agent.StandardInput.WriteLine();
            // The process is killed before the assert, so a hung agent does not outlive a failed
            // test.
            bool stopped = agent.WaitForExit(60000);
            if (!stopped) agent.Kill();
            Assert.True(stopped, "agent did not stop\n" + Text(output));
            agent.Dispose();
        }

        [Fact]
        public void EventsAppendedToSecurityLogBecomeRowsAndStopLeavesNoChild()
        {
            var output = new StringBuilder();
            Process agent = Start(output);
            try
            {
                string log = Path.Combine(dir, "Security.xml");
                // Two events are written before the agent starts watching: a logon 4624 with
                // record id 1 and a share access 5145 with record id 2.
                File.AppendAllText(log, EventSurveillantTests.Event(1, 4624, 1, EventSurveillantTests.LogonData) + EventSurveillantTests.Event(2, 5145, 2, CommonAuditTests.ShareData));
                long logoff = 3;
                // The share table name carries a weekly suffix, computed from the event time
                // converted to local time with Sunday as the first day.
                string week = QueryEventLogTable.createTableNumber(new DateTime(2026, 12, 7, 1, 2, 2, DateTimeKind.Utc).ToLocalTime(), DayOfWeek.Sunday).ToString();
                string rows = null;
                bool loaded = Until(() =>
                {
                    try
                    {
                        // Each string_agg gives one comma-separated list of id|address per table,
                        // and both tables are read in a single query.
                        rows = string.Join(";", DataRegisterTests.Query(db, "select (select string_agg(event_record_id || '|' || ip_address, ',') from win_logon), "
                            + "(select string_agg(event_record_id || '|' || ip_address, ',') from audit_share_" + week + ")"));
                    }
                    catch (FailDBControleException e)
                    {
                        rows = e.Message;   // 週のテーブルがまだ無い
                    }
                    if (rows == "1|192.168.10.5|2|192.168.10.5（PC01）") return true;
                    // 監視を始める前に書いたイベントは次の書き出しまで残るので、取り込まれないログオフ（4634）で監視を終わらせる
                    File.AppendAllText(log, EventSurveillantTests.Event(logoff++, 4634, 3, new[] { "S-1-5-21-1-2-3-1001" }));
                    // Reached after each miss; the 4634 just appended takes the next record id,
                    // counting up from 3.
                    return false;
                }, 60);
                Assert.True(loaded, rows + "\n" + Text(output));
            }
            finally
            {
                Stop(agent, output);
            }
            // After Stop, up to 10 seconds are allowed for the EventSurveillant and DataRegister
            // copies to exit as well.
            Assert.True(Until(() => Children().Length == 0, 10), string.Join("\n", Children()));
        }

        [Fact]
        public void LoginChecksAccountAndVersionAndAppServerNeedsOneTimePassword()
        {
            CommonTests.WithUser((user, password) =>
            {
                var output = new StringBuilder();
                Process agent = Start(output);
                try
                {
                    var factory = new ChannelFactory<AgentService.MA.LoginCtrl>(new BasicHttpBinding(), loginUrl + "/Login");
                    AgentService.MA.LoginCtrl login = null;
                    string version = null;
                    // A CommunicationException means the login service is not listening yet, so
                    // the channel is recreated until getVersion answers or 30 seconds pass.
                    Assert.True(Until(() => { try { login = factory.CreateChannel(); version = login.getVersion(); return true; } catch (CommunicationException) { return false; } }, 30), Text(output));
                    int[] current = version.Split('.').Select(int.Parse).ToArray();

                    // A wrong password gives null rather than a fault.
                    Assert.Null(login.login2(user, "wrong", current));
                    var old = Assert.Throws<FaultException<AgentService.MA.ErrorInfo>>(() => login.login2(user, password, new[] { current[0], current[1] - 1, 0, 0 }));
                    Assert.Contains("未満のクライアントからは接続できません", old.Message);
                    // エージェントが起動したアプリサーバはこのポートを共有できずに終わるが、ログインは待ち続けない
                    AgentService.MA.AppSrvAccessInfo app = login.login2(user, password, current);
                    Assert.True(app.Id > 0 && !string.IsNullOrEmpty(app.Onetime_Passwd), Text(output));
                    login.logout(app);

                    // アプリサーバを自分のポートで起動し、ワンタイムパスワードで呼ぶ
                    WithAppServer(output, user, url =>
                    {
                        var binding = Common.http.ServiceUtil.CreateBind("WarnObstacle", TimeSpan.FromSeconds(30), false, true);
                        // WithAppServer starts the server with otp-1, so the same server accepts
                        // otp-1 and rejects otp-2.
                        foreach (string otp in new[] { "otp-1", "otp-2" })
                        {
                            var client = new AppServer.diverge.WarnObstacleCtrlClient(binding, new EndpointAddress(url + "WarnObstacle"));
                            client.ClientCredentials.UserName.UserName = user;
                            client.ClientCredentials.UserName.Password = otp;
                            if (otp == "otp-1") Assert.NotNull(client.getWarnObstacleList(null, true));
                            else Assert.ThrowsAny<Exception>(() => client.getWarnObstacleList(null, true));
                        }
                    });
                }
                finally
                {
                    Stop(agent, output);
                }
            });
        }

        // エージェントのログが名指す IPC に、アプリサーバを自分のポートで起動して HostOpen を待つ（url は <host>/<pid>/）
        internal ApplicationLauncher StartAppServer(StringBuilder output, string user, string otp, out string url)
        {
            string ipc = Ipc(output);
            string host = "http://127.0.0.1:" + FreePort();
            var app = new ApplicationLauncher(Path.Combine(inst, "VVAULTAUDITAppServer.exe")) { IsConsoleRead = true };
            var opened = new ManualResetEventSlim();
            app.ConsoleMessageReceived += (proc, message, isError) => { if (message.StartsWith("HostOpen")) opened.Set(); };
            // -t 1 gives a one-minute inactivity timeout, and -u is the agent's IPC address read
            // from its log.
            app.start(string.Format("-s \"{0}\" -h \"{1}\" -t 1 -l \"{2}\" -p {3} -u {4} -m", db.ToPlaneString(), host, user, otp, ipc));
            // On timeout the app server is stopped before the assert fails, so no process is left
            // running.
            if (!opened.Wait(30000)) app.stop();
            Assert.True(opened.IsSet, "no HostOpen\n" + Text(output));
            // ProcessId is the pid the app server appended to its host, giving "<host>/<pid>/".
            url = host + "/" + app.ProcessId + "/";
            return app;
        }

        // エージェントのログに出るアプリサーバ用のIPCオブジェクト
        internal static string Ipc(StringBuilder output)
        {
            string ipc = null;
            // Groups[1].Value is empty while the line is not yet in the output, so this waits up
            // to 10 seconds for it. The capture stops at the first whitespace.
            Assert.True(Until(() => (ipc = Regex.Match(Text(output), @"アプリサーバ用IPC：(\S+)").Groups[1].Value) != "", 10), Text(output));
            return ipc;
        }

        // 動いているエージェントへアプリサーバを自分のポートで起動し（ワンタイムパスワード otp-1）、公開したら call(<host>/<pid>/)
        internal void WithAppServer(StringBuilder output, string user, Action<string> call)
        {
            string url;
            using (var app = StartAppServer(output, user, "otp-1", out url))
            {
                try
                {
                    call(url);
                }
                finally
                {
                    app.stop();
                }
            }
        }

        // アプリサーバ（url は <host>/<pid>/）の endpoint を呼ぶ 007 の生成済みクライアント（viewer とワンタイムパスワード otp で）
        internal static C Client<C, I>(string url, string endpoint, string otp) where C : ClientBase<I> where I : class
        {
            // Activator needs the generated client type to have a (Binding, EndpointAddress)
            // constructor.
            var client = (C)Activator.CreateInstance(typeof(C), Common.http.ServiceUtil.CreateBind(endpoint, TimeSpan.FromSeconds(30), false, true),
                new EndpointAddress(url + endpoint));
            client.ClientCredentials.UserName.UserName = "viewer";
            client.ClientCredentials.UserName.Password = otp;
            return client;
        }

        // エージェントの内部のジョブ（AgentService.job.<name> の getInstance）のメソッドを呼ぶ
        internal static object Job(string name, string method, params object[] args)
        {
            Type type = typeof(AgentService.VVAULTAUDITAgent).Assembly.GetType("AgentService.job." + name, true);
            object job = type.GetMethod("getInstance").Invoke(null, null);
            // getInstance is called as a static method with no arguments. The target method may be
            // public or non-public but must be an instance method, and an unknown type name
            // throws.
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(job, args);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // the agent or app server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
