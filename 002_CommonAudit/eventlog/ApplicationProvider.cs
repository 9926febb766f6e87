using System;
using System.Runtime.InteropServices;

namespace Common.eventlog{
	/// <summary>
	/// アプリケーションイベントを送ります。Win32APIを直接使います。
	/// </summary>
	public class ApplicationProvider : AuditProvider{
		/// <summary>
		/// New the source of the audit event is created.
		/// </summary>
		/// <param name="sourceName">The name of the source of audit event</param>
		public ApplicationProvider(string sourceName) : base(sourceName) {}

		/// <summary>
		/// イベント　ソース ハンドルを取得します。
		/// </summary>
		/// <param name="sourceName">sourceName</param>
		/// <param name="handle">Event source handle</param>
		protected override void getHandle(string sourceName, ref IntPtr handle) {
			// Passing null as the server name registers the source on the local computer. A zero
			// handle means failure, which is reported through getHandleErr.
			handle = Win32Native.RegisterEventSource(null,sourceName);
			if(handle.Equals(IntPtr.Zero)){
				int error=Marshal.GetLastWin32Error();
				throw getHandleErr(error);
			}
		}

		/// <summary>
		/// イベント ソース ハンドルを解放します。
		/// </summary>
		/// <param name="handle">C++ style HANDLE</param>
		protected override void releaseHandle(IntPtr handle){
			// A zero handle was never registered, so there is nothing to deregister.
			if(!handle.Equals(IntPtr.Zero)){
				Win32Native.DeregisterEventSource(handle);
			}
		}

		/// <summary>
		/// イベントソースごしにイベントログを保存します。
		/// </summary>
		/// <param name="auditId">message id</param>
		/// <param name="categoryId">message no</param>
		/// <param name="entryType">event type</param>
		/// <param name="parameters"></param>
		protected override void _writeToLog(int auditId,ushort categoryId,ushort entryType,params object[] parameters){
			ThrowIfDisposed();
			IntPtr[] parameterArray = null;
			GCHandle[] handle = null;
			try{
				// With no parameters, parameterArray stays null and the count passed is zero.
				if(parameters.Length != 0){
					handle = new GCHandle[parameters.Length];
					parameterArray = new IntPtr[parameters.Length];
					for(int i=0;i < parameters.Length;i++) {
						// Each value is converted with ToString and pinned so ReportEvent can read
						// it in place. A null element throws here, and the finally block still
						// frees the strings pinned so far.
						handle[i] = GCHandle.Alloc(parameters[i].ToString(), GCHandleType.Pinned);
						parameterArray[i] = handle[i].AddrOfPinnedObject();
					}
				}
				if(! Win32Native.ReportEvent(this.handle, entryType, categoryId, auditId, null, (ushort)parameters.Length, 0, parameterArray, null)){
					int error = Marshal.GetLastWin32Error();
					throw getWriteErr(error);
				}
			}
			finally{
				//後始末
				if (handle != null) {
					// IsAllocated skips the slots left empty when an exception stopped the loop
					// early.
					for(int i = 0; i < handle.Length; i++) {
						if(handle[i].IsAllocated){
							handle[i].Free();
						}
					}
				}
			}
		}
	}
}
