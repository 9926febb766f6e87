/*
 * Extension methods for WarnObstacleLevel and the warning/obstacle entities. The entities map to
 * database tables through DBTable and DBColumn, and to WCF through DataContract. Job type and
 * level are stored as plain int columns, while only their enum-typed wrappers are data members, so
 * the database sees ints and the contract carries enum values. The log entity reuses every column
 * and re-declares only id and the solved date.
 */
using Bravolia.Audit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Bravolia.Audit
{
    /// <summary>
    /// 警告・障害の拡張メソッド
    /// </summary>
    public static class WarnObstacleLevelExt
    {
        /// <summary>
        /// 仕分け種別を返す
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        public static string DisplayName(this WarnObstacleLevel level)
        {
            // Warn, Error and Min get fixed Japanese labels; any other value, including an unnamed
            // int cast to the enum, gets "---" instead of an exception.
            string dspName = null;
            switch (level) {
                case WarnObstacleLevel.Warn:
                    dspName = "警告";
                    break;
                case WarnObstacleLevel.Error:
                    dspName = "障害";
                    break;
                case WarnObstacleLevel.Min:
                    dspName = "情報";
                    break;
                default:
                    dspName = "---";
                    break;
            }
            return dspName;
        }

        /// <summary>
        /// イベントログの情報種別に変換する
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        public static EventLogEntryType ToEventLogType(this WarnObstacleLevel level)
        {
            // Unlike DisplayName, a level outside these three throws KeyNotFoundException instead
            // of getting a fallback.
            switch (level) {
                case WarnObstacleLevel.Min:
                    return EventLogEntryType.Information;
                case WarnObstacleLevel.Warn:
                    return EventLogEntryType.Warning;
                case WarnObstacleLevel.Error:
                    return EventLogEntryType.Error;
                default:
                    throw new KeyNotFoundException();
            }
        }
    }

    /// <summary>
    /// 警告/障害情報のエンティティ
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "Bravolia.Audit", Name = "WarnObstacle")]
    [DBTable("warn_obstacle")]
    public class WarnObstacleBean
    {
        #region プロパティ

        /// <summary>仕訳コード</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.Int64, IsSerial = true)]
        public virtual long id { get; set; }
        /// <summary>ジョブ種別:DB</summary>
        [DBColumn(DbType.Int32)]
        public     int  job_type { get; set; }
        /// <summary>ジョブ種別</summary>
        [DataMember(IsRequired = true)]
        public WarnObstacleJobType JobType { get { return (WarnObstacleJobType)job_type; } set { job_type = (int)value; } }
        /// <summary>エラーコード</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.Int32)]
        public int ret_code { get; set; }
        /// <summary>エラーコード拡張</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.String)]
        public string code_ext { get; set; }
        /// <summary>警告障害レベル:DB</summary>
        [DBColumn(DbType.Int32)]
        public     int level { get; set; }
        /// <summary>警告障害レベル</summary>
        [DataMember(IsRequired = true)]
        public WarnObstacleLevel Level { get { return (WarnObstacleLevel)level; } set { level = (int)value; } }
        /// <summary>発生日時</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.DateTime)]
        public DateTime occurr_date { get; set; }
        /// <summary>表示メッセージ</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.String)]
        public string message { get; set; }

        #endregion
    }

    /// <summary>
    /// 警告/障害情報のログエンティティ
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "Bravolia.Audit", Name = "WarnObstacleLog")]
    [DBTable("warn_obstacle_log")]
    public class WarnObstacleLogBean : WarnObstacleBean
    {
        #region プロパティ

        /// <summary>仕訳コード</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.Int64)]
        public override long id { get; set; }
        /// <summary>解決日時</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(DbType.DateTime)]
        public DateTime solved_date { get; set; }

        #endregion
    }
}
