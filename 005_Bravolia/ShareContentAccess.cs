using Common;
using Common.eventlog;
using Bravolia.Audit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using System.Text;

namespace Bravolia.Audit {
  #if false
  /// <summary>
  /// 共有物へのアクセス
  /// </summary>
  #endif
  [DataContractAttribute(Namespace = "Bravolia.Audit", Name = "ShareContentAccess")]
  [Serializable]
  [DBTable("audit_share_", "table_number",
    "create table {0}( id serial NOT NULL, time_created timestamp without time zone NOT NULL, event_record_id bigint NOT NULL, level integer, keywords bigint, subject_user_sid varchar(128) NOT NULL, subject_user_name varchar(256) NOT NULL, subject_domain_name varchar(512), subject_logon_id varchar(128), object_type varchar(36), ip_address varchar(256), ip_port varchar(12), share_name varchar(128), share_local_path text, relative_target_name text, access_list text, access_reason text, access_mask integer, subject_group_names text, CONSTRAINT {0}_pkey PRIMARY KEY (id))WITH (OIDS=FALSE);CREATE UNIQUE INDEX {0}_evlog ON {0} (time_created, event_record_id);CREATE INDEX {0}_created ON {0}(time_created);CREATE INDEX {0}_access_list ON {0} USING gin(splitAL(access_list::text));CREATE INDEX {0}_keywords ON {0}(keywords);",
    "drop table {0};",
    new String[3] {
      "CREATE INDEX {0}_ip ON {0} USING GIN (lower(ip_address) gin_bigm_ops);CREATE INDEX {0}_user_name ON {0} USING GIN (lower(subject_user_name) gin_bigm_ops);CREATE INDEX {0}_domain_name ON {0} USING GIN (lower(subject_domain_name) gin_bigm_ops);CREATE INDEX {0}_group_names ON {0} USING GIN (lower(subject_group_names) gin_bigm_ops);CREATE INDEX {0}_path ON {0} USING GIN (lower(conv_for_bigm(pathcombine(share_name,relative_target_name))) gin_bigm_ops);",
      "CREATE INDEX {0}_ip ON {0} USING pgroonga (lower(ip_address)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_user_name ON {0} USING pgroonga (lower(subject_user_name)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_domain_name ON {0} USING pgroonga (lower(subject_domain_name)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_group_names ON {0} USING pgroonga (lower(subject_group_names)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_path ON {0} USING pgroonga (lower(pathcombine(share_name,relative_target_name))) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');",
      "CREATE INDEX {0}_ip ON {0} USING GIN (lower(ip_address) gin_bigm_ops);CREATE INDEX {0}_user_name ON {0} USING GIN (lower(subject_user_name) gin_bigm_ops);CREATE INDEX {0}_domain_name ON {0} USING GIN (lower(subject_domain_name) gin_bigm_ops);CREATE INDEX {0}_group_names ON {0} USING GIN (lower(subject_group_names) gin_bigm_ops);CREATE INDEX {0}_path ON {0} USING GIN (lower(pathcombine(share_name,relative_target_name)) gin_bigm_ops);"
    },
    "DROP INDEX {0}_ip;DROP INDEX {0}_user_name;DROP INDEX {0}_domain_name;DROP INDEX {0}_group_names;DROP INDEX {0}_path;")]
  [EventLogBean(5145, "Microsoft-Windows-Security-Auditing", Name = "共有アクセス")]
  public class ShareContentAccess : AuditEvent
  {
    public int table_number {
      get;
      set;
    }

    [DataMember(IsRequired = true, Order = 1)]
    [DBColumn(DbType.Int64, IsSerial = true)]
    public Int64 id {
      get;
      set;
    }


    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(5)]
    public virtual string object_type {
      get;
      set;
    }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(6)]
    public virtual string ip_address {
      get;
      set;
    }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(7)]
    public virtual string ip_port {
      get;
      set;
    }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(8)]
    public virtual string share_name
    {
      get;
      set;
    }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(9)]
    public virtual  string share_local_path {
      get;
      set;
    }

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(10)]
    public virtual string relative_target_name {
      get;
      set;
    }

    /// <summary>
    /// 拒否された場合は中身がすべてダッシュになる
    /// </summary>
    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(12)]
    public virtual string access_list {
      get;
      set;
    }
    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    [EventLogProp(13)]
    public virtual string access_reason {
      get;
      set;
    }
    [DataMember(IsRequired = false)]
    [DBColumn(DbType.Int32)]
    public virtual int access_mask {
      get;
      set;
    }

    [EventLogProp(11, Name = "access_mask")]
    private string _access_mask
    {
      get{ return this.access_mask.ToString();  }
      set{ this.access_mask = Int32.Parse(value); }
    }

    private static String del = 1537.ToString();
    private static String rd = 4416.ToString();
    private static String write1 = 4417.ToString();
    private static String write2 = 4418.ToString();

    [DataMember(IsRequired = false)]
    [DBColumn(DbType.String)]
    public virtual String subject_group_names {
      get;
      set;
    }

    public ShareContentAccess()
    {
    }

    /// <summary>
    /// ローカルでのアクセスの場合のデータ補完
    /// </summary>
    /// <param name="dbm"></param>
    /// <param name="obj"></param>
    /// <returns>true=>このイベントをインポートする
    ///          false=>スキップする</returns>
    public override bool setAdditionalData(Common.DBManagerBase dbm, object obj)
    {
      setHost(new AuditDBManager(dbm));

      if (obj is DRegRemoteObject && ((DRegRemoteObject)obj).UserBelongGroup != null) {
        foreach (string[] str in ((DRegRemoteObject)obj).UserBelongGroup) {
          if (str[0].Equals(this.subject_user_sid)) {
            subject_group_names = "," + str[1] + ",";
            break;
          }
        }
      }

      return true;
    }

    private static System.Collections.Generic.SortedList<string, System.Collections.Generic.SortedList<DateTime, string>> hostCache = null;
    private static String hostFmt = "{0}（{1}）";

    private void setHost(AuditDBManager audbmgr)
    {
      if (this.ip_address.Equals("127.0.0.1") || this.ip_address.Equals("::1")) {
        this.ip_address = String.Format(hostFmt, this.ip_address, "localhost");
      } else {
        if (hostCache == null) { hostCache = new System.Collections.Generic.SortedList<string, System.Collections.Generic.SortedList<DateTime, string>>(); }
        System.Collections.Generic.SortedList<DateTime, string> tmp = null;
        try {
          tmp = hostCache[this.ip_address];
        } catch (System.Collections.Generic.KeyNotFoundException) {
          tmp = new System.Collections.Generic.SortedList<DateTime, string>();
          WinLogon[][] box = audbmgr.getLogonlog(this.ip_address, this.time_created, 2, 3);
          setHostCashe(tmp, box);
          /// 見つからない時にuntilとafterを取得して、保存する
          /// そして、再実行する
          hostCache.Add(this.ip_address, tmp);
        }

        // キャッシュに用意にHostNameがあるか？
        int i = 0;
        string str = null;
        while(i< tmp.Count) {
          if (this.time_created < tmp.Keys[i]) {
            if (i == 0) {
              WinLogon[][] box = audbmgr.getLogonlog(this.ip_address, this.time_created, 2, 2);
              setHostCashe(tmp, box);
              i = 0;
              continue;
            } else {
              str = tmp.Values[i - 1];
              break;
            }
          } else {
            if (i == tmp.Count - 1) {
              WinLogon[][] box = audbmgr.getLogonlog(this.ip_address, this.time_created, 2, 3);
              setHostCashe(tmp, box);
            } else {
              i++;
            }
          }
        }
        if (str != null) {
          this.ip_address = String.Format(hostFmt, this.ip_address, str);
        }
      }


    }


    private static void setHostCashe(System.Collections.Generic.SortedList<DateTime, string> tmp, WinLogon[][] datum) {
      if (datum[0] != null) {
        foreach (WinLogon data in datum[0]) {
          try {
            if (data == null) {
              // マジックストリング・・・DateTime.MaxValue＝持っている全てをカバー
              tmp.Add(DateTime.MaxValue, null);
              break;
            }
            tmp.Add(data.time_created, data.workstation_name);
          } catch (ArgumentException) {
            ;
          }
        }
      }
      if (datum[1] != null) {
        foreach (WinLogon data in datum[1]) {
          try {
            if (data == null) {
              // マジックストリング・・・DateTime.MinValue＝持っている全てをカバー
              tmp.Add(DateTime.MinValue, null);
              break;
            }
            tmp.Add(data.time_created, data.workstation_name);
          } catch (ArgumentException) {
            ;
          }
        }
      }
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("\t");
      sb.Append(base.ToString());
      sb.Append("\t");
      sb.Append(this.object_type);
      sb.Append("\t");
      sb.Append(this.ip_address);
      sb.Append("\t");
      sb.Append(this.ip_port);
      sb.Append("\t");
      sb.Append(this.share_name);
      sb.Append("\t");
      sb.Append(this.share_local_path);
      sb.Append("\t");
      sb.Append(this.relative_target_name);
      String border = null;
      AuditEventUtil.convertAccessList(this.access_list, out border);
      sb.Append("\t");
      sb.Append(border);
      sb.Append("\t");
      sb.Append(this.access_mask);
      sb.Append("\t");
      sb.Append(this.access_reason.Replace("\r\n", ",").Replace("\t", " "));
      return sb.ToString();  
    }

    public override bool IsExportExclusion(EventLogFilter filter)
    {
      if (filter == null) { throw new InvalidOperationException("filterがNullです" + base.ToString()); }
      if (filter.Filters == null) { return false; }// ※フィルターが0である＝すべてを通すが優先される

      foreach (String str in filter.Filters) {
        if (this.access_list == null) { throw new InvalidOperationException("access_listがNullです：" + base.ToString()); }
        if (this.access_list.Contains(str)) {
          return false;//アクセスリストの内容をチェックして表示すべきという結論が出たら、スキップしない
        }
      }
      return true;
    }
  }
}
