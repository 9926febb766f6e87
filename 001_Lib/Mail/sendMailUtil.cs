/*
 * Sends plain-text mail over SMTP. send(subject, body) takes the cached settings from
 * MailSettingIO.read. send(setting, subject, body) checks the fields, builds the credential and
 * the recipient list, and hands off to the lowest overload. That overload configures an SmtpClient
 * and sends synchronously, so any SMTP failure reaches the caller as an exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Common.Mail;

namespace Common.Mail
{
    public class SendMailUtil
    {
        /// <summary>
        /// SMTPサーバー経由でメール送信
        /// </summary>
        /// <param name="server">SMTPサーバーのアドレスを指定</param>
        /// <param name="credential">エラーになることが多いので、logメールでは未使用</param>
        /// <param name="useSSL">SSLを使う場合はtrue。</param>
        /// <param name="message">送信するメールメッセージ</param>
        /// <param name="port">SMTPサーバのポートを指定</param>
        public static void send(string server, ICredentialsByHost credential, bool useSSL, MailMessage message, int port)
        {
            // An empty server also throws ArgumentNullException, not only null.
            if (server == null || server.Equals("")) throw new ArgumentNullException("server");

            SmtpClient smtpClient = new SmtpClient();
            smtpClient.Host = server;
            // With no credential, SmtpClient keeps its default credential setting.
            if (credential != null) smtpClient.Credentials = credential;
            smtpClient.EnableSsl = useSSL;
            // A port of 0 keeps SmtpClient's default port.
            if (port != 0) smtpClient.Port = port;
            smtpClient.Send(message);
        }

        public static void send(MailSetting setting, string subject, string body)
        {
            if (setting.from == null || setting.from.Equals("")) throw new ArgumentNullException("from");
            if (setting.to == null || setting.to.Equals("")) throw new ArgumentNullException("to");
            if (subject == null || subject.Equals("")) throw new ArgumentNullException("subject");
            if (body == null || body.Equals("")) throw new ArgumentNullException("body");

            //SMTP認証情報
            NetworkCredential credential = setting.username.Equals("") ? null : new NetworkCredential(setting.username, setting.password);

            // For "a@x; b@y" the first address goes into the MailMessage constructor as To and the
            // rest are added in the loop.
            string[] toaddrs = splitAddress(setting.to);

            MailMessage message = new MailMessage(setting.from, toaddrs[0]);
            if (toaddrs.Length > 1)
            {
                for (int i = 1; i < toaddrs.Length; i++)
                {
                    MailAddress toAddress = new MailAddress(toaddrs[i]);
                    message.To.Add(toAddress);
                }
            }

            //件名
            message.Subject = subject;

            //メール本文
            message.Body = body;
            // The body is encoded as ISO-2022-JP; the subject uses the MailMessage default.
            message.BodyEncoding = Encoding.GetEncoding("ISO-2022-JP");
            //HTMLメールで送る場合はtrue
            message.IsBodyHtml = false;

            send(setting.server, credential, setting.useSSL, message, setting.port);

        }

        public static void send(string subject, string body)
        {
            MailSetting setting = MailSettingIO.read();
            // read() throws InvalidOperationException by itself when setDir has never been called.
            if (setting == null || setting.from == null || setting.from.Equals("")) throw new InvalidOperationException("メールが設定されていません");
            send(setting, subject, body);
        }


        public static string[] splitAddress(string addrList)
        {
            if (addrList == null) throw new ArgumentNullException("addrList");
            // Splits on both ';' and ','. Empty entries are kept: "a@x,,b@y" gives "a@x", "",
            // "b@y" after trimming.
            string[] mail_tos = addrList.Split(';', ',');
            return mail_tos.Select(x => x.Trim()).ToArray();
        }
    }
}
