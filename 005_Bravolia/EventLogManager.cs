/*
 * Static event-log helpers. One writes the retention mode and maximum size of a named Windows
 * event log. Two compute week-aligned reference dates, one building on the other. The last filters
 * a table list down to its usable entries and reports whether unusable entries split those usable
 * entries apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Bravolia.Audit;

namespace Bravolia.Audit
{
    /// <summary>
    /// イベントログ関連のユーティリティ
    /// </summary>
    public class EventLogUtil
    {
        /// <summary>イベントログの情報を設定する</summary>
        /// <param name="logName">ログ名</param>
        /// <param name="logMode">ログ動作(Retain で無限と等価) EventLogMode.Retain</param>
        /// <param name="logSize">ログサイズ</param>
        public static void setConfig(string logName, EventLogMode logMode, long logSize)
        {
            // Changes to EventLogConfiguration take effect only when SaveChanges runs; the using
            // block releases the configuration handle afterwards.
            using (var log = new EventLogConfiguration(logName))
            {
                log.LogMode           = logMode;
                log.MaximumSizeInBytes = logSize;
                log.SaveChanges();
            }
        }

        /// <summary>指定した曜日の基準日を返す</summary>
        /// <param name="date">日時</param>
        /// <param name="dow">曜日</param>
        /// <returns>date以前で最も近いdow曜日の日付</returns>
        public static DateTime getReferenceDay(DateTime date, DayOfWeek dow)
        {
            // Steps back to the nearest dow on or before date and drops the time. Wednesday (3)
            // with Monday (1) gives 1-3 = -2, two days back. Monday (1) with Friday (5) gives
            // 5-1-7 = -3, the previous Friday. The same weekday gives 0, the date itself.
            return date.AddDays(date.DayOfWeek >= dow ? (int)dow - (int)date.DayOfWeek : (int)dow - (int)date.DayOfWeek - 7).Date;
        }
        /// <summary>指定した週の指定した曜日の基準日を返す</summary>
        /// <param name="date">日付</param>
        /// <param name="dow">曜日</param>
        /// <param name="week">週(numは＋)</param>
        /// <returns>基準日の指定した週の曜日日時</returns>
        public static DateTime getReferenceDay(DateTime date, DayOfWeek dow, int week)
        {
            // Shifts the reference day by whole weeks: week = 1 gives the following dow, and a
            // negative week goes back.
            return getReferenceDay(date, dow).AddDays(7 * week);
        }

        /// <summary>
        /// 抽象化：復元なし or 復元完了テーブル情報リストを返す
        /// </summary>
        /// <param name="baseList">検索する対象</param>
        /// <param name="existGap">検索期間に連続性がない場合</param>
        /// <returns></returns>
        public static List<EventLogTableBean> AbstractionEffectiveTable(List<EventLogTableBean> baseList, out bool existGap) {
            // Keeps entries that are recording, recorded or restored, in input order.
            // DuringRestore, RestoreError and Deleted entries are skipped, and so is any status
            // not listed. A null baseList throws at baseList.Count.
            existGap = false;
            List<EventLogTableBean> result = new List<EventLogTableBean>(baseList.Count);
            bool breakPoint = false;
            foreach (EventLogTableBean next in baseList)
            {
                switch (next.DataStatus) {
                    case EventLogTableDataStatus.DuringRecording: case EventLogTableDataStatus.Recorded:
                        if (breakPoint) {
                            existGap = true;
                        }
                        result.Add(next);
                        break;
                    case EventLogTableDataStatus.Restored:
                        if (breakPoint) {
                            existGap = true;
                        }
                        result.Add(next);
                        break;
                    case EventLogTableDataStatus.DuringRestore:
                    case EventLogTableDataStatus.RestoreError:
                    case EventLogTableDataStatus.Deleted:
                        // A skipped entry marks a break only after something has been kept, so
                        // leading and trailing skipped entries never set existGap. Example:
                        // [Recorded, Deleted, Restored] gives two entries and existGap true, while
                        // [Deleted, Recorded] gives one entry and false.
                        if (result.Count > 0) {
                            breakPoint = true;
                        }
                        break;
                }
            }

            return result;
        }
    }
}
