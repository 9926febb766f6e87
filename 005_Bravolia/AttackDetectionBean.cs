/*
 * Records how many read, write and delete accesses were counted in one detection window, mapped to
 * the attack_detection_detail_occur table and exchanged as a data contract. The log subclass adds
 * no members and maps the same columns to attack_detection_detail_log.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Common.eventlog;
using Bravolia.Audit.DB;

namespace Bravolia.Audit
{
    /// <summary>
    ///    脅威検知拡張Add専用
    /// </summary>
    [Serializable]
    [DBTable("attack_detection_detail_occur")]
    [DataContract]
    public class AttackDetectionDetailsBean
    {
        [DBColumn(DbType.String)]
        [DataMember(IsRequired = true)]
        public string detect_id { get; set; }
       
        [DBColumn(DbType.DateTime)]
        [DataMember(IsRequired = true)]
        public DateTime detect_date { get; set; }

        [DBColumn(DbType.DateTime)]
        [DataMember(IsRequired = true)]
        public DateTime detect_range_from { get; set; }

        [DBColumn(DbType.DateTime)]
        [DataMember(IsRequired = true)]
        public DateTime detect_range_to { get; set; }

        [DBColumn(DbType.Int32)]
        [DataMember(IsRequired = true)]
        public int read_num { get; set; }

        [DBColumn(DbType.Int32)]
        [DataMember(IsRequired = true)]
        public int write_num { get; set; }

        [DBColumn(DbType.Int32)]
        [DataMember(IsRequired = true)]
        public int delete_num { get; set; }

        [DBColumn(DbType.Int32)]
        [DataMember(IsRequired = true)]
        public AttackDetectionBlockStatus block_status { get; set; }

        /// <summary>
        /// Unlike the other members, it has no DBColumn or DataMember attribute.
        /// </summary>
        public AttackDetectionBean AttackDetection { get; set; }

        /// <summary>
        /// Overwrites exactly one counter and leaves the other two as they were. For example,
        /// setNum(DataWrite, 5) sets write_num to 5.
        /// </summary>
        public void setNum(FilesystemAccessList aclist, int num)
        {
            switch (aclist)
            {
                case FilesystemAccessList.DataRead:
                    read_num = num;
                    break;
                case FilesystemAccessList.DataWrite:
                    write_num = num;
                    break;
                case FilesystemAccessList.Delete:
                    delete_num = num;
                    break;
                // Any other access kind throws, so callers must pass only the three kinds handled
                // above.
                default:
                    throw new ArgumentOutOfRangeException("aclist","指定できるのはデータ読み込み、データ書き込み、削除のみです。");
            }
        }
    }

    /// <summary>
    ///    脅威検知ログ用
    /// </summary>
    [Serializable]
    [DBTable("attack_detection_detail_log")]
    public class AttackDetectionDetailsLogBean : AttackDetectionDetailsBean
    {
    }
}
