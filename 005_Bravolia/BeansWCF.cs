using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Bravolia.Audit
{
    /// <summary>
    /// 保存先DBデータ使用量情報
    /// </summary>
    [DataContract(Namespace = "wcf", Name = "DBDataSavedDestinationInfo")]
    public class DBDataSavedDestinationInfo
    {
        /// <summary>
        /// 保存先DB領域の閾値超過フラグ
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool IsDBDataExceededThreshold { get; set; }

        /// <summary>
        /// 保存先DB領域の残量
        /// </summary>
        [DataMember(IsRequired = true)]
        public Int64 DBDataStorageRemainingAmount { get; set; }

        /// <summary>
        /// 保存先DB領域のサイズ
        /// </summary>
        [DataMember(IsRequired = true)]
        public Int64 DBDataStorageCapacity { get; set; }
    }

    /// <summary>
    /// 保存先アーカイブデータ使用量情報
    /// </summary>
    [DataContract(Namespace = "wcf", Name = "ArchiveSavedDestinationInfo")]
    public class ArchiveSavedDestinationInfo
    {
        /// <summary>
        /// 保存先アーカイブ領域の閾値超過フラグ
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool IsArchiveDataExceededThreshold { get; set; }

        /// <summary>
        /// 保存先アーカイブ領域の残量
        /// </summary>
        [DataMember(IsRequired = true)]
        public Int64 ArchiveDataStorageRemainingAmount { get; set; }

        /// <summary>
        /// 保存先アーカイブ領域のサイズ
        /// </summary>
        [DataMember(IsRequired = true)]
        public Int64 ArchiveDataStorageCapacity { get; set; }
    }

    /// <summary>
    /// サーバからの認証情報のロード
    /// </summary>
    [DataContract(Namespace = "wcf", Name = "AppSrvAccessInfo")]
    public class AppSrvAccessInfo
    {
        /// <summary>
        /// ワンタイムパスワード
        /// </summary>
        [DataMember]
        public string Onetime_Passwd { get; set; }

        /// <summary>
        /// AP-IDの返却
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// アーカイブバージョン
        /// </summary>
        [DataMember(IsRequired = false)]
        public int[] Version { get; set; }
    }
}
