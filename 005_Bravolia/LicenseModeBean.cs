using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// スタンドアロンライセンスモードを表します
    /// </summary>
    [DataContract(Namespace = "Bravolia.Audit", Name = "LicenseMode")]
    public class LicenseModeBean
    {
        /// <summary>
        /// スタンドアロンライセンスモード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string mode { get; set; }
        /// <summary>
        /// ライセンス適用レベルのメッセージ
        /// </summary>
        [DataMember(IsRequired = false)]
        public string message { get; set; }
        /// <summary>
        /// 上位ライセンスに対応する製品名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string upperProductName { get; set; }

        /// <summary>
        /// 上位ライセンスに対応する商品名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string upperSyouhinName { get; set; }

        /// <summary>
        /// 上位ライセンスに対応するライセンスコード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string upperLicenseCode { get; set; }

        /// <summary>
        /// 上位ライセンスに対応する有効期限
        /// </summary>
        [DataMember(IsRequired = false)]
        public string upperValidity { get; set; }

        /// <summary>
        /// 上位ライセンスに対応する有効ライセンス数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string upperCount { get; set; }

        /// <summary>
        /// 下位ライセンスに対応する製品名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string lowerProductName { get; set; }

        /// <summary>
        /// 下位ライセンスに対応する商品名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string lowerSyouhinName { get; set; }

        /// <summary>
        /// 下位ライセンスに対応するライセンスコード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string lowerLicenseCode { get; set; }

        /// <summary>
        /// 下位ライセンスに対応する有効期限
        /// </summary>
        [DataMember(IsRequired = false)]
        public string lowerValidity { get; set; }

        /// <summary>
        /// 下位ライセンスに対応する有効ライセンス数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string lowerCount { get; set; }

        /// <summary>
        /// 商品コード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string itemCode { get; set; }

        /// <summary>
        /// 1商品コードあたりの利用可能コンピュータ数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string limitCount { get; set; }
    }
}
