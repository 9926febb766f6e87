namespace AppServer.diverge {
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="AppServer.diverge.WarnObstacleCtrl")]
    public interface WarnObstacleCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/getWarnObstacleList", ReplyAction="wcf/WarnObstacleCtrl/getWarnObstacleListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/WarnObstacleCtrl/getWarnObstacleListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.WarnObstacleBean[] getWarnObstacleList(string MAServerId, bool is_desc_of_occurr_date);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/getWarnObstacleList", ReplyAction="wcf/WarnObstacleCtrl/getWarnObstacleListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.WarnObstacleBean[]> getWarnObstacleListAsync(string MAServerId, bool is_desc_of_occurr_date);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/getWarnObstacleLogList", ReplyAction="wcf/WarnObstacleCtrl/getWarnObstacleLogListResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/WarnObstacleCtrl/getWarnObstacleLogListErrorInfoFault", Name="ErrorInfo")]
        Bravolia.Audit.WarnObstacleLogBean[] getWarnObstacleLogList(string MAServerId, bool is_desc_of_solved_date);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/getWarnObstacleLogList", ReplyAction="wcf/WarnObstacleCtrl/getWarnObstacleLogListResponse")]
        System.Threading.Tasks.Task<Bravolia.Audit.WarnObstacleLogBean[]> getWarnObstacleLogListAsync(string MAServerId, bool is_desc_of_solved_date);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/deleteWarnObstacleLog", ReplyAction="wcf/WarnObstacleCtrl/deleteWarnObstacleLogResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/WarnObstacleCtrl/deleteWarnObstacleLogErrorInfoFault", Name="ErrorInfo")]
        void deleteWarnObstacleLog(string MAServerId, long id);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/deleteWarnObstacleLog", ReplyAction="wcf/WarnObstacleCtrl/deleteWarnObstacleLogResponse")]
        System.Threading.Tasks.Task deleteWarnObstacleLogAsync(string MAServerId, long id);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/deleteAllWarnObstacleLog", ReplyAction="wcf/WarnObstacleCtrl/deleteAllWarnObstacleLogResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Common.wcf.ErrorInfo), Action="wcf/WarnObstacleCtrl/deleteAllWarnObstacleLogErrorInfoFault", Name="ErrorInfo")]
        void deleteAllWarnObstacleLog(string MAServerId);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/WarnObstacleCtrl/deleteAllWarnObstacleLog", ReplyAction="wcf/WarnObstacleCtrl/deleteAllWarnObstacleLogResponse")]
        System.Threading.Tasks.Task deleteAllWarnObstacleLogAsync(string MAServerId);
    }
}
