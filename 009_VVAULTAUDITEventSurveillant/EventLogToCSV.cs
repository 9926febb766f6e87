/*
 * Reads Windows event log records with EventLogReader, converts each one through
 * EventClassConverter into an EventLogBase, and appends it as a row to a temporary CSV file for
 * its type in one output directory. The constructor creates one CSVWriter per type and deletes any
 * leftover tmp file first. writeTmpFile can be called several times, once per live log or archive,
 * and returns the bookmark of the last record it handled. Complete then closes every writer. It
 * deletes empty tmp files and renames the others to timestamped CSV names. Reading stops early
 * when one tmp file grows past FileSizeLimit, which callers see through IsFileSizeLimitOver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.Eventing.Reader;

using Bravolia.Audit.IO;
using Common;
using Common.eventlog;
using Bravolia.Audit;

namespace EventSurveillant
{
    /// <summary>
    /// Owns one CSVWriter per output type. Dispose releases them even when Complete was never
    /// reached.
    /// </summary>
    class EventLogToCSV : IDisposable
    {
        #region field
        private static ILogger logger = LogManager.GetLogger();
        /// <summary>
        /// May be null. Every interrupt poll checks for null first, so without a remote object the
        /// code never interrupts.
        /// </summary>
        ESVRemoteObject esvObj = null;
        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="esvObj"></param>
        /// <param name="dirPath"></param>
        /// <param name="limitDate">null指定の場合、日付でのスキップなし</param>
        public EventLogToCSV(ESVRemoteObject esvObj, string dirPath, DateTime? limitDate)
            : this(esvObj, dirPath, EventClassConverter.getAllTypes().ToArray(), limitDate)
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="esvObj"></param>
        /// <param name="dirPath"></param>
        /// <param name="writeElogTypes"></param>
        /// <param name="limitDate">null指定の場合、日付でのスキップなし</param>
        public EventLogToCSV(ESVRemoteObject esvObj, string dirPath, Type[] writeElogTypes, DateTime? limitDate)
        {
            // Preconditions: a non-empty directory path and at least one output type.
            if (string.IsNullOrEmpty(dirPath)) throw new ArgumentNullException("dirPath");
            if (writeElogTypes == null || writeElogTypes.Length == 0) throw new ArgumentNullException("writeElogTypes");

            this.esvObj = esvObj;
            parentDir = new DirectoryInfo(dirPath);
            // The directory is never created here; it must already exist.
            if (!parentDir.Exists) throw new CsvIOException("ディレクトリが有りません：　" + dirPath);
            writers = new Dictionary<Type, CSVWriter>(writeElogTypes.Length);
            elogTypes = writeElogTypes;

            // 処理開始時に残っていた一時ファイルを削除、書き込み先を作成
            foreach( var type in writeElogTypes)
            {
                // The remote side is polled before each writer is created, so an interrupt can
                // abort the setup before all tmp files exist.
                if (esvObj != null && !esvObj.check()) throw new InterupptException();

                // The tmp file path depends only on the type's FullName. Complete rebuilds the
                // same path to find it, so both formats must stay identical.
                var tmpFile = new FileInfo(Path.Combine(parentDir.FullName, string.Format("tmp_{0}.tmp", type.FullName)));
                if (tmpFile.Exists) tmpFile.Delete();
                var writer = new CSVWriter(tmpFile.FullName, System.Text.Encoding.UTF8);
                writers.Add(type, writer);
            }

            this.ReadCount = 0;
            // 100 * 1024 * 1024 = 104,857,600. This is compared against CSVWriter.FileSize after
            // each written row.
            this.FileSizeLimit = 100 * (int)Math.Pow(1024d, 2d);
            this.limitDate = limitDate;
        }

        private Type[] elogTypes = null; //* 出力対象イベントログタイプ
        private DirectoryInfo parentDir = null; //* 出力先ディレクトリ

        private Dictionary<Type, CSVWriter> writers = null; //* 各タイプに対応したCSVWriter
        /// <summary>
        /// Starts at construction time. If no record reaches the end of the read loop, Complete
        /// names its files after that moment.
        /// </summary>
        private DateTime lastLogDate = DateTime.Now;

        // 読み込むイベントログの年月日で下限を設定
        private DateTime? limitDate = null; //* 下限日指定

        public int FileSizeLimit { get; private set; }
        public bool IsFileSizeLimitOver { get; private set; }

        /// <summary>
        /// Sum of RowCount over all writers, computed on each access.
        /// </summary>
        public int RowCount
        {
            get
            {
                int i = 0;
                foreach (var writer in writers.Values)
                {
                    i += writer.RowCount;
                }
                return i;
            }
        }

        /// <summary>
        /// Accumulates across writeTmpFile calls and is reset only by Complete. It also sets the
        /// cadence of interrupt polling.
        /// </summary>
        public Int64 ReadCount { get; set; }

        /// <summary>
        /// イベントログを読み込んで1時ファイル出力
        /// </summary>
        /// <param name="eq"></param>
        /// <param name="bookmark"></param>
        /// <param name="compArcName"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public EventBookmark writeTmpFile(EventLogQuery eq, EventBookmark bookmark, string compArcName, EventLogFilter filter)
        {
            // 非書き込み回数(10000回以内にｐ)
            int notWrited = 0;
            // Returned unchanged when the reader yields no record past the given bookmark.
            EventBookmark redBookmark = bookmark;
            using (EventLogReader er = new EventLogReader(eq, bookmark))
            {
                EventRecord elog = null;

                while ((elog = er.ReadEvent()) != null)
                {
                    // ReadCount is tested before it is incremented, so the remote check runs on
                    // reads 0, 100, 200 and so on of the running total.
                    if ((ReadCount % 100) == 0)
                    {
                        if (this.esvObj != null && !esvObj.check()) throw new InterupptException();
                    }
                    ReadCount++;
                    
                    // * 処理最大読み込み10000回
                    if (notWrited > 10000)
                    {
                        // Runs after more than 10000 consecutive unwritten records (date-skipped,
                        // filtered or unconvertible). Example: the 10001st unwritten record makes
                        // notWrited 10001, and the next read triggers resetWriteDate on every
                        // writer and restarts the count.
                        foreach (var writer in writers.Values)
                        {
                            writer.resetWriteDate();
                        }
                        notWrited = 0;
                    }

                    // * limitDate以降のみ書き込み
                    if (this.limitDate != null && elog.TimeCreated != null && limitDate > elog.TimeCreated.Value)
                    {
                        /* 日付制限によりログ書き込みをスキップ */
                        logger.DebugFormat("指定日以前のデータは無視 {0} > {1}", this.limitDate, elog.TimeCreated.Value);
                        // Date-skipped records leave redBookmark and lastLogDate untouched.
                        // Records without TimeCreated are never skipped by the date limit.
                        elog.Dispose();
                        notWrited++;
                        continue;
                    }

                    //* イベントコードに対応する出力形式に変換
                    EventLogBase evb = null;
                    // AutomaticBackupException is swallowed only when its file name equals
                    // compArcName; otherwise it propagates so the caller can switch to that
                    // archive. The other two handled exceptions leave evb null, so the record
                    // counts as unwritten but still advances the bookmark.
                    try
                    {
                        evb = EventClassConverter.convert(elog);
                    }
                    catch (AutomaticBackupException e)
                    {
                        // 圧縮アーカイブ起動用のコードの場合
                        if (compArcName == null || !compArcName.Equals(Path.GetFileName(e.LogFilePath))) throw;
                    }
                    catch (EventPropertyException e1)
                    {
                        // イベントエラーログの場合はスキップ
                        logger.WarnFormat("不正なイベントログデータ　{0}", e1.Message);
                    }
                    catch (EventWriteException e2)
                    {
                        //* イベントエラーログ 設計書3.4.1.1.3c
                        
                        //* 技術：下記イベントIDに関するログはVVAULT監査では稼働中の出力が不可能
                        //* 104 監査記録が満杯になったので、アーカイブします。自動アーカイブをONにしてください。
                        //* 1100 イベントログサービスがシャットダウンしています。
                        //* 1104 セキュリティログが満杯になりました。新しいイベントをログ出力できません。
                        //* 1105 自動バックアップにより、古いイベントログがバックアップされました。
                        //* イベントログに上記形式のログはイベントビュアーでも現物確認できないので
                        //* スキップさせる
                        logger.DebugFormat("イベントログの出力エラーを検知しました。：{0}({1})", e2.TimeCreated.ToString("o"), e2.ErrorCode);
                        
                        // 書き込み対象外のログに引きずられてアーカイブログ切り替えが正常に動作
                        // しないので、このケースでもブックマーク、アーカイブログの更新対象
                        // にする。
                        // 但し、ログ出力対象の場合は、ブックマークはまだ記録しない(ログ書き
                        // 込み失敗によりここは通過しない。監査ログに不整合発生の恐れがあるの
                        // であればcontinueさせない)
                    }

                    // A null evb means conversion was skipped. Such a record is counted as
                    // unwritten, but still reaches the bookmark update below.
                    if (evb != null)
                    {
                        // Filtered records continue before the bookmark update, the same way
                        // date-skipped records do.
                        if( filter != null && evb.IsExportExclusion(filter))
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0}：フィルタによりこのイベントログは出力しません：{1}", evb.GetType().Name, evb.time_created.ToString("o"));
                            // * 書き込みカウントインクリメントのみ
                            notWrited++;
                            continue;
                        }

                        // The dictionary indexer throws KeyNotFoundException if the converted type
                        // was not among the constructor's types.
                        CSVWriter writer = writers[evb.GetType()];
                        writer.writeRow(evb.ToList());
                        // The oversized row is already written, so returning this record's
                        // bookmark lets the next run resume right after it.
                        if (writer.FileSize > FileSizeLimit)
                        {
                            IsFileSizeLimitOver = true;
                            return elog.Bookmark;
                        }

                        // * 書き込まれたら指定回数書き込み回数を戻す
                        notWrited = 0;
                    }
                    else
                    {
                        // ログは読み込みカウントだけ
                        notWrited++;
                    }

                    // バックアップ対策として、読み込んだイベントログをブックマークに記録
                    redBookmark = elog.Bookmark;

                    // Keeps the creation time of the last record that reached this point. Complete
                    // uses it for the CSV file names.
                    this.lastLogDate = elog.TimeCreated.GetValueOrDefault(DateTime.Now); // 空の場合は現在時刻
                    elog.Dispose();
                }
            }
            // Only records that passed the bookmark update move this value. A run that skips
            // everything returns the caller's bookmark.
            return redBookmark;
        }
        
        /// <summary>
        /// 作業終了
        /// </summary>
        public string Complete()
        {
            // Stays null unless at least one writer has rows. The caller treats null as "no CSV
            // produced".
            string newFileTimeStamp = null;
            // イベントログの最新時刻
            // 和暦の年でCSVファイル名に_が入るのを防ぐ
            var lastLogDateTimeStamp = lastLogDate.ToString("yyMMddHHmmss");
            // Rebuilds each tmp path the same way the constructor did, then picks a final name of
            // the form type_yyMMddHHmmss.csv.
            foreach (KeyValuePair<Type, CSVWriter> pair in writers)
            {
                //* 1時書き込みファイル参照
                FileInfo tmpinfo = new FileInfo(Path.Combine(parentDir.FullName, string.Format("tmp_{0}.tmp", pair.Key.FullName)));
                //* 出力先ファイル（前回の同じ秒のファイルが残っていれば次の秒の名前）
                FileInfo finalinfo = new FileInfo(Path.Combine(parentDir.FullName, string.Format("{0}_{1}.csv", pair.Key.FullName, lastLogDateTimeStamp)));
                // Adds one second at a time until the name is free. Example: if the name for stamp
                // T exists, T+1s is tried, then T+2s. The returned stamp is still T.
                for (int s = 1; finalinfo.Exists; s++)
                    finalinfo = new FileInfo(Path.Combine(parentDir.FullName, string.Format("{0}_{1}.csv", pair.Key.FullName, lastLogDate.AddSeconds(s).ToString("yyMMddHHmmss"))));
                try
                {
                    // Each writer is closed before its RowCount is checked and before its tmp file
                    // is deleted or moved.
                    pair.Value.Close();
                    // * 出力対象無し
                    if( pair.Value.RowCount == 0)
                    { 
                        // 一時ファイルを消す
                        logger.DebugFormat("{0}ログは出力されませんでした,{1}", tmpinfo.Name, pair.Value.RowCount);
                        tmpinfo.Delete();                        
                    }
                    else
                    {
                        logger.DebugFormat("ログ出力:{0}　,{1}", finalinfo.Name, pair.Value.RowCount);
                        // 実際に出力
                        tmpinfo.MoveTo(finalinfo.FullName);
                        // 何れかの出力有のため返す
                        newFileTimeStamp = lastLogDateTimeStamp;
                    }
                }
                catch (Exception e)
                {
                    // Any failure is wrapped with the original exception kept as InnerException.
                    // Program checks its HResult to detect a full disk.
                    throw new CsvIOException("一時ファイル[" + Path.GetFileName(pair.Key.FullName) + "]の終了時処理でエラー", e);
                }
            }
            // Resets the read counter, so the next cycle polls from zero again.
            ReadCount = 0;
            return newFileTimeStamp;
        }

        public void Dispose()
        {
            // Exceptions from each writer are swallowed so that the remaining writers are still
            // disposed.
            foreach (var writer in writers.Values)
            {
                try
                {
                    writer.Dispose();
                }
                catch (Exception) { }
            }
        }
    }
}
