/*
 * Serializable and data-contract view of one managed agent server, sent between services and the
 * UI. The identity fields forward to a wrapped ManagedAgentServer, while status, counts, license
 * details and error text live on this object. Helpers fill those fields from warning/error counts,
 * from exceptions raised while contacting the agent, and from license data. CompareTo orders
 * instances by server name, and that order is what MASetting's cache sort uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Bravolia.Audit.DB;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Net.Sockets;

namespace Bravolia.Audit
{
    /// <summary>
    /// ManagedAgentServerInfo
    /// <para>[説明] VaultCAAgent管理サーバ情報</para>
    /// <para>[Note ] </para>
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "Bravolia.Audit", Name = "ManagedAgentServerInfo")]
    public class ManagedAgentServerInfo : IComparable
    {
        #region フィールド

        /// <summary>
        /// The identity properties read and write through this object, so it must never be null.
        /// The constructors and OnDeserializing ensure that.
        /// </summary>
        private ManagedAgentServer _server;

        #region サーバ情報(ManagedAgentServer)

        /// <summary>
        /// Reads and writes go straight to the wrapped server, so changing ServerID here changes
        /// the shared ManagedAgentServer.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string ServerID { get { return _server.ServerID; } set { _server.ServerID = value; } }

        #endregion

        #region サーバ情報(流用)

        /// <summary>
        /// VaultCAAgentのバージョン
        /// </summary>
        [DataMember(IsRequired = false)]
        public int[] ServerVersion { get; set; }

        #endregion

        #region サーバ情報(UI用)(...ManagedAgentServerStatus)

        /// <summary>
        /// VaultCAAgentの状態
        /// </summary>
        [DataMember(IsRequired = false)]
        public ManagedAgentServerStatus ServerStatus { get; set; }

        #endregion

        #region サーバ情報(ManagedAgentServer)

        /// <summary>
        /// Like ServerID, ServerName and ServerAccessPoint are stored only in the wrapped server.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ServerName { get { return _server.ServerName; } set { _server.ServerName = value; } }

        /// <summary>
        /// VaultCAAgentのアクセスポイント
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ServerAccessPoint { get { return _server.ServerAccessPoint; } set { _server.ServerAccessPoint = value; } }

        #endregion

        #region サーバ情報(UI用)

        /// <summary>
        /// VaultCAAgentの状態がエラーの場合のエラーメッセージ
        /// </summary>
        [DataMember(IsRequired = false)]
        public string ErrorMessage { get; set; }

        #region サーバ情報(UI用)

        /// <summary>
        /// 管理サーバ詳細画面【基本情報】予定(VaultCAAgentの最新の始めの日時より)
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime? SearchableStartDate { get; set; }

        /// <summary>
        /// 管理サーバ詳細画面【基本情報】予定(VaultCAAgentの最新の終わりの日時より)
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime? LatestEndDate { get; set; }

        /// <summary>
        /// 検索可能な範囲に欠落があるか
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool IsSearchableRangeMissing { get; set; }

        #endregion

        /// <summary>
        /// 警告の件数
        /// </summary>
        [DataMember(IsRequired = true)]
        public string WarningNumber { get; set; }

        /// <summary>
        /// 障害の件数
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ErrorNumber { get; set; }

        /// <summary>
        /// 検知アクセスの件数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string DetectionNumber { get; set; }

        /// <summary>
        /// 攻撃の件数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string AttackNumber { get; set; }

        /// <summary>
        /// 攻撃ログの件数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string AttackLogNumber { get; set; }

        /// <summary>
        /// 攻撃遮断の件数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string AttackBlockNumber { get; set; }

        /// <summary>
        /// 攻撃遮断失敗の件数
        /// </summary>
        [DataMember(IsRequired = false)]
        public string AttackBlockFailureNumber { get; set; }

        /// <summary>
        /// EventSurveillantMonitorServiceの状態
        /// </summary>
        [DataMember(IsRequired = false)]
        public EventSurveillantMonitorStatus EventSurveillantMonitorStatus { get; set; }

        /// <summary>
        /// ライセンスのシリアル番号
        /// </summary>
        [DataMember(IsRequired = false)]
        public string LicenseCode { get; set; }

        /// <summary>
        /// ライセンスの製品名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string LicenseSystemName { get; set; }

        /// <summary>
        /// ライセンスの種別
        /// </summary>
        [DataMember(IsRequired = false)]
        public int LicenseType
        {
            get
            {
                // Derived from LicenseSystemName on every read. A null or empty name and the first
                // literal give 0, the two following literals give 1, the next one gives 2, and any
                // other name gives -1.
                if (String.IsNullOrEmpty(LicenseSystemName) || "VVAULT AUDIT Basic".Equals(LicenseSystemName))
                {
                    return 0;
                }
                if ("VVAULT AUDIT Professional".Equals(LicenseSystemName) || "VVAULT AUDIT Professional OEM".Equals(LicenseSystemName))
                {
                    return 1;
                }
                if ("VVAULT AUDIT Enterprise".Equals(LicenseSystemName))
                {
                    return 2;
                }
                return -1;
            }
            // The empty setter lets the property be deserialized as a data member while discarding
            // any received value.
            set { }
        }

        /// <summary>
        /// ライセンスの有効期間内であるか
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool IsLicenseInExpirationDate { get; set; }

        /// <summary>
        /// ライセンスが失効しているか
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool IsLicenseLapse { get; set; }

        /// <summary>
        /// ライセンスのエラーメッセージ
        /// </summary>
        [DataMember(IsRequired = true)]
        public string LicenseLapseResonMessage { get; set; }

        /// <summary>
        /// ライセンスが重複して利用されているか
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool IsLicenseOverlap { get; set; }

        #endregion

        /// <summary>
        /// ログイン状態を示すフラグ
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool IsLogin { get; set; }
        #endregion

        #region コンストラクタ

        /// <summary>
        /// The default constructor starts with an empty server in DuringConnection.
        /// </summary>
        public ManagedAgentServerInfo() : this(new ManagedAgentServer(), ManagedAgentServerStatus.DuringConnection) { }

        public ManagedAgentServerInfo(ManagedAgentServer maserver, ManagedAgentServerStatus status)
        {
            _server                     = maserver;
            // Both counts start as "0" rather than null, because they are required data members
            // sent as strings.
            ServerStatus                = status;
            WarningNumber               = "0";
            ErrorNumber                 = "0";
        }

        /// <summary>
        /// Data-contract deserialization does not run constructors, so without this _server would
        /// be null when the ServerID, ServerName and ServerAccessPoint setters run.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            if (_server == null)
            {
                _server = new ManagedAgentServer();
            }
        }

        #endregion

        #region 一般メソッド

        /// <summary>
        /// Used by List.Sort. Names are compared case-insensitively under the current culture, so
        /// the order can differ between cultures. Passing null or another type throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            ManagedAgentServerInfo target = obj as ManagedAgentServerInfo;
            if (target == null)
            {
                throw new ArgumentException(@"ManagedAgentServerInfo型のオブジェクトを指定して下さい", "obj");
            }
            return StringComparer.CurrentCultureIgnoreCase.Compare(this.ServerName, target.ServerName);
        }

        #endregion

        #region サーバデータ

        /// <summary>
        /// Copies the values of mas into the wrapped server; the instance keeps its own _server
        /// reference.
        /// </summary>
        public void setData(ManagedAgentServer mas)
        {
            _server.setData(mas);
        }

        /// <summary>
        /// Returns the wrapped object itself, which MASetting also holds in Settings.
        /// </summary>
        public ManagedAgentServer getData()
        {
            return _server;
        }

        #endregion

        #region 警告・障害の設定

        #region 警告・障害番号設定

        /// <summary>
        /// 警告数／障害数を設定する
        /// <para>[説明] Manager⇒UIは、文字列での送信なので、数値で来ても文字列にすること</para>
        /// <para>[説明] UI側で設定する</para>
        /// </summary>
        /// <param name="nums">{コード,件数}の配列呼び出し{{50,0},{100,0}}</param>
        public void setWarnErrNums(int[][] nums)
        {
            // Levels left in refList after the loop had no entry in nums and are reset to "0".
            List<WarnObstacleLevel> refList = new List<WarnObstacleLevel>() { WarnObstacleLevel.Warn, WarnObstacleLevel.Error };
            foreach (int[] num in nums)
            {
                switch (num[0])
                {
                    // Code 50 sets the warning count and code 100 the error count. Other codes are
                    // ignored. Counts above 99 are shown as "99+", so {{50,120}} gives "99+"
                    // warnings and "0" errors.
                    case 50:
                        WarningNumber = (num[1] <= 99) ? num[1].ToString() : "99+";
                        refList.Remove(WarnObstacleLevel.Warn);
                        break;
                    case 100:
                        ErrorNumber = (num[1] <= 99) ? num[1].ToString() : "99+";
                        refList.Remove(WarnObstacleLevel.Error);
                        break;
                }
            }
            foreach (WarnObstacleLevel wo in refList) {
                switch (wo) {
                    case WarnObstacleLevel.Warn:
                        WarningNumber = 0.ToString();
                        break;
                    case WarnObstacleLevel.Error:
                        ErrorNumber = 0.ToString();
                        break;
                }
            }
        }

        #endregion

        #endregion

        #region エラー判定

        /// <summary>
        /// 例外にメッセージを設定する
        /// </summary>
        /// <param name="e">詳細設定したException</param>
        public void setServerErr(Exception e)
        {
            ServerStatus = errToStatus(e);
            #region メッセージ整形
            // The chain of messages is flattened with each inner message on a new line prefixed by
            // "-->". An exception "A" with inner "B" and innermost "C" gives "A", "-->B", "-->C".
            var buf = new System.Text.StringBuilder(e.Message);
            if (e.InnerException != null)
            {
                var inner = e.InnerException;
                do
                {
                    buf.Append(Environment.NewLine);
                    buf.Append("-->");
                    buf.Append(inner.Message);
                    inner = inner.InnerException;
                } while (inner != null);
            }
            ErrorMessage = buf.ToString();
            #endregion
        }

        /// <summary>
        /// 例外をエレメントの状態に設定する
        /// </summary>
        /// <param name="e">詳細設定したException</param>
        /// <returns>マネージャサーバの状態</returns>
        public static ManagedAgentServerStatus errToStatus(Exception e)
        {
            // Only the first SocketException in the inner chain is examined. If it is
            // ConnectionRefused the agent is NotRunning; any other socket error stops the search
            // and falls through to NotFound.
            if (e is EndpointNotFoundException)
            {
                var inner = e.InnerException;
                while (inner != null)
                {
                    SocketException sock = inner as SocketException;
                    if (sock != null)
                    {
                        if (sock.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            return ManagedAgentServerStatus.NotRunning;
                        }
                        break;
                    }
                    inner = inner.InnerException;
                }
            }
            else if (e is ActionNotSupportedException)
            {
                // An ActionNotSupportedException means the endpoint exists but lacks the called
                // operation, and it is mapped to NotSupportAgentVersion.
                return ManagedAgentServerStatus.NotSupportAgentVersion;
            }
            // Every other exception, and an endpoint failure without a refused connection, ends
            // here as NotFound.
            return ManagedAgentServerStatus.NotFound;
        }

        #endregion

        #region ライセンス情報

        /// <summary>
        /// ライセンス情報を設定する
        /// </summary>
        /// <param name="bean"></param>
        public void setLicense(LicenseInfoBean bean)
        {
            LicenseCode = bean.license_code;
            LicenseSystemName = bean.system_name;
            // The flag is the inverse of isValidityOver. IsLicenseOverlap is not touched here. A
            // null bean throws NullReferenceException.
            IsLicenseInExpirationDate = !bean.isValidityOver;
            IsLicenseLapse = bean.isLapse;
            LicenseLapseResonMessage = bean.getLapseMessage();
        }

        #endregion

        #region 通知表示

        /// <summary>
        /// 通知アイコン上の表示を更新する
        /// </summary>
        /// <param name="count">表示する数値</param>
        /// <param name="action">更新する処理</param>
        public void SetDisplayNumber(long count, Action<ManagedAgentServerInfo, string> action)
        {
            if (action == null)
            {
                return;
            }
            // Same cap as the warning counts: 42 gives "42" and 100 or more gives "99+". Negative
            // numbers are printed unchanged.
            string numberString = (count < 100L) ? count.ToString() : "99+";
            action.Invoke(this, numberString);
        }

        #endregion
    }
}
