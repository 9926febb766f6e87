/*
 * Builds mail subjects and date strings for notifications, and delivers a MessageData by optional
 * mail plus an event log entry and application log lines. A caller fills MessageData with a
 * subject, a body, an event ID and type, and a recipient set through setMailSetting, then passes
 * it to sendMail. sendMail mails it when a mail setting is present and then hands it to
 * writeEventLog. Leaving EventID at its default of -1 makes sendMail skip both the event log and
 * the log lines.
 */
using Common;
using Common.Mail;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Bravolia.Audit.Message
{
    /// <summary>
    /// メールとイベントログ関係のユーティリティ
    /// </summary>
    public class MessageUtil
    {
        private const String Format_Term = "yyyy/MM/dd HH:mm:ss";
        private const String Format_Date = "yyyy/MM/dd（ddd）";
        private const String Format_DateTime = "yyyy/MM/dd（ddd）HH:mm:ss";

        private static IFormatProvider provider = System.Globalization.CultureInfo.InvariantCulture;

        private static readonly ILogger logger = LogManager.GetLogger();

        public static String createSubject(String baseSbj, bool? isError = null)
        {
            StringBuilder subject = new StringBuilder(baseSbj);
            // The machine name goes in full-width parentheses. For base "Report" on host HOST with
            // isError true the result is "Report（HOST） ［エラー］"; with isError null no status suffix
            // is added.
            subject.Append("（").Append(Environment.MachineName).Append("）");
            if (isError != null)
                subject.Append(((bool)isError == true ? " ［エラー］" : " ［正常］"));

            return subject.ToString();
        }

        public static String convTableName(String table_number)
        {
            StringBuilder strb = new StringBuilder();
            // table_number must be eight digits in yyyyMMdd form, otherwise ParseExact throws
            // FormatException. The parsed day starts an inclusive seven-day span, so the end shown
            // is six days later.
            DateTime sKicDate = DateTime.ParseExact(table_number, "yyyyMMdd", provider);
            strb.Append(sKicDate.ToString(Format_Date)).Append(" ～ ").Append(sKicDate.AddDays(6).ToString(Format_Date));

            return strb.ToString();
        }

        public static string toDateTimeStr(DateTime date)
        {
            return date.ToString(Format_DateTime);
        }

        public static string toDateTimeTermStr(DateTime start, DateTime end)
        {
            return start.ToString(Format_Term)+ " ～ " +  end.ToString(Format_Term);
        }

        /// <summary>
        /// メール送信と終了イベントのログ出力。メール送信後処理
        /// </summary>
        /// <param name="message">送信対象・件名・本文・終了イベント（EventIDが負の場合、出力しない）</param>
        public static void sendMail(MessageData message)
        {
            // The finally block writes the event even when SendMailUtil.send throws, and the
            // exception still propagates to the caller afterwards.
            try
            {
                if (message.Mail != null)
                    SendMailUtil.send(message.Mail, message.Subject, message.Body);
            }

            finally
            {
                // イベントメッセージ書き込み
                if (message.EventID >= 0) writeEventLog(message);
            }
        }

        public static void writeEventLog(MessageData message)
        {
            int maxByte = 30000;
            // A body over 30000 bytes in the default encoding is cut to its first (30000 minus the
            // note's byte length) bytes, and the note pointing to event.log is appended. The
            // application log lines below still receive the full body.
            if (Encoding.Default.GetByteCount(message.Body) > maxByte)
            {
                string sufficient = Environment.NewLine + Environment.NewLine + "続きは event.log を参照してください。";
                EventLog.WriteEntry("VVAULT AUDIT", string.Format("{0}{1}", Encoding.Default.GetString(Encoding.Default.GetBytes(message.Body), 0, maxByte - Encoding.Default.GetBytes(sufficient).Length), sufficient), message.EventType, message.EventID);
            }
            else
            EventLog.WriteEntry("VVAULT AUDIT", message.Body, message.EventType, message.EventID);

            logger.InfoFormat("イベントID:{0}, レベル:{1}", message.EventID, message.EventType);
            logger.Info(message.Body);
        }
    }

    /// <summary>
    /// メール送信、イベントログ出力に使用する
    /// </summary>
    public class MessageData
    {
        public String Subject { get; set; }
        public String Body { get; set; }
        public int EventID { get; set; }
        public System.Diagnostics.EventLogEntryType EventType { get; set; }

        public MailSetting Mail { get; private set; }

        public MessageData()
        {
            // -1 means "no event"; sendMail writes the event log only for IDs of zero or more.
            EventID = -1;
        }

        public void setMailSetting(MailSetting setting, string to_address)
        {
            if (setting == null)
            {
                this.Mail = null;
                return;
            }

            // The recipient is set on the object copyObj returns, not on setting itself. A null
            // setting clears Mail, so sendMail sends nothing.
            this.Mail = setting.copyObj();
            this.Mail.to = to_address;
        }
    }
}
