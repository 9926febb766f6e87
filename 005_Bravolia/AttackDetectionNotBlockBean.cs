/*
 * Table row and data contract that pairs an IP address string with an integer operation status.
 * Both members are marked required for deserialization.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    [Serializable]
    [DataContract]
    [Bravolia.Audit.DB.DBTable("attack_detection_not_block")]
    public class AttackDetectionNotBlockBean
    {
        /// <summary>
        /// ipアドレス
        /// </summary>
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(DbType.String)]
        public string ip_address {
            get;
            set;
        }
        /// <summary>
        /// 操作して良いステータス
        /// </summary>
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(DbType.Int32)]
        public int operation_status {
            get;
            set;
        }
    }
}
