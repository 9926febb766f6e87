/*
 * Run state of CSV output exchanged over WCF; each member serializes under its own name.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace = "wcf", Name="CSVOutputStatus")]
	public enum CSVOutputStatus
	{					
		[EnumMember(Value="Stopping")] Stopping = 0,			
		[EnumMember(Value="Running")] Running = 1,			
		[EnumMember(Value="Waiting")] Waiting = 2
		
	}
}
