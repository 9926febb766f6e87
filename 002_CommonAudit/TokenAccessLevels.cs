/*
 * Token access rights as a flag set, with the same names and values as the PrivilegeClass enum;
 * Read and Write combine bit 0x20000 with query or adjust bits.
 */
using System;

namespace Common

{
    // Summary:
    //     表記載のセキュリティ レベルを指定します。
    [Flags]
    internal enum TokenAccessLevels
    {
        AssignPrimary = 0x00001,
        Duplicate = 0x00002,
        Impersonate = 0x00004,
        Query = 0x00008,
        QuerySource = 0x00010,
        AdjustPrivileges = 0x00020,
        AdjustGroups = 0x00040,
        AdjustDefault = 0x00080,
        AdjustSessionId = 0x00100,
        Read = 0x20008,
        Write = 0x200E0,
        AllAccess = 0xF01FF,
        MaximumAllowed = 0x2000000,
    }

}
