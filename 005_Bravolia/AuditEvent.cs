using Common.eventlog;
using Bravolia.Audit.DB;
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
#if false
  /// <summary>
  /// セキュリティログのイベントの基底（操作したアカウント＝Subject の4項目が先頭のデータ）
  /// </summary>
#endif
  [DataContract(Namespace = "Bravolia.Audit", Name = "AuditEvent")]
  [Serializable]
  public abstract class AuditEvent : EventLogBase
  {
    [DBColumn(DbType.Int64)]
    public override long event_record_id { get; set; }

    [DBColumn(DbType.DateTime)]
    public override DateTime time_created { get; set; }

    [DBColumn(DbType.Int32)]
    public override int level { get; set; }

    [DBColumn(DbType.Int64)]
    public override long keywords { get; set; }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(1)]
    public virtual string subject_user_sid { get; set; }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(2)]
    public virtual string subject_user_name { get; set; }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(3)]
    public virtual string subject_domain_name { get; set; }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(4)]
    public virtual string subject_logon_id { get; set; }
  }
}
