/*
 * Holds who gets the daily report and notification mails and whether each is sent; copyObj's
 * memberwise copy is independent because all fields are strings, bools or ints.
 */
using System;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// 日次レポートと通知メールの設定（送信元・サーバは AgentSetting.Mail）
    /// </summary>
    [Serializable]
    [DataContract]
    public class ReportMailSetting
    {
        /// <summary>宛先（; または , 区切り）</summary>
        [DataMember(Order = 1)]
        public string to = "";
        /// <summary>日次レポートを送る</summary>
        [DataMember(Order = 2)]
        public bool sendMail = false;
        /// <summary>警告・障害の通知を送る</summary>
        [DataMember(Order = 3)]
        public bool isSendNotifingMail = false;
        /// <summary>
        /// The defaults of 8 and 0 give 08:00.
        /// </summary>
        [DataMember(Order = 4)]
        public int reportMailSendingHour = 8;
        [DataMember(Order = 5)]
        public int reportMailSendingMinute = 0;

        public object copyObj()
        {
            return MemberwiseClone();
        }
    }
}
