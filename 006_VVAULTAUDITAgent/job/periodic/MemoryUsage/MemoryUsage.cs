/*
 * Writes one tab-separated support-log line per running process for four fixed executables, then
 * the same per-process lines for database server processes (pg_ctl and postgres) whose executable
 * lies under the configured database install folder. A final summary line totals the memory
 * figures of those database processes. The two groups run in separate try blocks, so a failure in
 * the first still lets the second run. Each Process object is disposed after logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using Common;
using Bravolia.Audit;
using Bravolia.Audit.Message;
using Bravolia.Audit.SupportLog;

namespace AgentService.job.periodic.MemoryUsage
{
	public class MemoryUsage
	{
		// ロガーの生成
		private static ILogger logger = LogManager.GetLogger();

		private const string dateFormat = "yyyy/MM/dd HH:mm:ss";

		/// <summary>
		/// A private constructor leaves only the static members usable.
		/// </summary>
		private MemoryUsage()
		{
		}

		/// <summary>
		/// Process names without the ".exe" extension, since they are passed to
		/// Process.GetProcessesByName.
		/// </summary>
		private static string[] exeFiles =
			new string[] { "VVAULTAUDITAgent",
                            "VVAULTAUDITAppServer",
                            "VVAULTAUDITDataRegister",
                            "VVAULTAUDITEventSurveillant"
						};

		private static string[] PsqlexeFiles = new string[] {"pg_ctl", "postgres"};

		/// <summary>
		/// Called at the end of each SettingOutputter run; every error is caught and logged here,
		/// so nothing is thrown to that caller.
		/// </summary>
		public static void exec()
		{
			try
			{
				AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

				// VVAULT AUDITプロセス情報のログ出力
				try
				{
					foreach (string exeName in MemoryUsage.exeFiles)
					{
						writeAuditProcessInfo(exeName);
					}
				}
				catch (Exception ex)
				{
					logger.Error("VVAULT AUDITサービスプロセス情報の取得に失敗しました。", ex);
				}

				// PSQLプロセス情報のログ出力
				try
				{
					// Collects the processes for both names into one list, so the summary line
					// totals pg_ctl and postgres together.
					List<Process> procList = new List<Process>();
					foreach(string exeName in MemoryUsage.PsqlexeFiles)
					{
						// FilterOwnProcesses keeps only processes started from DB_Install_Dir, so
						// database servers installed elsewhere are neither logged nor counted.
						procList.AddRange(FilterOwnProcesses(Process.GetProcessesByName(exeName), setting.DB.DB_Install_Dir));
					}
					writePsqlProcessInfo(procList);
				}
				catch (Exception ex)
				{
					logger.Error("PostgreSQLプロセス情報の取得に失敗しました。", ex);
				}
			}
			catch (Exception e)
			{
				logger.Error("予期しないエラー", e);
			}
		}

		/// <summary>
		/// Builds the timestamp, a tab, then the fields joined by tabs; for {"A","B"} the result is
		/// the timestamp followed by "\tA\tB".
		/// </summary>
		private static string FormatCSVForSupportLog(string[] datas)
		{
			string splitter = "\t";

			string result = DateTime.Now.ToString(dateFormat) + splitter + String.Join(splitter, datas);

			return result;
		}

		private static void writeAuditProcessInfo(string procName)
		{
			// Each call takes a fresh snapshot; when no process has this name, nothing is logged.
			Process[] procs = System.Diagnostics.Process.GetProcessesByName(procName);
			foreach (Process proc in procs)
			{
				ProcessInfoCSV proCSV = new ProcessInfoCSV(proc, true);
				foreach (string[] data in proCSV.GetDataForCSV())
				{
					logger.Info(FormatCSVForSupportLog(data));
				}
				// An exception in the lines above goes to exec's catch, which ends the loop, so
				// the remaining names are not logged in this run.
				proc.Dispose();
			}
		}

		/// <summary>
		/// Logs each process and adds up its three memory figures in long totals; the finally block
		/// disposes every process, whether or not its row was written.
		/// </summary>
		private static void writePsqlProcessInfo(List<Process> procs)
		{
			long allWorkingSet = 0;
			long allWorkingSet_Private = 0;
			long allPrivateBytes = 0;
			List<string> dataList;

			foreach (Process proc in procs)
			{
				try
				{
					ProcessInfoCSV csv = new ProcessInfoCSV(proc, false);
					
					foreach (string[] data in csv.GetDataForCSV())
					{
						logger.Info(FormatCSVForSupportLog(data));
					}
					// These totals feed the summary row; an exception for any process leaves this
					// method before the summary is written.
					allWorkingSet += csv.WorkingSet;
					allWorkingSet_Private += csv.WorkingSet_Private;
					allPrivateBytes += csv.PrivateBytes;
				}
				finally
				{
					proc.Dispose();
				}

			}

			// Label and value pairs; "-" fills the fields that are not summed. With an empty list
			// the row shows a count of 0 and totals of 0.
			dataList = new List<string>();
			dataList.Add("ファイル名");
			dataList.Add("PostgreSQLサマリー");
			dataList.Add("プロセス数");
			dataList.Add(procs.Count.ToString());
			dataList.Add("起動時刻");
			dataList.Add("-");
			dataList.Add("Process / WorkingSet(合計)");
			dataList.Add(allWorkingSet.ToString());
			dataList.Add("Process / WorkingSet - Private(合計)");
			dataList.Add(allWorkingSet_Private.ToString());
			dataList.Add("Process / Private Bytes(合計)");
			dataList.Add(allPrivateBytes.ToString());
			dataList.Add("Process / Handle Count");
			dataList.Add("-");
			dataList.Add(".NET CLR Memory / # Bytes in all Heaps");
			dataList.Add("-");

			logger.Info(FormatCSVForSupportLog(dataList.ToArray()));
		}

		/// <summary>
		/// Keeps processes whose executable path begins with dir, ignoring case, and disposes the
		/// rest; the caller owns and disposes the kept ones.
		/// </summary>
		private static Process[] FilterOwnProcesses(Process[] procs, string dir)
		{
			List<Process> applyProcesses = new List<Process>();

			foreach (Process proc in procs)
			{
				// IndexOf returning 0 means a prefix match: for dir "C:\DB",
				// "c:\db\bin\postgres.exe" is kept. If MainModule throws, the exception goes back
				// to exec's catch.
				if (proc.MainModule.FileName.IndexOf(dir, StringComparison.OrdinalIgnoreCase) == 0)
				{
					applyProcesses.Add(proc);
				}
				else
				{
					proc.Dispose();
				}
			}

			return applyProcesses.ToArray();
		}
    }
}
