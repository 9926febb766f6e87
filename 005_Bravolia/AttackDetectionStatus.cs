/*
 * Detection state exchanged over WCF: nothing detected, an attack occurred, or a log entry only.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace = "wcf", Name="AttackDetectionStatus")]
	public enum AttackDetectionStatus
	{					
		[EnumMember] None = 0,			
		[EnumMember] Occur = 1,			
		[EnumMember] Log = 2		
	}
}
