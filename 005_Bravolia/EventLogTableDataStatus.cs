/*
 * Lifecycle status of an event log table's data, grouped by hundreds: recording, restore, deletion
 * and reindexing.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace="wcf")]
	public enum EventLogTableDataStatus
	{					
		/// <summary>
		/// Unused and NotExist share 0 and have no EnumMember, so DataContractSerializer cannot
		/// write the value 0.
		/// </summary>
		Unused = 0,								
		NotExist = 0,
		[EnumMember(Value="DuringRecording")] DuringRecording = 100,			
		[EnumMember(Value="Recorded")] Recorded = 101,						
		[EnumMember(Value="DuringRestore")] DuringRestore = 200,			
		[EnumMember(Value="Restored")] Restored = 201,			
		[EnumMember(Value="RestoreError")] RestoreError = 202,					
		[EnumMember(Value="Deleted")] Deleted = 400,							
		[EnumMember(Value="NecessaryToReindex")] NecessaryToReindex = 1000,		
		[EnumMember(Value="DuringReindex")] DuringReindex = 1001,				
		[EnumMember(Value="ErrorReindex")] ErrorReindex = 1002
	}
}
