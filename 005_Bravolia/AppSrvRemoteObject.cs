/*
 * Remoting object that forwards calls between processes. Each public method passes its arguments
 * to a handler that the hosting side assigns, so a caller holding a proxy runs code registered in
 * another process. Handlers come in two styles. Events (setting updates, table control,
 * warning/obstacle notices, CSV output control and state) are null-checked and do nothing when
 * nobody subscribes. Plain public delegate fields (license, managed-server, restoration, reload
 * and restart handlers) are invoked directly, so they must be assigned before their methods are
 * called. The object also holds a shared last-checked date map and reads agent settings afresh
 * from the SettingManager singleton on each access.
 */
using System;
using System.Collections.Generic;
using Bravolia.Audit.Wcf;

namespace Bravolia.Audit
{
    /// <summary>
    /// プログラムのサーバ間の共有クラス
    /// </summary>
    public class AppSrvRemoteObject : MarshalByRefObject
    {
        #region 基本メソッド
        /// <summary>
        /// イベントを実行できるか
        /// </summary>
        /// <returns>常に真</returns>
        public bool check()
        {
            // Returns true unconditionally, so the only thing a caller learns is that the call
            // through the proxy completed.
            return true;
        }

        #endregion

        /// <summary>
        /// サービスの設定の追加した際のイベント
        /// </summary>
        /// <param name="setting">設定情報</param>
        public delegate void UpdateSettingEventHandler(ServiceSetting setting);
        /// <summary>
        /// サービスの設定を更新するイベント
        /// </summary>
        /// <param name="setting">設定情報</param>
        public void UpdateSetting(ServiceSetting setting)
        {
            // With no subscriber the setting is dropped silently. With several subscribers, each
            // one receives the same ServiceSetting instance in subscription order.
            if (this.OnUpdateSetting != null) {
                this.OnUpdateSetting(setting);
            }
        }
        /// <summary>
        /// イベント登録用
        /// </summary>
        public event UpdateSettingEventHandler OnUpdateSetting;
        /// <summary>
        /// AppSettingを取得する
        /// </summary>
        public AgentSetting Setting { get { return Common.SettingManager.getInstance().getSetting<AgentSetting>(); } }

        /// <summary>テーブルのコントロール種類</summary>
        public enum TableCtrlType
        {
            /// <summary>テーブル上から復元処理実行</summary>
            RestoreExec             = 1,
            /// <summary>テーブル上から復元処理キャンセル実行</summary>
            RestoreCancel           = 2,
            /// <summary>テーブル削除実行</summary>
            DropTable               = 3,
            /// <summary>手動退避実行</summary>
            ForceArcExec            = 4,
            /// <summary>テーブル上から復元処理実行</summary>
            RestoreExecAM = 51,
            /// <summary>テーブル上から復元処理キャンセル実行</summary>
            RestoreCancelAM = 52,
            /// <summary>テーブル削除実行</summary>
            DropTableAM = 53,
            /// <summary>手動退避実行</summary>
            ForceArcExecAM = 54,
            /// <summary>インデックス追加</summary>
            CreatePGIndex = 100
        }
        /// <summary>テーブルの通知</summary>
        /// <param name="ctrl">制御</param>
        /// <param name="elog">ELOG存在ファイル</param>
        public delegate void TableCtrlEventHandler(TableCtrlType ctrl, EventLogTableBean elog);
        /// <summary>
        /// テーブルの操作通知
        /// </summary>
        /// <param name="ctrl">制御</param>
        /// <param name="elog">対象テーブル</param>
        public void TableCtrl(TableCtrlType ctrl, EventLogTableBean elog)
        {
            // Same null-checked pattern: ctrl and the table bean are passed through unchanged, and
            // this object does not interpret the TableCtrlType value itself.
            if (this.OnTableCtrl != null) {
                this.OnTableCtrl(ctrl, elog);
            }
        }
        /// <summary>
        /// イベント登録用
        /// </summary>
        public event TableCtrlEventHandler OnTableCtrl;

        #region 警告・障害情報

        /// <summary>
        /// 警告・障害情報の通知
        /// </summary>
        /// <param name="type">警告/障害のジョブ種別</param>
        /// <param name="code">警告/障害のコード</param>
        /// <param name="isAdd">警告/障害の状態変更(TRUE=追加/FALSE=削除)</param>
        public delegate void CallWarnObstacleHandler(WarnObstacleJobType type, int code, bool isAdd);
        /// <summary>
        /// 警告・障害情報の通知
        /// </summary>
        /// <param name="type">警告/障害のジョブ種別</param>
        /// <param name="code">警告/障害のコード</param>
        /// <param name="isAdd">警告/障害の状態変更(TRUE=追加/FALSE=削除)</param>
        public void CallWarnObstacle(WarnObstacleJobType type, int code, bool isAdd)
        {
            // With no subscriber the notification is discarded, not queued. type, code and isAdd
            // reach every subscriber unchanged.
            if (this.OnCallWarnObstacle != null)
            {
                this.OnCallWarnObstacle(type, code, isAdd);
            }
        }
        /// <summary>
        /// イベント登録用
        /// </summary>
        public event CallWarnObstacleHandler OnCallWarnObstacle;

        #endregion

        #region ライセンス情報

        /// <summary>リクエストキーを生成する</summary>
        /// <param name="license_code">ライセンスコード</param>
        public delegate string GetLicenseRequestKeyHandler(string license_code);
        /// <summary>リクエストキーを生成する</summary>
        /// <param name="license_code">ライセンスコード</param>
        public string GetLicenseRequestKey(string license_code) {
            // No null check here, unlike the event-based methods above. OnGetLicenseRequestKey is
            // a public field, so assigning it replaces any earlier handler, and calling this while
            // it is still null throws NullReferenceException. The key returned comes entirely from
            // the handler.
            return this.OnGetLicenseRequestKey(license_code);
        }
        /// <summary>送信メソッド一覧の参照</summary>
        public GetLicenseRequestKeyHandler OnGetLicenseRequestKey;

        /// <summary>ライセンスファイルを反映</summary>
        /// <param name="license_data">ライセンスファイル</param>
        public delegate void UpdateLicenseDataHandler(byte[] license_data);
        /// <summary>ライセンスファイルを更新する</summary>
        /// <param name="license_data">ライセンスファイル</param>
        public void UpdateLicenseData(byte[] license_data) {
            // The license bytes are forwarded as they are, with the same precondition:
            // OnUpdateLicenseData must already be assigned.
            this.OnUpdateLicenseData(license_data);
        }
        /// <summary>送信メソッド一覧の参照</summary>
        public UpdateLicenseDataHandler OnUpdateLicenseData;

        /// <summary>ライセンスのステータスを返す</summary>
        /// <returns>ライセンス情報</returns>
        public delegate LicenseInfoBean GetLicenseDataHandler();
        /// <summary>ライセンスのステータスを返す</summary>
        /// <returns>ライセンス情報</returns>
        public LicenseInfoBean GetLicenseData()
        {
            // This object keeps no license state of its own; the LicenseInfoBean is whatever the
            // assigned handler builds.
            return this.OnGetLicenseData();
        }
        /// <summary>送信メソッド一覧の参照</summary>
        public GetLicenseDataHandler OnGetLicenseData;

        /// <summary>デリゲート:リロード</summary>
        public delegate void BasicMethodHandler();
        /// <summary>ライセンス情報を再読み込みする</summary>
        public void ReloadLicenseData()
        {
            // BasicMethodHandler takes no arguments and returns nothing, so a caller learns that
            // the reload failed only through an exception.
            this.OnReloadLicenseData();
        }
        /// <summary>送信メソッド一覧の参照</summary>
        public BasicMethodHandler OnReloadLicenseData;

        #endregion

        #region 管理サーバ情報

        /// <summary>デリゲート:管理サーバデータの追加</summary>
        /// <param name="list">管理サーバデータ</param>
        /// <returns></returns>
        public delegate List<ManagedAgentServerInfo> MADataHandler(List<ManagedAgentServer> list);
        /// <summary>管理サーバデータの追加</summary>
        /// <param name="list">管理サーバデータ</param>
        /// <returns>追加した管理サーバ情報リスト</returns>
        public List<ManagedAgentServerInfo> addMAData(List<ManagedAgentServer> list)
        {
            // addMAData and updateMAData share the MADataHandler delegate type but use separate
            // fields, so each must be wired to its own handler before use.
            return this.OnAddMAData(list);
        }
        /// <summary>
        /// 登録処理
        /// </summary>
        public MADataHandler OnAddMAData;

        /// <summary>管理サーバデータの編集</summary>
        /// <param name="list">管理サーバデータ</param>
        /// <returns>更新した管理サーバ情報リスト</returns>
        public List<ManagedAgentServerInfo> updateMAData(List<ManagedAgentServer> list)
        {
            // Returns exactly the list the update handler returns; no filtering or copying happens
            // here.
            return this.OnUpdateMAData(list);
        }
        /// <summary>
        /// 編集処理
        /// </summary>
        public MADataHandler OnUpdateMAData;

        /// <summary>デリゲート:管理サーバIDリストの削除</summary>
        /// <param name="list">管理サーバIDのリスト</param>
        public delegate void MAServerIdListHandler(List<string> list);
        /// <summary>管理サーバの削除</summary>
        /// <param name="list">管理サーバIDのリスト</param>
        public void deleteMAData(List<string> list)
        {
            // Takes server IDs rather than server objects and returns nothing, so what happens to
            // an unknown ID is up to the handler.
            this.OnDeleteMAData(list);
        }
        /// <summary>
        /// 削除処理
        /// </summary>
        public MAServerIdListHandler OnDeleteMAData;

        /// <summary>
        /// デリゲート:管理サーバ情報リストを返す
        /// </summary>
        /// <returns>管理サーバ情報リスト</returns>
        public delegate List<ManagedAgentServerInfo> GetMAServerListHandler();
        /// <summary>
        /// 管理サーバ情報リストを返す
        /// </summary>
        /// <returns>管理サーバ情報リスト</returns>
        public List<ManagedAgentServerInfo> getAllMAServers()
        {
            // Plain pass-through to OnGetMAServerList, which must be assigned first or the call
            // throws NullReferenceException.
            return this.OnGetMAServerList();
        }
        /// <summary>
        /// 管理サーバのリストを取得
        /// </summary>
        public GetMAServerListHandler OnGetMAServerList;

        /// <summary>
        /// デリゲート:管理サーバ情報を取得
        /// </summary>
        /// <param name="serverId">管理サーバID</param>
        /// <returns>管理サーバ情報</returns>
        public delegate ManagedAgentServerInfo GetMAServerHandler(string serverId);
        /// <summary>
        /// 管理サーバ情報リストから条件に合致するもの返す
        /// </summary>
        /// <param name="serverId">管理サーバID</param>
        /// <returns>管理サーバ情報</returns>
        public ManagedAgentServerInfo getMAServer(string serverId)
        {
            // The lookup by serverId is done entirely by the handler; this method adds no caching
            // and no null handling.
            return this.OnGetMAServer(serverId);
        }

        /// <summary>
        /// 管理サーバ情報を取得
        /// </summary>
        public GetMAServerHandler OnGetMAServer;

        /// <summary>
        /// デリゲート:管理サーバの状態をチェックする
        /// </summary>
        /// <param name="server">管理サーバ情報</param>
        /// <param name="isUpdateCache">処理後にキャッシュを更新するかどうか</param>
        /// <returns>管理サーバ情報</returns>
        public delegate ManagedAgentServerInfo CheckMAServerHandler(ManagedAgentServer server, bool isUpdateCache);
        /// <summary>
        /// 管理サーバの状態をチェック(manageAgentデータ)
        /// </summary>
        /// <param name="server">管理サーバ情報</param>
        /// <param name="isUpdateCache">処理後にキャッシュを更新するかどうか</param>
        /// <returns>管理サーバ情報</returns>
        public ManagedAgentServerInfo checkMAServer(ManagedAgentServer server, bool isUpdateCache)
        {
            // isUpdateCache is passed through untouched, because this object has no cache of its
            // own to update.
            return this.OnCheckMAServer(server, isUpdateCache);
        }
        /// <summary>登録処理</summary>
        public CheckMAServerHandler OnCheckMAServer;

        /// <summary>デリゲート:管理サーバの情報を更新する</summary>
        /// <param name="serverId">管理サーバID</param>
        /// <param name="status">管理サーバ情報</param>
        public delegate void UpdateMAStatusHandler(string serverId, ManagedAgentServerStatus status);
        /// <summary>
        /// 管理サーバの情報状態を更新
        /// </summary>
        /// <param name="serverId">管理サーバID</param>
        /// <param name="status">管理サーバ情報</param>
        public void updateMAServerStat(string serverId, ManagedAgentServerStatus status)
        {
            // Pushes one server's status into the handler; with no return value, failures surface
            // only as exceptions.
            this.OnUpdateMAServerStatus(serverId, status);
        }
        /// <summary>
        /// 実行処理
        /// </summary>
        public UpdateMAStatusHandler OnUpdateMAServerStatus;

        /// <summary>デリゲート:管理サーバのプロキシを設定する</summary>
        /// <param name="proxy">プロキシ情報</param>
        public delegate void SetMAProxyHandler(ProxySetting proxy);
        /// <summary>
        /// 管理サーバのプロキシ情報を更新
        /// </summary>
        /// <param name="proxy">プロキシ情報</param>
        public void SetMAProxy(ProxySetting proxy) {
            // The proxy setting is handed to the handler and is not stored in this object.
            this.OnSetMAProxy(proxy);
        }
        /// <summary>
        /// 実行処理
        /// </summary>
        public SetMAProxyHandler OnSetMAProxy;

        /// <summary>デリゲート:管理サーバのプロキシ情報を取得する</summary>
        /// <returns>プロキシ情報</returns>
        public delegate ProxySetting GetMAProxyHandler();
        /// <summary>
        /// 管理サーバのプロキシ情報を取得する
        /// </summary>
        /// <returns>プロキシ情報</returns>
        public ProxySetting GetMAProxy()
        {
            // The proxy is read back through the handler, not from a field here, so it reflects
            // whatever the handler's owner currently holds.
            return this.OnGetMAProxy();
        }
        /// <summary>
        /// 実行処理
        /// </summary>
        public GetMAProxyHandler OnGetMAProxy;
        #endregion

        #region データ復元情報
        /// <summary>デリゲート:データ復元情報を取得する</summary>
        /// <returns>データ復元情報</returns>
        public delegate List<RestorationTable> GetRestorationTableListHandler();
        /// <summary>
        /// データ復元情報を取得する
        /// </summary>
        /// <returns>データ復元情報</returns>
        public List<RestorationTable> getAllRestorationTables()
        {
            // Behaves like the other delegate-field calls: if OnGetRestorationTableList is
            // unassigned, the call throws NullReferenceException.
            return OnGetRestorationTableList();
        }
        /// <summary>
        /// 実行処理
        /// </summary>
        public GetRestorationTableListHandler OnGetRestorationTableList;
        #endregion

        #region 検知情報の強制復元

        /// <summary>
        /// 退避ファイルを再集計して動作を行うメソッド
        /// </summary>
        public System.Action OnForceRestoration;
        /// <summary>
        /// 退避ファイルを再集計して動作を行う
        /// </summary>
        public void forceRestoration()
        {
            // OnForceRestoration is a public Action field, so assigning it replaces rather than
            // adds a handler, and the call throws if it is unassigned.
            this.OnForceRestoration();
        }

        #endregion

        #region 管理サーバ情報の再取得を行う

        /// <summary>
        /// デリゲート:管理サーバ情報を再取得する
        /// </summary>
        /// <param name="serverId">管理サーバID</param>
        /// <returns>管理サーバ情報</returns>
        public delegate ManagedAgentServerInfo ReloadMAServerInfoHandler(string serverId);
        /// <summary>
        /// 管理サーバの情報を再取得を行う
        /// </summary>
        /// <param name="serverId">管理サーバID</param>
        /// <returns>管理サーバ情報</returns>
        public ManagedAgentServerInfo ReloadMAServerInfo(string serverId)
        {
            // Returns the refreshed information that the handler produces for serverId.
            return this.OnReloadMAServerInfo(serverId);
        }
        /// <summary>
        /// 実行処理
        /// </summary>
        public ReloadMAServerInfoHandler OnReloadMAServerInfo;

        #endregion

        #region Eventsurveillant最終確認日時への依存

        /// <summary>
        /// UI-ManagerServiceの最終更新確認日時のハッシュマップ
        /// </summary>
        public Dictionary<int, DateTime> lastCheckedDate = new Dictionary<int, DateTime>();

        #endregion

        #region イベントログ監視(強制再稼動)
        /// <summary>デリゲート:イベントログ監視を再起動する</summary>
        public System.Action OnRestartEventSurveillantMonitor;
        /// <summary>
        /// イベントログ監視を再起動する
        /// </summary>
        public void RestartEventSurveillantMonitor()
        {
            // When no handler is assigned, this throws NullReferenceException instead of returning
            // silently the way the event-based methods do.
            if (this.OnRestartEventSurveillantMonitor == null)
            {
                throw new NullReferenceException();
            }
            this.OnRestartEventSurveillantMonitor();
        }
        #endregion

        /// <summary>
        /// 期限無
        /// </summary>
        /// <returns>無限リース</returns>
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoted instance an infinite lease, so remoting does not
            // disconnect it after the default lease time while proxies still refer to it.
            return null;
        }

        #region CSV出力

        #region CSV操作
        /// <summary>
        /// CSV出力の操作
        /// </summary>
        public enum ControlCSVOutputCommand {
            /// <summary>出力を実行</summary>
            RUN = 1,
            /// <summary>出力を中断</summary>
            CANCEL = 2
        }
        /// <summary>デリゲート:CSV出力</summary>
        /// <param name="command">出力の操作</param>
        public delegate void ControlCSVOutputHandler(ControlCSVOutputCommand command);
        /// <summary>
        /// CSV出力動作を作動させる
        /// </summary>
        /// <param name="command">出力の操作</param>
        public void ControlCSVOutput(ControlCSVOutputCommand command)
        {
            // RUN or CANCEL is forwarded as is; with no subscriber the command is ignored.
            if (this.OnControlCSVOutput != null)
            {
                this.OnControlCSVOutput(command);
            }
        }
        /// <summary>
        /// 実行処理
        /// </summary>
        public event ControlCSVOutputHandler OnControlCSVOutput;
        #endregion

        #region CSV動作状態取得
        /// <summary>
        /// CSV出力動作中の状態を取得する用デリゲート
        /// </summary>
        /// <returns>動作中のフラグ</returns>
        public delegate bool IsRunningCSVOutputHandler();
        /// <summary>
        /// CSV作動中であるかを取得する
        /// </summary>
        /// <returns>出力中なら真</returns>
        public bool IsRunningCSVOutput()
        {
            // With no subscriber this reports false (not running). With several subscribers, only
            // the last one's return value is seen, as with any multicast delegate.
            return this.OnIsRunningCSVOutput != null ? this.OnIsRunningCSVOutput() : false;
        }
        /// <summary>
        /// デリゲート：CSV出力動作中の状態を取得する用デリゲート
        /// </summary>
        /// <returns>動作中のフラグ</returns>
        public event IsRunningCSVOutputHandler OnIsRunningCSVOutput;
        #endregion

        #endregion

    }
}
