/*
 * Three standalone checks: a share-access event written twice with CSVWriter reads back equal
 * through CSVReader and EventClassConverter, weekly table numbers start on the install weekday,
 * and warning or obstacle codes map to a level and a message text. The class shares the
 * EventClassConverter collection with CommonAuditTests, so xUnit never runs the two alongside each
 * other while both reload the converter cache.
 */
using System;
using System.IO;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.IO;
using Bravolia.Audit.Message;
using Common.eventlog;
using Xunit;

namespace Security.Tests
{
    [Collection("EventClassConverter")]
    public class BravoliaTests
    {
        [Fact]
        public void CsvRowWrittenAndReadBackGivesSameEvent()
        {
            // The cache is reloaded from the event assembly before convert looks up the type by
            // name.
            EventClassConverter.reloadCache(typeof(ShareContentAccess).Assembly);
            var ev = new ShareContentAccess
            {
                event_record_id = 77, time_created = new DateTime(2026, 12, 8, 9, 30, 0), level = 0, keywords = -9214364837600034816,
                subject_user_sid = "S-1-5-21-1-2-3-1001", subject_user_name = "taro", subject_domain_name = "EXAMPLE", subject_logon_id = "999",
                object_type = "File", ip_address = "192.168.10.5", ip_port = "50123", share_name = CommonAuditTests.ShareData[7],
                share_local_path = CommonAuditTests.ShareData[8], relative_target_name = CommonAuditTests.ShareData[9], access_mask = 0x120089,
                access_list = CommonAuditTests.ShareData[11], access_reason = CommonAuditTests.ShareData[12],
            };
            string path = Path.GetTempFileName();
            try
            {
                using (var writer = new CSVWriter(path))
                {
                    // Two identical rows check that the reader moves forward and then reports no
                    // more data.
                    writer.writeRow(ev.ToList());
                    writer.writeRow(ev.ToList());
                }
                using (var reader = new CSVReader(path))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        // Each CSV row is turned back into an event by type name, and its field
                        // list must match the original.
                        var back = (ShareContentAccess)EventClassConverter.convert(typeof(ShareContentAccess).FullName, reader.read());
                        Assert.Equal(ev.ToList(), back.ToList());
                    }
                    Assert.False(reader.CanRead);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TableNumberIsStartOfWeekByInstallWeekday()
        {
            // 2026-12-10 は木曜日
            Assert.Equal(20261206, QueryEventLogTable.createTableNumber(new DateTime(2026, 12, 10, 23, 59, 0), DayOfWeek.Sunday));
            // When the install weekday is the date's own weekday, the number is that same day,
            // even one second after midnight.
            Assert.Equal(20261210, QueryEventLogTable.createTableNumber(new DateTime(2026, 12, 10, 0, 0, 1), DayOfWeek.Thursday));
            // With a Friday start the week began on the previous Friday, 2026-12-04.
            Assert.Equal(20261204, QueryEventLogTable.createTableNumber(new DateTime(2026, 12, 10), DayOfWeek.Friday));
        }

        [Fact]
        public void WarnObstacleCodeGivesLevelAndText()
        {
            var messages = WarnObstacleMessage.getDefault();
            int env = (int)WarnObstacleJobType.EnvironmentCheck;
            Assert.Equal(WarnObstacleLevel.Warn, messages.getLevel(env, WarnObstacleMessage.CODE_EventLogSize));
            Assert.Equal("Windowsイベントログの「ログ最大サイズ」が小さすぎます。1GB以上にしてください。",
                messages.getFormattedMessage(env, WarnObstacleMessage.CODE_EventLogSize, "", "1GB"));
            Assert.Equal(WarnObstacleLevel.Error, messages.getLevel((int)WarnObstacleJobType.DataRegister, -3));
            // An unknown code -99 falls back to the text that starts "プログラムが古いため表示できません。".
            Assert.StartsWith("プログラムが古いため表示できません。", messages.getMessage(env, -99));
        }
    }
}
