namespace AppServer.diverge {
    using System.ServiceModel;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class AccessMonitoringCtrlClient : System.ServiceModel.ClientBase<AppServer.diverge.AccessMonitoringCtrl>, AppServer.diverge.AccessMonitoringCtrl {
        
        public AccessMonitoringCtrlClient() {
        }
        
        public AccessMonitoringCtrlClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public AccessMonitoringCtrlClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AccessMonitoringCtrlClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AccessMonitoringCtrlClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Bravolia.Audit.AccessMonitoringRule[] getAccessMonitoringRuleList(string MAServerId, bool getDetectCount) {
            return base.Channel.getAccessMonitoringRuleList(MAServerId, getDetectCount);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AccessMonitoringRule[]> getAccessMonitoringRuleListAsync(string MAServerId, bool getDetectCount) {
            return base.Channel.getAccessMonitoringRuleListAsync(MAServerId, getDetectCount);
        }
        
        public Bravolia.Audit.AccessMonitoringRuleEditOnly getAccessMonitoringRuleEditOnly(string MAServerId, string ruleID) {
            return base.Channel.getAccessMonitoringRuleEditOnly(MAServerId, ruleID);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AccessMonitoringRuleEditOnly> getAccessMonitoringRuleEditOnlyAsync(string MAServerId, string ruleID) {
            return base.Channel.getAccessMonitoringRuleEditOnlyAsync(MAServerId, ruleID);
        }
        
        public void makeAccessMonitoringRule(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule) {
            base.Channel.makeAccessMonitoringRule(MAServerId, rule);
        }
        
        public System.Threading.Tasks.Task makeAccessMonitoringRuleAsync(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule) {
            return base.Channel.makeAccessMonitoringRuleAsync(MAServerId, rule);
        }
        
        public void changeAccessMonitoringRule(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule) {
            base.Channel.changeAccessMonitoringRule(MAServerId, rule);
        }
        
        public System.Threading.Tasks.Task changeAccessMonitoringRuleAsync(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule) {
            return base.Channel.changeAccessMonitoringRuleAsync(MAServerId, rule);
        }
        
        public void deleteAccessMonitoringRule(string MAServerId, string ruleID) {
            base.Channel.deleteAccessMonitoringRule(MAServerId, ruleID);
        }
        
        public System.Threading.Tasks.Task deleteAccessMonitoringRuleAsync(string MAServerId, string ruleID) {
            return base.Channel.deleteAccessMonitoringRuleAsync(MAServerId, ruleID);
        }
        
        public Bravolia.Audit.ShareContentAccess[] getShareListAtAccessMonitoring(string MAServerId, Bravolia.Audit.AccessMonitoringSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo) {
            return base.Channel.getShareListAtAccessMonitoring(MAServerId, searchConditions, searchTargetInfo);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.ShareContentAccess[]> getShareListAtAccessMonitoringAsync(string MAServerId, Bravolia.Audit.AccessMonitoringSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo) {
            return base.Channel.getShareListAtAccessMonitoringAsync(MAServerId, searchConditions, searchTargetInfo);
        }
        
        public void cancelGetShareListAtAccessMonitoring(string MAServerId, string CancelId) {
            base.Channel.cancelGetShareListAtAccessMonitoring(MAServerId, CancelId);
        }
        
        public System.Threading.Tasks.Task cancelGetShareListAtAccessMonitoringAsync(string MAServerId, string CancelId) {
            return base.Channel.cancelGetShareListAtAccessMonitoringAsync(MAServerId, CancelId);
        }
        
        public Bravolia.Audit.AccessMonitoringRuleLog[] getAccessMonitoringRuleLogList(string MAServerId, string table_type, int table_number, long auditLogID) {
            return base.Channel.getAccessMonitoringRuleLogList(MAServerId, table_type, table_number, auditLogID);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AccessMonitoringRuleLog[]> getAccessMonitoringRuleLogListAsync(string MAServerId, string table_type, int table_number, long auditLogID) {
            return base.Channel.getAccessMonitoringRuleLogListAsync(MAServerId, table_type, table_number, auditLogID);
        }
        
        public void setRestoreAtAccessMonitoring(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets) {
            base.Channel.setRestoreAtAccessMonitoring(MAServerId, targets);
        }
        
        public System.Threading.Tasks.Task setRestoreAtAccessMonitoringAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets) {
            return base.Channel.setRestoreAtAccessMonitoringAsync(MAServerId, targets);
        }
        
        public void cancelRestoreAtAccessMonitoring(string MAServerId, string table_type, int table_number) {
            base.Channel.cancelRestoreAtAccessMonitoring(MAServerId, table_type, table_number);
        }
        
        public System.Threading.Tasks.Task cancelRestoreAtAccessMonitoringAsync(string MAServerId, string table_type, int table_number) {
            return base.Channel.cancelRestoreAtAccessMonitoringAsync(MAServerId, table_type, table_number);
        }
        
        public void deleteRestoredTableAtAccessMonitoring(string MAServerId, string table_type, int table_number) {
            base.Channel.deleteRestoredTableAtAccessMonitoring(MAServerId, table_type, table_number);
        }
        
        public System.Threading.Tasks.Task deleteRestoredTableAtAccessMonitoringAsync(string MAServerId, string table_type, int table_number) {
            return base.Channel.deleteRestoredTableAtAccessMonitoringAsync(MAServerId, table_type, table_number);
        }
        
        public void makeArchiveAtAccessMonitoring(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets) {
            base.Channel.makeArchiveAtAccessMonitoring(MAServerId, targets);
        }
        
        public System.Threading.Tasks.Task makeArchiveAtAccessMonitoringAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets) {
            return base.Channel.makeArchiveAtAccessMonitoringAsync(MAServerId, targets);
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class AttackDetectionCtrlClient : System.ServiceModel.ClientBase<AppServer.diverge.AttackDetectionCtrl>, AppServer.diverge.AttackDetectionCtrl {
        
        public AttackDetectionCtrlClient() {
        }
        
        public AttackDetectionCtrlClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public AttackDetectionCtrlClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AttackDetectionCtrlClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public AttackDetectionCtrlClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Bravolia.Audit.AttackDetectionSettingBean getAttackDetectionSetting(string MAServerId) {
            return base.Channel.getAttackDetectionSetting(MAServerId);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionSettingBean> getAttackDetectionSettingAsync(string MAServerId) {
            return base.Channel.getAttackDetectionSettingAsync(MAServerId);
        }
        
        public void setAttackDetectionSetting(string MAServerId, Bravolia.Audit.AttackDetectionSettingBean setting) {
            base.Channel.setAttackDetectionSetting(MAServerId, setting);
        }
        
        public System.Threading.Tasks.Task setAttackDetectionSettingAsync(string MAServerId, Bravolia.Audit.AttackDetectionSettingBean setting) {
            return base.Channel.setAttackDetectionSettingAsync(MAServerId, setting);
        }
        
        public Bravolia.Audit.AttackDetectionList getAttackDetectionOccurring(string MAServerId, int page, int limit) {
            return base.Channel.getAttackDetectionOccurring(MAServerId, page, limit);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionList> getAttackDetectionOccurringAsync(string MAServerId, int page, int limit) {
            return base.Channel.getAttackDetectionOccurringAsync(MAServerId, page, limit);
        }
        
        public Bravolia.Audit.AttackDetectionList getAttackDetectionLog(string MAServerId, int page, int limit) {
            return base.Channel.getAttackDetectionLog(MAServerId, page, limit);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionList> getAttackDetectionLogAsync(string MAServerId, int page, int limit) {
            return base.Channel.getAttackDetectionLogAsync(MAServerId, page, limit);
        }
        
        public void clearAttackDetectionLog(string MAServerId) {
            base.Channel.clearAttackDetectionLog(MAServerId);
        }
        
        public System.Threading.Tasks.Task clearAttackDetectionLogAsync(string MAServerId) {
            return base.Channel.clearAttackDetectionLogAsync(MAServerId);
        }
        
        public Bravolia.Audit.AttackDetectionDetailsBean[] getAttackDetectionOccurringDetails(string MAServerId, string detect_id, int page, int limit) {
            return base.Channel.getAttackDetectionOccurringDetails(MAServerId, detect_id, page, limit);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionDetailsBean[]> getAttackDetectionOccurringDetailsAsync(string MAServerId, string detect_id, int page, int limit) {
            return base.Channel.getAttackDetectionOccurringDetailsAsync(MAServerId, detect_id, page, limit);
        }
        
        public Bravolia.Audit.AttackDetectionDetailsBean[] getAttackDetectionLogDetails(string MAServerId, string detect_id, int page, int limit) {
            return base.Channel.getAttackDetectionLogDetails(MAServerId, detect_id, page, limit);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionDetailsBean[]> getAttackDetectionLogDetailsAsync(string MAServerId, string detect_id, int page, int limit) {
            return base.Channel.getAttackDetectionLogDetailsAsync(MAServerId, detect_id, page, limit);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AppServer.diverge.FileData AppServer.diverge.AttackDetectionCtrl.getAttackDetectionCSV(AppServer.diverge.AttackDetectionCSVRequest request) {
            return base.Channel.getAttackDetectionCSV(request);
        }
        
        public long getAttackDetectionCSV(string MAServerId, int code, out System.IO.Stream data) {
            AppServer.diverge.AttackDetectionCSVRequest inValue = new AppServer.diverge.AttackDetectionCSVRequest();
            inValue.MAServerId = MAServerId;
            inValue.code = code;
            AppServer.diverge.FileData retVal = ((AppServer.diverge.AttackDetectionCtrl)(this)).getAttackDetectionCSV(inValue);
            data = retVal.data;
            return retVal.length;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AppServer.diverge.FileData> AppServer.diverge.AttackDetectionCtrl.getAttackDetectionCSVAsync(AppServer.diverge.AttackDetectionCSVRequest request) {
            return base.Channel.getAttackDetectionCSVAsync(request);
        }
        
        public System.Threading.Tasks.Task<AppServer.diverge.FileData> getAttackDetectionCSVAsync(string MAServerId, int code) {
            AppServer.diverge.AttackDetectionCSVRequest inValue = new AppServer.diverge.AttackDetectionCSVRequest();
            inValue.MAServerId = MAServerId;
            inValue.code = code;
            return ((AppServer.diverge.AttackDetectionCtrl)(this)).getAttackDetectionCSVAsync(inValue);
        }
        
        public Bravolia.Audit.AttackDetectionSettingBean getAttackDetectionDefaultSetting(string MAServerId) {
            return base.Channel.getAttackDetectionDefaultSetting(MAServerId);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionSettingBean> getAttackDetectionDefaultSettingAsync(string MAServerId) {
            return base.Channel.getAttackDetectionDefaultSettingAsync(MAServerId);
        }
        
        public void setAttackBlock(string MAServerId, Bravolia.Audit.AttackDetectionBean target) {
            base.Channel.setAttackBlock(MAServerId, target);
        }
        
        public System.Threading.Tasks.Task setAttackBlockAsync(string MAServerId, Bravolia.Audit.AttackDetectionBean target) {
            return base.Channel.setAttackBlockAsync(MAServerId, target);
        }
        
        public string cancelAttackBlock(string MAServerId, Bravolia.Audit.AttackDetectionBean target) {
            return base.Channel.cancelAttackBlock(MAServerId, target);
        }
        
        public System.Threading.Tasks.Task<string> cancelAttackBlockAsync(string MAServerId, Bravolia.Audit.AttackDetectionBean target) {
            return base.Channel.cancelAttackBlockAsync(MAServerId, target);
        }
        
        public Bravolia.Audit.AttackDetectionNotBlockBean[] getAttackDetectionNotBlockList(string MAServerId) {
            return base.Channel.getAttackDetectionNotBlockList(MAServerId);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.AttackDetectionNotBlockBean[]> getAttackDetectionNotBlockListAsync(string MAServerId) {
            return base.Channel.getAttackDetectionNotBlockListAsync(MAServerId);
        }
        
        public void saveAttackDetectionNotBlockList(string MAServerId, Bravolia.Audit.AttackDetectionNotBlockBean[] items) {
            base.Channel.saveAttackDetectionNotBlockList(MAServerId, items);
        }
        
        public System.Threading.Tasks.Task saveAttackDetectionNotBlockListAsync(string MAServerId, Bravolia.Audit.AttackDetectionNotBlockBean[] items) {
            return base.Channel.saveAttackDetectionNotBlockListAsync(MAServerId, items);
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class LicenseSettingCtrlClient : System.ServiceModel.ClientBase<AppServer.diverge.LicenseSettingCtrl>, AppServer.diverge.LicenseSettingCtrl {
        
        public LicenseSettingCtrlClient() {
        }
        
        public LicenseSettingCtrlClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public LicenseSettingCtrlClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LicenseSettingCtrlClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LicenseSettingCtrlClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool isInExpirationDate(string MAServerId) {
            return base.Channel.isInExpirationDate(MAServerId);
        }
        
        public System.Threading.Tasks.Task<bool> isInExpirationDateAsync(string MAServerId) {
            return base.Channel.isInExpirationDateAsync(MAServerId);
        }
        
        public Bravolia.Audit.LicenseInfoBean getRegisteredLicenseInfo(string MAServerId) {
            return base.Channel.getRegisteredLicenseInfo(MAServerId);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.LicenseInfoBean> getRegisteredLicenseInfoAsync(string MAServerId) {
            return base.Channel.getRegisteredLicenseInfoAsync(MAServerId);
        }
        
        public bool isPossibleLogin(string MAServerId, string loginID, string password) {
            return base.Channel.isPossibleLogin(MAServerId, loginID, password);
        }
        
        public System.Threading.Tasks.Task<bool> isPossibleLoginAsync(string MAServerId, string loginID, string password) {
            return base.Channel.isPossibleLoginAsync(MAServerId, loginID, password);
        }
        
        public Bravolia.Audit.ActivationDataBean[] getActivationDataList(string MAServerId, string loginID, string password) {
            return base.Channel.getActivationDataList(MAServerId, loginID, password);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.ActivationDataBean[]> getActivationDataListAsync(string MAServerId, string loginID, string password) {
            return base.Channel.getActivationDataListAsync(MAServerId, loginID, password);
        }
        
        public Bravolia.Audit.LicenseModeBean getLicenseMode(string MAServerId, string loginID, string password, string licenseCode, string activationId) {
            return base.Channel.getLicenseMode(MAServerId, loginID, password, licenseCode, activationId);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.LicenseModeBean> getLicenseModeAsync(string MAServerId, string loginID, string password, string licenseCode, string activationId) {
            return base.Channel.getLicenseModeAsync(MAServerId, loginID, password, licenseCode, activationId);
        }
        
        public void registerSpecifiedActivationData(string MAServerId, string loginID, string password, string licenseCode, string activationId) {
            base.Channel.registerSpecifiedActivationData(MAServerId, loginID, password, licenseCode, activationId);
        }
        
        public System.Threading.Tasks.Task registerSpecifiedActivationDataAsync(string MAServerId, string loginID, string password, string licenseCode, string activationId) {
            return base.Channel.registerSpecifiedActivationDataAsync(MAServerId, loginID, password, licenseCode, activationId);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AppServer.diverge.LicenseFileData AppServer.diverge.LicenseSettingCtrl.getLicenseFileData(AppServer.diverge.LicenseFileDataRequest request) {
            return base.Channel.getLicenseFileData(request);
        }
        
        public System.IO.Stream getLicenseFileData(string LicenseCord, ref string MAServerId) {
            AppServer.diverge.LicenseFileDataRequest inValue = new AppServer.diverge.LicenseFileDataRequest();
            inValue.LicenseCord = LicenseCord;
            inValue.MAServerId = MAServerId;
            AppServer.diverge.LicenseFileData retVal = ((AppServer.diverge.LicenseSettingCtrl)(this)).getLicenseFileData(inValue);
            MAServerId = retVal.MAServerId;
            return retVal.Data;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AppServer.diverge.LicenseFileData> AppServer.diverge.LicenseSettingCtrl.getLicenseFileDataAsync(AppServer.diverge.LicenseFileDataRequest request) {
            return base.Channel.getLicenseFileDataAsync(request);
        }
        
        public System.Threading.Tasks.Task<AppServer.diverge.LicenseFileData> getLicenseFileDataAsync(string LicenseCord, string MAServerId) {
            AppServer.diverge.LicenseFileDataRequest inValue = new AppServer.diverge.LicenseFileDataRequest();
            inValue.LicenseCord = LicenseCord;
            inValue.MAServerId = MAServerId;
            return ((AppServer.diverge.LicenseSettingCtrl)(this)).getLicenseFileDataAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AppServer.diverge.registerSpecifiedLicenseFileDataResponse AppServer.diverge.LicenseSettingCtrl.registerSpecifiedLicenseFileData(AppServer.diverge.LicenseFileData request) {
            return base.Channel.registerSpecifiedLicenseFileData(request);
        }
        
        public void registerSpecifiedLicenseFileData(string MAServerId, System.IO.Stream Data) {
            AppServer.diverge.LicenseFileData inValue = new AppServer.diverge.LicenseFileData();
            inValue.MAServerId = MAServerId;
            inValue.Data = Data;
            ((AppServer.diverge.LicenseSettingCtrl)(this)).registerSpecifiedLicenseFileData(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AppServer.diverge.registerSpecifiedLicenseFileDataResponse> AppServer.diverge.LicenseSettingCtrl.registerSpecifiedLicenseFileDataAsync(AppServer.diverge.LicenseFileData request) {
            return base.Channel.registerSpecifiedLicenseFileDataAsync(request);
        }
        
        public System.Threading.Tasks.Task<AppServer.diverge.registerSpecifiedLicenseFileDataResponse> registerSpecifiedLicenseFileDataAsync(string MAServerId, System.IO.Stream Data) {
            AppServer.diverge.LicenseFileData inValue = new AppServer.diverge.LicenseFileData();
            inValue.MAServerId = MAServerId;
            inValue.Data = Data;
            return ((AppServer.diverge.LicenseSettingCtrl)(this)).registerSpecifiedLicenseFileDataAsync(inValue);
        }
        
        public bool isNextConfirmationDateOver(string MAServerId) {
            return base.Channel.isNextConfirmationDateOver(MAServerId);
        }
        
        public System.Threading.Tasks.Task<bool> isNextConfirmationDateOverAsync(string MAServerId) {
            return base.Channel.isNextConfirmationDateOverAsync(MAServerId);
        }
        
        public bool checkLicenseServerAccess(string MAServerId, Bravolia.Audit.ProxySetting psetting) {
            return base.Channel.checkLicenseServerAccess(MAServerId, psetting);
        }
        
        public System.Threading.Tasks.Task<bool> checkLicenseServerAccessAsync(string MAServerId, Bravolia.Audit.ProxySetting psetting) {
            return base.Channel.checkLicenseServerAccessAsync(MAServerId, psetting);
        }
        
        public bool reloadLicense(string MAServerId) {
            return base.Channel.reloadLicense(MAServerId);
        }
        
        public System.Threading.Tasks.Task<bool> reloadLicenseAsync(string MAServerId) {
            return base.Channel.reloadLicenseAsync(MAServerId);
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class RestorationCtrlClient : System.ServiceModel.ClientBase<AppServer.diverge.RestorationCtrl>, AppServer.diverge.RestorationCtrl {
        
        public RestorationCtrlClient() {
        }
        
        public RestorationCtrlClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RestorationCtrlClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RestorationCtrlClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RestorationCtrlClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void forceRestoration(string MAServerId) {
            base.Channel.forceRestoration(MAServerId);
        }
        
        public System.Threading.Tasks.Task forceRestorationAsync(string MAServerId) {
            return base.Channel.forceRestorationAsync(MAServerId);
        }
        
        public void startCreateIndex(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets) {
            base.Channel.startCreateIndex(MAServerId, targets);
        }
        
        public System.Threading.Tasks.Task startCreateIndexAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets) {
            return base.Channel.startCreateIndexAsync(MAServerId, targets);
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ShareAuditCtrlClient : System.ServiceModel.ClientBase<AppServer.diverge.ShareAuditCtrl>, AppServer.diverge.ShareAuditCtrl {
        
        public ShareAuditCtrlClient() {
        }
        
        public ShareAuditCtrlClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ShareAuditCtrlClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ShareAuditCtrlClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ShareAuditCtrlClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Bravolia.Audit.ShareContentAccess[] getSareList(string MAServerId, Bravolia.Audit.Wcf.AuditLogSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo) {
            return base.Channel.getSareList(MAServerId, searchConditions, searchTargetInfo);
        }
        
        public System.Threading.Tasks.Task<Bravolia.Audit.ShareContentAccess[]> getSareListAsync(string MAServerId, Bravolia.Audit.Wcf.AuditLogSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo) {
            return base.Channel.getSareListAsync(MAServerId, searchConditions, searchTargetInfo);
        }
        
        public void cancelGetShareList(string MAServerId, string CancelId) {
            base.Channel.cancelGetShareList(MAServerId, CancelId);
        }
        
        public System.Threading.Tasks.Task cancelGetShareListAsync(string MAServerId, string CancelId) {
            return base.Channel.cancelGetShareListAsync(MAServerId, CancelId);
        }
    }
}
