/*
 * Server-side service contract named "LoginCtrl" in namespace "wcf", matching the client proxy
 * contract. It offers login, logout, version query, versioned login2 and the check operation.
 * Every operation reports failures as Common.wcf.ErrorInfo faults.
 */
using System;
using System.ServiceModel;

using Bravolia.Audit;

namespace AgentService.wcf
{
	[ServiceContract(Namespace = "wcf", Name = "LoginCtrl")]
	public interface LoginCtrl
	{
		[OperationContract, FaultContract(typeof(Common.wcf.ErrorInfo))]
		AppSrvAccessInfo login( String user_name, String passwd);
		[OperationContract, FaultContract(typeof(Common.wcf.ErrorInfo))]
		void logout(AppSrvAccessInfo appInf);
		[OperationContract, FaultContract(typeof(Common.wcf.ErrorInfo))]
		string getVersion();
		[OperationContract, FaultContract(typeof(Common.wcf.ErrorInfo))]
		AppSrvAccessInfo login2(String user_name, String passwd, int[] clientVer);
		[OperationContract, FaultContract(typeof(Common.wcf.ErrorInfo))]
		ManagedAgentServerInfo check( String user_name, String passwd, String license, int id);
	}
}
