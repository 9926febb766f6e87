namespace AgentService.MA
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ManagedAgentServerStatus", Namespace="wcf")]
    public enum ManagedAgentServerStatus {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DuringConection = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Disconnection = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Connected = 100,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotFound = 200,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotRunning = 201,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AccountNameOrPasswordInputMiss = 202,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSupportAgentVersion = 203,
    }
}
