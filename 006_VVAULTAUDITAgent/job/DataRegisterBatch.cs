/*
 * Registers the temporary CSV files from the current load directory into the database, one child
 * process per file. The singleton must first be set up by Init, which creates the shared
 * DRegRemoteObject and publishes it over IPC; Stop, Kill, Start and exec all dereference that
 * object. exec sorts the pending files, then for each one launches the register executable, passes
 * it the connection string, the file path and the object's IPC URI, and acts on its exit code.
 * When the directory is empty, it is marked complete through TmpDirHistoryManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Common;


namespace AgentService.job
{
	class DataRegisterBatch : AbstBatchThread<Object>
	{
		private static ILogger logger = LogManager.GetLogger();
        private static ILogger rootlogger = LogManager.GetRootLogger();
		private const String EXE_DAT = "VVAULTAUDITDataRegister.exe";
		private static String winlogon = typeof(WinLogon).FullName;
		public const String TmpFileNamePattern = "*_????????????.csv";
		private static DataRegisterBatch _instance;
		private static Object _lock = new Object();
		private Uri DregIcpUri;

		public String ExeDir = null;
		private DRegRemoteObject obj = null;
		private Object lockobj = new Object();

		private DataRegisterBatch() { }
		public static DataRegisterBatch getInstance()
		{
			if (_instance == null)
				_instance = new DataRegisterBatch();
			return _instance;
		}
		public String ConnectionStr{get;set;}
		/// <summary>
		/// Orders files with a merge sort: names whose part before the first '_' equals the
		/// WinLogon type name come first, then by the second part, then by the first. The second
		/// part keeps the ".csv" suffix, so "B_000000000001.csv" sorts before "A_000000000002.csv".
		/// </summary>
		private IEnumerable<FileInfo> getFiles(DirectoryInfo inf,String namePattern)
		{
            return Common.MergeSort.Sort<FileInfo>(
                inf.EnumerateFiles(namePattern),
                delegate(FileInfo a, FileInfo b)
                {
                    String[] aa = a.Name.Split('_');
                    String[] bb = b.Name.Split('_');
                    if (aa[0].Equals(winlogon) && !bb[0].Equals(winlogon)) return -1;
                    else if (!aa[0].Equals(winlogon) && bb[0].Equals(winlogon)) return 1;
                    int retval = aa[1].CompareTo(bb[1]);
                    return retval != 0 ? retval : aa[0].CompareTo(bb[0]);
                }
            );
        }
		/// <summary>
		/// Returns false on setup failure, on an empty or missing directory, on restoration or on
		/// an unexpected exception; returns true after every file is handled or after the 60-second
		/// error wait, so the base thread runs again at once.
		/// </summary>
		protected override bool exec(Object param)
		{
			try {
				AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
				TmpDirHistoryManager thm = TmpDirHistoryManager.GetInstance();

				WarnObstacleManager wom = new WarnObstacleManager(WarnObstacleJobType.DataRegister);

				DirectoryInfo inf = null;

				try {
					// A missing directory raises DirectoryNotFoundException, an IOException, so it
					// is reported as -6; any other setup failure is reported as -5.
					thm.Load(setting);
					inf = new DirectoryInfo(thm.GetLoadDir());
					if (!inf.Exists) throw new DirectoryNotFoundException(inf.FullName);
					logger.InfoFormat("一時ファイル格納先 Path={0}", inf.FullName);
				} catch (IOException ioe) {
					wom.add(-6, "", ioe.Message);
					wom.sendMail();
					return false;
				} catch (Exception inse) {
					wom.add(-5, "", inse.Message);
					wom.sendMail();
					return false;
				}

				String debugflg = logger.IsDebugEnabled ? "-d " : "";
				checkStop();
				int count = 0;
				List<FileInfo> targetFileInfos = getFiles(inf, TmpFileNamePattern).ToList();
				count = targetFileInfos.Count();

				if (count > 0)
				{
					// With no delay time, monitoring is notified before the first file and
					// restarted after each file; otherwise detection runs directly after each
					// file.
					if (this.obj.WaitTime == 0)
					{						
						MonitoringDetect.getInstance().Notice();
					}

					foreach (FileInfo strFilePath in targetFileInfos)
					{
						checkStop();

						// Refreshed for every file so each child process reads the current group
						// map through the IPC object.
						this.obj.UserBelongGroup = SettingManager.getInstance().getSetting<UserGroupMap>().UGMap;

						using (ApplicationLauncher al = ApplicationManager.getInstance().createLauncher(Path.Combine(ExeDir, EXE_DAT)))
						{
							al.IsConsoleRead = true;
							al.ConsoleMessageReceived += delegate(ApplicationLauncher proc, String message, bool isError)
							{
                                if (isError)
                                {
                                    rootlogger.ErrorFormat("DatReg({0}) {1}", al.ProcessId, message);
                                }
                                else
                                {
                                    rootlogger.WarnFormat("DatReg({0}) {1}", al.ProcessId, message);
                                }
							};

							// The child gets its options on the command line; the trailing
							// backslash is trimmed from the data directory, likely so a quoted
							// path cannot end in an escaped quote.
							al.start(String.Format(debugflg + "-s \"{0}\" -p \"{1}\" -u \"{2}\" -w {3} -db \"{4}\"",
								ConnectionStr, strFilePath.FullName, DregIcpUri.AbsoluteUri,
								setting.Install_DOW,
								setting.DB.DB_Data_Dir.TrimEnd('\\')));
							al.waitForExit();
							int retInit = al.getExitCode();

							bool Wait = false;
							WarnObstacleManager wo = new WarnObstacleManager(WarnObstacleJobType.DataRegister);
							// On success the file is deleted so it is not registered twice; a
							// failed delete is only logged, which leaves the file to be processed
							// again on the next run.
							if (retInit == 0)
							{
								logger.InfoFormat("データ登録が正常終了しました {0}", strFilePath.Name);
								try
								{
									strFilePath.Delete();
								}
								catch (Exception e)
								{
									logger.Error("登録済みファイルの削除に失敗しました " + strFilePath.Name, e);
								}
								wo.delete();
							}
							else if (retInit == -11)
							{
								logger.ErrorFormat("データ登録処理を中断しました {0}", strFilePath.Name);
							}
							else if (retInit == -20)
							{
								logger.ErrorFormat("PGROONGAのインデックス破損を検知しました。 {0}", strFilePath.Name);
								execRestortion();
								return false;
							}
							else if (retInit == -4)
							{
								logger.ErrorFormat("CSVファイルの読み込みで一部のレコードをスキップしました。 {0}", strFilePath.Name);
								if (setting.Basic.CanBackupErrorTemporaryFile) {
									// 一時ファイルをerrorcsvへコピーして残す
									try {
										string tmpdir = inf.FullName;
										string savedir = tmpdir + Path.DirectorySeparatorChar + "errorcsv";
										if (!Directory.Exists(savedir)) Directory.CreateDirectory(savedir);
										strFilePath.CopyTo(savedir + Path.DirectorySeparatorChar + strFilePath.Name, /*bOverwrite=*/true);
									} catch (Exception) { }
								}
								try {
									strFilePath.Delete();
								}
								catch (Exception e)
								{
									logger.Error("登録済みファイルの削除に失敗しました " + strFilePath.Name, e);
								}
								wo.add(retInit, "", strFilePath.Name);
							}
							else
							{
								logger.ErrorFormat("DB登録処理でエラー発生[{0}] 1分間待機します {1}", retInit, strFilePath.Name);
								wo.add(retInit);
								Wait = true;
							}
							wo.sendMail();

							if (Wait)
							{
								wait(60);
								return true;
							}
						}

						if (this.obj.WaitTime == 0)
						{
							MonitoringDetect.getInstance().Start();
						}
						else
						{
							MonitoringDetect.doDetect();
						}
					}//endfor
					return true;
				}
				else if (count == 0)
				{
					logger.InfoFormat("ディレクトリ内の一時ファイルをすべて処理しました Path={0}", inf.FullName);
					return thm.CompleteLoadDir(inf.FullName);
				}
			} catch (Exception e) {
				logger.Error("予期しないエラー", e);
			}
			return false;
		}
		
		/// <summary>
		/// Serialized by lockobj and skipped when the damage status is already set, so repeated
		/// detections save the setting and notify DropAllPgrn only once.
		/// </summary>
		public void execRestortion() {
			lock ( lockobj ) {
				RestorationSetting rs = SettingManager.getInstance().getSetting<RestorationSetting>();
				if (rs.RestorationStatusEnum == RestorationStatus.DetectPgrnDamage)
					return;

				rs.RestorationStatusEnum = RestorationStatus.DetectPgrnDamage;
				SettingManager.getInstance().saveSettingFile<RestorationSetting>(rs);

				Restoration.DropAllPgrn.getInstance().Notice();
			}

		}
		public static void GarbagePGROONGA()
		{
		}
		/// <summary>
		/// Only the first call creates and registers the remote object, so its IPC URI stays
		/// stable; later calls refresh just the executable directory and connection string.
		/// </summary>
		public void Init(String exeDir, AgentSetting setting)
		{
			if (this.DregIcpUri == null)
			{
				this.obj = new DRegRemoteObject();
				setDelayTime(setting);
				this.obj.OnLastUpdateTable += delegate(EventLogTableBean dobj)
				{
					logger.DebugFormat("最終更新テーブル：{0},{1}", dobj.table_type, dobj.table_number);
				};
				this.obj.OnGarbageDB = GarbagePGROONGA;
				this.DregIcpUri = IPCObjectManager.getServerInstance().setObject(this.obj);
			}
			this.ExeDir = exeDir;
			this.ConnectionStr = setting.DB.ToPlaneString();
		}

		/// <summary>
		/// DB登録処理遅延モード時間変更
		/// </summary>
		/// <param name="setting"></param>
		public void setDelayTime(AgentSetting setting)
		{
			if (this.obj == null)
				return;

			this.obj.WaitTime = setting.getDelayTime(setting.Basic.DBRegDelayMode);
			if (this.obj.WaitTime != 0)
			{
				MonitoringDetect.getInstance().Stop();
			}
			else
			{
				MonitoringDetect.getInstance().Start();
			}
		}

		/// <summary>
		/// 抜け出す時に呼ばれるのかかわからないので、合わせてここも
		/// </summary>
		public override void Kill()
		{
			this.obj.Interrupt();
			if (this.obj.WaitTime == 0)
				MonitoringDetect.cancelDetectSQL();
			base.Kill();
		}

		public override void Stop()
		{
			this.obj.Interrupt();
			if (this.obj.WaitTime == 0)
				MonitoringDetect.cancelDetectSQL();
			base.Stop();
		}

		public override void Start(Object param)
		{
			this.obj.ResetInterrupt();
			base.Start(param);
		}

		/// <summary>
		/// Ignored while the batch is running.
		/// </summary>
		public override void Notice()
		{
			if (!IsRnning)
				base.Notice();
		}
	}
}
