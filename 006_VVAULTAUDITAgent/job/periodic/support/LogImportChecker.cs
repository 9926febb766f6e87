/*
 * A timer job that checks whether Windows event logs are still written to temporary CSV files and
 * whether those files are loaded into the database. Each run counts the temporary files, then
 * tests how long ago the event-writing process last succeeded. If that has stalled, it sends an
 * error mail and stops; otherwise it compares database sequence values and the oldest file dates
 * with the previous run. That comparison depends on the static previous and prevSeqList, which are
 * set only by CheckDataRegister, so its first call records a baseline and reports nothing.
 */
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Message;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace AgentService.job.periodic.support
{
	class LogImportChecker : TimerBase
	{
		private static ILogger logger = LogManager.GetLogger();

		/// <summary>
		/// Created lazily by getInstance and shared by all callers.
		/// </summary>
		private static LogImportChecker instance = null;

		/// <summary>
		/// The full type name is the file-name prefix that marks login-log files; all other
		/// matching files count as access (share) files.
		/// </summary>
		private static String winlogon = typeof(WinLogon).FullName;

		private const String dateFormat = "yyyy/MM/dd HH:mm:ss";

		private LogImportChecker()
		{
		}

		public static LogImportChecker getInstance()
		{
			if (instance == null) instance = new LogImportChecker();
			return instance;
		}

		/// <summary>
		///  スケジュール処理を開始します。
		/// </summary>
		public void Start()
		{
			AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
			// 設定ファイルから起動間隔（分）を取得する
			int interval = setting.LogImportCheck_Job_Interval_M;
			// The first run starts 30 seconds from now, and later runs follow every
			// LogImportCheck_Job_Interval_M minutes.
			DateTime start = DateTime.Now.AddSeconds(30);
			TimeSpan repeat = new TimeSpan(0, 0, interval, 0);
			Start(start, repeat);
		}

		/// <summary>
		/// Null until CheckDataRegister has finished once; it holds that run's directory snapshot.
		/// </summary>
		static TmpDirInf previous = null;
		/// <summary>
		/// The sequence values read in the last CheckDataRegister call, keyed by sequence name.
		/// </summary>
		static Dictionary<String, long> prevSeqList = new Dictionary<String, long>();
		/// <summary>
		/// Snapshot of the temporary folder: file count, total size and oldest creation time for
		/// each category. DateTime.MaxValue stands for "no file seen", so the first file always
		/// replaces it.
		/// </summary>
		internal class TmpDirInf
		{
			internal String DirPath = null;
			internal int ShareFileNum = 0;
			internal long ShareFileSize = 0; 
			internal DateTime ShareFileCreate = DateTime.MaxValue;
			internal int LoginFileNum = 0;
			internal long LoginFileSize = 0;
			internal DateTime LoginFileCreate = DateTime.MaxValue;
			/// <summary>
			/// Compares oldest creation times only for categories that have files both now and in
			/// prev, and returns true if no category can be compared. For example, with 3 share
			/// files now, 2 before and the same oldest time, and no login files, the result is
			/// true.
			/// </summary>
			internal bool createIsSame(TmpDirInf prev)
			{
				bool? isSame01 = null;
				bool? isSame02 = null;
				//前回のファイル件数、増加件数が0ではない
				if(this.ShareFileNum != 0 && prev.ShareFileNum != 0)
				{
					isSame01 = (this.ShareFileCreate == prev.ShareFileCreate);
				}
				if (this.LoginFileNum != 0 && prev.LoginFileNum != 0)
				{
					isSame02 = (this.LoginFileCreate == prev.LoginFileCreate);
				}
				bool result = true;
				if (isSame01.HasValue ) result = result && isSame01.Value;
				if (isSame02.HasValue ) result = result && isSame02.Value;
				return result;
			}
			/// <summary>
			/// Writes two lines, one per category, and leaves out the creation date when that
			/// category has no files.
			/// </summary>
			public override String ToString()
			{
				StringBuilder bld = new StringBuilder();
				String shareCDate = (this.ShareFileNum == 0) ? "" : (", CDate: " + this.ShareFileCreate.ToString("f"));
				String logonCDate = (this.LoginFileNum == 0) ? "" : (", CDate: " + this.LoginFileCreate.ToString("f"));
				bld.AppendLine(String.Format("[アクセス] Count: {0}, Size: {1} {2}", this.ShareFileNum, this.ShareFileSize, shareCDate));
				bld.Append(String.Format("[ログイン] Count: {0}, Size: {1} {2}", this.LoginFileNum, this.LoginFileSize, logonCDate));
				return bld.ToString();
			}
		}

		protected override void exec(object state)
		{
			try
			{
				AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

				//一時ファイル格納ディレクトリ
				TmpDirInf dirInf = getLoadingTmpDirInf(setting);
				// A null result skips the whole run, so the stored previous snapshot stays
				// unchanged as well.
				if (dirInf == null)
				{
					logger.Warn(String.Format("{0:f} 一時ファイル保存フォルダにアクセスできないためチェックを行いません", DateTime.Now));
					return;
				}
				logger.Info(String.Format("{0:f} 一時フォルダ：{1}\r\n{2}", DateTime.Now, dirInf.DirPath, dirInf));

				WarnObstacleManager boundary = new WarnObstacleManager(WarnObstacleJobType.LogImportChecker);
				//AUDITプロセスの動作の監視
				if (CheckEventSurveillant(setting))
				{
					// Reached when no successful event-log write has happened within one job
					// interval.
					MessageData msg = new MessageData();
					msg.Subject = MessageUtil.createSubject("VVAULT AUDIT システム通知メール【一時ファイル書き出し障害】");
					msg.EventID = 102;//管理サーバイベントログ
					msg.EventType = EventLogEntryType.Error;
					StringBuilder errorSummary = new StringBuilder();
					errorSummary.AppendLine("Windowsイベントログを一時ファイルに書き出す処理が稼働していません。");
					errorSummary.AppendLine();
					errorSummary.AppendLine("VVAULT AUDITの実行プロセスが停止している可能性があります。");
					errorSummary.AppendLine("テクニカルサポートにご連絡ください。");
					msg.Body = errorSummary.ToString();
					// The same key -2 is passed to add here and to delete when the condition
					// clears; mail is sent only while Count is above zero.
					boundary.add(-2);
					if (boundary.Count > 0)
					{
						if (setting.ReportMail.isSendNotifingMail) msg.setMailSetting(setting.Mail, setting.ReportMail.to);
						MessageUtil.sendMail(msg);
					}
					// CheckDataRegister is not called on this path, so previous and prevSeqList
					// keep the values from the last run that reached it.
					return;
					//エラーが戻っている時点で、ファイル出力障害について調べる必要がなくなった
				}
				else
				{
					boundary.delete(-2);
				}

				//一時ファイル取り込みが出来ない状態が発生していないか調べる
				if (CheckDataRegister(setting , dirInf))
				{
					// Reached when sequences did not advance while older temporary files remained.
					MessageData msg = new MessageData();
					msg.Subject = MessageUtil.createSubject("VVAULT AUDIT システム通知メール【ログ取り込み障害】");
					msg.EventID = 101;//管理サーバイベントログ
					msg.EventType = EventLogEntryType.Error;
					StringBuilder errorSummary = new StringBuilder();
					errorSummary.AppendLine("一時ファイル保存先のファイルがデータベースに登録できませんでした。");
					errorSummary.AppendLine();
					errorSummary.AppendLine("DBデータ保存先ドライブの空き容量が不足している可能性があります。");
					errorSummary.AppendLine( "空き容量があるのにもかかわらずこのエラーが解消されない場合は、テクニカルサポートにご連絡ください。");
					msg.Body = errorSummary.ToString();
					// The key -1 matches the delete(-1) call in the healthy branch below.
					boundary.add(-1);
					if (boundary.Count > 0)
					{
						if (setting.ReportMail.isSendNotifingMail) msg.setMailSetting(setting.Mail, setting.ReportMail.to);
						MessageUtil.sendMail(msg);
					}
				}
				else
				{
					boundary.delete(-1);
				}

			}
			catch (Exception e)
			{
				logger.Error(String.Format("{0:f} 予期しないエラー", DateTime.Now), e);
			}
		}

		/// <summary>
		/// Loads the folder history, then scans only the current load folder for names matching
		/// "*_" plus twelve single-character wildcards and ".csv". Any exception is logged and
		/// turned into a null result.
		/// </summary>
		public TmpDirInf getLoadingTmpDirInf(AgentSetting setting)
		{
			TmpDirInf result = new TmpDirInf();
			DirectoryInfo dirInfo = null;
			try
			{
				//過去、現在の出力ディレクトリを取得
				TmpDirHistoryManager tmpHsty = TmpDirHistoryManager.GetInstance();
				tmpHsty.Load(setting);
				dirInfo = new DirectoryInfo(tmpHsty.GetLoadDir());
				result.DirPath = dirInfo.FullName;
				var v = dirInfo.EnumerateFiles("*_????????????.csv", SearchOption.TopDirectoryOnly);
				foreach(FileInfo fInf in v)
				{
					if (fInf.Name.StartsWith(winlogon))
					{
						++result.LoginFileNum;
						result.LoginFileSize += fInf.Length;
						// Keeps the earliest creation time per category; CheckDataRegister
						// compares it to see whether the same old file is still there.
						if (result.LoginFileCreate > fInf.CreationTime)
						{
							result.LoginFileCreate = fInf.CreationTime;
						}
					}
					else
					{
						++result.ShareFileNum;
						result.ShareFileSize += fInf.Length;
						if (result.ShareFileCreate > fInf.CreationTime)
						{
							result.ShareFileCreate = fInf.CreationTime;
						}
					}
				}
			}
			catch (Exception e)
			{
				string path = ((dirInfo != null) ? dirInfo.FullName : "");
				logger.Warn(String.Format("{0:f} 一時ファイル保存フォルダの情報を取得できませんでした。{1}", DateTime.Now, dirInfo), e);
				return null;
			}
			return result;
		}

		//一定間隔分の待機時間を経過してもVVAULT AUDFITのプロセスが起動していない状態を異常とする
		private bool CheckEventSurveillant(AgentSetting setting)
		{
			// LastSuccess is read as ticks; a value of 0 maps to DateTime.MinValue, so the elapsed
			// time exceeds any interval and the check reports a failure.
			DateTime lastWorks = new DateTime( AccumulateEventlog.getInstance().LastSuccess );
			// With a 10-minute interval, a last success 12 minutes ago gives true and one 8
			// minutes ago gives false.
			if ((DateTime.Now - lastWorks).TotalMinutes > setting.LogImportCheck_Job_Interval_M)
			{
				logger.Warn(String.Format("{0:f} ログ出力プロセスの異常が継続しています：{1:f}", DateTime.Now, lastWorks));
				return true;
			}
			else return false;
		}

		//一時ファイルの取り込みに着手しているのに、一時ファイル保存先のフォルダに一時ファイルが残留している状態を、取り込み障害とする。
		private bool CheckDataRegister( AgentSetting setting, TmpDirInf tdinf)
		{
			// Built fresh on each call from the login sequence and the id sequence of every table
			// still in the DuringRecording state.
			Dictionary<String, long> seqList = new Dictionary<string, long>();
			try
			{
				using (AuditDBManager db = new AuditDBManager())
				{
					seqList.Add("win_logon_id_seq", db.getSerialCurrentValue("win_logon_id_seq"));
					List<EventLogTableBean> evList = db.getEventTableList(Int32.MaxValue, EventLogTableDataStatus.DuringRecording, false);
					foreach (EventLogTableBean ev in evList)
					{
						String name = DBQueryUtil.getSerialName(ev.table_type, (object)ev.table_number, "id");
						long current = db.getSerialCurrentValue(name);
						// Add throws on a repeated name; like any database error, that goes up to
						// exec, and the finally block still runs.
						seqList.Add(name, current);
					}
				}
				//前回が分からない場合は何もせずに終了
				if (previous == null)
				{
					// First call: there is nothing to compare with, and the finally block stores
					// this run as the baseline.
					return false;
				}
				//SEQ値が前進していない＝もしくは取り込み対象ファイルが無い
				if (seqList.SequenceEqual(prevSeqList))
				{
					// ファイルが存在しているのに
					if (tdinf.ShareFileNum > 1 || tdinf.LoginFileNum > 1)
					{
						//さらに前回作成日と同じファイルが残留なら、取り込み障害を疑う
						if (tdinf.createIsSame(previous))
						{
							// Reached only when no sequence moved, more than one file exists in a
							// category, and the oldest creation times match the previous snapshot.
							logger.Info(String.Format("{0:f} 一時ファイル進捗異常あり　", DateTime.Now));
							return true;
						}
					}
				}
				logger.Info(String.Format("{0:f} 一時ファイル進捗異常なし　", DateTime.Now));
				return false;
			}
			finally
			{
				// Runs on every return and on any exception, so the next call always compares
				// against this call's snapshot, even a partial seqList.
				previous = tdinf;
				prevSeqList = seqList;
			}
		}
	}
}
