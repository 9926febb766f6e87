using System;
using System.Net;
using System.Runtime.Serialization;
using Common.http;

namespace Bravolia.Audit
{
    /// <summary>
    /// プロキシの設定（Server が空ならプロキシを使わない）
    /// </summary>
    [Serializable]
    [DataContract]
    public class ProxySetting : IProxySetting
    {
        /// <summary>プロキシサーバ（host:port または URL）</summary>
        [DataMember(Order = 1)]
        public string Server { get; set; }
        [DataMember(Order = 2)]
        public bool Use_Account { get; set; }
        [DataMember(Order = 3)]
        public string UserName { get; set; }
        [DataMember(Order = 4)]
        public string UserPass { get; set; }

        public WebProxy convert()
        {
            if (string.IsNullOrWhiteSpace(Server)) return null;
            WebProxy proxy = new WebProxy(getAddress());
            if (Use_Account) proxy.Credentials = new NetworkCredential(UserName, UserPass);
            return proxy;
        }

        public Uri getAddress()
        {
            return new Uri(Server.Contains("://") ? Server : "http://" + Server);
        }

        public object copyObj()
        {
            // Properties are only strings and a bool, so the memberwise copy is independent of the
            // original.
            return MemberwiseClone();
        }
    }
}
