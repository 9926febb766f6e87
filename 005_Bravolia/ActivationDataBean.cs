using System.Runtime.Serialization;
namespace Bravolia.Audit
{
    /// <summary>
    /// 取得するライセンスデータ
    /// </summary>
    [DataContract(Namespace="Bravolia.Audit",Name="ActivationData")]
    public class ActivationDataBean
    {
        /// <summary>
        /// ID
        /// </summary>
        [DataMember(IsRequired = false)]
        public string id { get; set; }

        /// <summary>
        /// Optional in the data contract. When an incoming message leaves it out, the property
        /// stays null, so readers must handle null as well as empty.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string customerId { get; set; }

        /// <summary>
        /// Carried as a plain string like the other members. No format is checked on
        /// deserialization, so any parsing is left to the caller.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string quoteId { get; set; }

        /// <summary>
        /// ライセンスＩＤ
        /// </summary>
        [DataMember(IsRequired = false)]
        public string activationId { get; set; }

        /// <summary>
        /// 商品コード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string itemCode { get; set; }

        /// <summary>
        /// サーバ名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string serverName { get; set; }

        /// <summary>
        /// Optional member with no declared format. A missing element leaves null, not an empty
        /// string.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string salesChannelCode { get; set; }

        /// <summary>
        /// ライセンス通知番号
        /// </summary>
        [DataMember(IsRequired = false)]
        public string licenseId { get; set; }

        /// <summary>
        /// 改めて行われた申請を受けた日付
        /// </summary>
        [DataMember(IsRequired = false)]
        public string requestDate { get; set; }

        /// <summary>
        /// ライセンス発行日
        /// </summary>
        [DataMember(IsRequired = false)]
        public string licenseDate { get; set; }

        /// <summary>
        /// 商品名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string itemName { get; set; }

        /// <summary>
        /// バージョン
        /// </summary>
        [DataMember(IsRequired = false)]
        public string version { get; set; }

        /// <summary>
        /// 伝票番号
        /// </summary>
        [DataMember(IsRequired = false)]
        public string invoiceNo { get; set; }

        /// <summary>
        /// 受注日
        /// </summary>
        [DataMember(IsRequired = false)]
        public string orderDate { get; set; }

        /// <summary>
        /// 入金確認日
        /// </summary>
        [DataMember(IsRequired = false)]
        public string depositDate { get; set; }

        /// <summary>
        /// 識別番号ごとサーバライセンス最大数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string count { get; set; }

        /// <summary>
        /// 状態
        /// </summary>
        /// <remarks>
        /// 0:取消
        /// 1:有効
        /// </remarks>
        [DataMember(IsRequired = false)]
        public string status { get; set; }

        /// <summary>
        /// ノードＩＤ
        /// </summary>
        /// <remarks>
        /// ご利用いただくコンピュータ、サーバまたサーバ仮想化環境に固有の値（一意の値）。
        /// ご指定のない場合ブランクでも有効。
        /// </remarks>
        [DataMember(IsRequired = false)]
        public string nodeId { get; set; }

        /// <summary>
        /// 有効期限
        /// </summary>
        [DataMember(IsRequired = false)]
        public string validity { get; set; }

        /// <summary>
        /// ライセンスタイプ
        /// </summary>
        [DataMember(IsRequired = false)]
        public string licenseType { get; set; }

        ///<summary>
        /// 変更された旧ライセンスのID
        /// </summary>
        [DataMember(IsRequired = false)]
        public string formerID { get; set; }

        /// <summary>
        ///  変更された旧ライセンスのノードIDの値
        /// </summary>
        [DataMember(IsRequired = false)]
        public string formerNodeID { get; set; }

        /// <summary>
        /// 変更された旧ライセンスの有効期限の値
        /// </summary>
        [DataMember(IsRequired = false)]
        public string formerValidity { get; set; }

        /// <summary>
        /// 変更された旧ライセンスのサーバ名称の値
        /// </summary>
        [DataMember(IsRequired = false)]
        public string formerServerName { get; set; }

        /// <summary>
        /// Held as a string rather than an enum or number. Checks against it are string
        /// comparisons, and an unknown value deserializes without error.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string extendStatus { get; set; }

        /// <summary>
        /// 有効フラグ
        /// </summary>
        [DataMember(IsRequired = false)]
        public string enableFlg { get; set; }

        /// <summary>
        /// ライセンスのタイプ名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string licenseName { get; set; }

        /// <summary>
        /// ライセンスコード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string licenseCode { get; set; }
    }
}
