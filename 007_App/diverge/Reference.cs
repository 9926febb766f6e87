namespace AppServer.diverge {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="AppServer.diverge.AttackDetectionCtrl")]
    public interface AttackDetectionCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionSetting", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionSettingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionSettingErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionSettingBean getAttackDetectionSetting(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionSetting", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionSettingResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionSettingBean> getAttackDetectionSettingAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/setAttackDetectionSetting", ReplyAction="wcf/AttackDetectionCtrl/setAttackDetectionSettingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/setAttackDetectionSettingErrorInfoFault", Name="ErrorInfo")]
        void setAttackDetectionSetting(string MAServerId, Bravolia.Audit.AttackDetectionSettingBean setting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/setAttackDetectionSetting", ReplyAction="wcf/AttackDetectionCtrl/setAttackDetectionSettingResponse")]
        System.Threading.Tasks.Task setAttackDetectionSettingAsync(string MAServerId, Bravolia.Audit.AttackDetectionSettingBean setting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionOccurring", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionOccurringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionOccurringErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionList getAttackDetectionOccurring(string MAServerId, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionOccurring", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionOccurringResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionList> getAttackDetectionOccurringAsync(string MAServerId, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionLog", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionLogResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionLogErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionList getAttackDetectionLog(string MAServerId, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionLog", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionLogResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionList> getAttackDetectionLogAsync(string MAServerId, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/clearAttackDetectionLog", ReplyAction="wcf/AttackDetectionCtrl/clearAttackDetectionLogResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/clearAttackDetectionLogErrorInfoFault", Name="ErrorInfo")]
        void clearAttackDetectionLog(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/clearAttackDetectionLog", ReplyAction="wcf/AttackDetectionCtrl/clearAttackDetectionLogResponse")]
        System.Threading.Tasks.Task clearAttackDetectionLogAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionOccurringDetails", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionOccurringDetailsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionOccurringDetailsErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionDetailsBean[] getAttackDetectionOccurringDetails(string MAServerId, string detect_id, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionOccurringDetails", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionOccurringDetailsResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionDetailsBean[]> getAttackDetectionOccurringDetailsAsync(string MAServerId, string detect_id, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionLogDetails", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionLogDetailsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionLogDetailsErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionDetailsBean[] getAttackDetectionLogDetails(string MAServerId, string detect_id, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionLogDetails", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionLogDetailsResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionDetailsBean[]> getAttackDetectionLogDetailsAsync(string MAServerId, string detect_id, int page, int limit);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionCSV", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionCSVResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionCSVErrorInfoFault", Name="ErrorInfo")]
        FileData getAttackDetectionCSV(AttackDetectionCSVRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionCSV", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionCSVResponse")]
        System.Threading.Tasks.Task<FileData> getAttackDetectionCSVAsync(AttackDetectionCSVRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionDefaultSetting", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionDefaultSettingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionDefaultSettingErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionSettingBean getAttackDetectionDefaultSetting(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionDefaultSetting", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionDefaultSettingResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionSettingBean> getAttackDetectionDefaultSettingAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/setAttackBlock", ReplyAction="wcf/AttackDetectionCtrl/setAttackBlockResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/setAttackBlockErrorInfoFault", Name="ErrorInfo")]
        void setAttackBlock(string MAServerId, Bravolia.Audit.AttackDetectionBean target);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/setAttackBlock", ReplyAction="wcf/AttackDetectionCtrl/setAttackBlockResponse")]
        System.Threading.Tasks.Task setAttackBlockAsync(string MAServerId, Bravolia.Audit.AttackDetectionBean target);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/cancelAttackBlock", ReplyAction="wcf/AttackDetectionCtrl/cancelAttackBlockResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/cancelAttackBlockErrorInfoFault", Name="ErrorInfo")]
        string cancelAttackBlock(string MAServerId, Bravolia.Audit.AttackDetectionBean target);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/cancelAttackBlock", ReplyAction="wcf/AttackDetectionCtrl/cancelAttackBlockResponse")]
        System.Threading.Tasks.Task<string> cancelAttackBlockAsync(string MAServerId, Bravolia.Audit.AttackDetectionBean target);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionNotBlockList", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionNotBlockListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/getAttackDetectionNotBlockListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AttackDetectionNotBlockBean[] getAttackDetectionNotBlockList(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/getAttackDetectionNotBlockList", ReplyAction="wcf/AttackDetectionCtrl/getAttackDetectionNotBlockListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionNotBlockBean[]> getAttackDetectionNotBlockListAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/saveAttackDetectionNotBlockList", ReplyAction="wcf/AttackDetectionCtrl/saveAttackDetectionNotBlockListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AttackDetectionCtrl/saveAttackDetectionNotBlockListErrorInfoFault", Name="ErrorInfo")]
        void saveAttackDetectionNotBlockList(string MAServerId, Bravolia.Audit.AttackDetectionNotBlockBean[] items);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AttackDetectionCtrl/saveAttackDetectionNotBlockList", ReplyAction="wcf/AttackDetectionCtrl/saveAttackDetectionNotBlockListResponse")]
        System.Threading.Tasks.Task saveAttackDetectionNotBlockListAsync(string MAServerId, Bravolia.Audit.AttackDetectionNotBlockBean[] items);
    }
}

namespace AppServer.diverge {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="AppServer.diverge.LicenseSettingCtrl")]
    public interface LicenseSettingCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/isInExpirationDate", ReplyAction="wcf/LicenseSettingCtrl/isInExpirationDateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/isInExpirationDateErrorInfoFault", Name="ErrorInfo")]
        bool isInExpirationDate(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/isInExpirationDate", ReplyAction="wcf/LicenseSettingCtrl/isInExpirationDateResponse")]
        System.Threading.Tasks.Task<bool> isInExpirationDateAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getRegisteredLicenseInfo", ReplyAction="wcf/LicenseSettingCtrl/getRegisteredLicenseInfoResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/getRegisteredLicenseInfoErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.LicenseInfoBean getRegisteredLicenseInfo(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getRegisteredLicenseInfo", ReplyAction="wcf/LicenseSettingCtrl/getRegisteredLicenseInfoResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.LicenseInfoBean> getRegisteredLicenseInfoAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/isPossibleLogin", ReplyAction="wcf/LicenseSettingCtrl/isPossibleLoginResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/isPossibleLoginErrorInfoFault", Name="ErrorInfo")]
        bool isPossibleLogin(string MAServerId, string loginID, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/isPossibleLogin", ReplyAction="wcf/LicenseSettingCtrl/isPossibleLoginResponse")]
        System.Threading.Tasks.Task<bool> isPossibleLoginAsync(string MAServerId, string loginID, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getActivationDataList", ReplyAction="wcf/LicenseSettingCtrl/getActivationDataListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/getActivationDataListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.ActivationDataBean[] getActivationDataList(string MAServerId, string loginID, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getActivationDataList", ReplyAction="wcf/LicenseSettingCtrl/getActivationDataListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.ActivationDataBean[]> getActivationDataListAsync(string MAServerId, string loginID, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getLicenseMode", ReplyAction="wcf/LicenseSettingCtrl/getLicenseModeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/getLicenseModeErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.LicenseModeBean getLicenseMode(string MAServerId, string loginID, string password, string licenseCode, string activationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getLicenseMode", ReplyAction="wcf/LicenseSettingCtrl/getLicenseModeResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.LicenseModeBean> getLicenseModeAsync(string MAServerId, string loginID, string password, string licenseCode, string activationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/registerSpecifiedActivationData", ReplyAction="wcf/LicenseSettingCtrl/registerSpecifiedActivationDataResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/registerSpecifiedActivationDataErrorInfoFault", Name="ErrorInfo")]
        void registerSpecifiedActivationData(string MAServerId, string loginID, string password, string licenseCode, string activationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/registerSpecifiedActivationData", ReplyAction="wcf/LicenseSettingCtrl/registerSpecifiedActivationDataResponse")]
        System.Threading.Tasks.Task registerSpecifiedActivationDataAsync(string MAServerId, string loginID, string password, string licenseCode, string activationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getLicenseFileData", ReplyAction="wcf/LicenseSettingCtrl/getLicenseFileDataResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/getLicenseFileDataErrorInfoFault", Name="ErrorInfo")]
        LicenseFileData getLicenseFileData(LicenseFileDataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/getLicenseFileData", ReplyAction="wcf/LicenseSettingCtrl/getLicenseFileDataResponse")]
        System.Threading.Tasks.Task<LicenseFileData> getLicenseFileDataAsync(LicenseFileDataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/registerSpecifiedLicenseFileData", ReplyAction="wcf/LicenseSettingCtrl/registerSpecifiedLicenseFileDataResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/registerSpecifiedLicenseFileDataErrorInfoFault", Name="ErrorInfo")]
        registerSpecifiedLicenseFileDataResponse registerSpecifiedLicenseFileData(LicenseFileData request);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/registerSpecifiedLicenseFileData", ReplyAction="wcf/LicenseSettingCtrl/registerSpecifiedLicenseFileDataResponse")]
        System.Threading.Tasks.Task<registerSpecifiedLicenseFileDataResponse> registerSpecifiedLicenseFileDataAsync(LicenseFileData request);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/isNextConfirmationDateOver", ReplyAction="wcf/LicenseSettingCtrl/isNextConfirmationDateOverResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/isNextConfirmationDateOverErrorInfoFault", Name="ErrorInfo")]
        bool isNextConfirmationDateOver(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/isNextConfirmationDateOver", ReplyAction="wcf/LicenseSettingCtrl/isNextConfirmationDateOverResponse")]
        System.Threading.Tasks.Task<bool> isNextConfirmationDateOverAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/checkLicenseServerAccess", ReplyAction="wcf/LicenseSettingCtrl/checkLicenseServerAccessResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/checkLicenseServerAccessErrorInfoFault", Name="ErrorInfo")]
        bool checkLicenseServerAccess(string MAServerId, Bravolia.Audit.ProxySetting psetting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/checkLicenseServerAccess", ReplyAction="wcf/LicenseSettingCtrl/checkLicenseServerAccessResponse")]
        System.Threading.Tasks.Task<bool> checkLicenseServerAccessAsync(string MAServerId, Bravolia.Audit.ProxySetting psetting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/reloadLicense", ReplyAction="wcf/LicenseSettingCtrl/reloadLicenseResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/LicenseSettingCtrl/reloadLicenseErrorInfoFault", Name="ErrorInfo")]
        bool reloadLicense(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LicenseSettingCtrl/reloadLicense", ReplyAction="wcf/LicenseSettingCtrl/reloadLicenseResponse")]
        System.Threading.Tasks.Task<bool> reloadLicenseAsync(string MAServerId);
    }
}

namespace AppServer.diverge {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="AppServer.diverge.RestorationCtrl")]
    public interface RestorationCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/RestorationCtrl/forceRestoration", ReplyAction="wcf/RestorationCtrl/forceRestorationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/RestorationCtrl/forceRestorationErrorInfoFault", Name="ErrorInfo")]
        void forceRestoration(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/RestorationCtrl/forceRestoration", ReplyAction="wcf/RestorationCtrl/forceRestorationResponse")]
        System.Threading.Tasks.Task forceRestorationAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/RestorationCtrl/startCreateIndex", ReplyAction="wcf/RestorationCtrl/startCreateIndexResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/RestorationCtrl/startCreateIndexErrorInfoFault", Name="ErrorInfo")]
        void startCreateIndex(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/RestorationCtrl/startCreateIndex", ReplyAction="wcf/RestorationCtrl/startCreateIndexResponse")]
        System.Threading.Tasks.Task startCreateIndexAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
    }
}

namespace AppServer.diverge {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="AppServer.diverge.ShareAuditCtrl")]
    public interface ShareAuditCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/ShareAuditCtrl/getSareList", ReplyAction="wcf/ShareAuditCtrl/getSareListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/ShareAuditCtrl/getSareListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.ShareContentAccess[] getSareList(string MAServerId, Bravolia.Audit.Wcf.AuditLogSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/ShareAuditCtrl/getSareList", ReplyAction="wcf/ShareAuditCtrl/getSareListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.ShareContentAccess[]> getSareListAsync(string MAServerId, Bravolia.Audit.Wcf.AuditLogSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/ShareAuditCtrl/cancelGetShareList", ReplyAction="wcf/ShareAuditCtrl/cancelGetShareListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/ShareAuditCtrl/cancelGetShareListErrorInfoFault", Name="ErrorInfo")]
        void cancelGetShareList(string MAServerId, string CancelId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/ShareAuditCtrl/cancelGetShareList", ReplyAction="wcf/ShareAuditCtrl/cancelGetShareListResponse")]
        System.Threading.Tasks.Task cancelGetShareListAsync(string MAServerId, string CancelId);
    }

    // メッセージコントラクト（サーバ側 Bravolia.Audit の同名クラスと同じ形）
    [System.ServiceModel.MessageContractAttribute()]
    public partial class AttackDetectionCSVRequest {
        [System.ServiceModel.MessageBodyMemberAttribute()]
        public string MAServerId;
        [System.ServiceModel.MessageBodyMemberAttribute()]
        public int code;
    }

    [System.ServiceModel.MessageContractAttribute()]
    public partial class FileData {
        [System.ServiceModel.MessageHeaderAttribute()]
        public long length;
        [System.ServiceModel.MessageBodyMemberAttribute()]
        public System.IO.Stream data;
    }

    [System.ServiceModel.MessageContractAttribute()]
    public partial class LicenseFileDataRequest {
        [System.ServiceModel.MessageHeaderAttribute()]
        public string MAServerId;
        [System.ServiceModel.MessageHeaderAttribute()]
        public string LicenseCord;
    }

    [System.ServiceModel.MessageContractAttribute()]
    public partial class LicenseFileData {
        [System.ServiceModel.MessageHeaderAttribute()]
        public string MAServerId;
        [System.ServiceModel.MessageBodyMemberAttribute()]
        public System.IO.Stream Data;
    }

    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class registerSpecifiedLicenseFileDataResponse {
    }
}
