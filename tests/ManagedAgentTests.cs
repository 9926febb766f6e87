/*
 * Runs two agents on this machine, A and B, and checks that A logs in to B as a managed server
 * over HTTPS. It also checks how A stores and reports B's state. The class fixture Running creates
 * a temporary OS user and a self-signed localhost certificate that B serves and A trusts. It
 * writes A's managed-server list with B under a correct and a wrong password, then starts B and A.
 * Tests reach A through the app server's WCF services, through A's login service and through IPC
 * remote objects. Because one test restarts A through StopA and StartA, the fixture's agents and
 * fields are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using Bravolia.Audit;
using Bravolia.Audit.Wcf;
using Common;
using Common.wcf;
using Mono.Security.Authenticode;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 管理対象サーバ：エージェント A の VVAULTAUDITMAServers.config に、この機械の2つ目のエージェント B（自分のフォルダ・ポート・DB、
    /// ログインサービスは https://localhost:port）を入れて、両方を起動から動かす。B の証明書はテストで作る自己署名（CN=localhost）：
    /// Mono は XDG_CONFIG_HOME/.mono/httplistener/&lt;port&gt;.cer と .pvk を読み、A は同じフォルダの信頼ストア（cert-sync --user）で B を確かめる
    /// </summary>
    [Collection("DataRegister")]
    public class ManagedAgentTests : IClassFixture<ManagedAgentTests.Running>
    {
        /// <summary>
        /// The constructor's order matters. The OS user must exist before B checks logins, the
        /// certificate files and trust store must exist before B starts, and B must be running
        /// before A starts logging in to it.
        /// </summary>
        public class Running : IDisposable
        {
            /// <summary>
            /// a holds the managed-server list; b is the agent listed in it.
            /// </summary>
            internal readonly AgentTests a, b;
            /// <summary>
            /// Each agent's console output is collected here and appended to failure messages.
            /// outputA is cleared on each StartA.
            /// </summary>
            internal readonly StringBuilder outputA = new StringBuilder(), outputB = new StringBuilder();
            /// <summary>
            /// An 8-hex-digit suffix keeps the OS user name unique. The same password goes into A's
            /// list entry and into the direct login in ViewerLogsInToA.
            /// </summary>
            internal readonly string user = "vatest" + Guid.NewGuid().ToString("N").Substring(0, 8), password = "Pa55-word";
            internal readonly string maConfig;
            internal Process agentA, agentB;
            internal ApplicationLauncher app;
            internal string url;
            internal AppSrvRemoteObject remoteA, remoteB;

            public Running()
            {
                // useradd -M creates no home directory. Dispose removes the user with userdel.
                CommonTests.run("useradd", "-M " + user);
                CommonTests.run("sh", "-c \"echo '" + user + ":" + password + "' | chpasswd\"");
                a = new AgentTests("vaudit_ma_");
                b = new AgentTests("vaudit_ma_");
                try
                {
                    // B のログインサービスは https：そのポートの証明書と、A が信頼するストア
                    string config = Path.Combine(a.dir, "config");
                    // The same port appears in B's login URL, in the .cer and .pvk file names, and
                    // in the access point A stores.
                    int port = AgentTests.FreePort();
                    string listener = Path.Combine(config, ".mono", "httplistener");
                    Directory.CreateDirectory(listener);
                    string pem = Path.Combine(a.dir, "cert.pem"), key = Path.Combine(a.dir, "key.pem");
                    string cer = Path.Combine(listener, port + ".cer"), pvk = Path.Combine(listener, port + ".pvk");
                    // Mono の HttpListener（btls）は RSA 鍵のおよそ30に1つを使えない（秘密鍵の値を全長に 0 で詰めると DER の整数が最短でなくなる鍵）：
                    // 証明書を鍵の無いまま持ち、https の接続をすべて閉じる。リスナーと同じ読み方で鍵が付くまで鍵を作り直す
                    int tries = 0;
                    // Each round writes a new PEM key and certificate, a DER copy named <port>.cer
                    // and an unencrypted PVK named <port>.pvk.
                    do
                    {
                        Run(config, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout " + key + " -out " + pem);
                        Run(config, "openssl", "x509 -in " + pem + " -outform DER -out " + cer);
                        Run(config, "openssl", "rsa -in " + key + " -outform PVK -pvk-none -out " + pvk);
                    }
                    while (!new X509Certificate2(cer).CopyWithPrivateKey(PrivateKey.CreateFromFile(pvk).RSA).HasPrivateKey && ++tries < 5);
                    // cert-sync --user puts the PEM into the per-user store under XDG_CONFIG_HOME
                    // so A accepts B's certificate.
                    Run(config, "cert-sync", "--quiet --user " + pem);
                    a.ConfigHome = b.ConfigHome = config;
                    // B's login URL uses localhost, matching the certificate's CN and
                    // subjectAltName.
                    b.EditSetting(setting => setting.Login_Url = "https://localhost:" + port);

                    // A の管理対象：B（正しいパスワード）と B（誤ったパスワード）。保存はコードと同じ（MASetting.add の後に XML へ）
                    var ma = new MASetting();
                    // Both entries point at the same B and user. Only the password differs, so one
                    // entry should reach Connected and the other an account error.
                    var right = new ManagedAgentServer { ServerName = "agent-b", ServerAccessPoint = "localhost:" + port, UserName = user };
                    right.UserPassWord = password;
                    var wrong = new ManagedAgentServer { ServerName = "agent-b-typo", ServerAccessPoint = "localhost:" + port, UserName = user };
                    wrong.UserPassWord = "wrong";
                    ma.add(new List<ManagedAgentServer> { right, wrong });
                    // The list is written into A's install folder before A starts. Tests read this
                    // file again to see what A saved.
                    maConfig = Path.Combine(a.inst, RootFolderSetting.MAServersFileName);
                    new XMLIO<MASetting>(maConfig).Write(ma);

                    // B starts before A. Its IPC address is parsed from its output, and remoteB
                    // lets tests ask B directly.
                    agentB = b.Start(outputB);
                    remoteB = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(AgentTests.Ipc(outputB)));
                    StartA();
                }
                catch
                {
                    // Any setup failure tears down what was already started, including the OS
                    // user, before rethrowing. This is why Dispose checks each field for null.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Runs a tool with XDG_CONFIG_HOME set. It reads both streams to the end before
            /// waiting, then fails with the command line and its output unless the exit code is 0.
            /// </summary>
            private static void Run(string config, string exe, string args)
            {
                var info = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                info.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
                using (Process p = Process.Start(info))
                {
                    string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.True(p.ExitCode == 0, exe + " " + args + "\n" + err);
                }
            }

            // A とそのアプリサーバ（ビューア）を起動する
            internal void StartA()
            {
                // The builder is cleared under its lock so the IPC address parsed next and any
                // later failure message come only from this start.
                lock (outputA) outputA.Clear();
                agentA = a.Start(outputA);
                // The app server accepts user "viewer" with one-time password "otp-v", which
                // Viewer() relies on. url is that server's base address.
                app = a.StartAppServer(outputA, "viewer", "otp-v", out url);
                remoteA = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(AgentTests.Ipc(outputA)));
            }

            internal void StopA()
            {
                // Fields are set to null after stopping, so repeated StopA calls (a test's
                // restart, then Dispose) do nothing the second time.
                if (app != null) app.stop();
                app = null;
                if (agentA != null) AgentTests.Stop(agentA, outputA);
                agentA = null;
            }

            public void Dispose()
            {
                StopA();
                // B stops after A. The agents' own cleanup runs next, and the OS user is removed
                // last.
                if (agentB != null) AgentTests.Stop(agentB, outputB);
                if (a != null) a.Dispose();
                if (b != null) b.Dispose();
                CommonTests.run("userdel", user);
            }
        }

        private readonly Running running;

        public ManagedAgentTests(Running running)
        {
            this.running = running;
        }

        // アプリサーバの ManagedAgentServer（ビューアの利用者とワンタイムパスワードで）
        private ManagedAgentServerCtrl Viewer()
        {
            // Opens a new channel to the app server's ManagedAgentServer endpoint on each call,
            // authenticated as the viewer.
            var factory = new ChannelFactory<ManagedAgentServerCtrl>(Common.http.ServiceUtil.CreateBind("ManagedAgentServer", TimeSpan.FromSeconds(30), false, true),
                new EndpointAddress(running.url + "ManagedAgentServer"));
            factory.Credentials.UserName.UserName = "viewer";
            factory.Credentials.UserName.Password = "otp-v";
            return factory.CreateChannel();
        }

        // ビューアが A にログインすると、A の MAConnect が管理対象の全サーバへログインする
        private void ViewerLogsInToA()
        {
            // Logs in over plain BasicHttpBinding. The version string is split on dots into
            // integers (e.g. "1.2.3" becomes {1, 2, 3}) and sent back to login2, which must return
            // a non-null result.
            var login = new ChannelFactory<AgentService.MA.LoginCtrl>(new BasicHttpBinding(), running.a.loginUrl + "/Login").CreateChannel();
            int[] version = login.getVersion().Split('.').Select(int.Parse).ToArray();
            Assert.NotNull(login.login2(running.user, running.password, version));
        }

        // A が持つ管理対象サーバの状態（getManagedAgentServerInfoList がライセンスの確認の後ろで返す一覧）
        private ManagedAgentServerInfo Stored(string name, ManagedAgentServerStatus status)
        {
            // info is assigned inside the predicate so the failure message can show the last
            // status and error message. Single throws if the name is missing from A's list.
            ManagedAgentServerInfo info = null;
            bool reached = AgentTests.Until(() => (info = running.remoteA.getAllMAServers().Single(s => s.ServerName == name)).ServerStatus == status, 30);
            Assert.True(reached, name + ": " + info.ServerStatus + " " + info.ErrorMessage + "\n" + AgentTests.Text(running.outputA) + "\nB:\n" + AgentTests.Text(running.outputB));
            return info;
        }

        [Fact]
        public void StoredAgentIsLoggedInOverHttpsWithItsStateAndCounts()
        {
            ViewerLogsInToA();
            // B's correct entry must reach Connected with a positive session id.
            ManagedAgentServerInfo info = Stored("agent-b", ManagedAgentServerStatus.Connected);
            Assert.True(info.getData().SessionID > 0);

            // 件数とバージョンは B の check の答え（B の getLocalServerInfo）。ライセンスを読めない B は答えず（fault）、A の値は既定のまま
            ManagedAgentServerInfo self = null;
            // B's own summary may be refused with a fault. Then self stays null and A must still
            // hold the defaults, which format as "0|0|".
            try
            {
                self = running.remoteB.getMAServer(null);
            }
            catch (Exception)
            {
            }
            // Both sides are formatted the same way. If B reports 2 warnings, 0 errors and version
            // {1, 0}, both strings must read "2|0|1.0".
            Assert.Equal(self == null ? "0|0|" : self.WarningNumber + "|" + self.ErrorNumber + "|" + string.Join(".", self.ServerVersion),
                info.WarningNumber + "|" + info.ErrorNumber + "|" + (info.ServerVersion == null ? "" : string.Join(".", info.ServerVersion)));

            // ビューアの一覧はライセンスを確かめる：ライセンスが無いと B を見せない
            List<ManagedAgentServerInfo> shown = null;
            // A FaultException<ErrorInfo> leaves shown null, which also counts as B not being
            // shown.
            try
            {
                shown = Viewer().getManagedAgentServerInfoList();
            }
            catch (FaultException<ErrorInfo>)
            {
            }
            Assert.True(shown == null || shown.All(s => s.ServerName != "agent-b"));

            // ビューアは1件を読み直して受け取れる（ReloadManagedAgentServerInfo は A の checkMAServer の答え）
            Assert.Equal("agent-b", Viewer().ReloadManagedAgentServerInfo(info.ServerID).ServerName);
        }

        [Fact]
        public void WrongPasswordGivesAccountErrorAndChangedPasswordLogsInAgain()
        {
            ViewerLogsInToA();
            // The wrong-password entry must settle on AccountNameOrPasswordInputMiss.
            ManagedAgentServerInfo typo = Stored("agent-b-typo", ManagedAgentServerStatus.AccountNameOrPasswordInputMiss);

            // パスワードを直すと（MASetting.update がアクセス情報の変化を見て）A がログインし直す
            ManagedAgentServer changed = typo.getData();
            // The corrected password goes through the viewer's update call. A must then reach
            // Connected for this entry and write the new password to the config file.
            changed.UserPassWord = running.password;
            Viewer().updateManagedAgentServer(new List<ManagedAgentServer> { changed });
            Stored("agent-b-typo", ManagedAgentServerStatus.Connected);
            Assert.Equal(running.password, new XMLIO<MASetting>(running.maConfig).Read().Settings.Single(s => s.ServerName == "agent-b-typo").UserPassWord);
        }

        [Fact]
        public void AddIsRefusedWithoutLicenceAndStoredServersAreListedAfterRestart()
        {
            // The file text is compared after the refused add, so any write during the refusal
            // fails the test.
            string before = File.ReadAllText(running.maConfig);
            // Port 1 is used for agent-c. Only its presence in the list is checked afterwards.
            var added = new ManagedAgentServer { ServerName = "agent-c", ServerAccessPoint = "localhost:1", UserName = running.user };
            Assert.Contains("ライセンス", Assert.ThrowsAny<FaultException>(() => Viewer().addManagedAgentServer(new List<ManagedAgentServer> { added })).Message);
            Assert.Equal(before, File.ReadAllText(running.maConfig));

            // 確認の後ろ：addManagedAgentServer が呼ぶエージェントの addMAData を IPC で。再起動した A がファイルから一覧する
            running.remoteA.addMAData(new List<ManagedAgentServer> { added });
            // Only A restarts and B keeps running, so the three names must come from the config
            // file A reads at start.
            running.StopA();
            running.StartA();
            // Names are sorted so the order the service returns them in does not matter.
            Assert.Equal(new[] { "agent-b", "agent-b-typo", "agent-c" }, Viewer().getManagedAgentServerList().Select(s => s.ServerName).OrderBy(n => n));
        }
    }
}
