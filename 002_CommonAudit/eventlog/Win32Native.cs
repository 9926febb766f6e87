/*
 * Declares the Win32 entry points for writing to the classic event log (advapi32) and for
 * reporting security audit events (authz), plus the structures the latter needs. The by-value
 * wrappers let callers pass a handle or parameter block without a ref variable.
 * SourceNameValidator checks an event source name before it is registered.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.eventlog {
	/// <summary>
	/// イベントログ・セキュリティ監査の Win32 API
	/// </summary>
	internal static class Win32Native {
		/// <summary>
		/// Sequential layout keeps the fields in declared order when they are marshalled to native
		/// code, so their order and types must stay as they are.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct AUDIT_PARAM {
			public uint Type;
			public uint Length;
			public uint Flags;
			public IntPtr Data0;
			public IntPtr Data1;
		}

		/// <summary>
		/// Field order and sizes are part of the native layout; FlagsHigh stays even though nothing
		/// in C# reads it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct AUDIT_PARAMS {
			public uint Length;
			public ushort Flags;
			private ushort FlagsHigh;
			public ushort Count;
			public IntPtr Parameters;
		}

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report why a call failed;
		/// RegisterEventSource returns IntPtr.Zero on failure.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr RegisterEventSource(string machineName, string sourceName);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool DeregisterEventSource(IntPtr handle);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool ReportEvent(IntPtr handle, ushort type, ushort category, int eventId, byte[] userSid,
			ushort numStrings, int dataSize, IntPtr[] strings, byte[] rawData);

		[DllImport("authz.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool AuthzRegisterSecurityEventSource(uint flags, string sourceName, ref IntPtr handle);

		[DllImport("authz.dll", SetLastError = true)]
		internal static extern bool AuthzUnregisterSecurityEventSource(uint flags, ref IntPtr handle);

		/// <summary>
		/// The handle is taken by value, so whatever the native call writes back through ref
		/// reaches only this local copy, never the caller's variable.
		/// </summary>
		internal static bool AuthzUnregisterSecurityEventSource(uint flags, IntPtr handle) {
			return AuthzUnregisterSecurityEventSource(flags, ref handle);
		}

		[DllImport("authz.dll", SetLastError = true)]
		internal static extern bool AuthzReportSecurityEventFromParams(uint flags, IntPtr handle, uint auditId, byte[] userSid,
			[In] ref AUDIT_PARAMS parameters);

		/// <summary>
		/// The structure is passed by ref to the native call as a copy of the caller's value.
		/// </summary>
		internal static bool AuthzReportSecurityEventFromParams(uint flags, IntPtr handle, uint auditId, byte[] userSid, AUDIT_PARAMS parameters) {
			return AuthzReportSecurityEventFromParams(flags, handle, auditId, userSid, ref parameters);
		}
	}

	/// <summary>
	/// イベントソース名の検査
	/// </summary>
	internal static class SourceNameValidator {
		/// <summary>空でなく、254文字以内で、\ と制御文字を含まない</summary>
		internal static bool IsSourceNameValid(string sourceName) {
			// Length 254 is allowed and 255 is not; "App\Log" fails on the backslash and a tab
			// fails as a control character.
			if (string.IsNullOrEmpty(sourceName) || sourceName.Length > 254) return false;
			foreach (char c in sourceName) {
				if (c == '\\' || char.IsControl(c)) return false;
			}
			return true;
		}
	}
}
