/*
 * Connection state of a managed agent server as sent over WCF: connecting, disconnected,
 * connected, or a failure reason numbered from 200.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum ManagedAgentServerStatus
	{					
		/// <summary>
		/// The wire value keeps the spelling DuringConection, which differs from the member name.
		/// </summary>
		[EnumMember(Value="DuringConection")] DuringConnection = 0,			
		[EnumMember(Value="Disconnection")] Disconnection = 1,			
		[EnumMember(Value="Connected")] Connected = 100,			
		[EnumMember(Value="NotFound")] NotFound = 200,			
		[EnumMember(Value="NotRunning")] NotRunning = 201,			
		[EnumMember(Value="AccountNameOrPasswordInputMiss")] 
			AccountNameOrPasswordInputMiss = 202,			
		[EnumMember(Value="NotSupportAgentVersion")] 
			NotSupportAgentVersion = 203
	}
}
