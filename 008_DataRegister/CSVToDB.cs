/*
 * Loads one CSV temp file of audit events into date-partitioned event log tables, then refreshes
 * the per-table management records. The constructor takes the event type from the file name and
 * opens the reader. exec then works in two phases. First it reads rows in batches of up to 100,
 * converts each row to an event bean, picks its table from the event time and the week-start day,
 * widens that table's tracked date range, and inserts the batch. Second, for every table touched,
 * it counts the newly inserted ids per day inside a transaction and writes those counts and the
 * new id high-water mark back. When a remote object is given, it is checked for interruption
 * before each row, each insert, each wait slice and each table update.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.IO;

using Common;
using Common.eventlog;
using System.Threading;

namespace DataRegister
{
    /// <summary>
    /// exec disposes the reader whether it succeeds or fails, so the reader's lifetime ends with
    /// that call.
    /// </summary>
    class CSVToDB
    {
        /// <summary>
        /// CSVファイル読込
        /// </summary>
        CSVReader reader = null;
        /// <summary>
        /// DB上のデータフォルダパス
        /// </summary>
        string dbPath;
        /// <summary>
        /// テーブルを作成する際の曜日
        /// </summary>
        DayOfWeek dow;
        /// <summary>
        /// 生成されるインデックスの種別
        /// </summary>
        int indexType;
        /// <summary>
        /// 待ち時間
        /// </summary>
        public int WaitTime;

        // ロガー
        private static ILogger logger = LogManager.GetLogger();

        // 読込対象のイベント種別
        public string etype { get; private set; }

        // ファイルパス：一時ファイルのファイルパス
        public CSVToDB(string filePath, string dbPath, int dayOfWeek, int indexType)
        {
            // CSVファイルからイベント種別を取得
            string[] filenameMemb = Path.GetFileNameWithoutExtension(filePath).Split('_');
            // The name without extension must split on underscores into exactly two parts. For
            // example, "TypeA_001.csv" gives event type "TypeA", while "TypeA.csv" or "A_B_C.csv"
            // is rejected before the file is opened.
            if (filenameMemb.Length != 2)
                throw new ArgumentException(
                    "ファイル名のフォーマットが不正です：" + filePath);
            // Reloads the converter's cache from the assembly that defines AuditEvent before any
            // row is converted with EventClassConverter.convert in exec.
            EventClassConverter.reloadCache(
                Assembly.GetAssembly(typeof(AuditEvent)));
            etype = filenameMemb[0];

            // ファイル読み込み
            reader =
                new CSVReader(filePath, Encoding.UTF8);

            // The integer is cast without a range check; in the DayOfWeek enum 0 is Sunday and 6
            // is Saturday, matching the -w option of the program.
            this.dow = (DayOfWeek)dayOfWeek;
            this.dbPath = dbPath;
            // Passed to table creation, and when equal to 1 it enables the PGroonga flush and
            // index-size step after loading.
            this.indexType = indexType;
            logger.DebugFormat("CSV Open {0}, DOW {1}", filePath, dow);
        }

        /// <summary>
        /// メイン処理
        /// CSVファイル読込～DB登録
        /// チェック処理は別サービス
        /// </summary>
        public void exec(DRegRemoteObject dregObj, int wait_time)
        {
            // The finally block disposes the reader on every exit, including interruption,
            // database errors and the CsvSkipException thrown at the end.
            try
            {
                // Counts only rows actually inserted: rows rejected by a unique constraint and
                // beans refused by setAdditionalData are not counted.
                long addcount = 0;

                // 操作対象となるイベントログテーブルの操作件数格納用
                Dictionary<Type, SortedDictionary<int, EventLogTableBean>> _ELTChange = new Dictionary<Type, SortedDictionary<int, EventLogTableBean>>();

                logger.DebugFormat("データ登録処理開始");
                // Both counters only drive log messages and the final CsvSkipException; skipped
                // rows never stop the load by themselves.
                var skipitem = 0;       //スキップ行
                var formaterror = 0;    //レコード値フォーマットエラー行
                // Each pass of the outer loop fills a batch, inserts it over one connection, then
                // waits in proportion to the batch size.
                while (reader.CanRead)
                {
                    //100レコード取得し、それをDB登録
                    var list = new List<EventLogBase>(100);
                    // A batch ends at 100 beans or at end of input. Rows skipped for errors, null
                    // rows, null beans and beans of locked tables don't count toward the 100, so
                    // one batch may consume more than 100 lines.
                    while (list.Count < 100 && reader.CanRead)
                    {
                        // 中断リクエスト時
                        if (dregObj != null && !dregObj.check())
                            throw new InterupptException();

                        List<string> row = null;
                        try
                        {
                            // A malformed CSV line raises CsvFormatException; it is counted,
                            // logged with the reader's ReadCount position, and the loop moves on
                            // to the next line.
                            row = reader.read();
                        }
                        catch (CsvFormatException e)
                        {
                            skipitem++;
                            logger.Warn(
                                "読み込み行のファイルフォーマットに間違いがあるので、"+
                                "読み込み行の登録をスキップします。("+
                                reader.ReadCount.ToString() + ")", e);
                            continue;
                        }

                        // A null row is skipped without counting it as an error.
                        if (row == null)
                            continue;

                        EventLogBase bean = null;
                        try
                        {
                             // A FormatException, thrown directly or as the inner exception,
                             // counts as a value error and skips the row; any other conversion
                             // exception leaves exec.
                             bean = EventClassConverter.convert(etype, row);
                        }
                        catch (Exception ex) when (ex is FormatException || ex.InnerException is FormatException)
                        {
                            formaterror++;
                            logger.Warn(
                                "読み込み値のフォーマットに間違いがあるので、" +
                                "読み込み行の登録をスキップします。(" +
                                reader.ReadCount.ToString() + ")", ex);
                            continue;
                        }
                        if (bean == null)
                        {
                            // Tracking件数が0の場合、nullが返却される為、nullの場合、処理をスキップ
                            continue;
                        }
                        // 監視時刻から適切なテーブルを探し、その内容を各プロパティにセット
                        var tableNumber = QueryEventLogTable.createTableNumber(bean.time_created, dow);

                        // When setTableFutterProp returns false the bean is still inserted, but no
                        // management record is fetched or widened for it, so the second phase does
                        // not see that table.
                        if (DBQueryUtil.setTableFutterProp(bean, tableNumber))
                        {
                            SortedDictionary<int, EventLogTableBean> tableChangecount = null;
                            try
                            {
                                // The cache is keyed by the bean's runtime type, then by table
                                // number. A missing type creates the inner map with this table's
                                // management bean already in it, so the lookup below finds it on
                                // that path.
                                tableChangecount = _ELTChange[bean.GetType()];
                            }
                            catch (KeyNotFoundException)
                            {
                                tableChangecount = new SortedDictionary<int, EventLogTableBean>();      // 並び替え済みのDictionaryを使用しパフォーマンスの向上を図る
                                // getELTBean opens its own connection and may create the table and
                                // its management row, so this runs at most once per type and table
                                // number per file.
                                tableChangecount.Add(tableNumber, this.getELTBean(bean, tableNumber));
                                _ELTChange.Add(bean.GetType(), tableChangecount);
                            }

                            // If the cached management bean's data_status is above 101, the
                            // continue below drops this bean from the batch entirely: it is
                            // neither inserted nor used to widen the date range.
                            EventLogTableBean orgBean = null;
                            try
                            {
                                // A known type with a new table number gets its management bean
                                // fetched or created and cached in the same way.
                                orgBean = tableChangecount[tableNumber];
                            }
                            catch (KeyNotFoundException)
                            {
                                orgBean = this.getELTBean(bean, tableNumber);
                                tableChangecount.Add(tableNumber, orgBean);
                            }

                            // 管理テーブルに対するロック状態である場合、処理を中断する
                            if (orgBean.data_status > 101)
                                continue;
                            // The cached start and end dates grow to cover every event time routed
                            // to this table. For example, a cached range of 10:00–12:00 and an
                            // event at 09:30 moves start_date to 09:30. The second phase walks
                            // these dates day by day.
                            if (bean.time_created.CompareTo(orgBean.start_date) < 0)
                                orgBean.start_date = bean.time_created;
                            if (bean.time_created.CompareTo(orgBean.end_date) > 0)
                                orgBean.end_date = bean.time_created;
                        }
                        // Every bean that reaches here is inserted in the next step, including
                        // those without a management record.
                        list.Add(bean);
                    }

                    logger.DebugFormat("一時ファイル読み込み {1}行、 {0}件", list.Count, reader.ReadCount);
                    // One connection per batch; every insert of the batch goes through it.
                    using (var db = new AuditDBManager())
                    {
                        foreach (EventLogBase bean in list)
                        {
                            // DBに登録
                            // 中断リクエスト時
                            if (dregObj != null && !dregObj.check())
                                throw new InterupptException();
                            try
                            {
                                // setAdditionalData receives the connection and the remote object;
                                // a false return skips the insert and leaves addcount unchanged.
                                if (bean.setAdditionalData(db, dregObj))
                                {
                                    db.addRecord(bean);
                                    addcount++;
                                }
                            }
                            catch (FailDBControleException e)
                            {
                                // Number is set to addcount + 1 before any rethrow. Only a unique
                                // violation is swallowed: it is logged with the record id and
                                // time, and the loop continues.
                                e.Number = addcount + 1;
                                if (!e.ErrorCode.Equals(FailDBControleException.UNIQUE_VIOLATION))
                                    throw;
                                logger.DebugFormat("既に登録済み：{0}, {1}",
                                    bean.event_record_id, bean.time_created);
                            }
                        }
                    }
                    // 負荷軽減の為の待ち
                    if (dregObj != null)
                    {
                        // When a remote object is present, its WaitTime replaces the value passed
                        // in, so the controlling process can change the pace between batches.
                        wait_time = dregObj.WaitTime;
                    }
                    if (wait_time > 0)
                    {
                        // Total wait is the per-row time times the batch size, slept in slices of
                        // at most 100 ms so an interruption is noticed between slices. For
                        // example, 5 ms and 100 beans give 500 ms as five 100 ms sleeps, and 250
                        // ms gives 100, 100 and 50.
                        var wait = wait_time * list.Count;
                        while (wait > 0)
                        {
                            // 長時間の待ち合わせを分割
                            // 中断リクエスト時
                            if (dregObj != null && !dregObj.check())
                                throw new InterupptException();
                            if (wait > 100)
                                Thread.Sleep(100);
                            else
                                Thread.Sleep(wait);
                            // Subtracting 100 after the last, shorter slice brings wait to zero or
                            // below, which ends the loop.
                            wait -= 100;
                        }
                        logger.DebugFormat("負荷軽減のため{0}ms待機しました", wait_time * list.Count);
                    }
                }

                // The errors are logged here, but their exception is held until after the
                // management records are updated, so counts for the inserted rows are still
                // written.
                if (skipitem > 0)
                    logger.Error("ファイルフォーマットに間違いがあったので、" +
                        skipitem.ToString() + "行読み込みをスキップしました。");
                if (formaterror > 0)
                    logger.Error("読み込み値のフォーマットに間違いがあったので、" +
                        formaterror.ToString() + "行読み込みをスキップしました。");
                logger.InfoFormat("登録完了　読み込み{0}行, 登録{1}件", reader.ReadCount, addcount);

                
                // 事象ログテーブル管理テーブルにデータファイル生成完了日時の更新
                RestorationSetting restr = SettingManager.getInstance().loadSettingFile<RestorationSetting>(Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "VVAULTAUDITRestoration.config"));
                // In the second phase, one connection serves all management updates, and each
                // table's update runs in its own transaction.
                using (var db = new AuditDBManager())
                {
                    foreach (KeyValuePair<Type, SortedDictionary<int, EventLogTableBean>>table in _ELTChange)
                    {
                        // Tables of one type are visited in ascending table number because the
                        // inner dictionary is sorted.
                        foreach (KeyValuePair<int, EventLogTableBean> list in table.Value)
                        {
                            // 中断リクエスト時
                            if (dregObj != null && !dregObj.check())
                                throw new InterupptException();
                            // 管理テーブルに対するロック状態である場合、処理を中断する
                            if (list.Value.data_status > 101)
                                continue;

                            // The size statistics read here are passed to
                            // updateEventLogTableAtDatComp below, together with the new id
                            // high-water mark.
                            var tableName = list.Value.getTableName();
                            var analyze = db.getAnalyzeTableSize(tableName, false);
                            // PGroonga I/O is flushed and the index size from the data folder is
                            // added to the statistics only when indexType is 1 and the restoration
                            // setting does not list this management bean among its PGroonga drop
                            // tables.
                            if (indexType == 1 && !restr.ContainsPgrnDropTables(list.Value))
                            {
                                // PGROONGAのインデックスを再生成しない場合はファイルを無視
                                db.flushPGIO(tableName);

                                // DB上のテーブルサイズを更新
                                analyze.index_size += db.getPGROONGAIndexSize(dbPath, tableName);
                            }

                            // 各テーブルの最新のシーケンス値を取得
                            long seqMax = db.getSerialCurrentValue(table.Key.FullName, list.Key, "id");
                            
                            // data_count_id holds the last id already accounted for. If the
                            // sequence's current value equals it, no rows were added and the table
                            // is skipped before any transaction is opened.
                            if (seqMax == list.Value.data_count_id)
                            {
                                // 読み込んでいない件数がの場合、情報更新をスキップする
                                logger.DebugFormat("データ追加無し：{0}",
                                    list.Value.getTableName());
                                continue;
                            }
                            
                            // 一つのテーブルの情報更新をトランザクションを用いて実行
                            db.beginTransaction();

                            // データ件数
                            for (DateTime ymd = list.Value.start_date.Date;
                                ymd <= list.Value.end_date.Date;
                                ymd = ymd.AddDays((double)1))
                            {
                                // ID単位
                                // 指定された期間のCSVロード済み成功件数
                                long successCount = db.getAuditRecordCount(
                                    table.Key.FullName, list.Key, true,
                                    list.Value.data_count_id + 1, seqMax, ymd);
                                // 指定された期間のCSVロード済み失敗件数
                                long failureCount = db.getAuditRecordCount(
                                    table.Key.FullName, list.Key, false,
                                    list.Value.data_count_id + 1, seqMax, ymd);

                                // Each day from the cached start date to the end date, inclusive,
                                // is counted over ids data_count_id + 1 through seqMax. For
                                // example, data_count_id 1000 and seqMax 1250 count ids 1001 to
                                // 1250, split into success and failure for that day.
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat(
                                    "管理テーブル{0}{1}の{4}分のレコード件数　成功：{2},　失敗：{3}",
                                    table.Key.FullName, list.Key, successCount, failureCount, ymd.ToString("yyyy/MM/dd"));
                                // 失敗件数と成功件数が0件の場合
                                if (failureCount + successCount == 0)
                                    // 何もしない
                                    continue;

                                // データ件数ログ
                                DataCountLogBean dataCountLog = new DataCountLogBean();
                                dataCountLog.table_type = table.Key.FullName;
                                // The long counts are narrowed to int for the log record.
                                dataCountLog.count_success = (int)successCount;
                                dataCountLog.count_failure = (int)failureCount;
                                dataCountLog.setYMD(ymd);
                                // A zero result from updateDataCountLogDiff leads to inserting the
                                // counts as a new record for this type and day.
                                if (db.updateDataCountLogDiff(dataCountLog) == 0)
                                {
                                    // なければ追加
                                    db.addRecord(dataCountLog);
                                }
                            }

                            // 管理テーブルのデータファイル
                            db.updateEventLogTableAtDatComp(list.Value, analyze, seqMax);

                            // コミット
                            db.commitTransaction();
                        }

                        // Last() is the highest table number of this type and is chosen even when
                        // its own update was skipped for lock or lack of new data; it is rotated
                        // and reported to the remote object.
                        var last = table.Value.Last().Value;
                        db.rotateELTBean(last);

                        // 最後に追加した管理テーブルを更新する
                        if (dregObj != null)
                            dregObj.LastUpdateTable(last);
                    }
                }

                // Thrown only after all inserts and management updates have completed, so Program
                // returns -4 while the loaded data stays in place.
                if (skipitem > 0 || formaterror > 0)
                {
                    throw new CsvSkipException("入力をスキップしたCSVレコードがあります。");
                }
            }
            finally
            {
                // リソース開放
                reader.Dispose();
            }
        }

        // イベントログテーブルのBean取得
        private EventLogTableBean getELTBean(EventLogBase bean, int table_number)
        {
            EventLogTableBean ret = null;
            // Uses its own connection, separate from the batch connection in exec.
            using (var db = new AuditDBManager())
            {
                // イベントログテーブルを作る処理
                try
                {
                    // 作成済みのテーブルを取得
                    ret = db.getEventTable(bean.GetType().FullName, table_number);
                    // When an existing management row reports NotExist for its data status,
                    // data_status is set to 100 on the returned bean.
                    if (ret.DataStatus == EventLogTableDataStatus.NotExist)
                    {
                        ret.data_status = 100;
                    }
                    // When only the monitored table is reported missing, it is created with the
                    // current indexType, and its status is set to 100 and saved.
                    if (ret.MonitoringDataStatus == EventLogTableDataStatus.NotExist)
                    {
                        // イベントログテーブルのみ削除されている場合は管理テーブルと検知テーブルのみ作成
                        logger.InfoFormat(
                                "{0}[{1}] にて検知テーブルのみが存在しないので作成します",
                                bean.GetType().FullName, table_number);
                        db.createAuditTable(ret, indexType);
                        ret.monitoring_data_status = 100;
                        db.updateEventLogTableMonitoringStatus(ret, ret.MonitoringDataStatus);
                    }
                }
                catch (InvalidOperationException)
                {
                    // 大元の管理テーブル作成
                    EventLogTableBean eventLogTableBean = new EventLogTableBean();
                    // An InvalidOperationException from getEventTable is handled by building a new
                    // management bean whose date range covers just this event's time, with both
                    // statuses at 100.
                    eventLogTableBean.table_type = bean.GetType().FullName;
                    eventLogTableBean.table_number = table_number;
                    eventLogTableBean.start_date = bean.time_created;
                    eventLogTableBean.end_date = bean.time_created;
                    eventLogTableBean.data_status = 100;
                    eventLogTableBean.last_access_date = DateTime.Now;
                    eventLogTableBean.monitoring_data_status = 100;


                    // 管理テーブル作成後に管理テーブルを登録
                    db.createAuditTable(eventLogTableBean, indexType);
                    // The table is created before the management row is added, so if creation
                    // throws, no row is stored.
                    db.addRecord(eventLogTableBean);

                    ret = eventLogTableBean;
                }
            }
            // The caller caches this bean for the rest of the file.
            return ret;
        }
    }
}
