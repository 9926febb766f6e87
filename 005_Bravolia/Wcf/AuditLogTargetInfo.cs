using System.Runtime.Serialization;

namespace Bravolia.Audit.Wcf
{
    /// <summary>
    /// 監査ログ取得メソッド用データ格納クラス
    /// </summary>
    [DataContract(Namespace = "wcf", Name = "AuditLogTargetInfo")]
    public class AuditLogTargetInfo
    {
        /// <summary>
        /// Sentinel stored in the long AuditLogID. The int constant widens to -1L, so real IDs must
        /// not use -1.
        /// </summary>
        public const int AUDIT_LOG_ID_NONE_SPECIFIED = -1;

        /// <summary>
        ///  イベントログデータのテーブル名
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public string EventLogTableType { get; set; }

        /// <summary>
        /// イベントログデータのテーブル番号
        /// </summary>
        [DataMember(IsRequired = true, Order = 2)]
        public int EventLogTableNumber { get; set; }

        /// <summary>
        /// 取得基点となる監査ログデータのID
        /// 設定されていない場合、<see cref="AUDIT_LOG_ID_NONE_SPECIFIED"/>
        /// </summary>
        [DataMember(IsRequired = true, Order = 3)]
        public long AuditLogID { get; set; }

        /// <summary>
        /// 取得するログデータの順序指定
        /// <br />
        /// true: <see cref="AuditLogID"/> より後のデータを取得
        /// <br />
        /// false: <see cref="AuditLogID"/> より前のデータを取得
        /// </summary>
        [DataMember(IsRequired = true, Order = 4)]
        public bool IsAfterSpecifiedID { get; set; }

        /// <summary>
        /// 検索結果一覧に対する取得件数
        /// </summary>
        [DataMember(IsRequired = true, Order = 5)]
        public int NumberToGet { get; set; }

        /// <summary>
        /// キャンセルID
        /// クライアントが監査ログ取得の処理をキャンセルする場合に使用する
        /// </summary>
        [DataMember(IsRequired = false, Order = 6)]
        public string CancelId { get; set; }
    }
}
