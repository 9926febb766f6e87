/*
 * Starts a local license site, an agent and an app server once for the whole class through the
 * Running fixture, then calls viewer operations with generated WCF clients. The tests check how
 * refusals and missing license data reach the caller. Running starts the site and waits for
 * Listening before pointing the agent's WebSiteUrl at it, then starts the agent and the app
 * server. Dispose stops the app server, then the agent, then the site, before cleaning up the
 * agent. The site's output is kept in site so a test can check which request arrived.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Bravolia.Audit;
using Common;
using Common.license;
using Common.wcf;
using Xunit;
using D = AppServer.diverge;

namespace Security.Tests
{
    /// <summary>
    /// ライセンス：ライセンスサイトの代役（bin/LicenseSite.exe、すべて断る）を WebSiteUrl に、エージェントとアプリサーバを起動して、
    /// ビューアのライセンス操作（LicenseSettingCtrl）とライセンスの確認の後ろの操作を生成済みのクライアントで呼ぶ。
    /// ルート証明書も既定のライセンスも無いので、エージェントの LicenseManager は初期化で InitializeLicenseException になる
    /// </summary>
    [Collection("DataRegister")]
    public class LicenseTests : IClassFixture<LicenseTests.Running>
    {
        public class Running : IDisposable
        {
            /// <summary>
            /// A separate database prefix keeps this fixture's data apart, and the agent object
            /// supplies the install folder, setting edits and process start helpers used below.
            /// </summary>
            internal readonly AgentTests agent = new AgentTests("vaudit_li_");
            internal readonly StringBuilder output = new StringBuilder();
            internal readonly StringBuilder site = new StringBuilder();
            internal readonly string url;
            private readonly Process siteProcess;
            private readonly Process process;
            private readonly ApplicationLauncher app;

            public Running()
            {
                try
                {
                    string siteUrl = "http://127.0.0.1:" + AgentTests.FreePort() + "/";
                    var info = new ProcessStartInfo(Path.Combine(agent.inst, "LicenseSite.exe"), siteUrl)
                        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                    siteProcess = new Process { StartInfo = info };
                    // Output lines arrive on another thread, so each append locks the builder.
                    siteProcess.OutputDataReceived += (s, e) => { lock (site) site.AppendLine(e.Data); };
                    siteProcess.Start();
                    siteProcess.BeginOutputReadLine();
                    // Fails with the site's collected output if Listening never appears within the
                    // limit given to Until.
                    Assert.True(AgentTests.Until(() => AgentTests.Text(site).Contains("Listening"), 10), AgentTests.Text(site));

                    // WebSiteUrl must be set before the agent starts, so the agent is pointed at
                    // the local site.
                    agent.EditSetting(setting => setting.WebSiteUrl = siteUrl);
                    process = agent.Start(output);
                    app = agent.StartAppServer(output, "viewer", "otp-l", out url);
                }
                catch
                {
                    // A fixture whose constructor throws is never handed out, so nothing else
                    // would clean up; Dispose runs here on what has started and the exception is
                    // rethrown.
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // Each part is null-checked because Dispose also runs after a partial start.
                if (app != null) app.stop();
                if (process != null) AgentTests.Stop(process, output);
                if (siteProcess != null)
                {
                    // The site is sent a blank line on standard input and given 10 seconds to exit
                    // before it is killed.
                    siteProcess.StandardInput.WriteLine();
                    if (!siteProcess.WaitForExit(10000)) siteProcess.Kill();
                    siteProcess.Dispose();
                }
                agent.Dispose();
            }
        }

        private readonly Running running;

        public LicenseTests(Running running)
        {
            this.running = running;
        }

        private D.LicenseSettingCtrlClient LicenseSetting()
        {
            // A new client is built for each call on the named endpoint, using the same "otp-l"
            // value passed to StartAppServer.
            return AgentTests.Client<D.LicenseSettingCtrlClient, D.LicenseSettingCtrl>(running.url, "LicenseSetting", "otp-l");
        }

        [Fact]
        public void WithoutLicenceGatedOperationIsRefusedAndUngatedOneWorks()
        {
            var attack = AgentTests.Client<D.AttackDetectionCtrlClient, D.AttackDetectionCtrl>(running.url, "AttackDetection", "otp-l");
            // 一覧は [LicenseChecker] の後ろ：エージェントのライセンス情報が無く、確認そのものが断る
            FaultException refused = Assert.ThrowsAny<FaultException>(() => attack.getAttackDetectionOccurring(null, 1, 10));
            Assert.Equal("ライセンスの判定処理でエラー発生", refused.Message);
            // 同じエンドポイントでも確認の無い設定の読み出しは動く
            Assert.NotNull(attack.getAttackDetectionSetting(null));
            // 登録済みのライセンスの情報も、ライセンスの読み直しも、エージェントが断る
            D.LicenseSettingCtrlClient license = LicenseSetting();
            // The agent's failed license initialization reaches the viewer as fault code 00, and
            // the reload call's message names TypeInitializationException.
            Assert.Equal("00", Assert.Throws<FaultException<ErrorInfo>>(() => license.getRegisteredLicenseInfo(null)).Detail.Code);
            Assert.Contains("TypeInitializationException", Assert.Throws<FaultException<ErrorInfo>>(() => license.reloadLicense(null)).Message);
        }

        [Fact]
        public void LicenceServerRefusalReachesViewer()
        {
            D.LicenseSettingCtrlClient license = LicenseSetting();
            // Reaching the site succeeds, so the fault that follows comes from the site's answer
            // and not from a failed connection.
            Assert.True(license.checkLicenseServerAccess(null, new ProxySetting()));
            FaultException<ErrorInfo> fault = Assert.Throws<FaultException<ErrorInfo>>(() => license.isPossibleLogin(null, "user1", "pw1"));
            Assert.Equal("02", fault.Detail.Code);
            // The site's refusal text comes through unchanged as the fault message with code 02.
            // The site's log confirms the POST path and the two form field names.
            Assert.Equal("ライセンスサーバの代役は要求を受け付けません（web/infi/checkLogin） [STANDIN]", fault.Message);
            Assert.Contains("POST /web/infi/checkLogin userid,password", AgentTests.Text(running.site));
        }

        [Fact]
        public void UnsignedLicenceUploadIsRefusedAndNothingIsSaved()
        {
            // 信頼するルートのどれも署名していないライセンスファイル（暗号化の鍵はこのマシンの公開CA証明書の一つ）
            byte[] someCA = Utils.decodeData(new StreamReader(Directory.GetFiles("/etc/ssl/certs", "*.pem").OrderBy(f => f).First()));
            string file = Utils.encodeData(CommonAuditTests.UntrustedLicence(someCA), "LICENSE", 64);
            FaultException<ErrorInfo> fault = Assert.Throws<FaultException<ErrorInfo>>(
                () => LicenseSetting().registerSpecifiedLicenseFileData(null, new MemoryStream(Encoding.ASCII.GetBytes(file))));
            // LS09 is the method code the fault reports. Afterwards no LICENSE or STATUS file may
            // exist in the install folder.
            Assert.Equal("LS09", fault.Detail.MethodCode);
            Assert.Empty(Directory.GetFiles(running.agent.inst, "LICENSE*").Concat(Directory.GetFiles(running.agent.inst, "STATUS*")));
        }
    }
}
