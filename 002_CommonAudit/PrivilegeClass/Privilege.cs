/*
 * Turns on one named privilege in the current process token and later puts the token back as it
 * was. The constructor stores only the name. Enable opens the process token with adjust and query
 * rights, resolves the name to a LUID, and applies a one-entry enabled privilege set, keeping the
 * prior state in previous. Revert writes previous back and closes the token. Each Enable therefore
 * needs a Revert afterwards, including when Enable throws after the token has been opened, because
 * the handle stays held until then.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;


namespace PrivilegeClass
{
    internal enum SecurityImpersonationLevel
    {
        Anonymous = 0x00000,
        Identification = 0x00001,
        Impersonation = 0x00002,
        Delegation = 0x00003
    }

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
        /// <summary>
        /// Read is bit 0x20000 plus Query (0x8), and Write is 0x20000 plus AdjustPrivileges,
        /// AdjustGroups and AdjustDefault (0x20 + 0x40 + 0x80 = 0xE0).
        /// </summary>
        Read = 0x20008,
        Write = 0x200E0,
        AllAccess = 0xF01FF,
        MaximumAllowed = 0x2000000,
    }

    internal enum TokenType
    {
        Primary = 1,
        Impersonation
    }

    public delegate void PrivilegedHelper();

    /// <summary>
    /// プロセスのトークンで特権を有効にし、Revert で元に戻す
    /// </summary>
    public class Privilege
    {
        private const uint SE_PRIVILEGE_ENABLED = 0x2;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        /// <summary>
        /// Mirrors the native single-entry privilege list: a count followed by one LUID and its
        /// attributes. With Pack = 4 the struct takes 4 + 8 + 4 = 16 bytes, and that size is passed
        /// as the buffer length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGE
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        private readonly string privilegeName;
        private IntPtr token = IntPtr.Zero;
        /// <summary>
        /// Receives the privilege state as it was before Enable changed it; Revert passes it back
        /// to restore that state.
        /// </summary>
        private TOKEN_PRIVILEGE previous;

        public Privilege(string privilegeName)
        {
            this.privilegeName = privilegeName;
        }

        public void Enable()
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            TOKEN_PRIVILEGE tp = new TOKEN_PRIVILEGE { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
            if (!LookupPrivilegeValue(null, privilegeName, out tp.Luid)) throw new Win32Exception(Marshal.GetLastWin32Error());
            int size = Marshal.SizeOf(typeof(TOKEN_PRIVILEGE));
            // size goes in as the buffer length and comes back overwritten with the length written
            // into previous.
            if (!AdjustTokenPrivileges(token, false, ref tp, size, out previous, out size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // AdjustTokenPrivileges also reports success when the token does not hold the
            // privilege, and only last error 1300 reveals that, so the error is checked after the
            // call succeeds.
            if (Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED) throw new PrivilegeNotHeldException(privilegeName);
        }

        public void Revert()
        {
            // Calling Revert before Enable, or a second time, does nothing because the handle is
            // cleared at the end.
            if (token == IntPtr.Zero) return;
            int size;
            TOKEN_PRIVILEGE ignored;
            // The result is not checked, so the handle is still closed when the restore fails.
            AdjustTokenPrivileges(token, false, ref previous, Marshal.SizeOf(typeof(TOKEN_PRIVILEGE)), out ignored, out size);
            CloseHandle(token);
            token = IntPtr.Zero;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, TokenAccessLevels access, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGE newState, int bufferLength,
            out TOKEN_PRIVILEGE previousState, out int returnLength);
    }




}
