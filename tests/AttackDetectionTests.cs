/*
 * Checks share-access attack detection against a throwaway database filled through DataRegister.
 * Detect runs the agent's detectShare once each for reads, writes and deletes, handing the list
 * from pass to pass. Record then does the bookkeeping that exec does after detection: it adds each
 * occurrence, or loads the existing one on a unique violation, and then adds a detail row. The
 * first test drives detection, recording, the block state change and the mail in this process. The
 * second starts the agent and the application server and checks what the viewer may still do
 * without a licence. The db and agent fields are cleaned up in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Firewall;
using Common;
using Common.eventlog;
using Common.wcf;
using Xunit;
using D = AppServer.diverge;

namespace Security.Tests
{
    /// <summary>
    /// 攻撃検知（エージェントの AttackDetection ジョブとビューアの AttackDetection サービス）。共有アクセスは DataRegister で入れる：
    /// taro（192.168.10.5）と jiro（192.168.10.7）が3件読んで3件消し、hanako（192.168.10.6）は2件読むだけ。
    /// ライセンスが無いので、ジョブの検知とビューアの一覧・CSV・ブロックは断られ、ジョブはその確認の後からこのプロセスで試す
    /// </summary>
    [Collection("DataRegister")]
    public class AttackDetectionTests : IDisposable
    {
        /// <summary>
        /// The job class is not public, so it is resolved by name from the agent assembly, and a
        /// missing type throws at once because throwOnError is true.
        /// </summary>
        private static readonly Type Job = typeof(AgentService.VVAULTAUDITAgent).Assembly.GetType("AgentService.job.AttackDetection", true);
        /// <summary>
        /// One temp folder per test instance, holding the CSV and the setting copy, deleted in
        /// Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "va-ad-" + Guid.NewGuid().ToString("N"));
        private DBSetting db;
        private AgentTests agent;

        public AttackDetectionTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            if (db != null) DataRegisterTests.DropDb(db);
            if (agent != null) agent.Dispose();
            Directory.Delete(dir, true);
        }

        // user が ip から file<id> にしたアクセス（5145）。access_list は %%4416 読み取り、%%1537 削除
        private static List<string> Access(long id, DateTime time, string user, string ip, string accessList)
        {
            // Works on a copy, so the shared ShareData array stays unchanged for other tests.
            string[] data = CommonAuditTests.ShareData.ToArray();
            // The SID suffix depends only on the name length, for example 1004 for "taro".
            data[0] = "S-1-5-21-1-2-3-" + (1000 + user.Length);
            data[1] = user;
            data[5] = ip;
            data[9] = "file" + id + ".txt";
            // Delete rows get mask 65536 and every other row gets 1, next to the matching access
            // list.
            data[10] = accessList == "%%1537" ? "65536" : "1";
            data[11] = accessList;
            return DataRegisterTests.Row(id, time, data);
        }

        // 1分前から1秒ごとのアクセスを DataRegister で入れる
        private void Load(DBSetting db)
        {
            // Rows start one minute ago and are spaced one second apart by their running count.
            // Ids 1 to 6 are taro's alternating reads and deletes, 7 to 12 are jiro's, and 13 to
            // 14 are hanako's two reads, so all 14 rows fall inside any 30-minute window.
            DateTime now = DateTime.Now.AddMinutes(-1);
            var rows = new List<List<string>>();
            foreach (var who in new[] { new { user = "taro", ip = "192.168.10.5" }, new { user = "jiro", ip = "192.168.10.7" } })
                for (int i = 0; i < 3; i++)
                {
                    rows.Add(Access(rows.Count + 1, now.AddSeconds(rows.Count), who.user, who.ip, "%%4416"));
                    rows.Add(Access(rows.Count + 1, now.AddSeconds(rows.Count), who.user, who.ip, "%%1537"));
                }
            for (int i = 0; i < 2; i++) rows.Add(Access(rows.Count + 1, now.AddSeconds(rows.Count), "hanako", "192.168.10.6", "%%4416"));
            // Registration must return 0 before detection can find anything.
            Assert.Equal(0, DataRegisterTests.Run(db, dir, DataRegisterTests.Csv(dir, typeof(ShareContentAccess).FullName, rows.ToArray())));
        }

        // 30分に3件読んで3件消したら攻撃（書き込みは数えない）
        private static void Thresholds(AttackDetectionSettingBean setting)
        {
            setting.read_count = 3;
            setting.write_count = 0;
            setting.delete_count = 3;
        }

        // ジョブのライセンス確認の後の検知：読み取り・書き込み・削除の順に detectShare で絞る（exec と同じ引数）
        private static List<AttackDetectionDetailsBean> Detect(AttackDetectionSettingBean adset, DateTime now)
        {
            object list = null;
            // Each pass is a window length in minutes, an access kind and the count that kind must
            // reach.
            foreach (var pass in new[] { Tuple.Create(adset.read_minute, FilesystemAccessList.共有フォルダ読取り, adset.read_count),
                Tuple.Create(adset.write_minute, FilesystemAccessList.共有フォルダ書込み, adset.write_count), Tuple.Create(adset.delete_minute, FilesystemAccessList.ファイル削除, adset.delete_count) })
            {
                // The window runs from now minus that pass's minutes up to now. The list from the
                // previous pass goes in as the last argument, null on the first pass.
                object[] args = { now.AddMinutes(-pass.Item1), now, DayOfWeek.Sunday, pass.Item2, pass.Item3, list };
                AgentTests.Job("AttackDetection", "detectShare", args);
                // The job returns the narrowed list through the same array slot, and that list
                // feeds the next pass.
                list = args[5];
            }
            return (List<AttackDetectionDetailsBean>)list;
        }

        // exec が検知の後にする記録（ブロック対象外の確認、発生の追加か既にある発生の読み込み、詳細の追加）
        private static void Record(List<AttackDetectionDetailsBean> atklist, DateTime now, DateTime attackNow)
        {
            using (AuditDBManager db = new AuditDBManager())
            {
                // Each detected pair of account and address yields one occurrence and one detail
                // row.
                foreach (AttackDetectionDetailsBean item in atklist)
                {
                    try
                    {
                        item.AttackDetection.detect_id = Guid.NewGuid().ToString();
                        item.AttackDetection.detect_date_from = attackNow;
                        // An address on the not-block list is marked as excluded before the
                        // occurrence is inserted, so the status is stored with it.
                        if (db.existsAttackDetectionNotBlock(item.AttackDetection.IpAddress))
                        {
                            item.AttackDetection.block_status = AttackDetectionBlockStatus.ブロック対象外;
                        }
                        db.addRecord(item.AttackDetection);
                    }
                    catch (FailDBControleException e)
                    {
                        // Only a unique violation, meaning the occurrence already exists, is
                        // tolerated. In that case the stored occurrence, with its own detect_id
                        // and status, is used instead.
                        Assert.Equal(FailDBControleException.UNIQUE_VIOLATION, e.ErrorCode);
                        item.AttackDetection = db.getAttackDetectionOccur(item.AttackDetection.account_id, item.AttackDetection.address);
                    }
                    item.detect_id = item.AttackDetection.detect_id;
                    item.detect_date = attackNow;
                    // The detail records a fixed 30-minute range ending at now, whatever windows
                    // Detect used.
                    item.detect_range_from = now.AddMinutes(-30);
                    item.detect_range_to = now;
                    item.block_status = item.AttackDetection.block_status;
                    db.addRecord(item);
                }
            }
        }

        private static string Show(AttackDetectionBean b)
        {
            // The block status is shown by display name, which is empty for a plain detection in
            // the asserts below.
            return b.account_id + "|" + b.address + "|" + b.cont_num + "|" + b.block_status.DisplayName();
        }

        private static string Show(AttackDetectionDetailsBean d)
        {
            return d.read_num + "|" + d.write_num + "|" + d.delete_num + "|" + d.block_status.DisplayName();
        }

        [Fact]
        public void DeleteBurstIsDetectedAndRecordedAndItsBlockEndsInTheFirewallErrorPath()
        {
            db = DataRegisterTests.CreateDb("vaudit_ad_");
            Load(db);
            // The agent setting is loaded from a temp copy, so the threshold edits touch only that
            // copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootFolderSetting.AgentSettingFileName), Path.Combine(dir, RootFolderSetting.AgentSettingFileName));
            SettingManager settings = SettingManager.getInstance();
            AgentSetting setting = settings.loadSettingFile<AgentSetting>(Path.Combine(dir, RootFolderSetting.AgentSettingFileName));
            settings.loadSettingFile<MASetting>(Path.Combine(dir, RootFolderSetting.MAServersFileName));
            Thresholds(setting.AttackDetectionSettingBean);
            // This process talks to the test database directly, so the static connection string
            // must point there before Detect or Record run.
            DBManagerBase.setConnectionStr(db.createConnectionStr());
            // ビューアの除外一覧（AD13 の確認の後）：jiro のアドレスはブロックしない
            using (var m = new AuditDBManager()) m.addRecord(new AttackDetectionNotBlockBean { ip_address = "192.168.10.7", operation_status = 1 });

            // 2回の実行：taro と jiro は検知され、2件しか読まない hanako は検知されない
            DateTime first = DateTime.Now;
            List<AttackDetectionDetailsBean> found = Detect(setting.AttackDetectionSettingBean, first);
            Assert.Equal(new[] { "jiro@EXAMPLE|192.168.10.7|3|0|3", "taro@EXAMPLE|192.168.10.5|3|0|3" },
                found.Select(d => d.AttackDetection.account_id + "|" + d.AttackDetection.address + "|" + Show(d).Substring(0, 5)).OrderBy(s => s));
            // The first Record inserts both occurrences. The second, one minute later, hits the
            // unique violation and adds only a second detail to each.
            Record(found, first, first);
            DateTime second = first.AddMinutes(1);
            Record(Detect(setting.AttackDetectionSettingBean, DateTime.Now), second, second);

            // 発生は1件ずつ、詳細が2件：トリガーが連続検知回数と最終検知日時を進める。除外一覧のアドレスは「ブロック対象外」
            List<AttackDetectionBean> occur;
            using (var m = new AuditDBManager()) occur = m.getAttackDetectionOccurAll(10, 0).OrderBy(b => b.account_id).ToList();
            Assert.Equal(new[] { "jiro@EXAMPLE|192.168.10.7|2|除外", "taro@EXAMPLE|192.168.10.5|2|" }, occur.Select(Show));
            // Compared at whole seconds through the "s" format, so sub-second differences in the
            // stored time do not matter.
            Assert.Equal(second.ToString("s"), occur[1].detect_date_to.ToString("s"));
            using (var m = new AuditDBManager())
                Assert.Equal(new[] { "3|0|3|", "3|0|3|" }, m.getAttackDetectionDetailAll(occur[1].detect_id, 0, 0).Select(Show));

            // ブロックの段（ExecuteAttackBlock のライセンス確認の後の状態遷移）：ファイアウォールの COM オブジェクトが作れず、どちらも「ブロック異常」
            Type contextType = Job.GetNestedType("BlockStatusContext", BindingFlags.NonPublic);
            foreach (AttackDetectionBean source in occur)
            {
                object context = Activator.CreateInstance(contextType);
                contextType.GetProperty("Detected").SetValue(context, second);
                contextType.GetProperty("Firewall").SetValue(context, new AttackDetectionFirewall());
                contextType.GetProperty("Source").SetValue(context, source);
                Assert.True((bool)contextType.GetMethod("ChangeStatus").Invoke(context, new object[] { second }));
            }
            using (var m = new AuditDBManager())
            {
                Assert.Equal(new[] { "jiro@EXAMPLE|192.168.10.7|2|ブロック異常", "taro@EXAMPLE|192.168.10.5|2|ブロック異常" }, m.getAttackDetectionOccurAll(10, 0).OrderBy(b => b.account_id).Select(Show));
                // Both occurrences, jiro's excluded one included, end as ブロック異常, but only taro's
                // later detail takes the new status.
                Assert.Equal(new[] { "3|0|3|", "3|0|3|ブロック異常" }, m.getAttackDetectionDetailAll(occur[1].detect_id, 0, 0).Select(Show));
            }

            // 異常になった攻撃のメール（551）は、ライセンスが無いので送らない
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> received = Task.Run(() => CommonTests.receiveOneMail(listener));
            setting.Mail.server = "127.0.0.1";
            setting.Mail.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            setting.Mail.from = "agent@example.com";
            setting.ReportMail.to = "admin@example.com";
            // The body is built from the occurrences read before the block step, and the assert
            // checks taro's line.
            string body = (string)AgentTests.Job("AttackDetection", "CreateBlockMailBody", second, occur);
            Assert.Contains("【ブロック異常】taro@EXAMPLE　：　192.168.10.5", body);
            AgentTests.Job("AttackDetection", "SendMail", 551, EventLogEntryType.Warning, "VVAULT AUDIT 攻撃ブロックメール", body);
            // No mail reaches the listener within one second.
            Assert.False(received.Wait(1000));
            listener.Stop();
        }

        // エージェントを起動から：攻撃検知は起動直後に1回（間隔0分）。ライセンスが無いので、閾値を超えた taro の削除も検知しない。
        // ビューアはアプリサーバから：設定は読んで変えられ、履歴はクリアでき、一覧・詳細・CSV・ブロック・除外一覧はライセンスで断られる
        [Fact]
        public void AgentRunWithoutLicenceDetectsNothingAndViewerKeepsSettingsAndHistoryButIsRefusedTheRest()
        {
            agent = new AgentTests("vaudit_ad_");
            string config = Path.Combine(agent.inst, RootFolderSetting.AgentSettingFileName);
            // job_interval 0 together with the thresholds is written to the agent's setting file
            // before it starts.
            AgentSetting setting = agent.EditSetting(s =>
            {
                Thresholds(s.AttackDetectionSettingBean);
                s.AttackDetectionSettingBean.job_interval = 0;
            });
            // Rows are loaded after the setting edit and before the agent starts.
            Load(agent.db);

            // 前に終わった攻撃の履歴（確認の後の検知と記録を10分前に、終わって履歴へ）。jiro はビューアが手でブロックした
            DBManagerBase.setConnectionStr(agent.db.createConnectionStr());
            DateTime before = DateTime.Now.AddMinutes(-10);
            // The history is made in this process against the agent's database, with the detection
            // dated ten minutes back.
            Record(Detect(setting.AttackDetectionSettingBean, DateTime.Now), before, before);
            using (var m = new AuditDBManager())
            {
                // Both occurrences are older than now, so both move out, which leaves the counts
                // below at 0, 2 and 2.
                Assert.Equal(2, m.deleteAttackDetectionOccurOld(DateTime.Now));
                m.updateAttackDetectonLogBlockStatus(m.getAttackDetectionLogAll(10, 0).Single(b => b.account_id == "jiro@EXAMPLE"), AttackDetectionBlockStatus.Block, before);
            }
            string counts = "select (select count(*) from attack_detection_occur), (select count(*) from attack_detection_log), (select count(*) from attack_detection_detail_log)";
            Assert.Equal(new[] { "0|2|2" }, DataRegisterTests.Query(agent.db, counts));

            var output = new StringBuilder();
            Process process = agent.Start(output);
            try
            {
                // ライセンス情報が無い（読めない）ので、ジョブは確認のところで終わる
                Assert.True(AgentTests.Until(() => AgentTests.Text(output).Contains("AttackDetectionの処理でエラー"), 20), output.ToString());
                // The tables are unchanged, so the failed job wrote nothing.
                Assert.Equal(new[] { "0|2|2" }, DataRegisterTests.Query(agent.db, counts));

                agent.WithAppServer(output, "viewer", url =>
                {
                    D.AttackDetectionCtrl ad = AgentTests.Client<D.AttackDetectionCtrlClient, D.AttackDetectionCtrl>(url, "AttackDetection", "otp-1");

                    // 設定（AD01/AD02/AD09）：変えた閾値はエージェントの設定ファイルに残る
                    AttackDetectionSettingBean current = ad.getAttackDetectionSetting(null);
                    Assert.Equal("3|0|3|0", current.read_count + "|" + current.write_count + "|" + current.delete_count + "|" + current.job_interval);
                    // The default read threshold is 50000, which differs from the 3 stored in the
                    // setting.
                    Assert.Equal(50000, ad.getAttackDetectionDefaultSetting(null).read_count);
                    current.delete_count = 5;
                    ad.setAttackDetectionSetting(null, current);
                    // Re-reading the setting file shows the viewer's change was saved to disk.
                    Assert.Equal(5, new XMLIO<AgentSetting>(config).Read().AttackDetectionSettingBean.delete_count);

                    // 一覧・詳細・CSV・ブロック・解除・除外一覧はライセンスの確認で断られる
                    var taro = new AttackDetectionBean { detect_id = Guid.NewGuid().ToString(), account_id = "taro@EXAMPLE", address = "192.168.10.5" };
                    // Every call must fail with a FaultException whose message mentions the
                    // licence.
                    foreach (Action refused in new Action[] { () => ad.getAttackDetectionOccurring(null, 1, 10), () => ad.getAttackDetectionLog(null, 1, 10),
                        () => ad.getAttackDetectionLogDetails(null, taro.detect_id, 1, 10), () => ad.getAttackDetectionCSV(new D.AttackDetectionCSVRequest { code = 2 }),
                        () => ad.setAttackBlock(null, taro), () => ad.cancelAttackBlock(null, taro), () => ad.getAttackDetectionNotBlockList(null),
                        () => ad.saveAttackDetectionNotBlockList(null, new[] { new AttackDetectionNotBlockBean { ip_address = "192.168.10.5", operation_status = 1 } }) })
                        Assert.Contains("ライセンス", Assert.ThrowsAny<FaultException>(refused).Message);
                    // A refused CSV request leaves no temporary CSV file behind.
                    Assert.Empty(Directory.GetFiles(Path.Combine(agent.inst, "tmp"), "*.tmpCsv"));

                    // 履歴のクリア（AD05）はブロック中のものを残す
                    ad.clearAttackDetectionLog(null);
                    // Only jiro's blocked history remains, together with its single detail row.
                    Assert.Equal(new[] { "jiro@EXAMPLE|1" }, DataRegisterTests.Query(agent.db,
                        "select l.account_id, (select count(*) from attack_detection_detail_log d where d.detect_id = l.detect_id) from attack_detection_log l"));
                    Assert.Equal(new[] { "0" }, DataRegisterTests.Query(agent.db, "select count(*) from attack_detection_occur"));
                });
            }
            finally
            {
                AgentTests.Stop(process, output);
            }
        }
    }
}
