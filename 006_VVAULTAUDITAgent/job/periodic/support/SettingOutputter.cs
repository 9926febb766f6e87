/*
 * A timer job whose first run comes one full interval after Start and then repeats at that
 * interval. Each run writes support-log lines for the host name and FQDN, system information, and
 * drive usage for the temporary folder and the database data folder. The archive folder and the
 * CSV output folder are included only when their features are on. It then calls MemoryUsage.exec
 * for process memory. Each section has its own try block, so a failure is logged and the next
 * section still runs.
 */
using Common;
using Bravolia.Audit;
using Bravolia.Audit.SupportLog;
using System;
using System.Net;

namespace AgentService.job.periodic.support
{
	class SettingOutputter : TimerBase
	{
		private static ILogger logger = LogManager.GetLogger();

		/// <summary>
		/// Created lazily by getInstance; Start has to be called on that instance to schedule runs.
		/// </summary>
		private static SettingOutputter instance = null;

		private const string dateFormat = "yyyy/MM/dd HH:mm:ss";

		private SettingOutputter()
		{
		}

		public static SettingOutputter getInstance()
		{
			if (instance == null) instance = new SettingOutputter();
			return instance;
		}

		/// <summary>
		///  スケジュール処理を開始します。
		/// </summary>
		public void Start()
		{
			AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
			// 設定ファイルから起動間隔（分）を取得する
			int interval = setting.SupportLog_Job_Interval_M;
			// Unlike LogImportChecker, the first run waits a full interval instead of starting
			// soon after Start.
			DateTime start = DateTime.Now.AddMinutes(interval);
			TimeSpan repeat = new TimeSpan(0, 0, interval, 0);
			Start(start, repeat);
		}
		private static string[] exeFiles =
			new string[] { "VVAULTAUDITAgent",
                            "VVAULTAUDITAppServer",
                            "VVAULTAUDITDataRegister",
                            "VVAULTAUDITEventSurveillant"
		};
		private static string[] PsqlexeFiles =
			new string[] { "pg_ctl", "postgres" };

		protected override void exec(object state)
		{
			try
			{
				AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
				// ホスト名のログ出力
				try
				{
					string host = Dns.GetHostName();
					logger.Info("ホスト名：" + host);

					// Resolving the host entry yields the fully qualified name; if this fails, the
					// host name line has already been written.
					IPHostEntry ipHostInfo = Dns.GetHostEntry(host);
					logger.Info("FQDN名：" + ipHostInfo.HostName);
				}
				catch (Exception ex)
				{
					logger.Error("ホスト名の取得に失敗しました。", ex);
				}
				// システム情報のログ出力
				try
				{
					SystemInfoCSV systemInfoCSV = new SystemInfoCSV();
					foreach (string[] data in systemInfoCSV.GetDataForCSV())
					{
						logger.Info(FormatCSVForSupportLog(data));
					}
				}
				catch (Exception ex)
				{
					logger.Error("システム情報の取得に失敗しました。", ex);
				}

				// 一時ファイル保存先情報のログ出力
				try
				{
					// Each DriveSizeCSV is given a path from the settings and a label that appears
					// in its log rows.
					DriveSizeCSV driveTmpSizeCSV = new DriveSizeCSV(setting.Basic.Tmp_Dir, "一時ファイル保存先");
					foreach (string[] data in driveTmpSizeCSV.GetDataForCSV())
					{
						logger.Info(FormatCSVForSupportLog(data));
					}
				}
				catch (Exception ex)
				{
					logger.Error("一時ファイル保存先の情報の取得に失敗しました。", ex);
				}

				// DBデータ保存先情報のログ出力
				try
				{
					DriveSizeCSV driveDataSizeCSV = new DriveSizeCSV(setting.DB.DB_Data_Dir, "DBデータ保存先");
					foreach (string[] data in driveDataSizeCSV.GetDataForCSV())
					{
						logger.Info(FormatCSVForSupportLog(data));
					}
				}
				catch (Exception ex)
				{
					logger.Error("DBデータ保存先の情報の取得に失敗しました。", ex);
				}

				// アーカイブ保存先情報のログ出力
				try
				{
					// When archive maintenance is off, a fixed line is logged in place of drive
					// data.
					if (setting.Basic.Arc_Maintenance_Exec)
					{
						DriveSizeCSV driveArchiveSizeCSV = new DriveSizeCSV(setting.Basic.Arc_Dir, "アーカイブファイル保存先");
						foreach (string[] data in driveArchiveSizeCSV.GetDataForCSV())
						{
							logger.Info(FormatCSVForSupportLog(data));
						}
					}
					else
					{
						logger.Info(FormatCSVForSupportLog(new string[] { "アーカイブファイル保存先が取得できませんでした" }));
					}
				}
				catch (Exception ex)
				{
					logger.Error("アーカイブファイル保存先の情報の取得に失敗しました。", ex);
				}
				// CSV出力先情報のログ出力
				try
				{
					// The CSV output path is measured only while automatic CSV output is enabled;
					// otherwise a fixed line is logged.
					if (setting.Basic.IsAutoCSVOutput)
					{
						DriveSizeCSV driveCSVSizeCSV = new DriveSizeCSV(setting.Basic.CSVOutputPath, "CSV出力先");
						foreach (string[] data in driveCSVSizeCSV.GetDataForCSV())
						{
							logger.Info(FormatCSVForSupportLog(data));
						}
					}
					else
					{
						logger.Info(FormatCSVForSupportLog(new string[] {"CSV出力先が取得できませんでした" }));
					}
				}
				catch (Exception ex)
				{
					logger.Error("CSV出力先の情報の取得に失敗しました。", ex);
				}

				// Runs last and catches its own errors, so process memory data is written after
				// all the folder data.
				MemoryUsage.MemoryUsage.exec();
			}
			catch (Exception e)
			{
				logger.Error("予期しないエラー", e);
			}
		}
		/// <summary>
		/// Uses the same line layout as MemoryUsage: the timestamp, then the fields, all separated
		/// by tabs.
		/// </summary>
		private string FormatCSVForSupportLog(string[] datas)
		{
			string splitter = "\t";

			string result = DateTime.Now.ToString(dateFormat) + splitter + String.Join(splitter, datas);

			return result;
		}
	}
}
