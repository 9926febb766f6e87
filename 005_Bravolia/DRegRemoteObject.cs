/*
 * Remoting object shared with the data-registry surveillance side. It relays table-update notices
 * to null-checked subscribers and a database garbage request to an unchecked delegate field. It
 * also holds plain shared state that both sides read and write through the proxy: an interrupt
 * flag, a wait interval and a user-group list. The infinite lease keeps it alive for as long as
 * the process runs.
 */
using System;
using System.Collections.Generic;

namespace Bravolia.Audit
{
    /// <summary>
    /// データレジストリサーベイランスレポート用のリモート共有オブジェクト
    /// </summary>
    public class DRegRemoteObject : MarshalByRefObject
    {
        #region 最終更新処理

        /// <summary>
        /// 更新処理のデリゲード
        /// </summary>
        /// <param name="elog">対象のログ基本情報</param>
        public delegate void LastUpdateTableEventHandler(EventLogTableBean elog);
        /// <summary>
        /// 更新イベント実行
        /// </summary>
        /// <param name="elog">対象のログ基本情報</param>
        public void LastUpdateTable(EventLogTableBean elog)
        {
            // With no subscriber the update notice for elog is dropped.
            if (this.OnLastUpdateTable != null)
            {
                this.OnLastUpdateTable(elog);
            }
        }
        /// <summary>
        /// イベント登録
        /// </summary>
        public event LastUpdateTableEventHandler OnLastUpdateTable;

        #endregion

        #region GarbageDB
        /// <summary>
        /// GarbageCollect
        /// </summary>
        public delegate void GarbageDB();
        /// <summary>
        /// delegate
        /// </summary>
        public GarbageDB OnGarbageDB;
        /// <summary>
        /// GarbageCollect
        /// </summary>
        public void execGarbageDB() {
            // OnGarbageDB is a public delegate field with no null check, so it must be set before
            // execGarbageDB is called or NullReferenceException is thrown.
            OnGarbageDB();
        }
        #endregion

        #region ユーザのグループ参照
        /// <summary>ユーザ情報一覧</summary>
        public List<string[]> UserBelongGroup;
        #endregion

        #region 終了命令
        /// <summary>
        /// Starts true. Interrupt clears it, ResetInterrupt sets it again and check only reports
        /// it, so the flag can be toggled any number of times.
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
        /// 再開を行うようにする
        /// </summary>
        public void ResetInterrupt()
        {
            this._IsExec = true;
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

        #region 実行間隔
        /// <summary>
        /// サーベイランスレポートを監視する間隔(分)
        /// </summary>
        public int WaitTime { get; set; }
        #endregion

        /// <summary>
        /// 期限無
        /// </summary>
        /// <returns>無限リース</returns>
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoted instance never expires.
            return null;
        }
    }
}
