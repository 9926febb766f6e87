/*
 * Copies diagnostic files into a collection folder. Sources are an install directory, a temp
 * folder and each user profile's roaming application data. Copy failures are reported as
 * CopyFaultException, so a caller can catch one type per step. Directory copies use a recursive
 * helper that creates the destination and stops at the first file that fails. Single-file copies
 * either require their source or skip it when it is absent. No copy overwrites, so each
 * destination is expected to be new.
 */
using System;
using System.IO;
using System.Text;
using Bravolia.Audit.DB;

namespace LogCopy
{
	/// <summary>
	/// コピー中に発生するエラー
	/// </summary>
	public class CopyFaultException : Exception
	{
		public CopyFaultException(string path, string destPath, string message) : this(path, destPath, message, null)
		{

		}

		public CopyFaultException(string path, string destPath, string message, Exception innerException) : base(createErrorMessage(path, destPath, message), innerException)
		{

		}

		/// <summary>
		/// The text is the path, then a fixed line saying an error occurred while copying it, then
		/// the detail on its own line. An empty or null detail adds nothing, so callers passing ""
		/// get only the first line.
		/// </summary>
		private static string createErrorMessage(string path, string directoryName, string message)
		{
			StringBuilder builder = new StringBuilder("");
			builder.Append(path).AppendLine("をコピー中にエラーが発生しました。");
			if (!string.IsNullOrEmpty(message))
			{
				builder.AppendLine(message);
			}
			return builder.ToString();
		}
	}

	/// <summary>
	/// AUDITファイルやログをコピーするクラス
	/// </summary>
	public class FSContentCopy
	{
		/// <summary>
		/// ログをコピーする
		/// </summary>
		/// <param name="installedPath">インストールパス</param>
		/// <param name="destPath">コピー先</param>
		public void CopyLogs(string installedPath, string destPath)
		{
			// Declared outside the try so the catch can name the source. It is still null if
			// Path.Combine throws, for example on a null installedPath.
			string logpath = null;
			try
			{
				//ログをコピーする
				logpath = Path.Combine(installedPath, "logs");
				var destLogPath = Path.Combine(destPath, "logs");
				// Copies installedPath\logs recursively into destPath\logs. A CopyFaultException
				// from the helper is wrapped again below, so the inner exception names the
				// specific file.
				copyDirectory(logpath, destLogPath, true);
			}
			catch (Exception e)
			{
				throw new CopyFaultException(logpath, destPath, "", e);
			}
		}



		/// <summary>
		/// inf.ファイルをコピーする
		/// </summary>
		/// <param name="installedPath">インストールパス</param>
		/// <param name="destPath">コピー先</param>
		public void CopyInf(string installedPath, string destPath)
		{
			string infpath = null;
			try
			{
				//infファイルをコピーする
				infpath = Path.Combine(installedPath, "inf");
				var destInfPath = Path.Combine(destPath, "inf");
				copyDirectory(infpath, destInfPath, true);
			}
			catch (Exception e)
			{
				throw new CopyFaultException(infpath, destPath, "", e);
			}
		}

		/// <summary>
		/// インストールディレクトリからエージェントConfigのコピーを行う
		/// </summary>
		/// <returns>The agent config.</returns>
		/// <param name="installedPath">インストールディレクトリ</param>
		/// <param name="destPath">コピー先</param>
		public string CopyAgentConfig(string installedPath, string destPath)
		{
			string filePath = null;
			try
			{
				filePath = Path.Combine(installedPath, "VVAULTAUDITAgent.config");
				string destFilePath = Path.Combine(destPath, "VVAULTAUDITAgent.config");
				// File.Copy without overwrite throws if the destination exists, and a missing
				// source also throws. This file is therefore mandatory, unlike the restoration
				// config.
				File.Copy(filePath, destFilePath);
			}
			catch (Exception e)
			{
				throw new CopyFaultException(filePath, destPath, "", e);
			}
			// Returns the source path, not the copy, so the caller reads the settings from the
			// install directory.
			return filePath;
		}

		/// <summary>
		/// インストールディレクトリからMAのConfigのコピーを行う
		/// </summary>
		/// <returns>The MA config.</returns>
		/// <param name="installedPath">インストールディレクトリ</param>
		/// <param name="destPath">コピー先</param>
		public string CopyMAConfig(string installedPath, string destPath)
		{
			string filePath = null;
			try
			{
				filePath = Path.Combine(installedPath, "VVAULTAUDITMAServers.config");
				string destFilePath = Path.Combine(destPath, "VVAULTAUDITMAServers.config");
				File.Copy(filePath, destFilePath);
			}
			catch (Exception e)
			{
				throw new CopyFaultException(filePath, destPath, "", e);
			}
			return filePath;
		}

		/// <summary>
		/// インストールディレクトリから復旧設定ファイルのコピーを行います。
		/// </summary>
		/// <param name="installedPath"></param>
		/// <param name="destPath"></param>
		/// <returns></returns>
		public string CopyRestorationConfig(string installedPath, string destPath)
		{
			string filePath = null;
			try
			{
				filePath = Path.Combine(installedPath, "VVAULTAUDITRestoration.config");
				//復旧設定ファイルがなくても正常とします。
				if (System.IO.File.Exists(filePath))
				{
					string destFilePath = Path.Combine(destPath, "VVAULTAUDITRestoration.config");
					File.Copy(filePath, destFilePath);
				}
			}
			catch (Exception e)
			{
				throw new CopyFaultException(filePath, destPath, "", e);
			}
			// The source path is returned whether or not anything was copied.
			return filePath;
		}

		/// <summary>
		/// 指定フォルダから一時ファイル保存フォルダの変更履歴のコピーを行います。
		/// </summary>
		/// <param name="tmpDirPath"></param>
		/// <param name="destPath"></param>
		/// <returns></returns>
		public string CopyTmpHistory(string tmpDirPath, string destPath)
		{
			string filePath = null;
			try
			{
				filePath = Path.Combine(tmpDirPath, "History.ves");
				//変更履歴がなくても正常とします。
				if (System.IO.File.Exists(filePath))
				{
					string destFilePath = Path.Combine(destPath, "History.ves");
					File.Copy(filePath, destFilePath);
				}
			}
			catch (Exception e)
			{
				throw new CopyFaultException(filePath, destPath, "", e);
			}
			return filePath;
		}

		/// <summary>
		/// ローカルアプリケーションデータフォルダのコピーを行う
		/// </summary>
		/// <param name="destPath"></param>
		public void CopyAppdataDir(string destPath)
		{
			//ユーザフォルダをループする
			string destPathUser = Path.Combine(destPath, "Users");
			// Builds the profile root from the SystemDrive variable, e.g. "C:" becomes "C:\Users".
			// If that folder is missing, the method returns without copying.
			var usersDir = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") + @"\", "Users");
			if (!Directory.Exists(usersDir)) return;
			foreach (string userdir in Directory.GetDirectories(usersDir))
			{
				//VVAULTAUDITAppClientが保存するファイルがあるディレクトリ
				var targetPath = Path.Combine(userdir, @"AppData\Roaming\BRAVOLIA\VVAULT AUDIT");
				// Copies land under destPath\Users\<profile folder name>. The first profile that
				// fails aborts the loop with the helper's exception.
				if (Directory.Exists(targetPath))
				{
					//コピーを行う
					copyDirectory(targetPath, Path.Combine(destPathUser, Path.GetFileName(userdir)), true);
				}
			}
		}

		/// <summary>
		/// ディレクトリのコピー処理
		/// </summary>
		/// <param name="sourceDirName">コピー元</param>
		/// <param name="destDirName">コピー先</param>
		/// <param name="copySubDirs">Copy sub dirs.</param>
		private static void copyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
		{
			// Shared recursive worker: create the destination, copy the files at this level, then
			// descend into subfolders with the same flag.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);

			// If the source directory does not exist, throw an exception.
			if (!dir.Exists)
			{
				// A missing source is an error here, so CopyLogs and CopyInf fail when their
				// folder is absent. CopyAppdataDir checks existence before calling.
				throw new CopyFaultException(dir.FullName, destDirName, "コピー元フォルダが見つかりません。");
			}

			// If the destination directory does not exist, create it.
			try
			{
				if (!Directory.Exists(destDirName))
				{
					// CreateDirectory also creates missing parent folders, so destPath\Users does
					// not need to exist beforehand.
					Directory.CreateDirectory(destDirName);
				}
			}
			catch (Exception e)
			{
				throw new CopyFaultException(destDirName, destDirName, "コピー先ディレクトリの作成時にエラーが発生しました。", e);
			}

			// Get the file contents of the directory to copy.
			var fileinfos = dir.GetFiles();
			foreach (FileInfo file in fileinfos)
			{
				// CopyTo with overwrite false throws if the file already exists. The first failure
				// stops the whole copy and leaves the files already copied in place.
				try
				{
					// Create the path to the new copy of the file.
					string temppath = Path.Combine(destDirName, file.Name);
					// Copy the file.
					file.CopyTo(temppath, false);
				}
				catch (Exception e)
				{
					throw new CopyFaultException(file.FullName, destDirName, "ファイルのコピー処理でエラーが発生しました。", e);
				}
			}

			// If copySubDirs is true, copy the subdirectories.
			if (copySubDirs)
			{
				// Subfolders are copied only after every file at this level succeeded. Each
				// recursive call creates its own destination folder.
				DirectoryInfo[] subdirinfos = dir.GetDirectories();
				foreach (DirectoryInfo subdir in subdirinfos)
				{
					// Create the subdirectory.
					string temppath = Path.Combine(destDirName, subdir.Name);
					// Copy the subdirectories.
					copyDirectory(subdir.FullName, temppath, copySubDirs);
				}
			}
		}

		/// <summary>
		/// VVAULTAUDITライセンスファイルのコピー処理
		/// </summary>
		/// <param name="installedPath"></param>
		/// <param name="destDirPath"></param>
		public void copyLicenseFiles(string installedPath, string destDirPath)
		{
			//License.datファイルをコピーする
			var LicenseFileInfo = new FileInfo(Path.Combine(installedPath, "LICENSE.dat"));
			// Both .dat files are optional and a missing one is skipped. A copy failure on the
			// first file stops the method before the second is tried.
			if (LicenseFileInfo.Exists)
			{
				try
				{
					LicenseFileInfo.CopyTo(Path.Combine(destDirPath, "LICENSE.dat"));
				}
				catch (Exception e)
				{
					throw new CopyFaultException(LicenseFileInfo.FullName, destDirPath, "ファイルのコピー処理でエラーが発生しました。", e);
				}
			}

			//Status.datファイルをコピーする
			var StatusFileInfo = new FileInfo(Path.Combine(installedPath, "STATUS.dat"));
			if (StatusFileInfo.Exists)
			{
				try
				{
					StatusFileInfo.CopyTo(Path.Combine(destDirPath, "STATUS.dat"));
				}
				catch (Exception e)
				{
					throw new CopyFaultException(StatusFileInfo.FullName, destDirPath, "ファイルのコピー処理でエラーが発生しました。", e);
				}
			}
		}

		/// <summary>
		/// PGROONGAのログファイルをコピーする
		/// </summary>
		/// <param name="dbDirPath"></param>
		/// <param name="destDirPath"></param>
		public void copyPgroongaLog(string dbDirPath, string destDirPath)
		{
			// Looks in the database data directory passed by the caller and copies the log only if
			// it exists.
			var pgroongaLogFileInfo = new FileInfo(Path.Combine(dbDirPath, "pgroonga.log"));
			if (pgroongaLogFileInfo.Exists)
			{
				try
				{
					pgroongaLogFileInfo.CopyTo(Path.Combine(destDirPath, "pgroonga.log"));
				}
				catch (Exception e)
				{
					throw new CopyFaultException(pgroongaLogFileInfo.FullName, destDirPath, "ファイルのコピー処理でエラーが発生しました。", e);
				}
			}
		}

	}
}
