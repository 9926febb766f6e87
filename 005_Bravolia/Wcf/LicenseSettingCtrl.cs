/*
 * Declares a WCF service contract for license state. It covers expiration and
 * next-confirmation-date checks, registered license info, login and activation-data lookups,
 * registration from activation data or a license file, a license-server reachability check through
 * a ProxySetting, and a reload. None of its operations carry LicenseChecker, and each declares
 * ErrorInfo as its fault.
 */
using Common.wcf;
using System.ServiceModel;
using System.Collections.Generic;

namespace Bravolia.Audit.Wcf
{
    [ServiceContract(Namespace = "wcf", Name = "LicenseSettingCtrl")]
    public interface LicenseSettingCtrl
    {
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        bool isInExpirationDate(string MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        LicenseInfoBean getRegisteredLicenseInfo(string MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        bool isPossibleLogin(string MAServerId, string loginID, string password);

        /// <summary>
        /// The contract keeps no state between operations. For that reason, each activation call
        /// repeats MAServerId, loginID and password, and the later calls also add licenseCode and
        /// activationId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        List<ActivationDataBean> getActivationDataList(string MAServerId, string loginID, string password);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        LicenseModeBean getLicenseMode(string MAServerId, string loginID, string password, string licenseCode, string activationId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void registerSpecifiedActivationData(string MAServerId, string loginID, string password, string licenseCode, string activationId);

        /// <summary>
        /// The license-file pair passes whole request and data objects and takes no separate
        /// MAServerId argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        LicenseFileData getLicenseFileData(LicenseFileDataRequest licenseFileDataRequest);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        void registerSpecifiedLicenseFileData(LicenseFileData licenseFileData);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        bool isNextConfirmationDateOver(string MAServerId);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        bool checkLicenseServerAccess(string MAServerId, ProxySetting psetting);

        [OperationContract]
        [FaultContract(typeof(ErrorInfo))]
        bool reloadLicense(string MAServerId);
    }
}
