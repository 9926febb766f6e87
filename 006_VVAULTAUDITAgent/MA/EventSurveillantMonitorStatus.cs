namespace AgentService.MA
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventSurveillantMonitorStatus", Namespace="wcf")]
    public enum EventSurveillantMonitorStatus {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Running,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Stopping,
    }
}
