using System;
namespace AgentService.MA {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="wcf", ConfigurationName="MA.LoginCtrl")]
    public interface LoginCtrl {
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/login", ReplyAction="wcf/LoginCtrl/loginResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(AgentService.MA.ErrorInfo), Action="wcf/LoginCtrl/loginErrorInfoFault", Name="ErrorInfo")]
        AppSrvAccessInfo login(string user_name, string passwd);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/login", ReplyAction="wcf/LoginCtrl/loginResponse")]
        System.Threading.Tasks.Task<AppSrvAccessInfo> loginAsync(string user_name, string passwd);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/logout", ReplyAction="wcf/LoginCtrl/logoutResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(AgentService.MA.ErrorInfo), Action="wcf/LoginCtrl/logoutErrorInfoFault", Name="ErrorInfo")]
        void logout(AppSrvAccessInfo appInf);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/logout", ReplyAction="wcf/LoginCtrl/logoutResponse")]
        System.Threading.Tasks.Task logoutAsync(AppSrvAccessInfo appInf);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/getVersion", ReplyAction="wcf/LoginCtrl/getVersionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(AgentService.MA.ErrorInfo), Action="wcf/LoginCtrl/getVersionErrorInfoFault", Name="ErrorInfo")]
        string getVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/getVersion", ReplyAction="wcf/LoginCtrl/getVersionResponse")]
        System.Threading.Tasks.Task<string> getVersionAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/login2", ReplyAction="wcf/LoginCtrl/login2Response")]
        [System.ServiceModel.FaultContractAttribute(typeof(AgentService.MA.ErrorInfo), Action="wcf/LoginCtrl/login2ErrorInfoFault", Name="ErrorInfo")]
        AppSrvAccessInfo login2(string user_name, string passwd, int[] clientVer);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/login2", ReplyAction="wcf/LoginCtrl/login2Response")]
        System.Threading.Tasks.Task<AppSrvAccessInfo> login2Async(string user_name, string passwd, int[] clientVer);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/check", ReplyAction="wcf/LoginCtrl/checkResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(AgentService.MA.ErrorInfo), Action="wcf/LoginCtrl/checkErrorInfoFault", Name="ErrorInfo")]
        ManagedAgentServerInfo check(string user_name, string passwd, string license, int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="wcf/LoginCtrl/check", ReplyAction="wcf/LoginCtrl/checkResponse")]
        System.Threading.Tasks.Task<ManagedAgentServerInfo> checkAsync(string user_name, string passwd, string license, int id);
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="ErrorInfo", Namespace="wcf")]
    public partial class ErrorInfo {
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="AppSrvAccessInfo", Namespace="wcf")]
    public partial class AppSrvAccessInfo {
        [System.Runtime.Serialization.DataMemberAttribute()] public int Id { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string Onetime_Passwd { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public int[] Version { get; set; }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="ManagedAgentServerInfo", Namespace="Bravolia.Audit")]
    public partial class ManagedAgentServerInfo {
        [System.Runtime.Serialization.DataMemberAttribute()] public string AttackBlockFailureNumber { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string AttackBlockNumber { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string AttackLogNumber { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string AttackNumber { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string DetectionNumber { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string ErrorNumber { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public EventSurveillantMonitorStatus EventSurveillantMonitorStatus { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public bool IsLicenseInExpirationDate { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public bool IsLicenseLapse { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public bool IsLogin { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public bool IsSearchableRangeMissing { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public System.Nullable<System.DateTime> LatestEndDate { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string LicenseCode { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string LicenseLapseResonMessage { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string LicenseSystemName { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public System.Nullable<System.DateTime> SearchableStartDate { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public int[] ServerVersion { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute()] public string WarningNumber { get; set; }
    }
}
