using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Wcf;
using Common;
using Xunit;

namespace Security.Tests
{
    public partial class AgentTests
    {
        // 今の時刻の共有アクセス（5145）、送り元は ip
        private static string Access(long recordId, string ip)
        {
            return CommonAuditTests.EventXml(recordId, 5145, "Microsoft-Windows-Security-Auditing", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss") + ".000000000Z",
                "0x8020000000000000", CommonAuditTests.ShareData.Select((d, i) => SecurityElement.Escape(i == 5 ? ip : d)).ToArray());
        }

        // 遅延モード Low：検知は DataRegisterBatch が取り込みごとに続けて行う
        [Fact]
        public void RuleDetectsMatchingAccessLoadedAfterItAndAppServerReadsHitsBack()
        {
            EditSetting(setting => setting.Basic.DBRegDelayMode = PerformanceDelayMode.Low);
            var output = new StringBuilder();
            Process agent = Start(output);
            try
            {
                string url;
                using (var app = StartAppServer(output, "viewer", "otp-1", out url))
                {
                    try
                    {
                        var am = Client<AppServer.diverge.AccessMonitoringCtrlClient, AppServer.diverge.AccessMonitoringCtrl>(url, "AccessMonitoring", "otp-1");

                        // ライセンスが無いので、ルールの作成（AM03）と検知したアクセスの検索（AM06）は断られる
                        AccessMonitoringRuleEditOnly rule = AccessMonitoringTests.Rule("経理へのアクセス", "192.168.10.9");
                        Assert.Equal("AM03", Assert.Throws<FaultException<Common.wcf.ErrorInfo>>(() => am.makeAccessMonitoringRule(null, rule)).Detail.MethodCode);
                        Assert.Empty(am.getAccessMonitoringRuleList(null, false));
                        int week = QueryEventLogTable.createTableNumber(DateTime.Now, DayOfWeek.Sunday);
                        var window = new AccessMonitoringSearchConditions { rule_id = rule.rule_id, time_created_start = DateTime.Now.AddHours(-1), time_created_end = DateTime.Now.AddHours(1) };
                        var refused = Assert.Throws<FaultException>(() => am.getShareListAtAccessMonitoring(null, window, new AuditLogTargetInfo { EventLogTableNumber = week, AuditLogID = -1, NumberToGet = 10 }));
                        Assert.Equal("ライセンスの判定処理でエラー発生", refused.Message);

                        // 確認の後の AM03 の登録（週のテーブルがまだ無いので、今週の0番から）
                        using (var db = new AuditDBManager(this.db)) db.addRecord(rule);
                        Assert.Equal("192.168.10.9", am.getAccessMonitoringRuleEditOnly(null, rule.rule_id).condition.ip_address);

                        string log = Path.Combine(dir, "Security.xml");
                        File.AppendAllText(log, Access(1, "192.168.10.9") + Access(2, "192.168.10.5"));
                        long logoff = 3;
                        AccessMonitoringRule listed = null;
                        Assert.True(Until(() =>
                        {
                            listed = am.getAccessMonitoringRuleList(null, true).Single();
                            if (listed.measure_numbers_1 > 0) return true;
                            File.AppendAllText(log, EventSurveillantTests.Event(logoff++, 4634, 3, new[] { "S-1-5-21-1-2-3-1001" }));
                            return false;
                        }, 60), Text(output));
                        Assert.Equal(new[] { 1, 1, 1 }, new[] { listed.measure_numbers_1, listed.measure_numbers_2, listed.measure_numbers_3 });

                        // 確認の後の AM06 の検索、検知したアクセスのルールの履歴（AM08）
                        ShareContentAccess hit;
                        using (var db = new AuditDBManager(this.db))
                            hit = db.serchDetectShareContentAccess(window.time_created_start, window.time_created_end, rule.rule_id, -1, true, week, false, 10).Single();
                        Assert.Equal(new object[] { 1L, "192.168.10.9" }, new object[] { hit.event_record_id, hit.ip_address });
                        Assert.Equal("経理へのアクセス", am.getAccessMonitoringRuleLogList(null, typeof(ShareContentAccess).FullName, week, hit.id).Single().rule_name);

                        am.deleteAccessMonitoringRule(null, rule.rule_id);
                        Assert.Empty(am.getAccessMonitoringRuleList(null, true));
                    }
                    finally
                    {
                        app.stop();
                    }
                }
            }
            finally
            {
                Stop(agent, output);
            }
        }
    }

    /// <summary>アクセス監視のルールと通知（エージェントのジョブを、ライセンスの確認の後からこのプロセスで）</summary>
    [Collection("DataRegister")]
    public class AccessMonitoringTests : IDisposable
    {
        private readonly DBSetting db = DataRegisterTests.CreateDb("vaudit_am_");

        public void Dispose()
        {
            DataRegisterTests.DropDb(db);
        }

        // ビューアの作るルール：送り元 ip のすべてのアクセスを検知して sec@example.com へ通知する。検知は今週の0番から
        internal static AccessMonitoringRuleEditOnly Rule(string name, string ip)
        {
            return new AccessMonitoringRuleEditOnly
            {
                rule_id = Guid.NewGuid().ToString(), rule_name = name, operation_status = true, trans_kind_specified_mail = true, mail_addrs = "sec@example.com",
                condition = new AuditLogSearchConditions { time_created_start = new DateTime(2000, 1, 1), time_created_end = new DateTime(2100, 1, 1), ip_address = ip,
                    ip_address_detail_condition = DetailCondition.Match, access_list_read = true, access_list_write = true, access_list_delete = true, access_list_other = true },
                detect_event_table_num = QueryEventLogTable.createTableNumber(DateTime.Now, DayOfWeek.Sunday),
            };
        }

        // AM03/AM04 が「同名のルール」（fault 01）とする DB の拒否
        [Fact]
        public void SecondRuleWithSameNameIsRefused()
        {
            using (var manager = new AuditDBManager(db))
            {
                manager.addRecord(Rule("経理へのアクセス", "192.168.10.9"));
                var refused = Assert.Throws<FailDBControleException>(() => manager.addRecord(Rule("経理へのアクセス", "192.168.10.5")));
                Assert.Equal(FailDBControleException.UNIQUE_VIOLATION, refused.ErrorCode);
            }
        }

        // 本文（quoted-printable の iso-2022-jp）
        internal static string MailBody(string data)
        {
            string qp = Regex.Replace(data.Substring(data.IndexOf("\n\n") + 2), "=\r?\n", "");
            qp = Regex.Replace(qp, "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
            return Encoding.GetEncoding("iso-2022-jp").GetString(Encoding.ASCII.GetBytes(qp));
        }

        // MonitoringDetect が足した件数を、定期の実行はライセンスで断り（間隔0分でも送らない）、確認の後の notify がルールの宛先へ送る
        [Fact]
        public void ReporterMailsRuleWithItsCountAndLicenceStopsItsRun()
        {
            AccessMonitoringRuleEditOnly rule = Rule("経理へのアクセス", "192.168.10.9");
            using (var manager = new AuditDBManager(db)) manager.addRecord(rule);
            DBManagerBase.setConnectionStr(db.createConnectionStr());
            SettingManager settings = SettingManager.getInstance();
            AgentSetting setting = settings.loadSettingFile<AgentSetting>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootFolderSetting.AgentSettingFileName));
            settings.loadSettingFile<MASetting>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootFolderSetting.MAServersFileName));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> received = Task.Run(() => CommonTests.receiveOneMail(listener));
            setting.Mail.server = "127.0.0.1";
            setting.Mail.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            setting.Mail.from = "agent@example.com";
            setting.AccessMonitoringNotifing.NotifingMailSendingIntervalMinute = 0;

            AgentTests.Job("periodic.MonitoringDetectReporter", "addDetectCount", rule.rule_id, 2);
            AgentTests.Job("periodic.MonitoringDetectReporter", "exec", (object)null);
            Assert.False(received.Wait(500));
            AgentTests.Job("periodic.MonitoringDetectReporter", "notify", setting, DateTime.Now);
            Assert.True(received.Wait(10000));
            listener.Stop();
            Assert.Contains("RCPT TO:<sec@example.com>", received.Result);
            string body = MailBody(received.Result);
            Assert.Contains("【経理へのアクセス】", body);
            Assert.Contains("・2件", body);
        }
    }
}
