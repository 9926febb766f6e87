/*
 * Runs the DataRegister executable as a separate process on CSV files built here and checks what
 * it writes into a scratch PostgreSQL database. The field initializer creates a separate database
 * for each test instance with the create-db script, and the constructor creates a temp folder;
 * Dispose drops and deletes both. Row builds lines in the column order the surveillant writes, and
 * Share reuses CommonAuditTests.ShareData with a chosen access mask. Query reads results back,
 * joining each row's columns with '|'. The exit codes checked are 0 on success, -4 when a row is
 * skipped and -3 when the database cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.IO;
using Common;
using Npgsql;
using Xunit;

namespace Security.Tests
{
    // 子プロセスの mono が他のテストのタイマーを遅らせないよう、また bin/inf のブックマークを共有するので、並行させない
    [CollectionDefinition("DataRegister", DisableParallelization = true)]
    public class DataRegisterCollection { }

    /// <summary>
    /// VVAULTAUDITDataRegister.exe をエージェントと同じ引数で別プロセスとして起動する。
    /// テストごとに create-db で自分のDB（vaudit_dr_…）を作り、終わったら消す
    /// </summary>
    [Collection("DataRegister")]
    public class DataRegisterTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The keywords column holds the signed decimal form of this constant; unchecked is needed
        /// because the hex literal is larger than long.MaxValue.
        /// </summary>
        private static readonly string Success = unchecked((long)0x8020000000000000).ToString();
        /// <summary>
        /// Field initializers run for each test instance, so every test creates its own database
        /// and drops it in Dispose.
        /// </summary>
        private readonly DBSetting setting = CreateDb("vaudit_dr_");
        private readonly string dir = Path.Combine(Path.GetTempPath(), "va-dr-" + Guid.NewGuid().ToString("N"));

        private class DB : DBManagerBase
        {
            public DB(string connStr) : base(createConnection(connStr)) { }
        }

        // create-db で <prefix><16桁> のDBを作る（ロールは VAUDIT_TEST_DB のもの）
        internal static DBSetting CreateDb(string prefix)
        {
            var conn = new NpgsqlConnectionStringBuilder(DBManagerBaseTests.ConnectionStr);
            // Sixteen hex characters of a new GUID make the name unique, and the role name and
            // password are taken from the shared test connection string and passed to create-db.
            var setting = new DBSetting { Database = prefix + Guid.NewGuid().ToString("N").Substring(0, 16), User_id = conn.Username, planePassword = conn.Password };
            // The script is reached by a relative path from the test binaries' folder; exec waits
            // for it, and a failing script throws before the setting is returned.
            using (var createDb = new ApplicationLauncher(Path.Combine(Bin, "../005_Bravolia/sql/create-db")) { IsConsoleRead = true })
            {
                createDb.exec(setting.Database + " " + conn.Username + " " + conn.Password);
            }
            return setting;
        }

        internal static void DropDb(DBSetting setting)
        {
            using (var db = new DB(DBManagerBaseTests.ConnectionStr))
            {
                // The drop runs over the shared connection, not the test database itself, and with
                // (force) ends any sessions still attached so the drop is not refused.
                db.execCommand("drop database if exists \"" + setting.Database + "\" with (force)");
            }
        }

        public DataRegisterTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            DropDb(setting);
            Directory.Delete(dir, true);
        }

        // EventSurveillant の CSV の1行（EventLogBase.ToList の並び）
        internal static List<string> Row(long id, DateTime time, params string[] data)
        {
            // Fixed leading columns come first: record id, time in round-trip format, level 0 and
            // the Success keywords. The event data follows.
            return new[] { id.ToString(), time.ToString("o"), "0", Success }.Concat(data).ToList();
        }

        internal static List<string> Share(long id, DateTime time, string accessMask)
        {
            // Swaps the item at index 10 of ShareData for the given mask: Take(10), then the mask,
            // then everything from index 11 on.
            return Row(id, time, CommonAuditTests.ShareData.Take(10).Concat(new[] { accessMask }).Concat(CommonAuditTests.ShareData.Skip(11)).ToArray());
        }

        private string Csv(string type, params List<string>[] rows)
        {
            return Csv(dir, type, rows);
        }

        internal static string Csv(string dir, string type, params List<string>[] rows)
        {
            // The name is the type's full name with an underscore and a twelve-digit stamp, the
            // same pattern the surveillant produces.
            string path = Path.Combine(dir, type + "_261103100000.csv");
            using (var writer = new CSVWriter(path))
            {
                foreach (var row in rows) writer.writeRow(row);
            }
            return path;
        }

        private int Run(string csv)
        {
            return Run(setting, dir, csv);
        }

        // エージェントと同じ引数で起動する（-db はテストのフォルダ）
        internal static int Run(DBSetting setting, string dir, string csv)
        {
            using (var al = new ApplicationLauncher(Path.Combine(Bin, "VVAULTAUDITDataRegister.exe")) { IsConsoleRead = true })
            {
                // The whole DB setting travels in -s as its plain string form, and the process's
                // exit code is returned unchanged for the tests to assert.
                al.start(string.Format("-s \"{0}\" -p \"{1}\" -w 0 -db \"{2}\"", setting.ToPlaneString(), csv, dir));
                al.waitForExit();
                return al.getExitCode();
            }
        }

        private string[] Query(string sql)
        {
            return Query(setting, sql);
        }

        internal static string[] Query(DBSetting setting, string sql)
        {
            var rows = new List<string>();
            // Pooling=false means closing the connection really ends it, so no idle pooled session
            // stays open on the test database.
            using (var db = new DB(setting.createConnectionStr() + ";Pooling=false"))
            using (var reader = db.execQueryST(sql))
            {
                while (reader.Read()) rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// A fixed local time. The queries name the weekly table after the Sunday that starts its
        /// week, and the daily count rows after each day.
        /// </summary>
        private static readonly DateTime Tue = new DateTime(2026, 11, 3, 10, 0, 0, DateTimeKind.Local);

        [Fact]
        public void CsvRowsLandInWeekTableWithHostAndCountsOnce()
        {
            string logon = Csv(typeof(WinLogon).FullName, Row(501, Tue.AddHours(-1), "S-1-5-18", "FS01$", "EXAMPLE", "0x3e7",
                "S-1-5-21-1-2-3-1001", "taro", "EXAMPLE", "0x1234", "3", "NtLmSsp ", "NTLM", "PC-TARO", "{00000000-0000-0000-0000-000000000000}",
                "-", "NTLM V2", "128", "0x0", "-", "192.168.10.5", "50122"));
            Assert.Equal(0, Run(logon));
            // Two share rows fall on the same day as Tue and one on the next day. All three go to
            // one weekly table, while data_count_log keeps one row per day, with 2 and 1
            // successes.
            string share = Csv(typeof(ShareContentAccess).FullName, Share(601, Tue, "1179785"), Share(602, Tue.AddMinutes(1), "1"), Share(603, Tue.AddDays(1), "2"));

            // Registering the same CSV a second time must leave every count unchanged, so rows are
            // not stored twice.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(0, Run(share));
                // ip_address joins the access's IP with the workstation name of the logon from
                // that IP, with full-width parentheses around the name.
                Assert.Equal(new[] { "3|192.168.10.5（PC-TARO）|1179785" },
                    Query("select count(*), min(ip_address), max(access_mask) from audit_share_20261101"));
                Assert.Equal(new[] { "20261103|2|0", "20261104|1|0" }, Query("select ymd, count_success, count_failure from data_count_log order by ymd"));
                // After registration the week's row has both statuses at 100, and its start and
                // end are the first and last event times.
                Assert.Equal(new[] { "100|100|" + Tue + "|" + Tue.AddDays(1) }, Query("select data_status, monitoring_data_status, start_date, end_date from event_log_table where table_number=20261101"));
            }
        }

        // 同じIPのログオンが続くとき、キャッシュしたどのログオンより後のアクセスにも直前のログオンの端末名
        [Fact]
        public void LaterAccessGetsTheLogonJustBeforeIt()
        {
            // Five logons from one IP, an hour apart from five hours to one hour before Tue, each
            // from a different workstation: PC-A at minus five hours through PC-E at minus one.
            string logon = Csv(typeof(WinLogon).FullName, new[] { "PC-A", "PC-B", "PC-C", "PC-D", "PC-E" }.Select((pc, i) => Row(501 + i, Tue.AddHours(i - 5),
                "S-1-5-18", "FS01$", "EXAMPLE", "0x3e7", "S-1-5-21-1-2-3-1001", "taro", "EXAMPLE", "0x1234", "3", "NtLmSsp ", "NTLM", pc,
                "{00000000-0000-0000-0000-000000000000}", "-", "NTLM V2", "128", "0x0", "-", "192.168.10.5", "50122")).ToArray());
            Assert.Equal(0, Run(logon));
            Assert.Equal(0, Run(Csv(typeof(ShareContentAccess).FullName, Share(601, Tue.AddHours(-4.5), "1"), Share(602, Tue.AddHours(-1.5), "1"))));
            // The access at minus 4.5 hours gets PC-A, the logon at minus 5, and the one at minus
            // 1.5 hours gets PC-D, at minus 2, not PC-E, the latest logon cached.
            Assert.Equal(new[] { "192.168.10.5（PC-A）", "192.168.10.5（PC-D）" }, Query("select ip_address from audit_share_20261101 order by id"));
        }

        [Fact]
        public void BadRowIsSkippedAndReported()
        {
            // The middle row's mask is written in hex as 0x1. The register skips that row, stores
            // 601 and 603, counts two successes and exits with -4.
            string share = Csv(typeof(ShareContentAccess).FullName, Share(601, Tue, "1"), Share(602, Tue.AddMinutes(1), "0x1"), Share(603, Tue.AddMinutes(2), "1"));
            Assert.Equal(-4, Run(share));
            Assert.Equal(new[] { "601", "603" }, Query("select event_record_id from audit_share_20261101 order by id"));
            Assert.Equal(new[] { "2|0" }, Query("select count_success, count_failure from data_count_log"));
        }

        [Fact]
        public void MissingDetectionTableIsCreatedAndRecorded()
        {
            string share = Csv(typeof(ShareContentAccess).FullName, Share(601, Tue, "1"));
            // Registers the week with monitoring_data_status 0 and no detection table, so the run
            // has to create monitoring_detection for that week and raise the status to 100.
            Query("insert into event_log_table(table_type, table_number, start_date, end_date, data_status, monitoring_data_status, data_count_id) values ('" + typeof(ShareContentAccess).FullName + "', 20261101, '2026-11-03 10:00', '2026-11-03 10:00', 100, 0, 0)");
            Assert.Equal(0, Run(share));
            Assert.Equal(new[] { "100|monitoring_detection_20261101" }, Query("select monitoring_data_status, to_regclass('monitoring_detection_20261101')::text from event_log_table"));
        }

        [Fact]
        public void EventSurveillantCsvIsLoaded()
        {
            EventSurveillantTests.WithoutBookmark(() =>
            {
                // One logon and one share event go into Security.xml, and the surveillant runs
                // with its bookmarks cleared so both are exported as CSVs into the same folder.
                File.WriteAllText(Path.Combine(dir, "Security.xml"), EventSurveillantTests.Event(21, 4624, 1, EventSurveillantTests.LogonData)
                    + EventSurveillantTests.Event(22, 5145, 2, CommonAuditTests.ShareData));
                EventSurveillantTests.Run(dir, dir, 1);
            });
            foreach (string type in new[] { typeof(WinLogon).FullName, typeof(ShareContentAccess).FullName })
                Assert.Equal(0, Run(Directory.GetFiles(dir, type + "_*.csv").Single()));
            // The table number comes from the event's UTC time converted to local time, with weeks
            // starting on Sunday, so the expected name follows the machine's time zone.
            string week = QueryEventLogTable.createTableNumber(new DateTime(2026, 12, 7, 1, 2, 2, DateTimeKind.Utc).ToLocalTime(), DayOfWeek.Sunday).ToString();
            Assert.Equal(new[] { "22|192.168.10.5（PC01）" }, Query("select event_record_id, ip_address from audit_share_" + week));
        }

        [Fact]
        public void UnreachableDatabaseIsDbError()
        {
            string share = Csv(typeof(ShareContentAccess).FullName, Share(601, Tue, "1"));
            // The connection cannot be made on port 1, so the run must end with -3.
            setting.Port = 1;
            Assert.Equal(-3, Run(share));
        }
    }
}
