/*
 * Remoting object shared with the event-log surveillance process. That process reports its start
 * (with a process ID) and its end (an end status and an added count) through null-checked events.
 * It polls check() for a stop request and reads its event-log filter from the current agent
 * settings. The stop flag only moves one way here: once Interrupt is called, check returns false
 * for the rest of the object's life.
 */
using System;

namespace Bravolia.Audit
{
    /// <summary>
    /// イベントログサーベイランスレポート用の共有用リモートオブジェクト
    /// </summary>
    public class ESVRemoteObject : MarshalByRefObject
    {
        #region サーの開始時のイベント
        /// <summary>handler for StartSurveillant</summary>
        /// <param name="pid">更新時に設定するプロセスID</param>
        public delegate void StartSurveillantEventHandler(long pid);
        /// <summary>イベント処理を呼び出す</summary>
        /// <param name="pid">更新時に設定するプロセスID</param>
        public void StartSurveillant(long pid)
        {
            // With no subscriber, the start notice and pid are dropped.
            if (this.OnStartSurveillant != null)
            {
                this.OnStartSurveillant(pid);
            }
        }
        /// <summary>イベント登録用</summary>
        public event StartSurveillantEventHandler OnStartSurveillant;
        #endregion

        #region サーの終了時のイベント
        /// <summary>イベントサーベイランスの終了時のステータス</summary>
        public enum SurveillantEndStatus
        {
            /// <summary>正常終了</summary>
            NORMAL,
            /// <summary>エラー上限継続エラー</summary>
            ERROR_LIMIT,
            /// <summary>その他でエラー</summary>
            ERROR_OTHER,
            /// <summary>続行不可エラー</summary>
            NOT_CONTINUE,
            /// <summary>ディスク容量不足（EventSurveillant）</summary>
            DISK_FULL,
            /// <summary>大量出力（EventSurveillant：件数・ファイルサイズの上限）</summary>
            FILE_SIZE_OVER = ERROR_LIMIT,
            /// <summary>その他でエラー（EventSurveillant）</summary>
            ERROR = ERROR_OTHER
        }
        /// <summary>handler for EndSurveillant</summary>
        /// <param name="stat">更新時に設定する状態</param>
        /// <param name="count">更新時に設定する追加件数</param>
        public delegate void EndSurveillantEventHandler(SurveillantEndStatus stat, int count);
        /// <summary>イベント処理を呼び出す</summary>
        /// <param name="stat">更新時に設定する状態</param>
        /// <param name="count">更新時に設定する追加件数</param>
        public void EndSurveillant(SurveillantEndStatus stat, int count)
        {
            // stat may be an aliased value: FILE_SIZE_OVER equals ERROR_LIMIT and ERROR equals
            // ERROR_OTHER. A handler therefore receives the same number for either name and cannot
            // tell them apart.
            if (this.OnEndSurveillant != null)
            {
                this.OnEndSurveillant(stat, count);
            }
        }

        /// <summary>イベント登録用</summary>
        public event EndSurveillantEventHandler OnEndSurveillant;
        #endregion

        #region 終了命令
        /// <summary>
        /// Starts true and only Interrupt changes it, always to false.
        /// </summary>
        private bool _IsExec = true;
        /// <summary>
        /// 再開を行わないようにする
        /// </summary>
        public void Interrupt()
        {
            this._IsExec = false;
        }
        /// <summary>
        /// 継続するか
        /// </summary>
        /// <returns></returns>
        public bool check()
        {
            return this._IsExec;
        }
        #endregion

        #region 他拡張関数
        /// <summary>フィルタ作成する</summary>
        public Common.eventlog.EventLogFilter Filter {
            get {
                // Settings are fetched again on every get, so each read builds a filter from the
                // current ExportFilter_Share value rather than a cached one.
                AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();
                return setting.EventLog.getFilter(setting.Basic.ExportFilter_Share);
            }
        }
        #endregion

        /// <summary>
        /// 期限無
        /// </summary>
        /// <returns>無限リース</returns>
        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoted instance alive indefinitely.
            return null;
        }
    }
}
