/*
 * Holds SMTP settings that both XmlSerializer and DataContract serialization can write. The
 * password is never kept in plain form: the setter encrypts it with username as the key into
 * CryptedPassword, and the getter decrypts it. So username has to be set before password, and the
 * getter decrypts with whatever username holds at the time of the call. XmlSerializer skips
 * password and stores CryptedPassword. DataContract stores only the DataMember members, which
 * include password and exclude CryptedPassword.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace Common.Mail
{

    [Serializable]
    [DataContract]
    public class MailSetting
    {
        [DataMember(Order=1)]
        public string server = "";

        [DataMember(Order=2)]
        public string username = "";

        [DataMember(Order=3)]
        [XmlIgnore]
        public string password
        {
            get
            {
                // With nothing stored, this returns null rather than an empty string.
                if (string.IsNullOrEmpty(CryptedPassword)) return null;
                if (string.IsNullOrEmpty(username)) throw new InvalidProgramException("ユーザ名が設定されていません");
                return CryptUtil.decryptString(CryptedPassword, username);
            }
            set
            {
                // A null or empty value leaves the current CryptedPassword as it is, so this
                // setter cannot clear a password.
                if (string.IsNullOrEmpty(value)) return;
                if (string.IsNullOrEmpty(username)) throw new InvalidProgramException("ユーザ名を先に指定してください");
                CryptedPassword = CryptUtil.encryptString(value, username);
            }
        }
        /// <summary>
        /// Public without DataMember: XmlSerializer writes it, and DataContract serialization
        /// ignores it.
        /// </summary>
        public string CryptedPassword = null;

        [DataMember(Order=4)]
        public bool useSSL = false;

        [DataMember(Order=5)]
        public string from = "";

        [DataMember(Order=6)]
        public string to = "";

        [DataMember(Order=7)]
        public int port = 25;

        [DataMember(Order=8)]
        public bool sendMail = false;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("server:{0}", server);
            sb.AppendFormat("port:{0}", port);
            sb.AppendFormat(" ,username:{0}", username);
            // The password is always masked, so the result can go to logs.
            sb.Append(" ,password:****");
            sb.AppendFormat(" ,useSSL:{0}", useSSL);
            sb.AppendFormat(" ,from:{0}", from);
            sb.AppendFormat(" ,to:{0}", to);
            return sb.ToString();
        }

        public MailSetting copyObj()
        {
            MailSetting ret = new MailSetting();
            ret.server = server;
            ret.username = username;
            // Copies the encrypted form as it is, with no decrypt or re-encrypt; the copy decrypts
            // correctly because username is copied with it.
            ret.CryptedPassword = CryptedPassword;
            ret.useSSL = useSSL;
            ret.from = from;
            ret.to = to;
            ret.port = port;
            ret.sendMail = sendMail;
            return ret;
        }
    }
}
