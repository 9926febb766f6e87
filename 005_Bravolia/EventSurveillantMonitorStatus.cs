/*
 * Monitor run state exchanged over WCF; RUN and STOP are aliases sharing the values of Running and
 * Stopping.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum EventSurveillantMonitorStatus
	{					
		[EnumMember(Value="Running")] Running = 0,		
		[EnumMember(Value="Stopping")] Stopping = 1,

		// エージェントが使う名前（EnumMember なし：シリアライズは変わらない）
		RUN = Running,
		STOP = Stopping
	}
}
