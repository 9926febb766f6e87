using Common;
using Common.eventlog;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Bravolia.Audit
{

  #if false
  /// <summary>
  /// ファイルの共有フォルダ以下にあるファイルやフォルダへのアクセス
  /// </summary>
  #endif
  [DataContractAttribute()]  // ※外部von公開
  [Serializable]
  [Obsolete("ShareContentAccessを参考に、各種対応が必要", true)]
  public abstract class FileAccessEvent : AuditEvent {

    public string object_server {
      get;
      set;
    }

    public string object_type {
      get;
      set;
    }

    public string object_name {
      get;
      set;
    }

    public string handle_id {
      get;
      set;
    }

    public string process_id {
      get;
      set;
    }

    public string process_name {
      get;
      set;
    }

    public string access_list {
      get;
      set;
    }

    public string access_mask {
      get;
      set;
    }
    private bool isFileSystemLog = true;
    public bool IsFileSystemLog() {
      return isFileSystemLog;
    }
    public override String ToString() {
      StringBuilder sb = new StringBuilder(handle_id);
      sb.Append("\t");
      sb.Append(base.ToString());
      sb.Append("\t");
      sb.Append(object_server);
      sb.Append("\t");
      sb.Append(process_id);
      sb.Append("\t");
      sb.Append(process_name);
      sb.Append("\t");
      sb.Append(object_type);
      sb.Append("\t");
      sb.Append(object_name);
      sb.Append("\t");
      sb.Append(access_list);
      sb.Append("\t");
      sb.Append(access_mask);
      return sb.ToString();
    }

  }

  #if false
  /// <summary>
  /// ファイルの共有フォルダ以下にあるファイルやフォルダのコピー
  /// </summary>
  #endif
  [Serializable]
  [Obsolete("ShareContentAccessを参考に、各種対応が必要", true)]
  public abstract class FileCopy : AuditEvent {

    #region コピー元
    public string source_handle_id {
      get;
      set;
    }

    public string source_process_id {
      get;
      set;
    }
    #endregion
    #region コピー先
    public String target_handle_id {
      get;
      set;
    }
    public string target_process_id {
      get;
      set;
    }
    #endregion

    public override String ToString() {
      StringBuilder sb = new StringBuilder(source_handle_id);
      sb.Append("\t");
      sb.Append(base.ToString());
      sb.Append("\t");
      sb.Append(source_process_id);
      sb.Append("\t");
      sb.Append(target_process_id);
      sb.Append("\t");
      sb.Append(target_handle_id);

      return sb.ToString();

    }
  }
}
