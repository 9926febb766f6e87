using Common;
using Common.eventlog;
using Bravolia.Audit.DB;
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Text;

namespace Bravolia.Audit
{
#if false
  /// <summary>
  /// Windowsログオン
  /// </summary>
#endif
  [Serializable]
  [DBTable("win_logon")]
  [EventLogBean(4624, "Microsoft-Windows-Security-Auditing", Name = "Windows Logon")]
  public class WinLogon : AuditEvent {

    #region 転送対象データ

    [DataMember(IsRequired = true, Order = 1)]
    [DBColumn(DbType.Int64, IsSerial = true)]
    public Int64 id {
      get;
      set;
    }

    [DBColumn(DbType.String)]
    [EventLogProp(5)]
    public virtual string target_user_sid
    {
      get;
      set;
    }
	
    [DBColumn(DbType.String)]
    [EventLogProp(6)]
    public virtual string target_user_name
    {
      get;
      set;
    }
	
    [DBColumn(DbType.String)]
    [EventLogProp(7)]
    public virtual string target_domain_name
    {
      get;
      set;
    }
	
    [DBColumn(DbType.String)]
    [EventLogProp(8)]
    public virtual string target_logon_id
    {
      get;
      set;
    }

    [DBColumn(DbType.Int32)]
    public virtual int logon_type {
      get;
      set;
    }

    [EventLogProp(9)]
    private string _logon_type
    {
      get { 
        return logon_type.ToString();
      }
      set{
        logon_type = Int32.Parse(value); 
      }
    }

    [DBColumn(DbType.String)]
    [EventLogProp(10)]
    public virtual string logon_process_name
    {
      get;
      set;
    }

    [DBColumn(DbType.String)]
    [EventLogProp(11)]
    public virtual string authentication_package_name
    {
      get;
      set;
    }

    [DBColumn(DbType.String)]
    [EventLogProp(12)]
    public virtual string workstation_name
    {
      get;
      set;
    }

    [DBColumn(DbType.String)]
    [EventLogProp(13)]
    public virtual string logon_guid
    {
      get;
      set;
    }

    [DBColumn(DbType.String)]
    [EventLogProp(14)]
    public virtual string transmitted_services
    {
      get;
      set;
    }
	
    [DBColumn(DbType.String)]
    [EventLogProp(15)]
    public virtual string lm_package_name
    {
      get;
      set;
    }
	
    [DBColumn(DbType.Int32)]
    public virtual int key_length
    {
      get;
      set;
    }
    
    [EventLogProp(16)]
    private string _key_length
    {
      get { 
        return key_length.ToString();
      }
      set{
        key_length = Int32.Parse(value); 
      }
    }

    [DBColumn(DbType.String)]
    [EventLogProp(17)]
    public virtual string process_id
    {
      get;
      set;
    }
	
    [DBColumn(DbType.String)]
    [EventLogProp(18)]
    public virtual string process_name
    {
      get;
      set;
    }

    [DBColumn(DbType.String)]
    [EventLogProp(19)]
    public virtual string ip_address
    {
      get;
      set;
    }
	
    [DBColumn(DbType.String)]
    [EventLogProp(20)]
    public virtual string ip_port
    {
      get;
      set;
    }
    #endregion

    private static String previous_wsname;
    private static String previous_ipaddr;

    public WinLogon()
    {
      ;
    }

    #region 以下、アプリケーションでしか使用しない

    public override String ToString(){
      StringBuilder sb = new StringBuilder();
      sb.Append("\t");
      sb.Append(this.time_created.ToString());
      sb.Append("\t");
      sb.Append(this.ip_address);
      sb.Append("\t");
      sb.Append(this.workstation_name);
      return sb.ToString();  
    }
    #endregion

    public override bool setAdditionalData(DBManagerBase dbm, object obj)
    {
      if(logon_type == 2 || logon_type == 7 || logon_type == 10) { return false; }
      if (string.IsNullOrEmpty(ip_address) || ip_address.Equals("-")) { return false; }
      else { return true; }
    }

    /// <summary>
    /// 直前と同じIPアドレス・ワークステーションからのログオンはエクスポートしない
    /// </summary>
    /// <param name="filter"></param>
    /// <returns>true=>スキップする</returns>
    public override bool IsExportExclusion(EventLogFilter filter)
    {
      if (filter == null) { throw new InvalidOperationException("filterがNullです" + base.ToString()); }
      if (filter.Filters == null) { return false; }// ※フィルターが0である＝すべてを通すが優先される

      // S-1-5-7：AnonymousLogon
      if (target_user_sid != null && "S-1-5-7".Equals(target_user_sid)) {
        return true;
      }

      if (previous_ipaddr == null) {
        previous_ipaddr = this.ip_address;
        previous_wsname = this.workstation_name;
        return false;
      } else {
        if (previous_ipaddr.Equals(this.ip_address) && previous_wsname.Equals(this.workstation_name)) {
          return true;
        } else {
          previous_ipaddr = this.ip_address;
          previous_wsname = this.workstation_name;
          return false;
        }
      }
    }
  }
}
