/*
 * Holds the account used to log in to a domain; copyObj's memberwise copy is independent because
 * all three properties are strings or bools.
 */
using System;
using System.Runtime.Serialization;
using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// ドメインに接続するアカウント
    /// </summary>
    [Serializable]
    [DataContract]
    public class DomainSetting : IDomainSetting
    {
        [DataMember(Order = 1)]
        public bool IsLoginDomain { get; set; }
        [DataMember(Order = 2)]
        public string UserName { get; set; }
        [DataMember(Order = 3)]
        public string UserPass { get; set; }

        public object copyObj()
        {
            return MemberwiseClone();
        }
    }
}
