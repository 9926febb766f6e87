/*
 * Performance delay mode, none or low, serialized by name over WCF.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum PerformanceDelayMode
	{					
		[EnumMember(Value="None")] None = 0,			
		[EnumMember(Value="Low")] Low = 1
	}
}
