/*
 * Identifies which background job a warning or fault record belongs to, serialized over WCF under
 * each member's own wire name. Values run from 1 to 14, so 0 has no member and cannot be
 * serialized by DataContractSerializer.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum WarnObstacleJobType
	{					
		[EnumMember(Value="EventSurveillant")] EventSurveillant = 1,			
		[EnumMember(Value="DataRegister")] DataRegister = 2,			
		[EnumMember(Value="TableBackup")] TableBackup = 3,			
		[EnumMember(Value="TableRestore")] TableRestore = 4,
        [EnumMember(Value="EnvironmentCheck")] EnvironmentCheck = 5,	
		[EnumMember(Value="DairyReport")] DairyReport = 6,			
		[EnumMember(Value="UserBelongGroup")] UserBelongGroup = 7,	
        [EnumMember(Value="MonitoringDetect")] MonitoringDetect = 8,
        [EnumMember(Value="DBDamageError")] DBDamageError = 9,
        [EnumMember(Value = "RestorationInit")] RestorationInit = 10,
        [EnumMember(Value = "RestorationReIndex")] RestorationReIndex = 11,
        [EnumMember(Value="CSVOutput")] CSVOutput = 12,
        [EnumMember(Value="ArchiveDelete")] ArchiveDelete=13,
        [EnumMember(Value="LogImportChecker")] LogImportChecker=14
	}
}
