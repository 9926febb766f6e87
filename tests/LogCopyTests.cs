/*
 * Runs LogCopy.exe as a separate process from an install folder assembled in a temp directory,
 * with HOME and the event-log directory pointed at folders the test controls. It then checks the
 * single zip the process leaves on the desktop. Each test instance gets its own database, and
 * Dispose drops that database and deletes the temp folder. The test seeds files and database rows,
 * answers the process's key prompt on standard input, waits for it to exit, and compares the zip's
 * entry names and several entry contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Bravolia.Audit;
using Common;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// LogCopy.exe をインストールフォルダ（bin の写し、設定は自分のDB vaudit_lc_… へ）から別プロセスとして起動する。
    /// デスクトップは HOME/Desktop、イベントログは VVAULT_EVENTLOG_DIR のもの
    /// </summary>
    [Collection("DataRegister")]
    public class LogCopyTests : IDisposable
    {
        /// <summary>
        /// Bin supplies the DLLs, LogCopy.exe and the reference config files that are copied into
        /// the install folder.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A fresh database with this name prefix is created per test instance and dropped in
        /// Dispose, so rows inserted here never reach other tests.
        /// </summary>
        private readonly DBSetting setting = DataRegisterTests.CreateDb("vaudit_lc_");
        /// <summary>
        /// The GUID keeps runs from sharing files; the folder appears only once the test creates
        /// subfolders inside it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "va-lc-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            DataRegisterTests.DropDb(setting);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Matches on "/" + name, so callers pass a bare file name and the zip's top folder is
        /// ignored; Single throws if no entry or more than one entry matches. Contents are decoded
        /// as Shift_JIS.
        /// </summary>
        private static string Entry(ZipArchive zip, string name)
        {
            using (var reader = new StreamReader(zip.Entries.Single(e => e.FullName.EndsWith("/" + name)).Open(), Encoding.GetEncoding("Shift_JIS")))
                return reader.ReadToEnd();
        }

        [Fact]
        public void InstallFolderEventLogsAndDatabaseRowsAreZippedOnDesktop()
        {
            // inst acts as the install folder. home becomes HOME, so the zip is expected under
            // home/Desktop. logs is passed to the child as its event-log directory.
            string inst = Path.Combine(dir, "inst"), home = Path.Combine(dir, "home"), logs = Path.Combine(dir, "eventlog");
            foreach (string d in new[] { "logs", "inf" }) Directory.CreateDirectory(Path.Combine(inst, d));
            Directory.CreateDirectory(logs);
            // Only DLLs and files whose names start with LogCopy.exe are copied, so the executable
            // runs from inst and finds its dependencies beside it.
            foreach (string f in Directory.GetFiles(Bin, "*.dll").Concat(Directory.GetFiles(Bin, "LogCopy.exe*")))
                File.Copy(f, Path.Combine(inst, Path.GetFileName(f)));
            // Only the database install and data directories are taken from the bin config. The
            // whole DB section is then replaced with the per-test setting, so LogCopy reads the
            // seeded rows.
            var agent = new XMLIO<AgentSetting>(Path.Combine(Bin, "VVAULTAUDITAgent.config")).Read();
            setting.DB_Install_Dir = agent.DB.DB_Install_Dir;
            setting.DB_Data_Dir = agent.DB.DB_Data_Dir;
            agent.DB = setting;
            new XMLIO<AgentSetting>(Path.Combine(inst, "VVAULTAUDITAgent.config")).Write(agent);
            // These files appear again in the expected entry list: under logs/, under inf/ and at
            // the top level.
            File.WriteAllText(Path.Combine(inst, "logs", "VVAULTAUDITAgent.log"), "agent log");
            File.WriteAllText(Path.Combine(inst, "inf", "Bookmark.ves"), "bookmark");
            File.Copy(Path.Combine(Bin, RootFolderSetting.MAServersFileName), Path.Combine(inst, RootFolderSetting.MAServersFileName));   // ビルドが置く管理対象なしの設定
            File.WriteAllText(Path.Combine(inst, "LICENSE.dat"), "licence");
            File.WriteAllText(Path.Combine(inst, "STATUS.dat"), "status");
            // One XML file is written per log name. In the zip they come back as
            // eventlog/<name>.evtx, and the System one is checked for its d0 value.
            foreach (string log in new[] { "Application", "System" })
                File.WriteAllText(Path.Combine(logs, log + ".xml"), CommonAuditTests.EventXml(1, 7036, "Service Control Manager", "2026-11-03T01:00:00.000000000Z", "0x8080000000000000", log));
            // One row is inserted for each exported table: an event-log table entry, an open
            // warning, a solved warning with id 7, and a monitoring rule.
            DataRegisterTests.Query(setting, "insert into event_log_table(table_type, table_number, start_date, end_date, data_status, monitoring_data_status, data_count_id)"
                + " values ('Bravolia.Audit.ShareContentAccess', 20261101, '2026-11-03 10:00', '2026-11-04 10:00', 100, 100, 0);"
                + " insert into warn_obstacle(job_type, ret_code, code_ext, level, occurr_date) values (1, -2, '', 2, '2026-11-03 10:00');"
                + " insert into warn_obstacle_log(id, job_type, ret_code, code_ext, level, occurr_date, solved_date) values (7, 2, -3, '', 2, '2026-11-02 10:00', '2026-11-02 11:00');"
                + " insert into monitoring_rule(rule_id, rule_name, operation_status, condition, trans_kind, mail_addrs, measure_numbers, detect_event_table_num, detect_event_id)"
                + " values ('r1', 'rule one', 1, '', 0, '', '', 0, 0)");

            // Standard input is redirected so the test can answer the key prompt. Without that
            // input the process would wait and ReadToEnd would never return.
            var info = new ProcessStartInfo(Path.Combine(inst, "LogCopy.exe")) { UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["VVAULT_EVENTLOG_DIR"] = logs;
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Write(' ');   // 「続行するには何かキーを押してください」
                p.StandardInput.Close();
                // Both streams are joined into one string so a failed completion check prints
                // everything the process wrote.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(output.Contains("処理が完了しました。"), output);
            }

            // The desktop must hold exactly one entry, the zip. Its name is VA_LOGS_ followed by
            // 17 digits.
            string zipPath = Assert.Single(Directory.GetFileSystemEntries(Path.Combine(home, "Desktop")));
            Assert.Matches(@"/VA_LOGS_\d{17}\.zip$", zipPath);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Every entry sits under a top folder named after the zip without its extension.
                string top = Path.GetFileNameWithoutExtension(zipPath) + "/";
                // The expected names are already in ordinal order, so comparing them with the
                // sorted entry names also catches any extra or missing file.
                Assert.Equal(new[] { "ComputerInfo.txt", "EventLogTable.csv", "LICENSE.dat", "MonitoringRule.csv", "STATUS.dat", "VVAULTAUDITAgent.config",
                    "VVAULTAUDITMAServers.config", "WarnObstacle.csv", "error.txt", "eventlog/Application.evtx", "eventlog/System.evtx", "inf/Bookmark.ves",
                    "logs/VVAULTAUDITAgent.log" }.Select(n => top + n), zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                // error.txt must be present but empty.
                Assert.Equal("", Entry(zip, "error.txt"));
                Assert.Equal("agent log", Entry(zip, "VVAULTAUDITAgent.log"));
                Assert.Contains("<MASetting>", Entry(zip, "VVAULTAUDITMAServers.config"));
                Assert.Contains("<Data Name=\"d0\">System</Data>", Entry(zip, "System.evtx"));
                Assert.Contains("----- システム情報 Start -----", Entry(zip, "ComputerInfo.txt"));
                // The expected CSV text uses DateTime.ToString() of the test process, so the
                // process culture shapes both the expectation and the assertion.
                DateTime d2 = new DateTime(2026, 11, 2, 10, 0, 0), d3 = new DateTime(2026, 11, 3, 10, 0, 0);
                Assert.Contains("\t\"Bravolia.Audit.ShareContentAccess\",\"20261101\",\"" + d3 + "\",\"" + d3.AddDays(1) + "\",\"100\",", Entry(zip, "EventLogTable.csv"));
                string warn = Entry(zip, "WarnObstacle.csv");
                // The open-warning row starts with a tab and "1". It then carries the inserted job
                // type 1, ret code -2, empty code_ext, level 2, the occurrence time, and the
                // message text shown for that code.
                Assert.Contains("\t\"1\",\"1\",\"-2\",\"\",\"2\",\"" + d3 + "\",\"イベントログの読み込みに失敗しました。\"", warn);
                // The solved-warning row keeps id 7 and puts solved_date (d2 + 1 hour, i.e. 11:00)
                // before job type 2, ret code -3, level 2 and occurr_date (10:00).
                Assert.Contains("\t\"7\",\"" + d2.AddHours(1) + "\",\"2\",\"-3\",\"\",\"2\",\"" + d2 + "\",\"ログデータの登録に失敗しました。\"", warn);
                Assert.Contains("\t\"1\",\"r1\",\"rule one\",\"1\",", Entry(zip, "MonitoringRule.csv"));
            }
        }
    }
}
