/*
 * Holds the named event filters. getFilter returns the first filter whose Key equals the given
 * name, or null, so a duplicate name is never reached. copyObj copies each filter, so the copy's
 * filters can change without touching these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.eventlog;

namespace Bravolia.Audit
{
    /// <summary>
    /// EventSurveillant がCSVに書き出すイベントのフィルタ（名前ごと）
    /// </summary>
    [Serializable]
    public class EventLogSetting
    {
        public List<EventLogFilter> Filters = new List<EventLogFilter>();

        /// <summary>名前が key のフィルタ（無ければ null）</summary>
        public EventLogFilter getFilter(string key)
        {
            return Filters.FirstOrDefault(f => f.Key == key);
        }

        public object copyObj()
        {
            EventLogSetting copy = (EventLogSetting)MemberwiseClone();
            copy.Filters = Filters.ConvertAll(f => (EventLogFilter)f.copyObj());
            return copy;
        }
    }
}
