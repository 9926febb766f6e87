using System;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using PrivilegeClass;
using Common;

namespace Common.eventlog {
	/// <summary>
	/// イベント ログ API を直接使用して、監査イベント ログにイベントを書き込みます。
	/// </summary>
	public abstract class AuditProvider : IDisposable {
		/// <summary>書き込み可能な最大のパラメータ数</summary>
		public static readonly int MaximumNumberOfParameters=32;

		/// <summary>
		/// イベント　ソース ハンドルを取得します。
		/// </summary>
		/// <param name="sourceName">sourceName</param>
		/// <param name="handle">Event source handle</param>
		protected abstract void getHandle(string sourceName, ref IntPtr handle);
		/// <summary>
		/// イベント ソース ハンドルを解放します。
		/// </summary>
		/// <param name="handle">Event source handle</param>
		protected abstract void releaseHandle(IntPtr handle);
		/// <summary>
		/// handle	Win32native.RegisterEventSourceで取得したイベント ソース ハンドル
		/// auditId	通知されるメッセージを特定します（この監査のソース モジュール rc ファイルで定義します）。
		/// categoryId	通知されるメッセージを特定します（この監査のソース モジュール rc ファイルで定義します）。
		/// entryType	EVENTLOG_AUDIT_SUCCESS (0x8)または EVENTLOG_AUDIT_FAILURE (0x10)
		/// parameters	アクセスをレポート対象となる監査パラメータです。</summary>
		/// <param name="auditId">通知されるメッセージを特定します（この監査のソース モジュール rc ファイルで定義します）</param>
		/// <param name="categoryId">通知されるメッセージを特定します（この監査のソース モジュール rc ファイルで定義します）。</param>
		/// <param name="entryType">EVENTLOG_AUDIT_SUCCESS (0x8)または EVENTLOG_AUDIT_FAILURE (0x10)</param>
		/// <param name="parameters"></param>
		protected abstract void _writeToLog(int auditId,ushort categoryId,ushort entryType,params object[] parameters);
		/// <summary>
		/// Makes sure releaseHandle runs at most once, even when both Dispose and the finalizer
		/// reach it.
		/// </summary>
		private bool disposed=false;
		/// <summary>Event source handle</summary>
		protected IntPtr handle = IntPtr.Zero;
		/// <summary>New the source of the audit event is created.</summary>
		/// <param name="sourceName">The name of the source of audit event</param>
		public AuditProvider(string sourceName) {
			// Null is checked first so it surfaces as ArgumentNullException. The validator would
			// also reject null, but that would become a plain ArgumentException.
			if (sourceName==null) {
				throw new ArgumentNullException("sourceName");
			}
			if(!SourceNameValidator.IsSourceNameValid(sourceName)) {
				throw new ArgumentException("Invalid event source name","sourceName");
			}
			// The abstract getHandle runs from the base constructor, before the derived
			// constructor body, so an override must not depend on state that body sets.
			getHandle(sourceName, ref handle);
		}


		/// <summary>
		/// From the library to port to Win32.
		/// </summary>
		/// <param name="error"></param>
		/// <returns></returns>
		protected Exception getHandleErr(int error){
			// Maps a Win32 error code from registering the source to an exception. Any code not
			// listed here becomes a Win32Exception that carries the same code.
			if (error == 8){//ERROR_NOT_ENOUGH_MEMORY 
				return new OutOfMemoryException();
			}
			else if (error == 87){//ERROR_INVALID_PARAMETER
				return new Win32Exception(error);
			}
			else if (error == 5){// ERROR_ACCESS_DENIED
				return new UnauthorizedAccessException();
			}
			else if (error == 1314) { //ERROR_PRIVILEGE_NOT_HELD
				// 1314 is the only code that becomes PrivilegeNotHeldException, naming
				// SeAuditPrivilege.
				return new PrivilegeNotHeldException("SeAuditPrivilege");
			}
			else return new Win32Exception(error);
		}

		/// <summary>
		/// From the library to port to Win32.
		/// </summary>
		/// <param name="error"></param>
		/// <returns></returns>
		protected Exception getWriteErr(int error){
			// Same mapping for write failures, but without the privilege case, so 1314 ends up as
			// a plain Win32Exception.
			if (error == 8){//ERROR_NOT_ENOUGH_MEMORY 
				return new OutOfMemoryException();
			}
			else if (error == 5){// ERROR_ACCESS_DENIED
				return new UnauthorizedAccessException();
			}
			else if (error == 87){//ERROR_INVALID_PARAMETER
				return new Win32Exception(error);
			}
			else return new Win32Exception(error);
		}
		/// <summary>
		/// イベントソースを削除します
		/// </summary>
		public void Dispose(){
			if(!disposed){
				releaseHandle(handle);
				disposed=true;
			}

			// Once the handle is released, the finalizer is no longer needed to release it.
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// When the resources are released, they are disposed in in Dispose().
		/// </summary>
		~AuditProvider(){
			// If Dispose was never called, this runs releaseHandle on the finalizer thread.
			this.Dispose();
		}

		/// <summary>
		/// Throws an exception if Dispose() has already been called on this object.
		/// </summary>
		protected void ThrowIfDisposed(){
			if(disposed){
				throw new ObjectDisposedException(null);
			}
		}

		/// <summary>
		/// 直接イベントソースにアクセスしてイベントログを書き込みます。
		/// </summary>
		/// <param name="auditId">イベント番号</param>
		/// <param name="categoryId">イベントカテゴリ番号</param>
		/// <param name="entryType">イベント種類</param>
		/// <param name="parameters">書き込むパラメータ</param>
		public void WriteToLog(int auditId, ushort categoryId, ushort entryType, params object[] parameters) {
			// A null parameters array throws NullReferenceException here. More than 32 entries are
			// rejected before _writeToLog is reached, and exactly 32 are allowed.
			if (parameters.Length > MaximumNumberOfParameters)
				throw new ArgumentOutOfRangeException("parameters", "パラメータ数が上限を超えています：" + parameters.Length);
			_writeToLog(auditId, categoryId, entryType, parameters);
		}

	}
}
