/*
 * Archive state of an event log table: none, archiving under way, or recorded.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum EventLogTableArcFlag
	{					
		[EnumMember(Value="NONE")] NONE = 0,			
		[EnumMember(Value="During")] During = 1,			
		[EnumMember(Value="Recorded")] Recorded = 2
	}
}
