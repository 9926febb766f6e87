/*
 * Runs the EventSurveillant executable against a Security.xml built from event XML and checks the
 * CSV it exports for each event type. Event builds one record through CommonAuditTests.EventXml.
 * Run starts the process with the agent's arguments and asserts its exit code, and Rows reads a
 * CSV back for comparison with Row. WithoutBookmark clears the state files under inf around a body
 * and then restores them, so the first run exports every event in the file. DataRegisterTests also
 * uses it, and the shared collection keeps these tests from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Bravolia.Audit.IO;
using Xunit;

namespace Security.Tests
{
    [Collection("DataRegister")]
    public class EventSurveillantTests
    {
        // ログオン（4624 版2）のデータ：Subject 4項目, Target 4項目, LogonType, LogonProcessName, AuthenticationPackageName, WorkstationName,
        // LogonGuid, TransmittedServices, LmPackageName, KeyLength, ProcessId, ProcessName, IpAddress, IpPort と、Beanに無い7項目
        internal static readonly string[] LogonData = { "S-1-5-18", "FS01$", "EXAMPLE", "0x3e7", "S-1-5-21-1-2-3-1001", "taro", "EXAMPLE", "0x1a2b3c",
            "3", "NtLmSsp ", "NTLM", "PC01", "{00000000-0000-0000-0000-000000000000}", "-", "NTLM V2", "128", "0x0", "-", "192.168.10.5", "50124",
            "%%1833", "-", "-", "-", "%%1843", "0x0", "%%1843" };

        internal static string Event(long recordId, int eventId, int second, string[] data)
        {
            // Only the seconds digit of the time varies, so second must be 0 to 9. Each data item
            // is XML-escaped before it goes into the event.
            return CommonAuditTests.EventXml(recordId, eventId, "Microsoft-Windows-Security-Auditing", "2026-12-07T01:02:0" + second + ".000000000Z",
                "0x8020000000000000", data.Select(SecurityElement.Escape).ToArray());
        }

        // CSVの1行：event_record_id, time_created, level, keywords, データ（16進はWindowsの型どおり10進に）
        private static List<string> Row(long recordId, int second, params string[] data)
        {
            // The XML carries UTC, while the CSV holds local time, hence ToLocalTime.
            return DataRegisterTests.Row(recordId, new DateTime(2026, 12, 7, 1, 2, second, DateTimeKind.Utc).ToLocalTime(), data);
        }

        private static List<List<string>> Rows(string path)
        {
            var rows = new List<List<string>>();
            // Reads rows until CanRead turns false.
            using (var reader = new CSVReader(path)) while (reader.CanRead) rows.Add(reader.read());
            return rows;
        }

        // エージェントと同じ引数（-u 無し）。--force で監視は -m によらず3秒
        internal static void Run(string logDir, string outDir, int exitCode)
        {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VVAULTAUDITEventSurveillant.exe"),
                "-m 10 -c 10000 -p \"" + outDir + "\" -e Share --force") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // The environment variable points the process at the test's folder, where Security.xml
            // was written.
            info.EnvironmentVariables["VVAULT_EVENTLOG_DIR"] = logDir;
            using (Process p = Process.Start(info))
            {
                // Both streams are read to the end before waiting, and the text goes into the
                // assertion message so a wrong exit code shows what the process printed.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == exitCode, p.ExitCode + ": " + output);
            }
        }

        [Fact]
        public void SecurityLogBecomesCsvPerTypeAndSecondRunExportsOnlyNewEvent()
        {
            string dir = Path.Combine(Path.GetTempPath(), "va-esv-" + Guid.NewGuid().ToString("N")), outDir = Path.Combine(dir, "tmp");
            string log = Path.Combine(dir, "Security.xml");
            Directory.CreateDirectory(outDir);
            try
            {
                WithoutBookmark(() => {
                File.WriteAllText(log, Event(11, 5145, 3, CommonAuditTests.ShareData) + Event(12, 4624, 4, LogonData) + Event(13, 4634, 5, new[] { "S-1-5-21-1-2-3-1001" }));
                Run(dir, outDir, 1);

                // Both names carry the local time of the run's last event, the 4634 at second 5,
                // in yyMMddHHmmss form, even though that event gets no file of its own.
                string stamp = new DateTime(2026, 12, 7, 1, 2, 5, DateTimeKind.Utc).ToLocalTime().ToString("yyMMddHHmmss");
                string[] first = { "Bravolia.Audit.ShareContentAccess_" + stamp + ".csv", "Bravolia.Audit.WinLogon_" + stamp + ".csv" };
                Assert.Equal(first, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                // Hex values in the input become decimal in the CSV, so index 3 and index 10 get
                // their decimal forms.
                string[] share = CommonAuditTests.ShareData.ToArray();
                share[3] = "999";
                share[10] = "1179785";
                Assert.Equal(new[] { Row(11, 3, share) }, Rows(Path.Combine(outDir, first[0])));
                // Only the first 20 of the 27 logon items are written. Hex values turn decimal, so
                // 0x3e7 becomes 999, 0x1a2b3c becomes 1715004 and 0x0 becomes 0, and the GUID
                // loses its braces.
                Assert.Equal(new[] { Row(12, 4, "S-1-5-18", "FS01$", "EXAMPLE", "999", "S-1-5-21-1-2-3-1001", "taro", "EXAMPLE", "1715004", "3", "NtLmSsp ",
                    "NTLM", "PC01", "00000000-0000-0000-0000-000000000000", "-", "NTLM V2", "128", "0", "-", "192.168.10.5", "50124") }, Rows(Path.Combine(outDir, first[1])));

                // 前回のCSVが残ったまま（DataRegister が読む前）、同じ秒の1件が増えた
                File.AppendAllText(log, Event(14, 5145, 5, CommonAuditTests.ShareData));
                // Record 14 has the same second as the earlier stamp, yet the run must write it
                // alone to a new file with a different twelve-digit stamp, leaving the first run's
                // files in place.
                Run(dir, outDir, 1);
                string added = Assert.Single(Directory.GetFiles(outDir).Select(Path.GetFileName).Except(first));
                Assert.Matches(@"^Bravolia\.Audit\.ShareContentAccess_\d{12}\.csv$", added);
                Assert.Equal(new[] { Row(14, 5, share) }, Rows(Path.Combine(outDir, added)));
                });
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // bin/inf のブックマークを消して body を実行し、元に戻す
        internal static void WithoutBookmark(Action body)
        {
            // These state files sit in inf beside the test binaries and are read by every run of
            // the executables.
            string[] infFiles = new[] { "Bookmark.ves", "ELSetting.ves", "Complete.ves" }.Select(f => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inf", f)).ToArray();
            // A missing file is kept as null, so the finally deletes any copy the body created
            // instead of restoring one.
            byte[][] saved = infFiles.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            try
            {
                // File.Delete does nothing when the file is absent, so no existence check is
                // needed.
                foreach (string f in infFiles) File.Delete(f);
                body();
            }
            finally
            {
                for (int i = 0; i < infFiles.Length; i++)
                    if (saved[i] == null) File.Delete(infFiles[i]); else File.WriteAllBytes(infFiles[i], saved[i]);
            }
        }
    }
}
