/*
 * Exercises the agent's periodic jobs against a per-test database and a loopback SMTP receiver on
 * a port the OS picks. The daily report, import-stall, history and environment checks run inside
 * this process through AgentTests.Job. Before that, UseSetting loads the bin agent config,
 * redirects its database and mail, and sets the global connection string. CSV export and the group
 * lookup start a real agent process instead. Rows are loaded through DataRegister, and each mail
 * test starts a single-mail receiver task before running the job. Dispose stops the listener,
 * drops the database and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Common;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// エージェントの定期ジョブ。日次レポートと取り込みの監視はこのプロセスでジョブの exec を、CSV出力とユーザの所属グループは
    /// エージェントを起動して。DB は create-db で作った vaudit_pj_…、行は DataRegister で入れ、メールはループバックの SMTP の受け手へ
    /// </summary>
    [Collection("DataRegister")]
    public class PeriodicTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Share is the full type name of ShareContentAccess. It names the CSV files and the
        /// table_type of the loaded rows.
        /// </summary>
        private static readonly string Share = typeof(ShareContentAccess).FullName;
        /// <summary>
        /// The folder is created in the constructor and deleted recursively in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "va-pj-" + Guid.NewGuid().ToString("N"));
        private readonly DBSetting db = DataRegisterTests.CreateDb("vaudit_pj_");
        /// <summary>
        /// Port 0 lets the OS pick a free port. UseSetting reads the chosen port from
        /// LocalEndpoint, which is only valid after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled by UseSetting. Tests change fields such as Tmp_Dir or DB_Data_Dir on it before
        /// running a job.
        /// </summary>
        private AgentSetting setting;

        public PeriodicTests()
        {
            Directory.CreateDirectory(dir);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            DataRegisterTests.DropDb(db);
            Directory.Delete(dir, true);
        }

        // このプロセスのエージェントの設定（bin の設定ファイルを読み、DB はテストのもの、メールは listener へ）
        private void UseSetting(DBSetting target)
        {
            // Only the database name, user and password are replaced below. The host and port stay
            // as they are in the bin config file.
            setting = SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(Bin, RootFolderSetting.AgentSettingFileName));
            setting.DB.Database = target.Database;
            setting.DB.User_id = target.User_id;
            setting.DB.planePassword = target.planePassword;
            setting.Mail.server = "127.0.0.1";
            setting.Mail.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            setting.Mail.from = "agent@example.com";
            setting.ReportMail.to = "admin@example.com";
            setting.ReportMail.sendMail = true;
            setting.ReportMail.isSendNotifingMail = true;
            // The connection string is static, so every in-process job uses this database until
            // the next UseSetting.
            DBManagerBase.setConnectionStr(setting.DB.createConnectionStr());
        }

        /// <summary>
        /// Builds one share-access row from the shared helper. For a failed access, column 3 is
        /// replaced with a fixed 64-bit value.
        /// </summary>
        private static List<string> Access(long id, DateTime time, bool success)
        {
            List<string> row = DataRegisterTests.Share(id, time, "1");
            if (!success) row[3] = unchecked((long)0x8010000000000000).ToString();
            return row;
        }

        /// <summary>
        /// Waits up to 10 seconds for the receiver and checks the recipient. The body is returned
        /// with carriage returns removed so expectations can use "\n" alone.
        /// </summary>
        private string Mail(Task<string> received)
        {
            Assert.True(received.Wait(10000), "no mail");
            Assert.Contains("RCPT TO:<admin@example.com>", received.Result);
            return AccessMonitoringTests.MailBody(received.Result).Replace("\r", "");
        }

        [Fact]
        public void DailyReportMailHoldsYesterdaysCounts()
        {
            // Three rows fall yesterday (9:00, 10:00 failed, 11:00) and one at today's midnight.
            // The report must show 3 events, 2 successes and 1 failure, which also shows today's
            // row is left out.
            DateTime yesterday = DateTime.Today.AddDays(-1);
            string csv = DataRegisterTests.Csv(dir, Share, Access(1, yesterday.AddHours(9), true), Access(2, yesterday.AddHours(10), false),
                Access(3, yesterday.AddHours(11), true), Access(4, DateTime.Today, true));
            // DataRegister must return 0 after loading the CSV into the test database.
            Assert.Equal(0, DataRegisterTests.Run(db, dir, csv));
            UseSetting(db);
            // The receiver starts before the job so the agent's SMTP connection is accepted.
            Task<string> received = Task.Run(() => CommonTests.receiveOneMail(listener));
            AgentTests.Job("periodic.DairyReport", "exec", (object)null);
            Assert.Contains("　" + yesterday.ToString("yyyy/MM/dd") + "\n　・イベント総件数 ： 3件\n　・成功イベント ： 2件\n　・失敗イベント ： 1件\n", Mail(received));
        }

        // DB に接続できないときの最低限のレポート（その警告のメッセージコード）
        [Fact]
        public void DailyReportWithoutDatabaseSendsShortReport()
        {
            // Appending "_none" names a database that does not exist, so the report job cannot
            // connect.
            UseSetting(new DBSetting { Database = db.Database + "_none", User_id = db.User_id, planePassword = db.planePassword });
            Task<string> received = Task.Run(() => CommonTests.receiveOneMail(listener));
            AgentTests.Job("periodic.DairyReport", "exec", (object)null);
            Assert.Contains("データベースに接続できませんでした。", Mail(received));
        }

        // 前回と同じ一時ファイルが2つ以上残り、DB のシーケンスが進んでいない
        [Fact]
        public void StalledImportRaisesItsWarning()
        {
            UseSetting(db);
            // The temp dir becomes the test folder. It gets two empty CSVs named with the share
            // type and a 12-digit stamp.
            setting.Basic.Tmp_Dir = dir;
            foreach (string stamp in new[] { "261210100000", "261210100100" }) File.WriteAllText(Path.Combine(dir, Share + "_" + stamp + ".csv"), "");
            // ReLoad makes the history manager pick up the changed Tmp_Dir.
            TmpDirHistoryManager.GetInstance().ReLoad(setting);
            AgentService.job.AccumulateEventlog.getInstance(Bin);   // EventSurveillant は今成功したことに
            Task<string> received = Task.Run(() => CommonTests.receiveOneMail(listener));
            // 1回目は前回（ファイルとシーケンス）を覚えるだけ、2回目で
            for (int i = 0; i < 2; i++) AgentTests.Job("periodic.support.LogImportChecker", "exec", (object)null);
            Assert.Contains("一時ファイル保存先のファイルがデータベースに登録できませんでした。", Mail(received));
            // Exactly one warning with ret_code -1 must exist for the import checker, so the two
            // rounds raise it only once.
            Assert.Equal(new[] { "-1" }, DataRegisterTests.Query(db, "select ret_code from warn_obstacle where job_type=" + (int)WarnObstacleJobType.LogImportChecker));
        }

        // 旧形式の History.ves（一時フォルダ自身を指す）は消して、その一時フォルダから読み込む
        [Fact]
        public void OldFormatHistoryFileLeavesTmpDirToLoad()
        {
            // The old-format history file contains only the path of the temp folder itself.
            File.WriteAllText(Path.Combine(dir, TmpDirHistoryManager.HistoryFileName), dir);
            var current = new AgentSetting();
            current.Basic.Tmp_Dir = dir;
            TmpDirHistoryManager.GetInstance().ReLoad(current);
            // The temp folder becomes the load folder, and the history file must be gone
            // afterwards.
            Assert.Equal(dir, TmpDirHistoryManager.GetInstance().GetLoadDir());
            Assert.False(File.Exists(Path.Combine(dir, TmpDirHistoryManager.HistoryFileName)));
        }

        // 監査ポリシーは Windows の呼び出しなので読めずに警告。設定ファイルは DB のデータフォルダの隣の backup_conf（まだ無い）へ
        [Fact]
        public void EnvCheckWarnsOfAuditPolicyAndBacksUpSettings()
        {
            UseSetting(db);
            // Notification mail is switched off, so no receiver task is started here.
            setting.ReportMail.isSendNotifingMail = false;
            // The data folder is dir/main, so the backup is expected in its sibling
            // dir/backup_conf.
            setting.DB.DB_Data_Dir = Path.Combine(dir, "main");
            Directory.CreateDirectory(setting.DB.DB_Data_Dir);
            AgentTests.Job("periodic.EnvCheck", "exec", (object)null);
            // The backed-up agent config must match the bin config text exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(Bin, RootFolderSetting.AgentSettingFileName)),
                File.ReadAllText(Path.Combine(dir, "backup_conf", RootFolderSetting.AgentSettingFileName)));
            // Ordering by ret_code puts -8 before -1. Both warnings must be present for the
            // environment-check job.
            Assert.Equal(new[] { "-8", "-1" }, DataRegisterTests.Query(db, "select ret_code from warn_obstacle where job_type="
                + (int)WarnObstacleJobType.EnvironmentCheck + " and ret_code in (-1, -8) order by ret_code"));
        }

        // ビューアの controlCSVOutput（SS36）で、今日から CSVOutputDays 日分。アーカイブして削除した週の日は飛ばす
        [Fact]
        public void CsvExportFromViewerWritesTheDaysRows()
        {
            // A full agent with its own database. One row falls a week ago and two fall today, the
            // later one failed.
            using (var agent = new AgentTests("vaudit_pj_"))
            {
                DateTime today = DateTime.Today, lastWeek = today.AddDays(-7);
                string csv = DataRegisterTests.Csv(dir, Share, Access(1, lastWeek, true), Access(2, today.AddSeconds(1), true), Access(3, today.AddSeconds(2), false));
                Assert.Equal(0, DataRegisterTests.Run(agent.db, dir, csv));
                // This is the Sunday-based week table holding last week's row. Dropping it and
                // marking it Deleted stands for an archived week.
                int archived = QueryEventLogTable.createTableNumber(lastWeek, DayOfWeek.Sunday);
                using (var m = new AuditDBManager(agent.db))
                {
                    m.execCommand("drop table " + new EventLogTableBean { table_type = Share, table_number = archived }.getTableName());
                    m.updateEventLogTableStatus(Share, archived, EventLogTableDataStatus.Deleted);
                }

                string outDir = Path.Combine(agent.dir, "csv");
                Directory.CreateDirectory(outDir);
                new ApplicationLauncher("chmod", "777 \"" + outDir + "\"").exec();   // サーバの COPY が書く
                agent.EditSetting(s =>
                {
                    s.Basic.IsAutoCSVOutput = true;
                    s.Basic.CSVOutputPath = outDir;
                    // Eight days run from today back to the day a week ago, so lastWeek lies
                    // inside the range. A missing file for it therefore shows the deleted week was
                    // skipped, not left out by the range.
                    s.Basic.CSVOutputDays = 8;
                });

                var output = new StringBuilder();
                Process process = agent.Start(output);
                try
                {
                    var remote = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(AgentTests.Ipc(output)));
                    agent.WithAppServer(output, "viewer", url =>
                    {
                        // Starts the export through the viewer's SystemSetting client, logged in
                        // with one-time password "otp-1".
                        AgentTests.Client<AppServer.diverge.SystemSettingCtrlClient, AppServer.diverge.SystemSettingCtrl>(url, "SystemSetting", "otp-1").controlCSVOutput(null, 1);
                    });
                    string file = Path.Combine(outDir, "audit_" + today.ToString("yyMMdd") + ".csv");
                    // Waits for both the file and the end of the export, so the file is read only
                    // once it is complete.
                    Assert.True(AgentTests.Until(() => File.Exists(file) && !remote.IsRunningCSVOutput(), 20), output.ToString());
                    string[] lines = File.ReadAllLines(file);
                    // Expects a header plus today's two rows, newest first: second 2 (failed) and
                    // then second 1.
                    Assert.Equal(3, lines.Length);
                    Assert.StartsWith("\"" + today.AddSeconds(2).ToString("yyyy-MM-dd HH:mm:ss") + "\",", lines[1]);
                    Assert.EndsWith(",\"失敗\"", lines[1]);
                    Assert.StartsWith("\"" + today.AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss") + "\",", lines[2]);
                    // No file may exist for last week's date.
                    Assert.False(File.Exists(Path.Combine(outDir, "audit_" + lastWeek.ToString("yyMMdd") + ".csv")));
                    // The export must leave no CSV-output warning.
                    Assert.Empty(DataRegisterTests.Query(agent.db, "select message from warn_obstacle where job_type=" + (int)WarnObstacleJobType.CSVOutput));
                }
                finally
                {
                    AgentTests.Stop(process, output);
                }
            }
        }

        // ReloadGroupMap は inf/Group.ves が空なので起動の直後に VVAULTAUDITOutputGroups.exe でこの機械のアカウントから作り、
        // DataRegister はそのユーザの行に所属グループを入れる
        [Fact]
        public void UsersGroupsFromLocalAccountsReachItsRows()
        {
            // WithUser provides a temporary OS user and its password.
            CommonTests.WithUser((user, password) =>
            {
                string group = "vagrp" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The group is created here and removed with groupdel in the finally block.
                new ApplicationLauncher("groupadd", group).exec();
                try
                {
                    new ApplicationLauncher("usermod", "-a -G " + group + " " + user).exec();

                    // 単独で起動し、作業フォルダのファイル名だけを指定しても書く
                    var alone = new ProcessStartInfo(Path.Combine(Bin, "VVAULTAUDITOutputGroups.exe"), "-p Group.ves") { UseShellExecute = false, WorkingDirectory = dir };
                    using (Process p = Process.Start(alone))
                    {
                        p.WaitForExit();
                        Assert.Equal(0, p.ExitCode);
                    }
                    // Element 1 of each UGMap entry is a comma-separated name list, and one entry
                    // must include the new group.
                    Assert.Contains(new XMLIO<UserGroupMap>(Path.Combine(dir, "Group.ves")).Read().UGMap, e => e[1].Split(',').Contains(group));

                    using (var agent = new AgentTests("vaudit_pj_"))
                    {
                        var output = new StringBuilder();
                        Process process = agent.Start(output);
                        try
                        {
                            string[] entry = null;
                            // Polls until the agent has written the user-group file under
                            // inst/inf. Read errors while the file is missing or partly written
                            // are ignored and retried.
                            Assert.True(AgentTests.Until(() =>
                            {
                                try
                                {
                                    entry = new XMLIO<UserGroupMap>(Path.Combine(agent.inst, "inf", InfFolderSetting.UserBelongGroupFileName)).Read().UGMap
                                        .FirstOrDefault(e => e[1].Split(',').Contains(group));
                                }
                                catch (Exception)
                                {
                                    // まだ書かれていない
                                }
                                return entry != null;
                            }, 30), output.ToString());
                            // The matching entry lists the user name followed by the group.
                            Assert.Equal(new[] { user, group }, entry[1].Split(','));

                            // Copies the shared share-event data, replacing element 0 with the
                            // entry's element 0 and element 1 with the user name.
                            string[] data = CommonAuditTests.ShareData.ToArray();
                            data[0] = entry[0];
                            data[1] = user;
                            string log = Path.Combine(agent.dir, "Security.xml");
                            File.AppendAllText(log, EventSurveillantTests.Event(1, 5145, 1, data));
                            // The week table number comes from the sample event's UTC time
                            // converted to local time with Sunday weeks, so the query targets the
                            // table the event lands in.
                            int week = QueryEventLogTable.createTableNumber(new DateTime(2026, 12, 7, 1, 2, 1, DateTimeKind.Utc).ToLocalTime(), DayOfWeek.Sunday);
                            // Record number 1 is the share event, so appended events start at 2
                            // and increase on each poll.
                            long logoff = 2;
                            string[] rows = null;
                            Assert.True(AgentTests.Until(() =>
                            {
                                try
                                {
                                    // Joins user and group names with "|". A missing week table
                                    // throws FailDBControleException, which is caught so the poll
                                    // can try again.
                                    rows = DataRegisterTests.Query(agent.db, "select subject_user_name || '|' || subject_group_names from audit_share_" + week);
                                    if (rows.Length > 0) return true;
                                }
                                catch (FailDBControleException)
                                {
                                    // 週のテーブルがまだ無い
                                }
                                // Each poll that finds no row appends one more event with record
                                // id 4634 and the next record number.
                                File.AppendAllText(log, EventSurveillantTests.Event(logoff++, 4634, 3, new[] { entry[0] }));
                                return false;
                            }, 60), output.ToString());
                            // The group column must read ",user,group,", with commas before and
                            // after the names.
                            Assert.Equal(new[] { user + "|," + user + "," + group + "," }, rows);
                        }
                        finally
                        {
                            AgentTests.Stop(process, output);
                        }
                    }
                }
                finally
                {
                    new ApplicationLauncher("groupdel", group).exec();
                }
            });
        }
    }
}
