/*
 * Integration tests for rebuilding the full-text indexes on one weekly share-access table. Each
 * test registers a single row through DataRegister, so the week's table starts with five full-text
 * indexes, then starts the agent and polls the restoration file the agent keeps. The first test
 * gives the agent a throwaway cluster and a recorded damage status. It checks that logins are
 * refused during the drop, that the postmaster is restarted, and that event jobs still load rows
 * afterwards. The second test changes the index type over IPC and expects a drop with no restart,
 * then a rebuild started from the app server. The temp folder holds cluster data, the password
 * file and CSVs, and Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Wcf;
using Common;
using Xunit;
using D = AppServer.diverge;

namespace Security.Tests
{
    /// <summary>
    /// 全文検索インデックスの復旧：記録された破損からの削除（DropAllPgrn, pg_ctl で PostgreSQL を止めて起動）と、
    /// ビューアの startCreateIndex による作り直し（CreatePgrnIndex）。DB は vaudit_ix_…、週のテーブルは DataRegister で作る
    /// </summary>
    [Collection("DataRegister")]
    public class RestorationTests : IDisposable
    {
        /// <summary>
        /// Folder of the test binaries, used to find the agent setting file and, relative to it,
        /// the create-db script.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The fixed instant is converted to local time before createTableNumber numbers its week
        /// with Sunday as the first day. Table is that week's share-access table, which every
        /// assertion in this class inspects.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 7, 1, 2, 0, DateTimeKind.Utc).ToLocalTime();
        private static readonly EventLogTableBean Table = new EventLogTableBean { table_type = typeof(ShareContentAccess).FullName,
            table_number = QueryEventLogTable.createTableNumber(Day, DayOfWeek.Sunday) };
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "va-ix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only Cluster sets these. Dispose uses a non-null data to know that a throwaway cluster
        /// may still be running.
        /// </summary>
        private string data, pgBin;
        private AgentTests agent;

        public RestorationTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try
            {
                // The immediate stop runs only while postmaster.pid exists. Run throws on a
                // non-zero exit, so the finally block still disposes the agent and deletes the
                // folder.
                if (data != null && File.Exists(Path.Combine(data, "postmaster.pid"))) Run(Path.Combine(pgBin, "pg_ctl"), "-D \"" + data + "\" -m immediate -w stop");
            }
            finally
            {
                if (agent != null) agent.Dispose();
                Directory.Delete(dir, true);
            }
        }

        // root のテストから postgres ユーザで動かす（pg_ctl は root では動かない）。user が null なら root のまま
        private static string Run(string command, string args, string user = "postgres")
        {
            // Through runuser the command and its arguments are joined into one string after "--",
            // so quotes inside args reach the target command as written.
            var info = user == null ? new ProcessStartInfo(command, args) : new ProcessStartInfo("runuser", "-u " + user + " -- " + command + " " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is drained, so neither pipe can fill
                // up and stall the child process.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit fails the test with the command line and both outputs in the
                // message.
                Assert.True(p.ExitCode == 0, command + " " + args + "\n" + output + error.Result);
                return output;
            }
        }

        // 使い捨てのクラスタ（initdb、最初のロールが vaudit、空いているポート）に create-db で最初のDBを作る（OID 16384 で base/16384）
        private DBSetting Cluster()
        {
            // The PostgreSQL binaries are found under DB_Install_Dir of the agent setting file
            // beside the test binaries.
            pgBin = Path.Combine(new XMLIO<AgentSetting>(Path.Combine(Bin, RootFolderSetting.AgentSettingFileName)).Read().DB.DB_Install_Dir, "bin");
            // Sixteen hex digits of a GUID keep the database name unique. User_id is not set here,
            // so it keeps its DBSetting default.
            var db = new DBSetting { Port = AgentTests.FreePort(), Database = "vaudit_ix_" + Guid.NewGuid().ToString("N").Substring(0, 16), planePassword = "vaudit" };
            data = Path.Combine(dir, "data");
            File.WriteAllText(Path.Combine(dir, "pw"), db.planePassword);
            // The chown runs as the current user (user null), so the postgres user can write the
            // folder and read the password file.
            Run("chown", "postgres \"" + dir + "\" \"" + Path.Combine(dir, "pw") + "\"", null);
            Run(Path.Combine(pgBin, "initdb"), "-D \"" + data + "\" -U " + db.User_id + " --pwfile=\"" + Path.Combine(dir, "pw") + "\" -A scram-sha-256 --no-sync");
            // Later lines in postgresql.conf override earlier ones, so these appended values set
            // the port and bind only to loopback.
            File.AppendAllText(Path.Combine(data, "postgresql.conf"), "port = " + db.Port + "\nlisten_addresses = '127.0.0.1'\n");
            // -w makes pg_ctl wait until the server accepts connections, which create-db needs.
            Run(Path.Combine(pgBin, "pg_ctl"), "-D \"" + data + "\" -l \"" + Path.Combine(data, "dblog.txt") + "\" -w start");

            // The create-db script is started directly as the current user, and the PG environment
            // variables point it at the new cluster.
            var info = new ProcessStartInfo(Path.Combine(Bin, "../005_Bravolia/sql/create-db"), db.Database + " " + db.User_id + " " + db.planePassword) { UseShellExecute = false };
            info.EnvironmentVariables["PGPORT"] = db.Port.ToString();
            info.EnvironmentVariables["PGUSER"] = db.User_id;
            info.EnvironmentVariables["PGPASSWORD"] = db.planePassword;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return db;
        }

        // エージェントのインストールフォルダと、その週のテーブル（インデックス種別 0）に1行
        private void Agent(DBSetting db)
        {
            agent = new AgentTests(db);
            // One share-access event on Day goes through a DataRegister CSV, which creates the
            // week's table.
            string csv = DataRegisterTests.Csv(dir, Table.table_type, DataRegisterTests.Share(601, Day, "1"));
            Assert.Equal(0, DataRegisterTests.Run(db, dir, csv));
            // Five full-text indexes is the baseline that both tests later see dropped and
            // recreated.
            Assert.Equal(5, FtsIndexes().Length);
        }

        // 週のテーブルの全文検索インデックスの定義
        private string[] FtsIndexes()
        {
            // The regex keeps only indexes whose names end in one of the five column suffixes, and
            // ordering by name keeps the result stable.
            return DataRegisterTests.Query(agent.db, "select indexdef from pg_indexes where tablename='" + Table.getTableName()
                + "' and indexname ~ '_(ip|user_name|domain_name|group_names|path)$' order by indexname");
        }

        // パスの索引の定義（種別 0 だけが conv_for_bigm を通す）
        private static string PathIndex(string[] indexes)
        {
            // Single throws unless exactly one definition contains the path index name.
            return indexes.Single(i => i.Contains("_path ON"));
        }

        // エージェントが保存する復旧の状態
        private RestorationSetting Restoration()
        {
            try
            {
                // The read can fail while the agent replaces the file. Returning a fresh setting
                // then makes the polling checks simply try again.
                return new XMLIO<RestorationSetting>(Path.Combine(agent.inst, RootFolderSetting.RestorationFileName)).Read();
            }
            catch (ArgumentException)
            {
                return new RestorationSetting();   // 置き換えている途中
            }
        }

        [Fact]
        public void RecordedDamageStopsAndStartsPostgreSQLDropsIndexesAndJobsRunAgain()
        {
            DBSetting db = Cluster();
            Agent(db);
            // DB_Data_Dir points at the throwaway cluster, whose PostgreSQL the agent stops and
            // starts with pg_ctl.
            agent.EditSetting(setting => setting.DB.DB_Data_Dir = data);
            // The damage status is written before the agent starts, so the agent begins by
            // dropping the indexes.
            new XMLIO<RestorationSetting>(Path.Combine(agent.inst, RootFolderSetting.RestorationFileName)).Write(new RestorationSetting { RestorationStatusEnum = RestorationStatus.DetectPgrnDamage });
            // The first line of postmaster.pid is the postmaster's process id. A different value
            // later proves that PostgreSQL was restarted.
            string postmaster = File.ReadLines(Path.Combine(data, "postmaster.pid")).First();
            // The agent runs as postgres at the next step, so it must own its folder.
            Run("chown", "-R postgres \"" + agent.dir + "\"", null);

            var output = new StringBuilder();
            Process process = agent.Start(output, "postgres");
            try
            {
                // 削除の間はログインを断る
                var login = new ChannelFactory<AgentService.MA.LoginCtrl>(new BasicHttpBinding(), agent.loginUrl + "/Login").CreateChannel();
                int[] version = null;
                string refused = null;
                // A CommunicationException means the login service is not up yet. A FaultException
                // records the refusal message. If login2 returns instead, refused stays null and
                // the Contains check below fails.
                Assert.True(AgentTests.Until(() =>
                {
                    try
                    {
                        version = login.getVersion().Split('.').Select(int.Parse).ToArray();
                        login.login2("viewer", "wrong", version);
                        return true;
                    }
                    catch (FaultException e)
                    {
                        refused = e.Message;
                        return true;
                    }
                    catch (CommunicationException)
                    {
                        return false;
                    }
                }, 30), AgentTests.Text(output));
                Assert.Contains("インデックスを削除しています", refused);

                // Polls the restoration file until the agent records that all indexes were
                // dropped.
                Assert.True(AgentTests.Until(() => Restoration().RestorationStatusEnum == RestorationStatus.AllPgrnDroped, 60), AgentTests.Text(output));
                Assert.Empty(FtsIndexes());
                Assert.NotEqual(postmaster, File.ReadLines(Path.Combine(data, "postmaster.pid")).First());
                RestorationTable dropped = Restoration().PgrnDropTables.Single();
                // Table number and status are joined into one string, so a mismatch shows both
                // values. Exactly one dropped table must be recorded.
                Assert.Equal(Table.table_number + "|" + EventLogTableDataStatus.NecessaryToReindex, dropped.TableNumber + "|" + dropped.Status);
                // Once dropping is over, a wrong password is answered with null instead of the
                // refusal fault.
                Assert.Null(login.login2("viewer", "wrong", version));

                // ジョブは動いている：書き足したイベントが DataRegister で同じ週のテーブルに入る
                string log = Path.Combine(agent.dir, "Security.xml");
                // Record ids continue from 2. The first poll appends one share access (5145), and
                // later polls append logoffs (4634), which do not add rows, until the table holds
                // the registered row plus the new one.
                long id = 2;
                Assert.True(AgentTests.Until(() =>
                {
                    if (DataRegisterTests.Query(db, "select count(*) from " + Table.getTableName())[0] == "2") return true;
                    File.AppendAllText(log, id == 2 ? EventSurveillantTests.Event(id++, 5145, 1, CommonAuditTests.ShareData) : EventSurveillantTests.Event(id++, 4634, 3, new[] { "S-1-5-21-1-2-3-1001" }));
                    return false;
                }, 60), AgentTests.Text(output));
            }
            finally
            {
                // The agent process is stopped even when an assertion fails.
                AgentTests.Stop(process, output);
            }
        }

        [Fact]
        public void IndexTypeChangeDropsIndexesAndStartCreateIndexRecreatesThemThenStatusIsNormal()
        {
            // This test uses a database on the existing server, so no data folder is configured
            // and the agent cannot restart PostgreSQL.
            Agent(DataRegisterTests.CreateDb("vaudit_ix_"));
            // With index type 0 the path index is built through conv_for_bigm.
            Assert.Contains("conv_for_bigm", PathIndex(FtsIndexes()));
            // The postmaster start time is kept to prove later that the type change drops indexes
            // without a restart.
            string started = DataRegisterTests.Query(agent.db, "select pg_postmaster_start_time()")[0];
            var output = new StringBuilder();
            Process process = agent.Start(output);
            try
            {
                // 設定の保存（setAgentSetting がライセンスを確かめた後に呼ぶエージェントの UpdateSetting）でインデックス種別を 2 に：削除だけ
                var remote = IPCObjectManager.getClientInstance().getObject<AppSrvRemoteObject>(new Uri(AgentTests.Ipc(output)));
                // The current setting is copied, only IndexType is changed to 2, and the copy is
                // sent back through the agent's IPC object.
                var setting = new ServiceSetting(remote.Setting);
                setting.Basic.IndexType = 2;
                remote.UpdateSetting(setting);
                Assert.True(AgentTests.Until(() => Restoration().RestorationStatusEnum == RestorationStatus.AllPgrnDroped, 60), AgentTests.Text(output));
                Assert.Empty(FtsIndexes());
                Assert.Equal(started, DataRegisterTests.Query(agent.db, "select pg_postmaster_start_time()")[0]);

                agent.WithAppServer(output, "viewer", url =>
                {
                    var tables = AgentTests.Client<D.SystemSettingCtrlClient, D.SystemSettingCtrl>(url, "SystemSetting", "otp-1");
                    var restoration = AgentTests.Client<D.RestorationCtrlClient, D.RestorationCtrl>(url, "Restoration", "otp-1");
                    // The app server lists the week's table as needing a reindex, and that same
                    // bean is passed to startCreateIndex.
                    EventLogTableBean table = tables.getTableList(null, Table.table_type).Single(t => t.table_number == Table.table_number);
                    Assert.Equal(EventLogTableDataStatus.NecessaryToReindex, table.DataStatus);
                    restoration.startCreateIndex(null, new[] { table });
                });
                // After the rebuild the status returns to None and no dropped tables remain
                // recorded.
                Assert.True(AgentTests.Until(() => Restoration().RestorationStatusEnum == RestorationStatus.None, 30), AgentTests.Text(output));
                Assert.Empty(Restoration().PgrnDropTables);
                string[] indexes = FtsIndexes();
                Assert.Equal(5, indexes.Length);
                // Under index type 2 the recreated path index no longer uses conv_for_bigm.
                Assert.DoesNotContain("conv_for_bigm", PathIndex(indexes));
            }
            finally
            {
                AgentTests.Stop(process, output);
            }
        }
    }
}
