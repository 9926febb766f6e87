/*
 * Defines numeric codes for audit parameter types and for file system access entries; the access
 * entries also get extra names that share the same values.
 */
namespace Common.eventlog
{
    internal enum AUDIT_PARAM_TYPE
    {
        APT_String = 2,
        APT_Ulong = 3,
        APT_Guid = 9,
        APT_Time = 10,
        APT_Int64 = 11
    }
    public enum FilesystemAccessList
    {
        /// <summary>
        /// Members without a value count up from the one before: Delete 1537 to ACCESS_SYS_SEC
        /// 1542, GrantedBy 1801 to NotGranted 1805, and ReadData 4416 to WriteAttributes 4424.
        /// </summary>
        Delete = 1537,
        Read_CONTROL,
        WRITE_DAC,
        WRITE_OWNER,
        synchronize,
        ACCESS_SYS_SEC,
        GrantedBy = 1801,
        DeniedBy,
        DeniedByIntegrityPolicyCheck,
        GrantedByOwnership,
        NotGranted,
        ReadData = 4416,
        WriteData,
        AppendData,
        ReadEA,
        WriteEA,
        Execute,
        DeleteChild,
        ReadAttributes,
        WriteAttributes,

        // 他の部品が使う名前（呼び出し元のコメントの番号の値）
        DeleteFile = Delete,
        /// <summary>
        /// The aliases add no new values. CreateFile and DataWrite both equal WriteData (4417), so
        /// once converted they cannot be told apart, and ToString may return any of those names.
        /// </summary>
        DataRead = ReadData,
        DataWrite = WriteData,
        CreateFile = WriteData,
        CreateFolder = AppendData,
        WriteExtentdedAttributes = WRITE_OWNER,
        ApplyACL = synchronize,
        Change = ACCESS_SYS_SEC,
        readDACL = ReadEA,
        writeDACL = WriteEA,
        readOWNER = Execute,
        writeOWNER = ReadAttributes,
        readCentralPolicy = WriteAttributes,
        共有フォルダ読取り = ReadData,
        共有フォルダ書込み = WriteData,
        ファイル削除 = Delete
    }
}
