/*
 * Holds report mail settings (an on/off flag plus a sending hour and minute) and a notifying-mail
 * interval; copyObj produces an independent copy.
 */
using System;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    [DataContract]
    [Serializable]
    public class AccessMonitoringNotifingSetting
    {
        [DataMember(Order = 1)]
        public bool IsSendReportMail;
        [DataMember(Order = 2)]
        public int ReportMailSendingHour;
        [DataMember(Order = 3)]
        public int ReportMailSendingMinute;
        /// <summary>
        /// 1 is the default only when the object is built with new; copyObj carries over the
        /// current value.
        /// </summary>
        [DataMember(Order = 4)]
        public int NotifingMailSendingIntervalMinute = 1;

        /// <summary>
        /// All four fields are value types, so this field-by-field copy shares nothing with the
        /// original.
        /// </summary>
        public AccessMonitoringNotifingSetting copyObj()
        {
            return new AccessMonitoringNotifingSetting()
            {
                IsSendReportMail = IsSendReportMail,
                ReportMailSendingHour = ReportMailSendingHour,
                ReportMailSendingMinute = ReportMailSendingMinute,
                NotifingMailSendingIntervalMinute = NotifingMailSendingIntervalMinute
            };
        }
    }
}
