/*
 * Severity of a warning record; Min aliases Info at 10 and has no wire value of its own.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum WarnObstacleLevel
	{					
		Min = 10,					
		[EnumMember(Value="Info")] Info = 10,		
		[EnumMember(Value="Warn")] Warn = 50,		
		[EnumMember(Value="Error")] Error = 100
	}
}
