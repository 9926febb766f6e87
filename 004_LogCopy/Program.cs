/*
 * Collects diagnostics into a timestamped folder on the desktop, zips it, then removes the folder.
 * Each collection step has its own try, so a failure is written to error.txt and the next step
 * still runs. The agent settings read early decide whether the temp history, archive listing,
 * database exports and pgroonga log can be gathered. Any logged error ends the run before zipping,
 * which leaves the folder in place. In every case the program waits for a key press before
 * exiting.
 */
using System;
using System.IO;
using System.Text;
using Bravolia.Audit.SupportLog;
using Bravolia.Audit.DB;
using System.Collections.Generic;
using System.Linq;
using Bravolia.Audit;
using Bravolia.Audit.Message;

namespace LogCopy
{
	class Program
	{
		static void Main(string[] args)
		{
			var prms = new Common.ConsoleParamList();
			prms.AddAll(args);
			//--hashを指定したときだけハッシュ値出力を実行する
			bool isHash = prms.isExist(@"--hash");

			try
			{
				//デスクトップ上に一時ディレクトリを作成してファイルを収集
				var timestamp = "VA_LOGS_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
				Console.Out.WriteLine("ログをデスクトップ上の{0}にコピーします。", timestamp);
				// The executable's base directory is used as the install directory for every
				// install-relative copy.
				var installedPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
				var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				var zipFilePath = Path.Combine(desktopPath, timestamp + ".zip");
				var directoryName = Directory.CreateDirectory(Path.Combine(desktopPath, timestamp)).FullName;
				
				// error.txt is created inside the collected folder, so it goes into the zip.
				// Leaving this block closes it before the zip and delete steps.
				using (var errorLogWriter = new Logger(directoryName))
				{
					//デフォルトでは、デバッグ用のログは記録しない
					errorLogWriter.IsDebugEnable = prms.isExist("_debug");

					//ファイルコピーオブジェクトを生成する
					var copy = new FSContentCopy();

					//フォルダのコピー処理を開始する
					errorLogWriter.Debug("logsディレクトリのコピーを開始します。");
					try
					{
						copy.CopyLogs(installedPath, directoryName);
					}
					catch (CopyFaultException e)
					{
						errorLogWriter.Error(e.ToString());
					}

					//エージェント設定ファイルのコピー処理を開始する
					errorLogWriter.Debug("エージェント設定ファイルのコピーを開始します。");
					AgentSetting agentSetting = null;
					try
					{
						var configfilepath = copy.CopyAgentConfig(installedPath, directoryName);
						// Settings are parsed from the source path the copy returns. If the copy
						// throws, agentSetting stays null and every later step that needs settings
						// is skipped.
						agentSetting = Common.SettingManager.getInstance().loadSettingFile<AgentSetting>(configfilepath);
					}
					catch (CopyFaultException e)
					{
						errorLogWriter.Error(e.ToString());
					}

					//infファイルのコピー処理を開始する
					errorLogWriter.Debug("infディレクトリのコピーを開始します。");
					try
					{
						copy.CopyInf(installedPath, directoryName);
					}
					catch (CopyFaultException e)
					{
						errorLogWriter.Error(e.ToString());
					}

					//MA設定ファイルのコピー処理を開始する
					errorLogWriter.Debug("MA設定ファイルのコピーを開始します。");
					try
					{
						copy.CopyMAConfig(installedPath, directoryName);
					}
					catch (CopyFaultException e)
					{
						errorLogWriter.Error(e.ToString());
					}

					//復旧設定ファイルのコピー処理を開始する
					errorLogWriter.Debug("インデックス復旧設定ファイルのコピーを開始します。");
					try
					{
						copy.CopyRestorationConfig(installedPath, directoryName);
					}
					catch (CopyFaultException e)
					{
						errorLogWriter.Error(e.ToString());
					}

					//ローカルアプリケーションデータフォルダのコピーを開始する
					errorLogWriter.Debug("ビューア設定ファイル＆ログのコピーを開始します。");
					try
					{
						copy.CopyAppdataDir(directoryName);
					}
					catch (CopyFaultException e)
					{
						errorLogWriter.Error(e.ToString());
					}

					//ライセンスファイルをコピーする
					errorLogWriter.Debug("ライセンスファイルのコピーを開始します。");
					try
					{
						copy.copyLicenseFiles(installedPath, directoryName);
					}
					catch (CopyFaultException fe)
					{
						errorLogWriter.Error(fe.ToString());
					}

					//一時ファイル保存フォルダの変更履歴をコピーする
					errorLogWriter.Debug("一時ファイル保存フォルダの変更履歴のコピーを開始します。");
					// The temp folder location comes from the agent settings, so this step needs
					// them.
					if (agentSetting != null)
					{
						try
						{
							copy.CopyTmpHistory(agentSetting.Basic.Tmp_Dir, directoryName);
						}
						catch (CopyFaultException fe)
						{
							errorLogWriter.Error(fe.ToString());
						}
					}

					//イベントログのエクスポート処理
					errorLogWriter.Debug("イベントログのエクスポートを開始します。");
                    // Unlike the copy steps, this catch takes any exception, and the full stack
                    // goes only to the debug log.
                    try
                    {
                        exportEventLog(directoryName);
                    }
                    catch (Exception e)
                    {
                        var err = "イベントログをエクスポート、コピー中にエラーが発生しました。\r\n";
                        err += e.Message;
                        errorLogWriter.Error(err);
                        errorLogWriter.Debug(e.ToString());
                    }

					//ComputerInfo.txt作成
					using (var writer = new LogFileWriter(Path.Combine(directoryName, "ComputerInfo.txt")))
					{
						// The process sections follow the system section in the same file. A
						// failure skips the remaining sections, but ComputerInfo.txt keeps what
						// was already written.
						try
						{
							errorLogWriter.Debug("システム情報の出力を開始します。");
							writer.write(new SystemInfo());
							errorLogWriter.Debug("AUDIT関連プロセス情報の出力を開始します。");
							writeProcessInf(writer, "VVAULTAUDITAgent");
							writeProcessInf(writer, "VVAULTAUDITAppServer");
							writeProcessInf(writer, "VVAULTAUDITDataRegister");
							writeProcessInf(writer, "VVAULTAUDITEventSurveillant");
						}
						catch (Exception e)
						{
							var err = "システム・プロセス情報の取得中にエラーが発生しました。\r\n";
							err += e.Message;
							errorLogWriter.Error(err);
							errorLogWriter.Debug(e.ToString());
						}
					}

					if (agentSetting == null)
					{
						errorLogWriter.Error("エージェントの設定ファイルが読み込めません。アプリケーション情報の取得を断念します。");
					}
					else
					{

						// The archive file listing runs only with both the --hash switch and
						// archive maintenance enabled in the settings.
						if (isHash && agentSetting.Basic.Arc_Maintenance_Exec)
						{
							Console.WriteLine("--hashが指定されたので、アーカイブハッシュの出力を実行します。");
							//アーカイブフォルダ内一覧
							using (var writer = new LogFileWriter(Path.Combine(directoryName, "ArcDirList.txt")))
							{
								try
								{
									writer.write(new FilesInDir(agentSetting.Basic.Arc_Dir, isHash, "アーカイブフォルダ"));
								}
								catch (Exception e)
								{
									errorLogWriter.Error("アーカイブフォルダ内ファイル一覧の出力に失敗しました。", e);
								}
							}
						}

						//DBからデータ取得
						if (PgCtrl.status(agentSetting.DB))
						{
							// Reached only when the database status check passes. The shared
							// connection string is set before the manager is created.
							Common.DBManagerBase.setConnectionStr(agentSetting.DB.createConnectionStr());
							using (AuditDBManager manager = new AuditDBManager())
							{
								// All three exports share one try, so a failure in one skips the
								// files after it.
								try
								{
									//アクティブなログテーブル
									errorLogWriter.Debug("ログテーブル一覧（管理テーブル）の出力を開始します。");
									using (var writer = new LogFileWriter(Path.Combine(directoryName, "EventLogTable.csv")))
									{
										writer.write(new TableRec<EventLogTableBean>(manager.getAllActiveEventTable()));
									}
									using (var writer = new LogFileWriter(Path.Combine(directoryName, "WarnObstacle.csv")))
									{
										//障害警告一覧
										errorLogWriter.Debug("警告、障害一覧の内容の出力を開始します。");
										// SetWarnObstacleMessage rewrites the messages before
										// writing. Its generic constraint lets it serve both the
										// current list and the history list.
										writer.write(new TableRec<WarnObstacleBean>(SetWarnObstacleMessage(manager.getWarnObstacleList(false))));

										//障害警告履歴一覧
										errorLogWriter.Debug("警告、障害履歴一覧の内容の出力を開始します。");
										writer.write(new TableRec<WarnObstacleLogBean>(SetWarnObstacleMessage(manager.getWarnObstacleLogList(false))));
									}
									using (var writer = new LogFileWriter(Path.Combine(directoryName, "MonitoringRule.csv")))
									{
										//監視ルールの一覧
										errorLogWriter.Debug("アクセス検知ルール一覧の内容の出力を開始します。");
										writer.write(new TableRec<AccessMonitoringRuleEditOnly>(manager.getAllMonitoringRuleList()));
									}
								}
								catch (Exception e)
								{
									errorLogWriter.Error("DB内データの取得に失敗しました。", e);
								}
							}
						}
						else
						{
							errorLogWriter.Error("データベースが起動していません。データベース内の情報の取得を断念します。");
						}

						//PGROONGAのログファイルをコピーする
						errorLogWriter.Debug("PGROONGAログファイル取得を開始します。");
						try
						{
							// Runs whether or not the database was reachable, since it only needs
							// the data directory from the settings.
							copy.copyPgroongaLog(agentSetting.DB.DB_Data_Dir, directoryName);
						}
						catch (CopyFaultException e)
						{
							errorLogWriter.Error(e.ToString());
						}
					}

					// Every Error call sets this flag, including the missing-settings message.
					// When set, no zip is made and the folder stays on the desktop.
					if (errorLogWriter.IsErrExist)
					{
						//エラー記録ログが存在する場合はエラー記録ログの存在を表示して終了する。
						Console.WriteLine("処理中にエラーが発生しましたので、" + errorLogWriter.LogFilePath + " をご確認下さい。");
						return;
					}

				}

				//zip圧縮する
				{
					try
					{
						System.IO.Compression.ZipFile.CreateFromDirectory(
							directoryName,
							zipFilePath,
							System.IO.Compression.CompressionLevel.Optimal,
							true);
					}
					catch (Exception e)
					{
						Console.WriteLine("" + directoryName + "をZIP圧縮中にエラーが発生しました。" + "\r\n" + e.Message + "\r\n");

						// A partial archive is removed, which also stops the folder from being
						// deleted below.
						if (System.IO.File.Exists(zipFilePath))
						{
							System.IO.File.Delete(zipFilePath);
						}

					}
				}

				//一時ディレクトリを削除する
				try
				{
					// The folder is deleted only when the archive exists, so a failed zip leaves
					// the collected files in place.
					if (System.IO.File.Exists(zipFilePath))
					{
						System.IO.Directory.Delete(directoryName, true);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("一時ファイル削除中にエラーになりました。");
					Console.WriteLine(e.Message);
				}

				Console.WriteLine("処理が完了しました。");
			}
			catch (Exception e)
			{
				Console.WriteLine("予期しないエラーが発生しました。");
				Console.WriteLine(e.ToString());
			}
			finally
			{
				//アプリケーションが起動するため、デバッグ時にメッセージを確認できるようにする。
				Console.WriteLine("続行するには何かキーを押してください・・・");
				Console.ReadKey(true);
			}
		}

		/// <summary>
		/// Appends tab-separated lines of timestamp, category and message to error.txt in
		/// Shift_JIS. Errors are always written and set IsErrExist; debug lines are written only
		/// when enabled.
		/// </summary>
		private class Logger : IDisposable
		{
			private StreamWriter writer;
			public bool IsDebugEnable { get; set; }
			public bool IsErrExist { get; private set; }
			public string LogFilePath { get; private set; }

			public Logger(string dirPath)
			{
				this.IsDebugEnable = false;
				LogFilePath = Path.Combine(dirPath, "error.txt");
				// FileMode.Append keeps any earlier content of error.txt. FileShare.None keeps
				// other writers out while the logger is open.
				writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough), Encoding.GetEncoding("Shift_JIS"));
			}

			private void write(string category, string message)
			{
				writer.Write(DateTime.Now.ToString("o") + "\t");
				writer.Write(category + "\t");
				writer.WriteLine(message);
			}

			public void Error(string message)
			{
				IsErrExist = true;
				write("ERROR", message);
			}

			public void Error(string message, Exception e)
			{
				// Goes through the one-argument overload so the error flag is set here too.
				this.Error(message + "\r\n" + e.ToString());
			}

			public void Debug(string message)
			{
				if (this.IsDebugEnable)
				{
					write("DEBUG", message);
				}
			}

			public void Dispose()
			{
				if (writer != null)
				{
					writer.Dispose();
				}
			}
		}

		private static void writeProcessInf(LogFileWriter writer, string procName)
		{
			// Each running process with this name gets its own section; if none is running,
			// nothing is written. Each Process is disposed once written.
			foreach (var process in System.Diagnostics.Process.GetProcessesByName(procName))
			{
				writer.write(new ProcessInfo(process));
				process.Dispose();
			}
		}

		/// <summary>
		/// Both logs go into an eventlog subfolder. A failure on the Application log skips the
		/// System log, and the caller logs the error.
		/// </summary>
		private static void exportEventLog(string directoryName)
		{
			//エクスポートイベントログディレクトリ
			var saveEventLogFolder = Path.Combine(directoryName, "eventlog");
			var eventlog = new LogCopy.EventLog();

			//アプリケーションログのエクスポート
			eventlog.ExportApplicationLog(saveEventLogFolder);

			//システムログのエクスポート
			eventlog.ExportSystemLog(saveEventLogFolder);
		}

		/// <summary>
		/// 警告障害のチェック結果メッセージを作成する
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		private static IEnumerable<T> SetWarnObstacleMessage<T>(IEnumerable<T> items) where T : WarnObstacleBean
        {
			// Each item's message is replaced by the formatted text for its job type, return code
			// and extension code, with the old message passed in. The returned list is built after
			// every item is updated.
			var messages = WarnObstacleMessage.getDefault();
            foreach (var item in items)
            {
				item.message = messages.getFormattedMessage((int)item.JobType, item.ret_code, item.code_ext, item.message);
            }
			return items.ToList();
        }
    }
}
