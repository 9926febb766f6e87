/*
 * Writes the audit share-access log for recent days to dated CSV files in the configured output
 * folder. exec skips the first run after init and does nothing when automatic output is off;
 * otherwise execCsvWrite walks back one day at a time. Each day is exported into a fixed temporary
 * file, then renamed to the prefix plus yyMMdd. The temporary name also serves as the SQL cancel
 * id, which lets Stop and Cancel abort a running export. Errors are collected per day and reported
 * in one warning mail at the end.
 */
using System;
using System.Text;
using System.IO;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Common;

namespace AgentService.job
{
	/// <summary>CSV出力の対象テーブルの状態</summary>
	static class AuditTableStatus
	{
		/// <summary>テーブルがない（アーカイブして削除した）</summary>
		internal const EventLogTableDataStatus NoTableError = EventLogTableDataStatus.Deleted;
	}

	/// <summary>
	/// 定期的なCSV出力ファイルを抽出する
	/// </summary>
	class ExtracteCSV : AbstBatchThread<Object>
	{
		private static ILogger logger = LogManager.GetLogger();
		private static ExtracteCSV _instance;
		private const String tmpName = "VAUDITCSV.tmp";

		/// <summary>
		/// Set by init so the first exec after a start does no work.
		/// </summary>
		private bool Untreated = false;
		/// <summary>
		/// Set by Cancel and cleared by Notice only while idle; checked between steps to end the
		/// export early.
		/// </summary>
		private bool isCanceled = false;

		private ExtracteCSV() { }
		public static ExtracteCSV getInstance()
		{
			if (_instance == null)
				_instance = new ExtracteCSV();
			return _instance;
		}

		public override void Stop()
		{
			DBManagerBase.cancelSQL(tmpName);
			base.Stop();
		}

		public void Cancel() {
			isCanceled = true;
			DBManagerBase.cancelSQL(tmpName);
		}

		public override void Notice()
		{
			if (IsRnning)
				return;
			isCanceled = false;
			base.Notice();
		}

		protected override void init(Object param)
		{
			base.init(param);
			this.Untreated = true;
		}

		/// <summary>
		/// 定期CSV出力
		/// </summary>
		/// <returns>次の間隔をあけて呼んでいいかどうか。true=直ちに次回呼び出しをしてもよい</returns>
		protected override bool exec(Object param)
		{
			AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
			if (!setting.Basic.IsAutoCSVOutput)
			{
				logger.Debug("CSV出力が無効のため何もしません");
				Untreated = false;
				return false;
			}
			if (Untreated)
			{
				logger.Info("サービス起動直後に処理は行いません");
				Untreated = false;
				return false;
			}
			if (setting.Basic.EnableAutoCSVOut) {
				execCsvWrite(setting);
			}
			else
			{
				logger.Warn("定期ジョブでのCSV出力がOFFになっているので処理を行いません");
			}
			return false;
		}

		private void execCsvWrite(AgentSetting setting)
		{
			int timeout = setting.DB.CSVOutputCommandTimeout;
			String outdir = setting.Basic.CSVOutputPath;
			int ecount = 0;
			String operation = " : ";
			StringBuilder errmessages = new StringBuilder();
			bool IsConv = setting.Basic.CSVOutputIsConv;
			int days = setting.Basic.CSVOutputDays;
			// A value below 1 falls back to 7 days.
			if (days < 1)
			{
				logger.WarnFormat("CSV出力日数の設定値が不正のため、初期値(7)に変更します。");
				days = 7;
			}

			DateTime rnow = DateTime.Now;
			DateTime targetDay = rnow.Date;
			//endDay = 出力したい最後の日の前日を指定し、前日まで出力する。
			DateTime endDay = targetDay.AddDays(-1 * days);
			// Covers today and the days-1 days before it: with days = 3, today, yesterday and the
			// day before are written.
			while (targetDay > endDay)
			{
				try
				{
					String tmpFile = Path.Combine(outdir, tmpName);

					try
					{
						// Removes any leftover temporary file; if that fails, this day is recorded
						// as an error and skipped.
						File.Delete(tmpFile);
					}
					catch (Exception e)
					{
						logger.Error("CSV出力に失敗しました：" + targetDay.ToString("yyMMdd"), e);
						errmessages.AppendLine(targetDay.ToString("yyyy/MM/dd") + "分" + operation + e.Message);
						ecount++;
						continue;
					}
					checkStop();
					if (isCanceled)
					{
						logger.InfoFormat("CSV出力を中止します(1)。");
						return;
					}
					using (AuditDBManager manager = new AuditDBManager())
					{
						try
						{
							// The table is looked up by the reference day that targetDay maps to
							// for the install day of week.
							EventLogTableBean select_tableBean = manager.getEventTable(
								typeof(ShareContentAccess).ToString(),
								int.Parse(EventLogUtil.getReferenceDay(targetDay, (DayOfWeek)setting.Install_DOW).ToString("yyyyMMdd"))
							);
							logger.InfoFormat("CSV出力開始：{0} ({1})", targetDay.ToString("yyMMdd"), select_tableBean.getTableName());
							if (AuditTableStatus.NoTableError.Equals(select_tableBean.DataStatus)) {
								logger.InfoFormat("    対象のテーブルがないのでスキップします(1)。");
								continue;
							}
							// Binds the running query to tmpName so cancelSQL(tmpName) can cancel
							// it; cleared in finally.
							manager.setCancelId(tmpName);

							manager.copyAuditLogTable(select_tableBean, targetDay, tmpFile, true, IsConv, timeout);
						}
						catch (InvalidOperationException) {
							logger.InfoFormat("    対象のテーブルがないのでスキップします(2)。");
							continue;
						}
						catch (FailDBControleException e)
						{
							// A query canceled by Cancel is not an error; execution falls through
							// to the isCanceled check and returns.
							if (e.ErrorCode.Equals(FailDBControleException.QUERY_CANCELED) && isCanceled)
							{
								logger.InfoFormat("CSV出力のSQLがキャンセルされました。");
							}
							else
							{
								logger.Error("CSV出力に失敗しました：" + targetDay.ToString("yyMMdd"), e);
								errmessages.AppendLine(targetDay.ToString("yyyy/MM/dd") + "分" + operation + e.Message);
								ecount++;
								continue;
							}
						}
						catch (Exception e)
						{
							logger.Error("CSV出力に失敗しました：" + targetDay.ToString("yyMMdd"), e);
							errmessages.AppendLine(targetDay.ToString("yyyy/MM/dd") + "分" + operation + e.Message);
							ecount++;
							continue;
						}
						finally
						{
							manager.setCancelId(null);
						}
						checkStop();
						if (isCanceled)
						{
							logger.InfoFormat("CSV出力を中止します(2)。");
							return;
						}
					}

					String destFile = Path.Combine(outdir, setting.Basic.CSVFilePrefix + targetDay.ToString("yyMMdd") + ".csv");
					try
					{
						// An existing CSV for the same day is replaced.
						if (File.Exists(destFile))
							File.Delete(destFile);
						File.Move(tmpFile, destFile);
					}
					catch (Exception e)
					{
						logger.Error("CSV出力に失敗しました：" + targetDay.ToString("yyMMdd"), e);
						errmessages.AppendLine(targetDay.ToString("yyyy/MM/dd") + "分" + operation + e.Message);
						ecount++;
						continue;
					}
				}
				finally
				{
					// Runs on every path, including continue, so the loop always advances one day.
					targetDay = targetDay.AddDays(-1);
				}
			}//while

			try
			{
				WarnObstacleManager wom = new WarnObstacleManager(WarnObstacleJobType.CSVOutput);
				// A run with no errors clears the earlier warning under the same code; a canceled
				// run returns before this and sends no mail.
				if (ecount > 0)
				{
					wom.add(-1, "", errmessages.ToString());
				}
				else
				{
					wom.delete(-1, "");
				}
				wom.sendMail(rnow, DateTime.Now);
			}
			catch (Exception e)
			{
				logger.Error("CSV出力処理の完了メール送信でエラーが発生しました。", e);
			}
		}
	}
}
