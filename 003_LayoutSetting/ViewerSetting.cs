/*
 * Holds the audit log viewer's settings as public fields with default values: connection details,
 * a proxy setting, search concurrency with its retry wait, and window state. copyObj builds a new
 * instance and assigns each of the thirteen fields from the current one, so the copy starts with
 * this object's values.
 */
using Common;
using Bravolia.Audit;
using System;

namespace Layout.Setting
{
    /// <summary>
    /// 監査ログビューア設定項目
    /// </summary>
    public class ViewerSetting : IManagedSetting, XMLFile
    {
        #region "アクセス設定"
        /// <summary>V-ArmサービスのURL</summary>
        public string WebSiteUrl = "https://audit-service.example/";
        /// <summary>定時実行時刻[秒]</summary>
        public int ExecutionTimeOfRegularRun = 90;
        /// <summary>接続情報の保存</summary>
        public Boolean IsSaveConnectionInfo = true;
        /// <summary>アクセスポイント</summary>
        public string AccessPoint = "";
        /// <summary>アカウント名</summary>
        public string AccountName = "";
        /// <summary>VaitsAPGプロキシ設定</summary>
        public ProxySetting VAServerProxy = new ProxySetting();
        /// <summary>同時検索数(Vault REST API)</summary>
        public int NumberOfSimultaneousSearches = 3;
        /// <summary>
        /// 同時検索数が超過した際のリトライ設定(サーバー)
        /// </summary>
        public int RepetitionWaitTimeOfSimultaneousSearches = 500;
        #endregion

        #region ”ウィンドウ設定”
        /// <summary>ウィンドウ最大化Flg</summary>
        public Boolean IsWindowMaximized = false;
        /// <summary>ウィンドウ左</summary>
        public double WindowLeft = -1;
        /// <summary>ウィンドウ上</summary>
        public double WindowTop = -1;
        /// <summary>ウィンドウ幅</summary>
        public double WindowWidth = 1120;
        /// <summary>ウィンドウ高さ</summary>
        public double WindowHeight = 700;
        #endregion

        #region メソッド
        public object copyObj()
        {
            // Starting from a new instance means any field added later but not assigned below
            // would keep its declared default instead of this object's value.
            ViewerSetting stc = new ViewerSetting();

            stc.WebSiteUrl = this.WebSiteUrl;
            stc.ExecutionTimeOfRegularRun = this.ExecutionTimeOfRegularRun;
            stc.IsSaveConnectionInfo = this.IsSaveConnectionInfo;
            stc.AccessPoint = this.AccessPoint;
            stc.AccountName = this.AccountName;
            // The proxy setting is assigned directly rather than rebuilt, so if ProxySetting is a
            // class, both objects then refer to the same instance.
            stc.VAServerProxy = this.VAServerProxy;
            stc.NumberOfSimultaneousSearches = this.NumberOfSimultaneousSearches;
            stc.RepetitionWaitTimeOfSimultaneousSearches = this.RepetitionWaitTimeOfSimultaneousSearches;

            stc.IsWindowMaximized = this.IsWindowMaximized;
            stc.WindowLeft = this.WindowLeft;
            stc.WindowTop = this.WindowTop;
            stc.WindowWidth = this.WindowWidth;
            stc.WindowHeight = this.WindowHeight;

            // The result is returned as object, so callers cast it back to ViewerSetting to read
            // its fields.
            return stc;
        }
        #endregion
    }
}
