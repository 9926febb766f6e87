/*
 * Enums for archive deletion settings: whether and when stored data is deleted, and the unit its
 * retention period counts in.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace  Bravolia.Audit
{

	[DataContract]
	public enum ArchiveDeleteCondition
	{					
		/// <summary>
		/// XmlSerializer writes these members as their digit strings, not their names.
		/// </summary>
		[XmlEnum("0")]
		[EnumMember] Delete = 0,					
		[XmlEnum("1")]
		[EnumMember] PeriodDesignation = 1,					
		[XmlEnum("2")]
		[EnumMember] NotDelete = 2
	}


	[DataContract]
	public enum ArchiveRetentionPeriodUnit
	{					
		[XmlEnum("0")]
		[EnumMember] Years = 0,					
		[XmlEnum("1")]
		[EnumMember] Months = 1,					
		[XmlEnum("2")]
		[EnumMember] Weeks = 2
	}
	
}
