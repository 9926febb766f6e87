/*
 * Runs one collection cycle as a console process. It parses options and, with -u, connects over
 * IPC to an ESVRemoteObject. It watches the Security log for a period through ShareSurveillance,
 * then exports records past the saved bookmark to CSV through EventLogToCSV. When reading hits an
 * automatic backup, the archived file is read first and the interrupted logs are replayed
 * afterward from a stack. State is kept in files under InfFolderSetting.FolderPath: Bookmark.ves
 * holds the serialized EventBookmark, Complete.ves the last archive name, and ELSetting.ves the
 * Security log save path. The exit code is 1 or 0 on success and negative on failure, and the
 * remote side is told the end status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;
using System.Reflection;

using Common;
using Common.eventlog;
using Bravolia.Audit.IO;
using Bravolia.Audit;

namespace EventSurveillant
{
    class Program
    {
        private static ILogger logger = LogManager.GetLogger();
        /// <summary>
        /// Compared with the HResult of a CsvIOException's inner exception so that Main returns -4
        /// instead of -3.
        /// </summary>
        private const int ERROR_DISK_FULL = unchecked((int)0x80070070);
        private const int ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027);

        /// <summary>
        /// A null fileName marks the starting log (the Security log or the -s file). Otherwise
        /// fileName is the path of an archive being read.
        /// </summary>
        private struct EventLogArcSet
        {
            public string fileName { get; set; }
            public EventLogQuery EventLogQuery { get; set; }
        }

        /// <summary>
        /// ブックマークファイルの復元対象をEventBookmarkに限定
        /// </summary>
        private sealed class EventBookmarkBinder : SerializationBinder
        {
            /// <summary>
            /// Any type name other than EventBookmark's full name throws, so deserializing
            /// Bookmark.ves can only produce an EventBookmark. The assembly name is not checked.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(EventBookmark).FullName) return typeof(EventBookmark);
                throw new SerializationException("復元できない型です：" + typeName);
            }
        }

        /// <summary>
        /// イベントログ収集実処理
        /// </summary>
        /// <param name="args">
        /// -m {minute} 監視期間
        /// -p {出力ディレクトリ}
        /// -c {出力行数} → 出力行数上限 この行数を超えた場合処理終了
        /// {-d} デバッグ出力有り
        /// {--force} 強行実行：収集を実行(監視時間は0に強制的)
        /// {-u}：プロセス間通信URi
        /// </param>
        static int Main(string[] args)
        {
            #region コンソールオプション解析
            // 0 means success without CSV output. It becomes 1 on output and negative on errors.
            Int32 ret = 0;
            int myProcessId = Process.GetCurrentProcess().Id;

            ESVRemoteObject esvObj = null;
            var cpl = new ConsoleParamList();
            IPCObjectManager ipcMgr = null;

            try
            {
                cpl.AddAll(args);
                // The -d flag switches console logging on.
                LogManager.setConsole(cpl.isExist("-d"));

                // プロセス通信設定
                // ********************************************************
                EventLogFilter el_filter = null;
                // 接続要求中止URIから呼び出し(データ加工処理のみ)
                if (cpl.isExist("-u"))
                {
                    // configは自分で読み込む
                    try
                    {
                        ipcMgr = IPCObjectManager.getClientInstance();
                        // The -u value must be a valid URI. Any failure here is rethrown and ends
                        // in the outer handler with exit code -1.
                        esvObj = ipcMgr.getObject<ESVRemoteObject>(new Uri(cpl.Get("-u").Value));
                        el_filter = esvObj.Filter;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("プロセス間通信で問題が発生しました", e);
                    }
                }
                // ********************************************************
                // ファイル出力先
                string folderPath = cpl.Get("-p").Value;

                // デフォルト値
                FileInfo elSetting = new FileInfo(Path.Combine(InfFolderSetting.FolderPath, "ELSetting.ves"));
                // ELSetting.ves is rewritten by getEventBookMark on each run, so its LastWriteTime
                // approximates the previous run. Example: 25.7 minutes ago gives 25, and 25 > 10
                // writes warning 101 to the event log.
                if (elSetting.Exists)
                {
                    ulong compactMinute = (ulong)(DateTime.Now - elSetting.LastWriteTime).TotalMinutes;
                    if( compactMinute > 10)
                    {
                        SeparateLogger.EventLogger.write("VVAULT AUDIT", string.Format("前回イベントログを読み込んでから{0}分経過しています。\r\nデータの欠損にご注意ください。",compactMinute ), EventLogEntryType.Warning, 101);
                    }
                }
                DateTime surveillantStart = DateTime.Now;

                // 強制実行 強制設定時は監視期間をキャンセル
                bool force_flag = cpl.isExist("--force");
                if (force_flag) logger.Debug("強制出力を実行します");

                // Rebuilds the converter cache from the assembly that defines ShareContentAccess
                // before any conversion happens.
                EventClassConverter.reloadCache(Assembly.GetAssembly(typeof(ShareContentAccess)));

                // プロセス間通信終了設定
                ESVRemoteObject.SurveillantEndStatus esvEndSt = ESVRemoteObject.SurveillantEndStatus.NORMAL;
                int esvCount = 0;
                // Watching finishes, and the watcher resources are disposed, before any export
                // starts. Errors while watching only change esvEndSt; the export still runs.
                using (ShareSurveillance shareSV = new ShareSurveillance(esvObj))
                {
                    // --force shortens watching to 3 seconds. Otherwise -m gives minutes, and
                    // int.Parse throws on a missing or non-numeric value, ending with -1.
                    DateTime surveillantLimit =
                        force_flag ? (DateTime.Now).AddSeconds(3) :
                        (DateTime.Now).AddMinutes(int.Parse(cpl.Get("-m").Value));

                                            // 監視処理実行
                    try
                    {
                        // -c defaults to 10000 events. Both the count limit and a remote stop
                        // cancel the same token, so both arrive at the OperationCanceledException
                        // handler as FILE_SIZE_OVER.
                        shareSV.exec(surveillantLimit, int.Parse(cpl.GetOrDefault("-c", "10000").Value));
                        // Set only when watching ends normally. After a cancel or an error,
                        // esvCount stays 0 for the end notification.
                        esvCount = shareSV.Count;
                    }
                    catch (OperationCanceledException)
                    {
                        logger.Warn("イベントログ出力数が規定値を超えました:" + shareSV.Count);
                        esvEndSt = ESVRemoteObject.SurveillantEndStatus.FILE_SIZE_OVER;
                    }
                    catch (Exception e)
                    {
                        logger.Error("イベントログ監視中に問題が発生しました", e);
                        esvEndSt = ESVRemoteObject.SurveillantEndStatus.ERROR;
                    }
                }
                #endregion

                logger.Info(surveillantStart.ToString("HH:mm:ss") + "からの監視が終了、一時ファイル出力開始");

                try
                {
                    // 圧縮ファイルブックマーク。ブックマークが空であれば新規で全データ出力
                    string arcBookmarkFilePath = Path.Combine(InfFolderSetting.FolderPath, "Complete.ves");
                    // Null when Complete.ves is missing. Then no backup event is recognised as
                    // already read.
                    string currArcName = getArcFileBookMark(arcBookmarkFilePath);

                    // バックアップされたイベントログデータで書き込み処理を行うために、
                    // 読み込みを中断したログを記録用
                    var stackEventLogQuery = new Stack<EventLogArcSet>();
                    // 作業終了時に更新対象があるか
                    string newFileTimeStamp = null;
                    
                    // **** 読み込みブックマーク
                    EventBookmark bookmark = getEventBookMark(folderPath);

                    DateTime? limitDate = null;
                    // An -l without a value sets the limit to now, so older records are skipped.
                    // Eight characters parse as yyyyMMdd. Anything longer is parsed as
                    // yyyyMMddHHmmssffffff and must match it exactly, or FormatException ends the
                    // cycle with -2.
                    if (cpl.isExist("-l"))
                    {
                        // イベントログ読込下限年月日
                        if (cpl.Get("-l").Value == null) limitDate = DateTime.Now;
                        else
                        {
                            string fmt = "yyyyMMdd";
                            if (cpl.Get("-l").Value.Length > 8) // yyyyMMddHHmmss
                            {
                                fmt += "HHmmssffffff";
                            }
                            limitDate = DateTime.ParseExact(cpl.Get("-l").Value, fmt, CultureInfo.InvariantCulture);
                        }
                    }

                    // イベントログ
                    EventBookmark resultBookmark = null;

                    // * 一1時ファイル出力
                    using (var cte = new EventLogToCSV(esvObj, folderPath, limitDate))
                    {
                        // Starts from the -s file when given, else from the live Security log by
                        // name.
                        EventLogArcSet elas = new EventLogArcSet() { 
                            fileName = null,
                            EventLogQuery = (cpl.isExist("-s"))? new EventLogQuery(cpl.Get("-s").Value, PathType.FilePath) :
                                                                  new EventLogQuery("Security", PathType.LogName)
                        };

                        // Each AutomaticBackupException with an existing archive pushes the
                        // current set and switches to that archive. The loop ends on normal
                        // completion, on the size limit, or on a missing archive.
                        while (true) // 未読アーカイブ用の処理
                        {
                            logger.InfoFormat("イベントログを読み込み：：{0}, ブックマーク：：{1}", (elas.fileName == null) ? "最新" : elas.fileName, ((bookmark == null) ? "無し" : "あり"));
                            
                            DateTime st = DateTime.Now;
                            try
                            {
                                // Every call receives the original bookmark, not the previous
                                // result. Only the last call's result is saved at the end.
                                resultBookmark = cte.writeTmpFile(elas.EventLogQuery, bookmark, currArcName, el_filter);
                                // ファイルサイズ制限を超えた場合ループを抜ける(CSV出力済みの次回処理時に続きを読み込む)
                                if (cte.IsFileSizeLimitOver) break;

                                // アーカイブログと比較するのは対象ログ（自動バックアップログの場合アーカイブログ名を取得しない）
                                if (elas.fileName != null) currArcName = Path.GetFileName(elas.fileName);
                                // After the first complete read, the stacked logs are handled by
                                // the replay below.
                                break; // ループを抜けて、もう一回だけ読み込んだアーカイブログを処理に回す
                            }
                            catch (AutomaticBackupException ex)
                            {
                                // 自動バックアップしたログを検知
                                // -> バックアップしたログを読み込む
                                if (File.Exists(ex.LogFilePath))
                                {
                                    logger.DebugFormat("未読のイベントログアーカイブを検出：：{0}({1})", (elas.fileName == null) ? "最新" : elas.fileName, ex.LogFilePath);
                                    // The archive is read next, and the interrupted log waits on
                                    // the stack. Example: live log L hits archive A1, which hits
                                    // A2. L and A1 are pushed and A2 is read, and the replay then
                                    // visits A1, then L, because Stack enumerates newest first.
                                    stackEventLogQuery.Push(elas);
                                    elas = new EventLogArcSet()
                                    {
                                        fileName = ex.LogFilePath,
                                        EventLogQuery = new EventLogQuery(ex.LogFilePath, PathType.FilePath)
                                    };
                                    // -> この時点で書き込まれているブックマークは残しておく        
                                    continue;
                                }
                                else
                                {
                                    // 見つからない場合はログを取るだけ
                                    logger.WarnFormat("イベントログアーカイブを検出しましたが、ファイルが見つかりません：：{0}", ex.LogFilePath);
                                    // Recording the missing archive's name makes writeTmpFile
                                    // swallow that backup event during the replay, so the pushed
                                    // log can be read past it.
                                    currArcName = Path.GetFileName(ex.LogFilePath);
                                    stackEventLogQuery.Push(elas);
                                    break;
                                }
                            }
                            finally
                            {
                                logger.DebugFormat("読み込み時間：{0}[s], {1}", (DateTime.Now - st).TotalSeconds, cte.ReadCount);
                            }
                        } // アーカイブログ読み込みループ

                        // 途中でファイルサイズを超えていなければ、途中終了した自動バックアップログ
                        // 読み込みを実施
                        if (!cte.IsFileSizeLimitOver)
                        {
                            // Runs only when the size limit was not reached. currArcName now names
                            // the archive already read, so its backup event is skipped instead of
                            // thrown.
                            foreach (var lastArc in stackEventLogQuery)
                            {
                                logger.InfoFormat("イベントログアーカイブを読み込み：：{0}", (lastArc.fileName == null) ? "最新" : lastArc.fileName);

                                DateTime st = DateTime.Now;
                                try
                                {
                                    // Each replay again starts at the saved bookmark. The last
                                    // successful call decides resultBookmark.
                                    resultBookmark = cte.writeTmpFile(lastArc.EventLogQuery, bookmark, currArcName, el_filter);
                                    if (cte.IsFileSizeLimitOver) break;
                                    if (lastArc.fileName != null) currArcName = Path.GetFileName(lastArc.fileName);
                                }
                                catch (AutomaticBackupException ex)
                                {
                                    // No new archive is pushed or opened here. The event is only
                                    // logged with its channel.
                                    logger.Warn("アーカイブ読み込み中に最新ログがローテートしました。各種設定を見直して下さい。ログ種別：" + ex.Channel);
                                    // ここでスタックの最後のファイルを取り出してそれを読む作業をしても
                                    // キリが無いので、ここではスタック内残りを読まない。
                                }
                                finally
                                {
                                    logger.DebugFormat("再読み込み時間：{0}[s]", (DateTime.Now - st).TotalSeconds);
                                }
                            }
                        }

                        // CSV出力完了（必ず実行）
                        newFileTimeStamp = cte.Complete();
                        if (newFileTimeStamp != null)
                        {
                            logger.DebugFormat("CSV出力完了 {0}, {1}", newFileTimeStamp, cte.RowCount);
                            // Exit code 1 tells the caller that at least one CSV file was
                            // produced.
                            ret = 1; // ログが出力された
                        }
                        else
                        {
                            logger.Debug("ログは出力されませんでした");
                        }

                        // A size stop during export reports FILE_SIZE_OVER so the caller can run
                        // again to continue.
                        if (cte.IsFileSizeLimitOver) esvEndSt = ESVRemoteObject.SurveillantEndStatus.FILE_SIZE_OVER;

                        // 最終的にイベントログの読込を行った箇所をブックマークに記録しなければ行けない
                        // 行わないと読み込みを行った全てのログの再出力が行われる
                        if (resultBookmark != null && !resultBookmark.Equals(bookmark))
                        {
                            // The bookmark is saved only after Complete succeeded, so a failed
                            // export leaves the old bookmark in place.
                            logger.DebugFormat("終了時ブックマーク更新");
                            setEventBookMark(folderPath, resultBookmark);
                        }

                        // アーカイブファイル名保存
                        if (!string.IsNullOrEmpty(currArcName))
                            setArcFileBookMark(arcBookmarkFilePath, currArcName);
                    } // CSV作成結果を使う処理
                } // IOの処理
                catch (CsvIOException csvIOex)
                {
                    // Returning from here still runs the finally below, so the remote side is told
                    // DISK_FULL or ERROR.
                    writeErrorMsg("一時ファイル書き込みエラー", csvIOex);

                    // ディスク容量不足エラーの場合はエラーコードを変更
                    if (csvIOex.InnerException != null)
                    {
                        if (csvIOex.InnerException.HResult == ERROR_DISK_FULL ||
                            csvIOex.InnerException.HResult == ERROR_HANDLE_DISK_FULL)
                        {
                            esvEndSt = ESVRemoteObject.SurveillantEndStatus.DISK_FULL;
                            return -4;
                        }
                    }

                    esvEndSt = ESVRemoteObject.SurveillantEndStatus.ERROR;
                    return -3;
                }
                catch (Exception e)
                {
                    // Any other failure while reading or exporting gives exit code -2.
                    writeErrorMsg("イベントログ読み込みエラー", e);
                    esvEndSt = ESVRemoteObject.SurveillantEndStatus.ERROR;
                    ret = -2;
                }
                finally
                {
                    // IO処理中に切れる恐れあり
                    if (esvObj != null)
                    {
                        // プロセス間通信で監査側に終了を緩衝
                        esvObj.EndSurveillant(esvEndSt, esvCount);
                    }
                }
            }
            catch (Exception e)
            {
                writeErrorMsg("予期しないエラー", e);
                // Usage text is printed only when no remote object was obtained.
                if (esvObj == null) writeMsg();    // コンソール出力が無意味なので
                ret = -1;
            }
            finally
            {
                try
                {
                    // Exceptions while disposing the IPC manager are swallowed so the exit code is
                    // still returned.
                    if (ipcMgr != null) ipcMgr.Dispose();
                }
                catch (Exception) { }
            }
            return ret;
        }

        static void writeErrorMsg(string msg, Exception e)
        {
            Console.Error.WriteLine(msg + " : " + e.ToString());
        }

        static void writeMsg()
        {
            Console.WriteLine("-m -p {-c -u -d -s --force -e}");
            Console.WriteLine("-m minute : 監視期間[分]");
            Console.WriteLine("-p path :  一時ファイル出力先フォルダパス");
            Console.WriteLine("-c count : 監視中断ログ出力数(デフォルト：1万)");
            Console.WriteLine("-l ymd : 監視ログ出力下限年月日(yyyyMMdd)");
            Console.WriteLine("-u uri : プロセス通信オブジェクトURI");
            Console.WriteLine("-d : デバッグ情報の出力");
            Console.WriteLine("-s path : 最初に読み込むイベントログファイルのパス（Nullの場合、システムのセキュリティログ）");
            Console.WriteLine("--force : CSV出力処理を強行する（監視期間は強制的に0になる）");
            Console.WriteLine("戻り値");
            Console.WriteLine("-10：プロセス通信オブジェクト取得失敗");
            Console.WriteLine(" -4：CSVファイル出力IOエラー(容量不足)");
            Console.WriteLine(" -3：CSVファイル出力IOエラー");
            Console.WriteLine(" -2：イベントログ読み込みエラー");
            Console.WriteLine(" -1：エラー");
            Console.WriteLine("  0：正常終了（CSV出力無し）");
            Console.WriteLine("  1：正常終了（CSV出力有り）");
        }

        #region ブックマーク設定保存読込
        /// <summary>
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        static string getArcFileBookMark(string filePath)
        {
            // Returns only the first line, or null when the file is missing. A missing directory
            // becomes CsvIOException, which Main maps to -3.
            string ret = null;
            // ファイルがなければnullを返すだけ。
            try
            {
                using (StreamReader sr = new StreamReader(new FileStream(filePath,
                    FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    ret = sr.ReadLine();
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException)
            {
                throw new CsvIOException("一時ファイル出力先ディレクトリにアクセスできません");
            }
            return ret;
        }

        /// <summary>
        /// Overwrites the file. Failures are only logged, so the next run works with the older
        /// archive name.
        /// </summary>
        static void setArcFileBookMark(string filePath, string arcName)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(new FileStream(filePath,
                    FileMode.Create, FileAccess.ReadWrite, FileShare.None)))
                {
                    sw.WriteLine(arcName);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                logger.Error("アーカイブブックマークの保存に失敗しました", ex);
            }
        }

        /// <summary>
        /// If the Security log save path differs from the first line of ELSetting.ves, Bookmark.ves
        /// is deleted and null is returned. The finally always rewrites ELSetting.ves with the
        /// current path, which also refreshes the timestamp Main checks.
        /// </summary>
        static EventBookmark getEventBookMark(string dirPath)
        {
            // ログ保存先が変更されている場合は、ブックマーク情報を削除
            string currLogPath = WindowsAuditChecker.getLogSavePath("Security");
            try
            {
                using (StreamReader sr = new StreamReader(new FileStream(Path.Combine(InfFolderSetting.FolderPath, "ELSetting.ves"),
                    FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    if (!currLogPath.Equals(sr.ReadLine()))
                    {
                        // ブックマークがあれば読み込まずにnull
                        FileInfo fi = new FileInfo(Path.Combine(InfFolderSetting.FolderPath, "Bookmark.ves"));
                        if (fi.Exists) fi.Delete();
                        return null;
                    }
                }
            }
            catch (FileNotFoundException) { }
            finally
            {
                // イベントログ取得設定の保存
                try
                {
                    using (StreamWriter sw = new StreamWriter(new FileStream(Path.Combine(InfFolderSetting.FolderPath, "ELSetting.ves"),
                        FileMode.Create, FileAccess.ReadWrite, FileShare.None)))
                    {
                        sw.WriteLine(currLogPath);
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("イベントログ設定の保存に失敗しました", ex);
                }
            }

            EventBookmark ret = null;
            try
            {
                // A missing file returns null quietly. Any other read or deserialize failure is
                // logged and also returns null, which means a full reread.
                using (FileStream fs = new FileStream(Path.Combine(InfFolderSetting.FolderPath, "Bookmark.ves"), FileMode.Open))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Binder = new EventBookmarkBinder();
                    ret = (EventBookmark)bf.Deserialize(fs);
                }
            }
            catch (FileNotFoundException) { }
            catch (Exception ex)
            {
                logger.Warn("イベントブックマーク取得失敗", ex);
            }
            return ret;
        }

        static void setEventBookMark(string dirPath, EventBookmark bookmark)
        {
            try
            {
                // Failures are only logged, so the next run resumes from the previously saved
                // bookmark.
                using (FileStream fs = new FileStream(Path.Combine(InfFolderSetting.FolderPath, "Bookmark.ves"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 10240))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(fs, bookmark);
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("イベントブックマーク保存失敗", ex);
            }
        }
        #endregion
    }
}
