/*
 * Stores one managed server's connection settings for XML and data-contract serialization, builds
 * its HTTPS endpoint URIs, and tracks its login session. The password is kept only in the form
 * produced together with UserName, so UserName must be set before the password is read or written.
 * SessionID and OneTimePassWd hold the login state: the constructor and setLogout reset them, and
 * getSeverEndPointUri puts the session id into paths.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace Bravolia.Audit
{
    [Serializable]
    [XmlRoot(Namespace="", IsNullable=false)]
    [DataContract(Namespace="Bravolia.Audit",Name="ManagedAgentServer")]
    public class ManagedAgentServer
    {
        [DataMember(IsRequired = false)]
        public string ServerID{ get; set; }

        [DataMember(IsRequired = true)]
        public string ServerName { get; set; }

        [DataMember(IsRequired = true)]
        public string ServerAccessPoint{get;set;}

        private static String svrAdrHead =  Uri.UriSchemeHttps +Uri.SchemeDelimiter;

        public Uri getSeverEndPointUri(string point) {
            StringBuilder sb = new StringBuilder(svrAdrHead);
            sb.Append(ServerAccessPoint.TrimEnd('/')).Append("/");
            if (SessionID > 0)
            {
                sb.Append(SessionID).Append("/");
            }
            sb.Append(point.TrimStart('/'));
            return new Uri(sb.ToString());
        }

        [DataMember(IsRequired=false)]
        public string UserName{get;set;}

        /// <summary>
        /// Order = 999 places it after UserName in the data contract, so UserName is read first and
        /// the setter's check passes. XML serialization stores only CryptedUserPassWord.
        /// </summary>
        [DataMember(IsRequired = false, Order = 999)]
        [System.Xml.Serialization.XmlIgnore]
        public string UserPassWord{
            get
            {
                if (string.IsNullOrEmpty(CryptedUserPassWord))
                {
                    return null;
                }
                if (string.IsNullOrEmpty(UserName))
                {
                    throw new InvalidProgramException("ユーザ名が設定されていません");
                }
                return Common.CryptUtil.decryptString(CryptedUserPassWord, UserName);
            }
            set
            {
                // Null or empty input is ignored, so this setter cannot clear a stored password.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (string.IsNullOrEmpty(UserName))
                {
                    throw new InvalidProgramException("ユーザ名を先に指定してください");
                }
                CryptedUserPassWord = Common.CryptUtil.encryptString(value, UserName);
            }
        }

        /// <summary>
        /// setData copies this stored form as is, together with the UserName it was produced with.
        /// </summary>
        public string CryptedUserPassWord{get;set;}

        /// <summary>
        /// True for any non-null UserName, including an empty one.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsUserAuth{ get { return UserName != null; } }

        [System.Xml.Serialization.XmlIgnore]
        public string OneTimePassWd{get;set;}

        [System.Xml.Serialization.XmlIgnore]
        public int SessionID { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsSecure { get { return true; } }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsLogined { get { return OneTimePassWd != null; } }

        public DateTime CreateDate { get; set; }

        [DataMember(IsRequired = false)]
        public bool IsUseProxy { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public ProxySetting Proxy { get; set; }
        public ManagedAgentServer() {
            ServerName = "";
            setLogout();
        }
        /// <summary>
        /// ID以外のデータを設定
        /// </summary>
        /// <param name="dat"></param>
        public void setData(ManagedAgentServer dat) {
            ServerName = dat.ServerName;
            ServerAccessPoint = dat.ServerAccessPoint;
            UserName = dat.UserName;
            CryptedUserPassWord = dat.CryptedUserPassWord;
            IsUseProxy = dat.IsUseProxy;
        }

        public int CompareTo(object obj)
        {
            ManagedAgentServer o = obj as ManagedAgentServer;
            if (obj == null)
            {
                throw new ArgumentException("ManagedAgentServer型のオブジェクトを指定して下さい","obj");
            }
            // Orders by ServerName, ignoring case in the current culture.
            return StringComparer.CurrentCultureIgnoreCase.Compare(ServerName, o.ServerName);
        }

        /// <summary>
        /// アクセスポイント、ユーザ名、パスワードのいずれかが違っていたらtrue
        /// </summary>
        /// <param name="mas"></param>
        /// <returns></returns>
        public bool isUpdateAccessPrm(ManagedAgentServer mas) {
            if (string.IsNullOrEmpty(mas.ServerAccessPoint))
            {
                if (!string.IsNullOrEmpty(ServerAccessPoint))
                {
                    return true;
                }
            }
            else if (mas.ServerAccessPoint.Equals(ServerAccessPoint) == false)
            {
                return true;
            }
            if (string.IsNullOrEmpty(mas.UserName))
            {
                if (! string.IsNullOrEmpty(UserName))
                {
                    return true;
                }
            }
            else if (mas.UserName.Equals(UserName) == false)
            {
                return true;
            }
            if (string.IsNullOrEmpty(mas.UserPassWord))
            {
                if (!string.IsNullOrEmpty(UserPassWord))
                {
                    return true;
                }
            }
            else if (mas.UserPassWord.Equals(UserPassWord) == false)
            {
                return true;
            }
            return false;
        }




        /// <summary>
        /// ログアウトしているときの状態を設定
        /// </summary>
        public void setLogout() {
            // A SessionID of -1 removes the session segment from endpoint URIs, and a null
            // OneTimePassWd makes IsLogined false.
            SessionID = -1;
            OneTimePassWd = null;
        }
        
    }
}
