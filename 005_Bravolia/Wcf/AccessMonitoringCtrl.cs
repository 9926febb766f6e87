using Common.wcf;

using System.Collections.Generic;
using System.ServiceModel;

namespace Bravolia.Audit.Wcf
{
    /// <summary>アクセス監視</summary>
    [ServiceContract(Namespace = "wcf", Name = "AccessMonitoringCtrl")]
    public interface AccessMonitoringCtrl
    {
        /// <summary>アクセスルール一覧取得</summary>
        /// <param name="getDetectCount">重複する検知数を取得するか(true:取得する false:しない)</param>
        /// <returns>アクセスルール一覧</returns>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        List<AccessMonitoringRule> getAccessMonitoringRuleList(string MAServerId, bool getDetectCount);

        /// <summary>アクセスルール編集専用情報取得</summary>
        /// <param name="ruleID">アクセスルールのID</param>
        /// <returns>アクセスルール編集専用情報</returns>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        AccessMonitoringRuleEditOnly getAccessMonitoringRuleEditOnly(string MAServerId, string ruleID);

        /// <summary>アクセスルール新規作成</summary>
        /// <param name="rule">アクセスルール新規情報</param>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void makeAccessMonitoringRule(string MAServerId, AccessMonitoringRuleEditOnly rule);

        /// <summary>アクセスルール更新情報の保存</summary>
        /// <param name="rule">アクセスルール編集情報</param>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void changeAccessMonitoringRule(string MAServerId, AccessMonitoringRuleEditOnly rule);

        /// <summary>アクセスルールの削除</summary>
        /// <param name="ruleID">削除するアクセスルールID</param>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void deleteAccessMonitoringRule(string MAServerId, string ruleID);

        /// <summary>アクセス監視結果リストの取得</summary>
        /// <param name="searchConditions">検索条件</param>
        /// <param name="searchTargetInfo">検索対象情報</param>
        /// <returns>アクセス監視結果リスト</returns>
        [OperationContract, FaultContract(typeof(ErrorInfo)), LicenseChecker]
        List<ShareContentAccess> getShareListAtAccessMonitoring(string MAServerId, AccessMonitoringSearchConditions searchConditions, AuditLogTargetInfo searchTargetInfo);

        /// <summary>アクセス監視検索を中止する</summary>
        /// <param name="CancelId">キャンセルID</param>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void cancelGetShareListAtAccessMonitoring(string MAServerId, string CancelId);

        /// <summary>検知ログ詳細リストの取得</summary>
        /// <param name="table_type">検知ログのテーブル種別</param>
        /// <param name="table_number">検知ログが格納されているテーブルの番号</param>
        /// <param name="auditLogID">監査ログファイルのFILE_ID</param>
        /// <returns>検知ログ詳細リスト</returns>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        List<AccessMonitoringRuleLog> getAccessMonitoringRuleLogList(string MAServerId, string table_type, int table_number, long auditLogID);

        /// <summary>アクセス監視情報のリストア処理(復旧処理)</summary>
        /// <param name="targets">リストアを要求するテーブルのリスト(テーブル種別とテーブルの番号を指定)</param>
        [OperationContract, FaultContract(typeof(ErrorInfo)), LicenseChecker]
        void setRestoreAtAccessMonitoring(string MAServerId, List<EventLogTableBean> targets);

        /// <summary>アクセス監視情報のリストア処理をキャンセルする</summary>
        /// <param name="table_type">テーブル種別</param>
        /// <param name="table_number">テーブルの番号</param>
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void cancelRestoreAtAccessMonitoring(string MAServerId, string table_type, int table_number);

        /// <summary>リストア済みのテーブルを削除する</summary>
        /// <param name="table_type">テーブル種別</param>
        /// <param name="table_number">テーブルの番号</param> 
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void deleteRestoredTableAtAccessMonitoring(string MAServerId, string table_type, int table_number);

        /// <summary>アクセス監視情報をアーカイブファイルに保存する</summary>
        /// <param name="targets">アーカイブファイルに保存を要求するテーブルのリスト(テーブル種別と番号を指定)</param> 
        [OperationContract, FaultContract(typeof(ErrorInfo))]
        void makeArchiveAtAccessMonitoring(string MAServerId, List<EventLogTableBean> targets);

    }
}
