/*
 * Defines attack detection data: a settings bean with its defaults, a read-only row from
 * view_attack_detection, and the row type for attack_detection_occur with a subclass mapped to
 * attack_detection_log. AttackDetectionBean.Equals matches a stored detection against a view row
 * by account and address, and IpAddress strips a full-width parenthesized part from address.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bravolia.Audit
{
    /// <summary>
    /// 攻撃検知設定のDTO兼 格納先
    /// </summary>
    [DataContract]
    [Serializable]
    public class AttackDetectionSettingBean : Common.IManagedSetting, Common.XMLFile
    {
        /// <summary>
        /// The field initializers give the defaults for a bean created with new: effective true,
        /// job_interval 5, continuous_num 1, read 30 and 50000, write and delete 30 and 1000,
        /// auto_blocking true.
        /// </summary>
        [DataMember(Order = 1)]
        public bool effective = true; 
        [DataMember(Order = 2)]
        public int job_interval = 5;
        [DataMember(Order = 3)]
        public int continuous_num = 1;

        [DataMember(Order = 4)]
        public int read_minute = 30;
        [DataMember(Order = 5)]
        public int read_count = 50000;

        [DataMember(Order = 6)]
        public int write_minute = 30;
        [DataMember(Order = 7)]
        public int write_count = 1000;

        [DataMember(Order = 8)]
        public int delete_minute = 30;
        [DataMember(Order = 9)]
        public int delete_count = 1000;

        /// <summary>
        /// Named like the trans_kind_* properties of AccessMonitoringRuleEditOnly, but kept here as
        /// separate bool fields, not bits.
        /// </summary>
        [DataMember(Order = 10)]
        public bool trans_kind_event = true;
        [DataMember(Order = 11)]
        public bool trans_kind_administrator = true;
        [DataMember(Order = 12)]
        public bool trans_kind_specified_mail = false;
        [DataMember(Order = 13)]
        public string mail_addrs;
        [DataMember(Order = 14)]
        public bool auto_blocking = true;


        /// <summary>
        /// MemberwiseClone copies every field, and the only reference field, mail_addrs, is an
        /// immutable string, so the copy can be changed without touching the original.
        /// </summary>
        public object copyObj()
        {
            return (AttackDetectionSettingBean)MemberwiseClone();
        }
    }

    /// <summary>
    /// 攻撃検知DBのview用DTO
    /// </summary>
    [Bravolia.Audit.DB.DBTable("view_attack_detection")]
    [Serializable]
    public class AttackDetectionView
    {
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String, Name = "subject_user_name")]
        public string UserName { get; set; }

        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String, Name = "subject_domain_name")]
        public string DomainName { get; set; }

        /// <summary>
        /// Joins the two columns as user@domain: UserName "user1" and DomainName "CORP" give
        /// "user1@CORP", and a null part becomes empty, giving "user1@".
        /// </summary>
        public String AccountID { get { return UserName + "@" + DomainName; } }


        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String, Name = "ip_address")]
        public String IpAddress { get; set; }

        /// <summary>
        /// AccountID has no DBColumn, so only these four columns are loaded and AccountID is
        /// derived from them.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int64, Name = "limit_count")]
        public long LimitCount { get; set; }

        public override string ToString()
        {
            return String.Format("AccountID {0}, IpAddress {1}, LimitCount {2}", AccountID, IpAddress, LimitCount);
        }
    }

    /// <summary>
    /// 攻撃検知テーブルのDBを操作するDTO
    /// </summary>
    [Bravolia.Audit.DB.DBTable("attack_detection_occur")]
    [Serializable]
    [DataContract]
    public class AttackDetectionBean
    {
        


        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public string detect_id { get; set; }

        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.DateTime)]
        public DateTime detect_date_from { get; set; }

        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.DateTime)]
        public virtual DateTime detect_date_to { get; set; }

        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public string account_id { get; set; }

        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public string address { get; set; }

        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32)]
        public int cont_num { get; set; }

        /// <summary>
        /// The enum is stored through an Int32 column, so its numeric values are what the table
        /// holds.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32)]
        public AttackDetectionBlockStatus block_status { get; set; }

        /// <summary>
        /// Nullable and optional in the contract, unlike the other members here.
        /// </summary>
        [DataMember(IsRequired = false)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.DateTime)]
        public DateTime? block_date { get; set; }

        /// <summary>
        /// An overload, not an override of object.Equals, so default collection and LINQ
        /// comparisons do not use it. It compares account_id with the view's AccountID and the raw
        /// address with the view's IpAddress, both case-sensitively. account_id and address must be
        /// non-null.
        /// </summary>
        public bool Equals(AttackDetectionView adview)
        {
            return account_id.Equals(adview.AccountID) && address.Equals(adview.IpAddress);
        }

        /// <summary>addressからIPアドレスのみ切り出す</summary>
        public string IpAddress
        {
            get { return Regex.Replace(address ?? "", "（.*）", "").Trim(); }
        }
    }


    /// <summary>履歴テーブル用
    /// 現在テーブル(attack_detection_occur) と同じカラム構成のクラス
    /// </summary>
    [Bravolia.Audit.DB.DBTable("attack_detection_log")]
    [Serializable]
    public class AttackDetectionLogBean : AttackDetectionBean
    {
    }
}
