using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace = "wcf", Name="AttackDetectionBlockStatus")]
	public enum AttackDetectionBlockStatus
	{					
		[EnumMember] Wait = 0,			
		[EnumMember] NotBlock = 1,			
		[EnumMember] Block = 2,			
		[EnumMember] BlockFailure = 3,		
		[EnumMember] Error = 9
	}
}
