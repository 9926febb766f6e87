/*
 * Match modes for detail search conditions, sent over WCF under each member's own name.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum DetailCondition
	{					
		[EnumMember(Value="Include")] Include = 0,			
		[EnumMember(Value="Match")] Match = 1,			
		[EnumMember(Value="StartFrom")] StartFrom = 2,			
		[EnumMember(Value="NotInclude")] NotInclude = 3,				
		[EnumMember(Value="Except")] Except = 4
	}
}
