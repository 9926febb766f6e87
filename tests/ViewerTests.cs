/*
 * Integration tests for the viewer services, run against one agent and one app server that the
 * Running fixture starts once for the whole class. The fixture writes seven share-access events to
 * the watched log: six in Day's week, alternating between two users, and one in the week before.
 * It waits until both weekly tables hold seven rows, then starts the app server and opens the
 * agent's IPC object. Calls guarded by the license check are run either in-process through
 * WCFServiceLocal, with the same database and setting file, or through the agent's UpdateSetting.
 * Other calls go through the generated clients. Changes made by one test, such as a dropped week
 * or a created archive folder, stay in effect for the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Wcf;
using Common;
using Common.Mail;
using Common.wcf;
using Npgsql;
using Xunit;
using D = AppServer.diverge;

namespace Security.Tests
{
    /// <summary>
    /// ビューアのサービス：エージェントを起動し、その IPC でアプリサーバを自分の -h で起動して、生成済みのクライアントで呼ぶ。
    /// データはエージェントが Security.xml から取り込んだ共有アクセス（2週分）
    /// </summary>
    [Collection("DataRegister")]
    public class ViewerTests : IClassFixture<ViewerTests.Running>
    {
        private static readonly string Share = typeof(ShareContentAccess).FullName;
        private static readonly DateTime Day = new DateTime(2026, 12, 7, 1, 2, 0, DateTimeKind.Utc).ToLocalTime();
        /// <summary>
        /// Week is the table number of Day's week and OldWeek that of the week seven days earlier,
        /// both counted from Sunday.
        /// </summary>
        private static readonly int Week = QueryEventLogTable.createTableNumber(Day, DayOfWeek.Sunday);
        private static readonly int OldWeek = QueryEventLogTable.createTableNumber(Day.AddDays(-7), DayOfWeek.Sunday);

        /// <summary>エージェント（AgentTests のインストールフォルダとDB）とアプリサーバ：テストのクラスで一度だけ起動する</summary>
        public class Running : IDisposable
        {
            internal readonly AgentTests agent = new AgentTests("vaudit_vs_");
            internal readonly StringBuilder output = new StringBuilder();
            internal readonly string url;
            /// <summary>
            /// Path of the agent setting file. Service loads it into this process, and the setting
            /// test reads it back.
            /// </summary>
            internal readonly string config;
            internal readonly ApplicationLauncher app;
            internal readonly AppSrvRemoteObject remote;
            private readonly Process process;

            public Running()
            {
                // アーカイブ保存先はまだ無いフォルダ。taro（…1001）は 経理 と 総務 に属する
                config = Path.Combine(agent.inst, RootFolderSetting.AgentSettingFileName);
                // The archive folder does not exist yet, which the warning test relies on.
                agent.EditSetting(setting => setting.Basic.Arc_Dir = Path.Combine(agent.dir, "archive"));
                new XMLIO<UserGroupMap>(Path.Combine(agent.inst, "inf", InfFolderSetting.UserBelongGroupFileName)).Write(new UserGroupMap { UGMap = { new[] { "S-1-5-21-1-2-3-1001", "経理,総務" } } });

                // 12/7 に taro と hanako が交互に file0～file5、前の週に1件
                var events = new StringBuilder();
                for (int i = 0; i < 6; i++)
                {
                    // ToArray gives each event its own copy, so edits never touch ShareData. Odd i
                    // switches the SID and name to the second user, so the first user gets file0,
                    // file2 and file4.
                    string[] data = CommonAuditTests.ShareData.ToArray();
                    if (i % 2 == 1) { data[0] = "S-1-5-21-1-2-3-1002"; data[1] = "hanako"; }
                    data[9] = "file" + i + ".txt";
                    events.Append(EventSurveillantTests.Event(i + 1, 5145, i, data));
                }
                // The seventh event carries an explicit timestamp one week earlier. Its values are
                // XML-escaped with SecurityElement.Escape before being placed in the event XML.
                events.Append(CommonAuditTests.EventXml(7, 5145, "Microsoft-Windows-Security-Auditing", "2026-11-30T01:02:00.000000000Z", "0x8020000000000000",
                    CommonAuditTests.ShareData.Select(SecurityElement.Escape).ToArray()));

                process = agent.Start(output);
                try
                {
                    // 監視を始める前に書いたイベントは次の書き出しまで残るので、取り込まれないログオフで監視を終わらせる（AgentTests と同じ）
                    string log = Path.Combine(agent.dir, "Security.xml");
                    File.AppendAllText(log, events.ToString());
                    // Logoff record ids continue after the seven share events.
                    long logoff = 8;
                    bool loaded = AgentTests.Until(() =>
                    {
                        try
                        {
                            // Loading is finished when the two weekly tables together hold all
                            // seven events. Until a table exists the query throws, which is
                            // ignored and retried.
                            if (DataRegisterTests.Query(agent.db, "select (select count(*) from audit_share_" + Week + ") + (select count(*) from audit_share_" + OldWeek + ")")[0] == "7") return true;
                        }
                        catch (FailDBControleException)
                        {
                        }
                        File.AppendAllText(log, EventSurveillantTests.Event(logoff++, 4634, 9, new[] { "S-1-5-21-1-2-3-1001" }));
                        return false;
                    }, 60);
                    // Agent output is read under a lock on the builder itself.
                    lock (output) Assert.True(loaded, output.ToString());
                    // The app server starts with user viewer and password otp-v, which Client uses
                    // for every call.
                    app = agent.StartAppServer(output, "viewer", "otp-v", out url);
                    remote = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(AgentTests.Ipc(output)));
                }
                catch
                {
                    // If setup fails, Dispose stops whatever was already started and removes the
                    // agent folder before the exception is rethrown.
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // App server first, then the agent process, then the agent's folder and database.
                if (app != null) app.stop();
                AgentTests.Stop(process, output);
                agent.Dispose();
            }
        }

        private readonly Running running;

        public ViewerTests(Running running)
        {
            this.running = running;
        }

        // アプリサーバの endpoint を呼ぶ 007 の生成済みクライアント（ユーザとワンタイムパスワードで）
        private C Client<C, I>(string endpoint) where C : ClientBase<I> where I : class
        {
            return AgentTests.Client<C, I>(running.url, endpoint, "otp-v");
        }

        private D.SystemSettingCtrlClient SystemSetting()
        {
            return Client<D.SystemSettingCtrlClient, D.SystemSettingCtrl>("SystemSetting");
        }

        // ライセンスの確認の後ろ：アプリサーバと同じ DB・設定で、サービスのメソッドをこのプロセスで
        private WCFServiceLocal Service()
        {
            // The connection string and loaded setting are process-wide, so changes made through
            // SettingManager, such as IndexType in the search test, persist for later Service
            // calls in this process.
            DBManagerBase.setConnectionStr(running.agent.db.createConnectionStr());
            SettingManager.getInstance().loadSettingFile<AgentSetting>(running.config);
            return new WCFServiceLocal();
        }

        private static AuditLogSearchConditions Conditions()
        {
            // Covers Day's local date up to the next midnight, with every access category enabled.
            return new AuditLogSearchConditions { time_created_start = Day.Date, time_created_end = Day.Date.AddDays(1), access_list_read = true, access_list_write = true, access_list_delete = true, access_list_other = true };
        }

        private static AuditLogTargetInfo Target(int count)
        {
            // Targets Day's week with no starting id, reading forward. Each call gets a fresh
            // CancelId.
            return new AuditLogTargetInfo { EventLogTableType = Share, EventLogTableNumber = Week, AuditLogID = AuditLogTargetInfo.AUDIT_LOG_ID_NONE_SPECIFIED, IsAfterSpecifiedID = true, NumberToGet = count, CancelId = Guid.NewGuid().ToString() };
        }

        private static string[] Files(IEnumerable<ShareContentAccess> rows)
        {
            return rows.Select(r => r.relative_target_name).ToArray();
        }

        [Fact]
        public void SearchFindsMatchingRowsAndPagesBothWays()
        {
            // taro で「総務」に一致：複数のグループに属する利用者も一致する
            AuditLogSearchConditions cond = Conditions();
            cond.user_domain_name = "taro";
            cond.subject_group_names = "総務";
            cond.subject_group_names_detail_condition = DetailCondition.Match;
            // Only the first user's three files match, so a page of two leaves one row for the
            // second page.
            AuditLogTargetInfo target = Target(2);

            // 検索はライセンスの確認の後ろにあり、ライセンスが無いここではアプリサーバが断る
            var refused = Assert.ThrowsAny<FaultException>(() => Client<D.ShareAuditCtrlClient, D.ShareAuditCtrl>("ShareAudit").getSareList(null, cond, target));
            Assert.Contains("ライセンス", refused.Message);

            WCFServiceLocal service = Service();
            List<ShareContentAccess> first = service.getSareList(null, cond, target);
            Assert.Equal(new[] { "file0.txt", "file2.txt" }, Files(first));
            // Paging continues after the id of the last row returned.
            target.AuditLogID = first.Last().id;
            List<ShareContentAccess> second = service.getSareList(null, cond, target);
            Assert.Equal(new[] { "file4.txt" }, Files(second));
            // 戻る：先頭の行より前を降順で
            cond.is_desc_of_time_created = true;
            target.IsAfterSpecifiedID = false;
            target.AuditLogID = second[0].id;
            Assert.Equal(new[] { "file2.txt", "file0.txt" }, Files(service.getSareList(null, cond, target)));

            // パスのキーワード（大文字小文字は区別しない）はインデックスの種類 0 でも 2 でも
            foreach (int indexType in new[] { 0, 2 })
            {
                // Only the in-process setting changes. The search must find the file under either
                // index type.
                SettingManager.getInstance().getSetting<AgentSetting>().Basic.IndexType = indexType;
                AuditLogSearchConditions byPath = Conditions();
                // The keyword is upper-case while the stored name is lower-case, and no user
                // filter is set, so the second user's file is found.
                byPath.path_keyword = "FILE3";
                Assert.Equal(new[] { "file3.txt" }, Files(service.getSareList(null, byPath, Target(10))));
            }

            // ロックで待っている検索を、その CancelId で取り消すと空の一覧が返る
            using (var locker = new NpgsqlConnection(running.agent.db.createConnectionStr() + ";Pooling=false"))
            {
                locker.Open();
                using (NpgsqlTransaction tx = locker.BeginTransaction())
                {
                    // LOCK TABLE without a mode takes ACCESS EXCLUSIVE in PostgreSQL, so the
                    // background search blocks on reading the table.
                    new NpgsqlCommand("lock table audit_share_" + Week, locker, tx).ExecuteNonQuery();
                    AuditLogTargetInfo waiting = Target(10);
                    Task<List<ShareContentAccess>> search = Task.Run(() => service.getSareList(null, Conditions(), waiting));
                    // Cancel is repeated on every poll because the search may not have reached its
                    // query when the first cancel is sent. Each poll waits up to 200 ms.
                    Assert.True(AgentTests.Until(() => { service.cancelGetShareList(null, waiting.CancelId); return search.Wait(200); }, 10));
                    Assert.Empty(search.Result);
                }
            }
        }

        [Fact]
        public void WeekTablesAreListedAndRestoredOneIsDropped()
        {
            D.SystemSettingCtrlClient sys = SystemSetting();
            // Both weekly tables are listed, compared in ascending order of table number.
            Assert.Equal(new[] { OldWeek, Week }, sys.getTableList(null, Share).Select(t => t.table_number).OrderBy(n => n));
            // The six events written on Day are counted as successful.
            Assert.Equal(6, sys.getDataCountLog(null, Day).count_success);

            // 記録中の週は消せない。復元済みの週（状態をDBで）はエージェントが消して削除済みにし、その週の検索は削除済みと答える
            Assert.Equal("03", Assert.Throws<FaultException<ErrorInfo>>(() => sys.deleteRestoredTable(null, Share, Week)).Detail.Code);
            // data_status is changed straight in the database, so the agent treats the older week
            // as restored.
            DataRegisterTests.Query(running.agent.db, "update event_log_table set data_status = 201 where table_number = " + OldWeek);
            sys.deleteRestoredTable(null, Share, OldWeek);
            // After deletion the row stays with data_status 400, and the empty value after the bar
            // shows that to_regclass no longer finds the table.
            Assert.Equal(new[] { "400|" }, DataRegisterTests.Query(running.agent.db, "select data_status, to_regclass('audit_share_" + OldWeek + "') from event_log_table where table_number = " + OldWeek));
            AuditLogTargetInfo target = Target(10);
            target.EventLogTableNumber = OldWeek;
            // A search in the deleted week fails with the same code 03.
            Assert.Equal("03", Assert.Throws<FaultException<ErrorInfo>>(() => Service().getSareList(null, Conditions(), target)).Detail.Code);
        }

        [Fact]
        public void SettingChangedThroughSetAgentSettingIsSavedAndReadBack()
        {
            D.SystemSettingCtrlClient sys = SystemSetting();
            ServiceSetting setting = sys.getAgentSetting(null);
            setting.Mail.server = "smtp.example.com";
            setting.MaintenanceJobStartHM = "03:30";

            // setAgentSetting はライセンスの制限を確かめてから保存するので、ライセンスが無いここでは断る
            Assert.Throws<FaultException<ErrorInfo>>(() => sys.setAgentSetting(null, setting));
            // 確かめた後ろ：setAgentSetting が呼ぶエージェントの UpdateSetting を IPC で
            running.remote.UpdateSetting(setting);

            AgentSetting saved = new XMLIO<AgentSetting>(running.config).Read();
            // MaintenanceJobStartHM of the service setting is stored as Maintenance_Job_Start_HM
            // in the file.
            Assert.Equal("smtp.example.com|03:30", saved.Mail.server + "|" + saved.Maintenance_Job_Start_HM);
            ServiceSetting back = sys.getAgentSetting(null);
            // Reading back through the app server returns both changed values.
            Assert.Equal("smtp.example.com|03:30", back.Mail.server + "|" + back.MaintenanceJobStartHM);
        }

        [Fact]
        public void WarningRaisedByAgentIsListedAndItsHistoryEntryCanBeDeleted()
        {
            D.SystemSettingCtrlClient sys = SystemSetting();
            var warn = Client<D.WarnObstacleCtrlClient, D.WarnObstacleCtrl>("WarnObstacle");

            // アーカイブ保存先が無い：エージェントが環境の警告 -7 を上げる
            Assert.Equal("01", Assert.Throws<FaultException<ErrorInfo>>(() => sys.getArchiveSavedDestinationInfo(null)).Detail.Code);
            // Exactly one active environment-check warning with code -7 must exist. Its id is used
            // to follow it into the history.
            WarnObstacleBean raised = Assert.Single(warn.getWarnObstacleList(null, true), w => w.JobType == WarnObstacleJobType.EnvironmentCheck && w.ret_code == -7);

            // 保存先ができると容量を答え、警告は解消されて履歴へ移る。履歴は消せる
            Directory.CreateDirectory(Path.Combine(running.agent.dir, "archive"));
            // Once the folder exists a positive capacity is reported, and the warning leaves the
            // active list.
            Assert.True(sys.getArchiveSavedDestinationInfo(null).ArchiveDataStorageCapacity > 0);
            Assert.DoesNotContain(warn.getWarnObstacleList(null, true), w => w.id == raised.id);
            Assert.Single(warn.getWarnObstacleLogList(null, true), w => w.id == raised.id);
            // Deleting the history entry by id removes it from the history list.
            warn.deleteWarnObstacleLog(null, raised.id);
            Assert.DoesNotContain(warn.getWarnObstacleLogList(null, true), w => w.id == raised.id);
        }

        [Fact]
        public void MailTestReachesSmtpServer()
        {
            // Port 0 makes the system pick a free port, which is read back from LocalEndpoint for
            // the mail setting.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // receiveOneMail serves one connection in the background while sendMailTest runs.
            Task<string> received = Task.Run(() => CommonTests.receiveOneMail(listener));
            SystemSetting().sendMailTest(null, new MailSetting { server = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port, from = "agent@example.com", to = "admin@example.com" });
            Assert.True(received.Wait(10000));
            listener.Stop();
            // The recipient in the RCPT command shows the mail setting reached the server.
            Assert.Contains("RCPT TO:<admin@example.com>", received.Result);
        }

        [Fact]
        public void TmpDirFilesAndCompressionFollowTheCode()
        {
            D.SystemSettingCtrlClient sys = SystemSetting();
            string tmp = Path.Combine(running.agent.dir, "tmp-check");
            Directory.CreateDirectory(tmp);
            // An empty folder reports no files. Adding one CSV named after the share type and a
            // timestamp changes the answer.
            Assert.False(sys.ExistsTmpDirFiles(null, tmp));
            File.WriteAllText(Path.Combine(tmp, "Bravolia.Audit.ShareContentAccess_261207010200.csv"), "");
            Assert.True(sys.ExistsTmpDirFiles(null, tmp));

            // NTFS の圧縮属性はここには無い：圧縮されておらず、解除は何もせず、圧縮はコードのエラー（kernel32 が無い）で断る
            Assert.False(sys.GetTmpDirCompressed(null));
            sys.CompressTmpDir(null, false);
            FaultException<ErrorInfo> fault = Assert.Throws<FaultException<ErrorInfo>>(() => sys.CompressTmpDir(null, true));
            // Method and error codes are joined, so a mismatch shows both.
            Assert.Equal("SS38|00", fault.Detail.MethodCode + "|" + fault.Detail.Code);
        }
    }
}
