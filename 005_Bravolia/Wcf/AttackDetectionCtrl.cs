/*
 * Declares a WCF service contract for attack detection on a managed agent server. It covers
 * reading, writing and defaulting settings, paging through current and logged detections and their
 * details, exporting a CSV, clearing the log, and setting or cancelling blocks alongside a
 * not-block list. Every operation except the CSV export takes the MAServerId string first, so each
 * call targets one server. Every operation declares ErrorInfo as its fault contract, so a failure
 * reaches the client as a typed fault carrying an ErrorInfo.
 */
using Common.wcf;
using System.ServiceModel;

namespace Bravolia.Audit.Wcf
{
    /// <summary>
    /// Namespace "wcf" and Name "AttackDetectionCtrl" fix the contract's wire identity, and clients
    /// must match these values.
    /// </summary>
    [ServiceContract(Namespace = "wcf", Name = "AttackDetectionCtrl")]
    public interface AttackDetectionCtrl
    {
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionSettingBean getAttackDetectionSetting(string MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void setAttackDetectionSetting(string MAServerId, AttackDetectionSettingBean setting);

        /// <summary>
        /// The list and detail queries are paged by the page and limit integers, and nothing in
        /// this contract bounds them.
        /// </summary>
        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionList getAttackDetectionOccurring(string MAServerId, int page, int limit);

        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionList getAttackDetectionLog(string MAServerId, int page, int limit);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void clearAttackDetectionLog(string MAServerId);

        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionDetailsBean[] getAttackDetectionOccurringDetails(string MAServerId, string detect_id, int page, int limit);

        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionDetailsBean[] getAttackDetectionLogDetails(string MAServerId, string detect_id, int page, int limit);

        /// <summary>
        /// Unlike the other operations here, the CSV export takes one request object instead of a
        /// separate MAServerId argument.
        /// </summary>
        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        FileData getAttackDetectionCSV(AttackDetectionCSVRequest request);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionSettingBean getAttackDetectionDefaultSetting(string MAServerId);

        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void setAttackBlock(string MAServerId, AttackDetectionBean target);

        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        string cancelAttackBlock(string MAServerId, AttackDetectionBean target);

        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        AttackDetectionNotBlockBean[] getAttackDetectionNotBlockList(string MAServerId);

        /// <summary>
        /// The not-block list is read back as an array but saved from any IEnumerable, so callers
        /// may pass whatever collection they hold.
        /// </summary>
        [LicenseChecker]
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void saveAttackDetectionNotBlockList(string MAServerId, System.Collections.Generic.IEnumerable<AttackDetectionNotBlockBean> items);
    }
}
