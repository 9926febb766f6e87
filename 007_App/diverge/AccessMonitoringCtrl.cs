namespace AppServer.diverge {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="AppServer.diverge.AccessMonitoringCtrl")]
    public interface AccessMonitoringCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleList", ReplyAction="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AccessMonitoringRule[] getAccessMonitoringRuleList(string MAServerId, bool getDetectCount);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleList", ReplyAction="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AccessMonitoringRule[]> getAccessMonitoringRuleListAsync(string MAServerId, bool getDetectCount);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleEditOnly", ReplyAction="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleEditOnlyResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleEditOnlyErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AccessMonitoringRuleEditOnly getAccessMonitoringRuleEditOnly(string MAServerId, string ruleID);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleEditOnly", ReplyAction="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleEditOnlyResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AccessMonitoringRuleEditOnly> getAccessMonitoringRuleEditOnlyAsync(string MAServerId, string ruleID);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/makeAccessMonitoringRule", ReplyAction="wcf/AccessMonitoringCtrl/makeAccessMonitoringRuleResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/makeAccessMonitoringRuleErrorInfoFault", Name="ErrorInfo")]
        void makeAccessMonitoringRule(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/makeAccessMonitoringRule", ReplyAction="wcf/AccessMonitoringCtrl/makeAccessMonitoringRuleResponse")]
        System.Threading.Tasks.Task makeAccessMonitoringRuleAsync(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/changeAccessMonitoringRule", ReplyAction="wcf/AccessMonitoringCtrl/changeAccessMonitoringRuleResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/changeAccessMonitoringRuleErrorInfoFault", Name="ErrorInfo")]
        void changeAccessMonitoringRule(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/changeAccessMonitoringRule", ReplyAction="wcf/AccessMonitoringCtrl/changeAccessMonitoringRuleResponse")]
        System.Threading.Tasks.Task changeAccessMonitoringRuleAsync(string MAServerId, Bravolia.Audit.AccessMonitoringRuleEditOnly rule);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/deleteAccessMonitoringRule", ReplyAction="wcf/AccessMonitoringCtrl/deleteAccessMonitoringRuleResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/deleteAccessMonitoringRuleErrorInfoFault", Name="ErrorInfo")]
        void deleteAccessMonitoringRule(string MAServerId, string ruleID);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/deleteAccessMonitoringRule", ReplyAction="wcf/AccessMonitoringCtrl/deleteAccessMonitoringRuleResponse")]
        System.Threading.Tasks.Task deleteAccessMonitoringRuleAsync(string MAServerId, string ruleID);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getShareListAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/getShareListAtAccessMonitoringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/getShareListAtAccessMonitoringErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.ShareContentAccess[] getShareListAtAccessMonitoring(string MAServerId, Bravolia.Audit.AccessMonitoringSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getShareListAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/getShareListAtAccessMonitoringResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.ShareContentAccess[]> getShareListAtAccessMonitoringAsync(string MAServerId, Bravolia.Audit.AccessMonitoringSearchConditions searchConditions, Bravolia.Audit.Wcf.AuditLogTargetInfo searchTargetInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/cancelGetShareListAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/cancelGetShareListAtAccessMonitoringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/cancelGetShareListAtAccessMonitoringErrorInfoFault", Name="ErrorInfo")]
        void cancelGetShareListAtAccessMonitoring(string MAServerId, string CancelId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/cancelGetShareListAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/cancelGetShareListAtAccessMonitoringResponse")]
        System.Threading.Tasks.Task cancelGetShareListAtAccessMonitoringAsync(string MAServerId, string CancelId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleLogList", ReplyAction="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleLogListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleLogListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.AccessMonitoringRuleLog[] getAccessMonitoringRuleLogList(string MAServerId, string table_type, int table_number, long auditLogID);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleLogList", ReplyAction="wcf/AccessMonitoringCtrl/getAccessMonitoringRuleLogListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.AccessMonitoringRuleLog[]> getAccessMonitoringRuleLogListAsync(string MAServerId, string table_type, int table_number, long auditLogID);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/setRestoreAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/setRestoreAtAccessMonitoringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/setRestoreAtAccessMonitoringErrorInfoFault", Name="ErrorInfo")]
        void setRestoreAtAccessMonitoring(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/setRestoreAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/setRestoreAtAccessMonitoringResponse")]
        System.Threading.Tasks.Task setRestoreAtAccessMonitoringAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/cancelRestoreAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/cancelRestoreAtAccessMonitoringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/cancelRestoreAtAccessMonitoringErrorInfoFault", Name="ErrorInfo")]
        void cancelRestoreAtAccessMonitoring(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/cancelRestoreAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/cancelRestoreAtAccessMonitoringResponse")]
        System.Threading.Tasks.Task cancelRestoreAtAccessMonitoringAsync(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/deleteRestoredTableAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/deleteRestoredTableAtAccessMonitoringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/deleteRestoredTableAtAccessMonitoringErrorInfoFault", Name="ErrorInfo")]
        void deleteRestoredTableAtAccessMonitoring(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/deleteRestoredTableAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/deleteRestoredTableAtAccessMonitoringResponse")]
        System.Threading.Tasks.Task deleteRestoredTableAtAccessMonitoringAsync(string MAServerId, string table_type, int table_number);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/makeArchiveAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/makeArchiveAtAccessMonitoringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/AccessMonitoringCtrl/makeArchiveAtAccessMonitoringErrorInfoFault", Name="ErrorInfo")]
        void makeArchiveAtAccessMonitoring(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/AccessMonitoringCtrl/makeArchiveAtAccessMonitoring", ReplyAction="wcf/AccessMonitoringCtrl/makeArchiveAtAccessMonitoringResponse")]
        System.Threading.Tasks.Task makeArchiveAtAccessMonitoringAsync(string MAServerId, Bravolia.Audit.EventLogTableBean[] targets);
    }
}
