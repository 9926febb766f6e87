namespace AppServer.diverge {
    using System;

    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContract(Namespace="wcf", ConfigurationName="AppServer.diverge.SystemSettingCtrl")]
    public interface SystemSettingCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getTableList", ReplyAction="wcf/SystemSettingCtrl/getTableListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/getTableListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.EventLogTableBean[] getTableList(string MAServerId, string table_type);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getTableList", ReplyAction="wcf/SystemSettingCtrl/getTableListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.EventLogTableBean[]> getTableListAsync(string MAServerId, string table_type);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getAgentSetting", ReplyAction="wcf/SystemSettingCtrl/getAgentSettingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/getAgentSettingErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.Wcf.ServiceSetting getAgentSetting(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getAgentSetting", ReplyAction="wcf/SystemSettingCtrl/getAgentSettingResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.Wcf.ServiceSetting> getAgentSettingAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/setAgentSetting", ReplyAction="wcf/SystemSettingCtrl/setAgentSettingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/setAgentSettingErrorInfoFault", Name="ErrorInfo")]
        void setAgentSetting(string MAServerId, Bravolia.Audit.Wcf.ServiceSetting setting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/setAgentSetting", ReplyAction="wcf/SystemSettingCtrl/setAgentSettingResponse")]
        System.Threading.Tasks.Task setAgentSettingAsync(string MAServerId, Bravolia.Audit.Wcf.ServiceSetting setting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getDBDataSavedDistinationInfo", ReplyAction="wcf/SystemSettingCtrl/getDBDataSavedDistinationInfoResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/getDBDataSavedDistinationInfoErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.DBDataSavedDestinationInfo getDBDataSavedDistinationInfo(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getDBDataSavedDistinationInfo", ReplyAction="wcf/SystemSettingCtrl/getDBDataSavedDistinationInfoResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.DBDataSavedDestinationInfo> getDBDataSavedDistinationInfoAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getArchiveSavedDestinationInfo", ReplyAction="wcf/SystemSettingCtrl/getArchiveSavedDestinationInfoResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/getArchiveSavedDestinationInfoErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.ArchiveSavedDestinationInfo getArchiveSavedDestinationInfo(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getArchiveSavedDestinationInfo", ReplyAction="wcf/SystemSettingCtrl/getArchiveSavedDestinationInfoResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.ArchiveSavedDestinationInfo> getArchiveSavedDestinationInfoAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/sendMailTest", ReplyAction="wcf/SystemSettingCtrl/sendMailTestResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/sendMailTestErrorInfoFault", Name="ErrorInfo")]
        void sendMailTest(string MAServerId, Common.Mail.MailSetting mail);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/sendMailTest", ReplyAction="wcf/SystemSettingCtrl/sendMailTestResponse")]
        System.Threading.Tasks.Task sendMailTestAsync(string MAServerId, Common.Mail.MailSetting mail);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/setRestore", ReplyAction="wcf/SystemSettingCtrl/setRestoreResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/setRestoreErrorInfoFault", Name="ErrorInfo")]
        void setRestore(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/setRestore", ReplyAction="wcf/SystemSettingCtrl/setRestoreResponse")]
        System.Threading.Tasks.Task setRestoreAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/cancelRestore", ReplyAction="wcf/SystemSettingCtrl/cancelRestoreResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/cancelRestoreErrorInfoFault", Name="ErrorInfo")]
        void cancelRestore(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/cancelRestore", ReplyAction="wcf/SystemSettingCtrl/cancelRestoreResponse")]
        System.Threading.Tasks.Task cancelRestoreAsync(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/deleteRestoredTable", ReplyAction="wcf/SystemSettingCtrl/deleteRestoredTableResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/deleteRestoredTableErrorInfoFault", Name="ErrorInfo")]
        void deleteRestoredTable(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/deleteRestoredTable", ReplyAction="wcf/SystemSettingCtrl/deleteRestoredTableResponse")]
        System.Threading.Tasks.Task deleteRestoredTableAsync(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/makeArchive", ReplyAction="wcf/SystemSettingCtrl/makeArchiveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/makeArchiveErrorInfoFault", Name="ErrorInfo")]
        void makeArchive(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/makeArchive", ReplyAction="wcf/SystemSettingCtrl/makeArchiveResponse")]
        System.Threading.Tasks.Task makeArchiveAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getDataCountLog", ReplyAction="wcf/SystemSettingCtrl/getDataCountLogResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/getDataCountLogErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.DataCountLogBean getDataCountLog(string MAServerId, System.DateTime date);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getDataCountLog", ReplyAction="wcf/SystemSettingCtrl/getDataCountLogResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.DataCountLogBean> getDataCountLogAsync(string MAServerId, System.DateTime date);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getDomainName", ReplyAction="wcf/SystemSettingCtrl/getDomainNameResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/getDomainNameErrorInfoFault", Name="ErrorInfo")]
        string getDomainName(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/getDomainName", ReplyAction="wcf/SystemSettingCtrl/getDomainNameResponse")]
        System.Threading.Tasks.Task<string> getDomainNameAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/isBelongToDomain", ReplyAction="wcf/SystemSettingCtrl/isBelongToDomainResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/isBelongToDomainErrorInfoFault", Name="ErrorInfo")]
        bool isBelongToDomain(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/isBelongToDomain", ReplyAction="wcf/SystemSettingCtrl/isBelongToDomainResponse")]
        System.Threading.Tasks.Task<bool> isBelongToDomainAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/conectDomainTest", ReplyAction="wcf/SystemSettingCtrl/conectDomainTestResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/conectDomainTestErrorInfoFault", Name="ErrorInfo")]
        void conectDomainTest(string MAServerId, Bravolia.Audit.DomainSetting domainSetting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/conectDomainTest", ReplyAction="wcf/SystemSettingCtrl/conectDomainTestResponse")]
        System.Threading.Tasks.Task conectDomainTestAsync(string MAServerId, Bravolia.Audit.DomainSetting domainSetting);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/RestartEventSurveillantMonitor", ReplyAction="wcf/SystemSettingCtrl/RestartEventSurveillantMonitorResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/RestartEventSurveillantMonitorErrorInfoFault", Name="ErrorInfo")]
        void RestartEventSurveillantMonitor(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/RestartEventSurveillantMonitor", ReplyAction="wcf/SystemSettingCtrl/RestartEventSurveillantMonitorResponse")]
        System.Threading.Tasks.Task RestartEventSurveillantMonitorAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/ExistsTmpDirFiles", ReplyAction="wcf/SystemSettingCtrl/ExistsTmpDirFilesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/ExistsTmpDirFilesErrorInfoFault", Name="ErrorInfo")]
        bool ExistsTmpDirFiles(string MAServerId, string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/ExistsTmpDirFiles", ReplyAction="wcf/SystemSettingCtrl/ExistsTmpDirFilesResponse")]
        System.Threading.Tasks.Task<bool> ExistsTmpDirFilesAsync(string MAServerId, string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/checkCSVOutputSavedDestination", ReplyAction="wcf/SystemSettingCtrl/checkCSVOutputSavedDestinationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/checkCSVOutputSavedDestinationErrorInfoFault", Name="ErrorInfo")]
        void checkCSVOutputSavedDestination(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/checkCSVOutputSavedDestination", ReplyAction="wcf/SystemSettingCtrl/checkCSVOutputSavedDestinationResponse")]
        System.Threading.Tasks.Task checkCSVOutputSavedDestinationAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/controlCSVOutput", ReplyAction="wcf/SystemSettingCtrl/controlCSVOutputResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/controlCSVOutputErrorInfoFault", Name="ErrorInfo")]
        void controlCSVOutput(string MAServerId, int command);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/controlCSVOutput", ReplyAction="wcf/SystemSettingCtrl/controlCSVOutputResponse")]
        System.Threading.Tasks.Task controlCSVOutputAsync(string MAServerId, int command);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/GetTmpDirCompressed", ReplyAction="wcf/SystemSettingCtrl/GetTmpDirCompressedResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/GetTmpDirCompressedErrorInfoFault", Name="ErrorInfo")]
        bool GetTmpDirCompressed(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/GetTmpDirCompressed", ReplyAction="wcf/SystemSettingCtrl/GetTmpDirCompressedResponse")]
        System.Threading.Tasks.Task<bool> GetTmpDirCompressedAsync(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/CompressTmpDir", ReplyAction="wcf/SystemSettingCtrl/CompressTmpDirResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/SystemSettingCtrl/CompressTmpDirErrorInfoFault", Name="ErrorInfo")]
        void CompressTmpDir(string MAServerId, bool compressed);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/SystemSettingCtrl/CompressTmpDir", ReplyAction="wcf/SystemSettingCtrl/CompressTmpDirResponse")]
        System.Threading.Tasks.Task CompressTmpDirAsync(string MAServerId, bool compressed);
    }
}
