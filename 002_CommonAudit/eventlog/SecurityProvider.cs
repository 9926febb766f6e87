using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PrivilegeClass;

namespace Common.eventlog {
	/// <summary>
	/// セキュリティイベントを送ります。
	/// </summary>
	public class SecurityProvider : AuditProvider {
		/// <summary>
		/// New the source of the audit event is created.
		/// </summary>
		/// <param name="sourceName">The name of the source of audit event</param>
		public SecurityProvider(string sourceName) : base(sourceName) {}

		/// <summary>
		/// Event source handle
		/// </summary>
		/// <param name="sourceName">sourceName</param>
		/// <param name="handle">Event source handle</param>
		protected override void getHandle(string sourceName, ref IntPtr handle) {
			// Registering a security event source needs SeAuditPrivilege enabled on the caller.
			// Revert in the finally block restores its earlier state whether or not registration
			// succeeds.
			Privilege privilege = new Privilege("SeAuditPrivilege");
			try {
				try {
					privilege.Enable();
				}
				catch (Exception) {
					Console.WriteLine("privilege.Enable");
					throw;
				}
				try{
					if(!Win32Native.AuthzRegisterSecurityEventSource(0,sourceName,ref handle)){
						int error=Marshal.GetLastWin32Error();
						throw getHandleErr(error);
					}
				}
				catch (Exception) {
					Console.WriteLine("AuthzRegisterSecurityEventSource");
					throw;
				}
			}
			catch(EntryPointNotFoundException){
				// An EntryPointNotFoundException from the inner blocks still arrives here after
				// their rethrow and becomes NotSupportedException.
				throw new NotSupportedException("Platform not supported");
			}
			finally {
				privilege.Revert();			
			}
		}
		/// <summary>
		/// Release the event source handle.
		/// </summary>
		/// <param name="handle"></param>
		protected override void releaseHandle(IntPtr handle){
			if(!handle.Equals(IntPtr.Zero)){
				Win32Native.AuthzUnregisterSecurityEventSource(0,handle);
			}
		}

		/// <summary>
		/// Write the event log directly to the source of the event log.
		/// </summary>
		/// <param name="auditId">Specifies the message to be notified (defined in the rc file of the source module of this audit)</param>
		/// <param name="categoryId">Specifies the message to be notified (defined in the rc file of the source module of this audit)</param>
		/// <param name="entryType">EVENTLOG_AUDIT_SUCCESS (0x8) or  EVENTLOG_AUDIT_FAILURE (0x10) indicates</param>
		/// <param name="parameters">The audit parameters for accesses to be audited are indicated.</param>
		protected override void _writeToLog(int auditId,ushort categoryId,ushort entryType,params object[] parameters){
			ThrowIfDisposed();
			long b4 = GC.GetTotalMemory(false);
			long afor = 0;
			IntPtr AuditParametersPtr= IntPtr.Zero; //basePtr
			IntPtr AuditParameterPtr= IntPtr.Zero; //dataPtr
			GCHandle[] handle = null;
			try {
				if(parameters.Length != 0){
					// Slot 0 holds the AUDIT_PARAM array, and each string or GUID takes one more
					// slot. Numbers and times need no pinned memory, so trailing slots may stay
					// unallocated; the finally block skips them.
					handle = new GCHandle[parameters.Length + 1];
					int i=0;

					// This is a zero-filled byte buffer sized for one AUDIT_PARAM per parameter.
					// It is pinned so the native call can read the structures in place.
					handle[i] = GCHandle.Alloc(new byte[Marshal.SizeOf(typeof(Win32Native.AUDIT_PARAM))*parameters.Length],GCHandleType.Pinned);		//パラメータ管理構造体の確保
					AuditParametersPtr = handle[i].AddrOfPinnedObject();
					i++;

					for(int j = 0; j < parameters.Length; j++){
						Win32Native.AUDIT_PARAM AuditParameterObj=new Win32Native.AUDIT_PARAM();
						AuditParameterObj.Flags = 0;
						AuditParameterObj.Length = 0;
						Type type = parameters[j].GetType();
						if (type == typeof(string)){	//String
							AuditParameterObj.Type = 2;
							handle[i] = GCHandle.Alloc(parameters[j] as string, GCHandleType.Pinned);
							AuditParameterObj.Data0 = handle[i].AddrOfPinnedObject();
							AuditParameterObj.Data1 = IntPtr.Zero;
							i++;
						} 
						else if (type == typeof(uint) || type == typeof(ushort) || type == typeof(byte) || type == typeof(int) || type == typeof(short) || type == typeof(sbyte)) {
							AuditParameterObj.Type = 3;		//UInt32
							// Keeps only the low 32 bits, so uint 4294967295 becomes -1.
							AuditParameterObj.Data0 = new IntPtr(unchecked((int)Convert.ToInt64(parameters[j])));
							AuditParameterObj.Data1 = IntPtr.Zero;
						}
						else if (type == typeof(Guid)){
							AuditParameterObj.Type = 9;		//GUID
							handle[i] = GCHandle.Alloc(((Guid)parameters[j]).ToByteArray(), GCHandleType.Pinned);
							AuditParameterObj.Data0 = handle[i].AddrOfPinnedObject();
							AuditParameterObj.Data1 = IntPtr.Zero;
							i++;
						}
						else if (type == typeof(DateTime)) {
							AuditParameterObj.Type = 10;		//FILETIME
							// The 64-bit file time is split into low and high 32-bit halves.
							// ToFileTime treats the value as local time and throws for dates
							// before 1601.
							AuditParameterObj.Data0 =new IntPtr((int)(((DateTime)parameters[j]).ToFileTime() & 0xFFFFFFFFL));
							AuditParameterObj.Data1 =new IntPtr((int)(((DateTime)parameters[j]).ToFileTime()>>32 & 0xFFFFFFFFL));
						}
						else if (type == typeof(long) || type == typeof(ulong)) {
							AuditParameterObj.Type = 11;		//INT64
							// A ulong is reinterpreted bitwise, so ulong.MaxValue becomes -1.
							long value = type == typeof(ulong) ? unchecked((long)(ulong)parameters[j]) : (long)parameters[j];
							AuditParameterObj.Data0 = new IntPtr(unchecked((int)(value & 0xFFFFFFFFL)));
							// The shift binds tighter than &, so this takes the high 32 bits.
							AuditParameterObj.Data1 = new IntPtr(unchecked((int)(value >> 32 & 0xFFFFFFFFL)));
						}
						else{
							// An unsupported type stops the write, and the finally block still
							// frees whatever was pinned.
							throw new ArgumentException("配列" + j + "のタイプが不正です::" + type, "parameters");
						}
						// Structure j goes at base + j × size. With a 32-byte structure, parameter
						// 2 starts at base + 64.
						AuditParameterPtr = new IntPtr(AuditParametersPtr.ToInt64() +(long)j*Marshal.SizeOf(typeof(Win32Native.AUDIT_PARAM)));
						// fDeleteOld is false because the buffer is fresh zeroed memory with
						// nothing to release.
						Marshal.StructureToPtr(AuditParameterObj,AuditParameterPtr,false);		//作った構造体を書き込む
					}
				}
				Win32Native.AUDIT_PARAMS parameterArrayObj = new Win32Native.AUDIT_PARAMS();
				parameterArrayObj.Length = 0;										//Reserved
				parameterArrayObj.Flags = (ushort)entryType;						//EVENTLOG_AUDIT_SUCCESS (0x8) or  EVENTLOG_AUDIT_FAILURE (0x10)
				// The count is cast to ushort, so more than 65535 parameters would wrap.
				parameterArrayObj.Count = (ushort)parameters.Length;				//AUDIT_PARAM配列インスタンス数
				parameterArrayObj.Parameters = AuditParametersPtr;					//AUDIT_PARAM構造体配列ポインタ
				afor = GC.GetTotalMemory(false);
				if(!Win32Native.AuthzReportSecurityEventFromParams(0, this.handle, (uint)auditId, null, parameterArrayObj)){
					int error = Marshal.GetLastWin32Error();
					throw getWriteErr(error);
				}
			}
			finally {
				//後始末
				if (handle != null) {
					for(int i = 0; i < handle.Length; i++) {
						// The buffers stay pinned until the native call has returned, and are
						// freed here even when it fails.
						if(handle[i].IsAllocated) {
							handle[i].Free();
						}
					}
				}
				// Diagnostic output only: it collects generation 0 and prints memory totals from
				// before setup, before the call, and after freeing.
				GC.Collect(0);
				Console.WriteLine("準備前:{0}, 実行前:{1}, 解放後:{2}", b4, afor, GC.GetTotalMemory(false));
			}
		}
	}
}
