/*
 * Checks that a weekly event table past its retention is dumped with pg_dump, dropped, and
 * restored with the same rows, and that a changed dump is refused. Each test makes a throwaway
 * database through DataRegisterTests and fills one old week and the current week. It then runs the
 * agent's maintenance job in this process through AgentTests.Job and reads event_log_table back.
 * Archive fills the db, setting and rows fields that Restore and the asserts rely on, so it must
 * run first. Dispose drops the database, stops any started agent and deletes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Common;
using Common.crypto;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 週のテーブルのアーカイブ（pg_dump）と復元（pg_restore）。DB は create-db で作った vaudit_ar_…、
    /// 行は DataRegister で入れる。ライセンスが無いのでビューアの操作は断られ、ジョブはその確認の後から試す
    /// </summary>
    [Collection("DataRegister")]
    public class ArchiveTests : IDisposable
    {
        /// <summary>
        /// The test output folder, which holds the agent setting file that Archive copies as its
        /// starting point.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each test instance gets its own folder for the setting copy, the CSV and the dumps, and
        /// Dispose deletes it with everything inside.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "va-ar-" + Guid.NewGuid().ToString("N"));
        private DBSetting db;
        private AgentTests agent;
        private AgentSetting setting;
        private string[] rows;

        public ArchiveTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Only what a test actually created is cleaned up: the field-based checks let a test
            // that fails early still dispose.
            if (db != null) DataRegisterTests.DropDb(db);
            if (agent != null) agent.Dispose();
            Directory.Delete(dir, true);
        }

        // 5週前（保存期間の4週を過ぎた週）に2行、今週に1行を DataRegister で入れる。5週前のテーブルは記録済み（101）になる
        private EventLogTableBean Load(DBSetting db)
        {
            // The old week sits 35 days back. With a Sunday week start, a Thursday such as
            // 2026-12-10 falls in table 20261206, so past and now land in two different tables.
            DateTime now = DateTime.Now, past = now.AddDays(-35);
            string csv = DataRegisterTests.Csv(dir, typeof(ShareContentAccess).FullName, DataRegisterTests.Share(601, past, "1"),
                DataRegisterTests.Share(602, past.AddMinutes(1), "2"), DataRegisterTests.Share(603, now, "1"));
            // The registration run must return 0, or the tables the rest of the test reads would
            // be missing.
            Assert.Equal(0, DataRegisterTests.Run(db, dir, csv));
            // The bean is built here rather than read back, and its table_type and table_number
            // give the table name used by the queries and jobs below.
            return new EventLogTableBean { table_type = typeof(ShareContentAccess).FullName, table_number = QueryEventLogTable.createTableNumber(past, DayOfWeek.Sunday),
                DataStatus = EventLogTableDataStatus.Recorded, MonitoringDataStatus = EventLogTableDataStatus.DuringRecording };
        }

        private static string[] Status(DBSetting db, EventLogTableBean table)
        {
            // Returns a single pipe-joined row. PostgreSQL's to_regclass yields null when the
            // table no longer exists, and that shows up as an empty last field, as in "400|hash|".
            return DataRegisterTests.Query(db, "select data_status, arc_hash, to_regclass('" + table.getTableName() + "')::text from event_log_table where table_number=" + table.table_number);
        }

        // エージェントの設定（アーカイブ先はテストのフォルダ、自動アーカイブあり）でこのプロセスの中の保守ジョブ（MaintenanceLogTable）を1回動かす
        private EventLogTableBean Archive()
        {
            // Stored in the field before anything else can fail, so Dispose still drops the
            // database.
            db = DataRegisterTests.CreateDb("vaudit_ar_");
            EventLogTableBean old = Load(db);
            // The old rows are captured as whole-row text before the job drops the table, ordered
            // by id so the comparison after the restore does not depend on scan order.
            rows = DataRegisterTests.Query(db, "select t::text from " + old.getTableName() + " t order by id");
            // Edits go to a copy in the temp folder, so the setting file in the output folder
            // stays unchanged for other tests.
            File.Copy(Path.Combine(Bin, RootFolderSetting.AgentSettingFileName), Path.Combine(dir, RootFolderSetting.AgentSettingFileName));
            setting = SettingManager.getInstance().loadSettingFile<AgentSetting>(Path.Combine(dir, RootFolderSetting.AgentSettingFileName));
            setting.DB.Database = db.Database;
            setting.DB.User_id = db.User_id;
            setting.DB.planePassword = db.planePassword;
            // Dumps are written into the test folder, which is where getAuditDmpFilePath later
            // looks and which Dispose removes.
            setting.Basic.Arc_Dir = dir;
            setting.Basic.Arc_Maintenance_Exec = true;
            // The connection string is process-wide, so it must be set before the job runs and
            // before the AuditDBManager below opens.
            DBManagerBase.setConnectionStr(setting.DB.createConnectionStr());
            AgentTests.Job("MaintenanceLogTable", "exec", (object)null);
            using (var m = new AuditDBManager())
            {
                // The re-read row carries the arc_hash that the job stored, which Restore passes
                // on to restoreDump.
                return m.getEventTable(old.table_type, old.table_number);
            }
        }

        // 復元ジョブ（RestoreTableBatch）のライセンス確認の後：テーブルを作り、ダンプを検証して読み込む
        private bool Restore(EventLogTableBean table, out string error)
        {
            using (var m = new AuditDBManager())
            {
                // An empty table is created first, the same step the restore job takes before
                // loading the dump into it.
                m.createAuditTable(table, setting.Basic.ConvertedIndexType);
            }
            // The sixth slot is left null for the job's error message and is read back from the
            // same array after the call.
            object[] args = { setting.DB, setting.Basic.getAuditDmpFilePath(table, true), setting.Basic.getAuditDmpLogFilePath(table), table.arc_hash, table.getTableName(), null };
            bool ok = (bool)AgentTests.Job("RestoreTableBatch", "restoreDump", args);
            error = (string)args[5];
            return ok;
        }

        [Fact]
        public void WeekPastRetentionIsArchivedDroppedAndRestoredWithTheSameRows()
        {
            // 利用者自身のパスワードファイル（libpq の設定フォルダ）はツールの実行の後にも残る
            string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql", "pgpass.conf");
            // If the user has no pgpass.conf, an empty one is made so the test can check it
            // survives, and the finally block removes it only in that case.
            bool had = File.Exists(own);
            Directory.CreateDirectory(Path.GetDirectoryName(own));
            if (!had) File.WriteAllText(own, "");
            try
            {
                EventLogTableBean old = Archive();
                string dump = setting.Basic.getAuditDmpFilePath(old, true);
                // The stored arc_hash must be the SHA-256 of the dump on disk, and the empty last
                // field shows the old table was dropped.
                Assert.Equal(new[] { "400|" + HashConverter.ComputeHashStr(AlgorithmName.SHA256, dump) + "|" }, Status(db, old));
                var current = new EventLogTableBean { table_type = old.table_type, table_number = QueryEventLogTable.createTableNumber(DateTime.Now, DayOfWeek.Sunday) };
                // The current week keeps status 100 and its table.
                Assert.Equal(new[] { "100||" + current.getTableName() }, Status(db, current));

                string error;
                Assert.True(Restore(old, out error), error);
                // Only rows 601 and 602 belong to the old week, since row 603 was written into the
                // current week.
                Assert.Equal(2, rows.Length);
                Assert.Equal(rows, DataRegisterTests.Query(db, "select t::text from " + old.getTableName() + " t order by id"));
                Assert.True(File.Exists(own));
            }
            finally
            {
                if (!had) File.Delete(own);
            }
        }

        [Fact]
        public void ChangedDumpIsRefused()
        {
            EventLogTableBean old = Archive();
            string dump = setting.Basic.getAuditDmpFilePath(old, true);
            byte[] bytes = File.ReadAllBytes(dump);
            // Flipping the lowest bit of the last byte changes the SHA-256 while keeping the size,
            // so only the hash check can catch it.
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(dump, bytes);

            string error;
            Assert.False(Restore(old, out error));
            Assert.Contains("ダンプファイルが破損しています", error);
            // The table that Restore created beforehand stays empty, so nothing from the changed
            // dump was loaded.
            Assert.Equal(new[] { "0" }, DataRegisterTests.Query(db, "select count(*) from " + old.getTableName()));
        }

        [Fact]
        public void ViewerRestoreAndArchiveAreRefusedWithoutLicenceAndAgentDumpsOnTableCtrl()
        {
            agent = new AgentTests("vaudit_ar_");
            EventLogTableBean old = Load(agent.db);
            // The agent writes its dumps under its install folder's archive directory, named after
            // the table.
            string dump = Path.Combine(agent.inst, "archive", old.getTableName() + ".dmp");
            var output = new StringBuilder();
            Process process = agent.Start(output);
            try
            {
                agent.WithAppServer(output, "viewer", url =>
                {
                    var client = AgentTests.Client<AppServer.diverge.SystemSettingCtrlClient, AppServer.diverge.SystemSettingCtrl>(url, "SystemSetting", "otp-1");
                    // ライセンスが読めない：復元は呼び出しの確認で、アーカイブは本体の確認（remote.GetLicenseData）で断られる
                    Assert.ThrowsAny<FaultException>(() => client.setRestore(null, new[] { old }));
                    Assert.ThrowsAny<FaultException>(() => client.makeArchive(null, new[] { old }));
                });
                // Neither refused call changed the table or its status.
                Assert.Equal(new[] { "101||" + old.getTableName() }, Status(agent.db, old));
                Assert.False(File.Exists(dump));

                // アプリサーバがビューアの確認の後にするように、エージェントのIPCオブジェクトで強制アーカイブを頼む
                var remote = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(AgentTests.Ipc(output)));
                remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.ForceArcExec, old);
                // Polls until the status row changes, with a limit of 20, and passes the agent's
                // output as the failure message.
                Assert.True(AgentTests.Until(() => Status(agent.db, old)[0] != "101||" + old.getTableName(), 20), output.ToString());
                // After the forced archive the status is still 101 and the table is kept, but the
                // hash of the new dump is now stored.
                Assert.Equal(new[] { "101|" + HashConverter.ComputeHashStr(AlgorithmName.SHA256, dump) + "|" + old.getTableName() }, Status(agent.db, old));
            }
            finally
            {
                // Stopping in finally keeps a failed assert from leaving the agent process
                // running.
                AgentTests.Stop(process, output);
            }
        }
    }
}
