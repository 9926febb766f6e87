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
        WriteAttributes
    }
}
