/*
 * Rebuilds the full-text index of one log table per exec call after the index files have been
 * wiped, working from the restoration setting's list of tables whose index was dropped. exec does
 * nothing until the restoration status is AllPgrnDroped. It then takes the first list entry marked
 * DuringReindex, drops and recreates that table's index, stores the new size, reports success and
 * removes the entry. Set marks a table DuringReindex and wakes the job. RemoveFromList wakes it
 * again when the list empties, so the next exec can switch the agent back to normal mode.
 */
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using AgentService.job;
using System;
using System.Linq;
using System.Diagnostics;
using AgentService.wcf;
using AgentService.job.periodic;

namespace AgentService.Restoration
{
    /// <summary>
    /// 非同期で1ログテーブルずつ順番にインデックスを
    /// 作成していきます
    /// </summary>
    public class CreatePgrnIndex : AbstBatchThread<RestorationParam>
    {
        private static ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// Shared instance, created on the first getInstance call and reused after that.
        /// </summary>
        private static CreatePgrnIndex _instance = null;

        /// <summary>
        /// Static lock that guards reading, changing and saving PgrnDropTables in exec, Set and
        /// RemoveFromList.
        /// </summary>
        private static object lockObj = new object();

        public static CreatePgrnIndex getInstance()
        {
            if (_instance == null)
                _instance = new CreatePgrnIndex();
            return _instance;
        }

        /// <summary>
        /// When no param is given, a fresh one is stamped with the current time so that complete()
        /// reports a period with a start.
        /// </summary>
        public override void Start(RestorationParam param)
        {
            if (param == null)
            {
                param = new RestorationParam();
                param.start = DateTime.Now;
            }
            base.Start(param);
        }

        /// <summary>
        /// Each reset restarts the reporting period from now.
        /// </summary>
        protected override void reset(RestorationParam param)
        {
            param.start = DateTime.Now;
            base.reset(param);
        }

        /// <summary>
        /// インデックス作成、処理
        /// </summary>
        /// <returns>処理を続ける場合はtrue、他にやることがない場合はfalse</returns>
        protected override bool exec(RestorationParam param)
        {
            // Failures outside the per-table catch are logged and return false, which pauses the
            // job.
            try
            {
                RestorationSetting rs = SettingManager.getInstance().
                    getSetting<RestorationSetting>();
                RestorationStatus st = rs.RestorationStatusEnum;
                // Reindexing waits until DropAllPgrn has finished and saved AllPgrnDroped, so it
                // never runs while index files are being deleted.
                if (st != RestorationStatus.AllPgrnDroped)
                {
                    logger.Debug("復旧後初期化が完了していないので無視します。");
                    return false;
                }
                using (var mngr = new AuditDBManager())
                {
                    RestorationTable targ = null;
                    lock (lockObj)
                    {
                        // Only DuringReindex entries are picked up. NecessaryToReindex entries
                        // wait until Set marks them, and ErrorReindex entries are skipped, so a
                        // failed table is not retried in a loop.
                        for (int i = 0; i < rs.PgrnDropTables.Count(); i++)
                        {
                            if (rs.PgrnDropTables[i].Status !=
                                EventLogTableDataStatus.DuringReindex)
                                continue;
                            targ = rs.PgrnDropTables[i];
                            break;
                        }
                        // Example: two entries, both ErrorReindex, leave targ null with a count of
                        // 2, so only complete() runs and the mode stays as it is. An empty list
                        // switches the status to None first.
                        if (targ == null)
                        {
                            if (rs.PgrnDropTables.Count() == 0)
                            {
                                logger.Info("全テーブルのインデックス作成が完了しました。"
                                + "復旧モードから通常モードに移行します。");
                                rs.RestorationStatusEnum = RestorationStatus.None;
                                SettingManager.getInstance().saveSettingFile(rs);
                                // Removes the damage error entry before complete() sends the mail.
                                param.AllIndexRestoration();
                            }
                            param.complete();
                            return false;
                        }
                    }

                    EventLogTableBean bean =
                        mngr.getEventTable(targ.TableType, targ.TableNumber);

                    // A table that is still recording would receive inserts during the rebuild, so
                    // the DB registration job is stopped. The finally block restarts it even when
                    // the rebuild fails.
                    bool dp_flg = bean.DataStatus ==
                        EventLogTableDataStatus.DuringRecording;
                    if (dp_flg)
                    {
                        logger.Warn("記録中のテーブルに対してインデックスを作成"
                            + "するため、DB登録ジョブを停止します");
                        job.DataRegisterBatch.getInstance().Stop();
                       
                    }
                    try
                    {
                        logger.Info("インデックス再構築開始："
                            + targ.TableNumber.ToString());
                        AgentSetting ags= SettingManager.getInstance().getSetting<AgentSetting>();

                        // The index is dropped before it is created, so any leftover index is
                        // replaced. Registering the full type name as the cancel id lets Kill
                        // abort the long create through cancelSQL with the same key.
                        mngr.dropFTSIndex(bean);
                        mngr.setCancelId(this.GetType().FullName);
                        mngr.createFTSIndex(bean, ags.DB.CreatePgrnIndexCommandTimeout,ags.Basic.ConvertedIndexType);
                        string tableName = bean.getTableName();
                        AnalyzeTableSize analizeResult = 
                            mngr.getAnalyzeTableSize(tableName, true);
                        // With ConvertedIndexType 1, the size reported by getPGROONGAIndexSize for
                        // the data directory is added to the analysed index size before it is
                        // stored.
                        if (ags.Basic.ConvertedIndexType == 1) analizeResult.index_size += 
                            mngr.getPGROONGAIndexSize(ags.DB.DB_Data_Dir,
                            tableName);
                        mngr.updateEventLogTableAtDatComp(bean,
                            analizeResult);
                        // Success is recorded first and then the entry is removed and saved. When
                        // that empties the list, RemoveFromList calls Notice so the next exec runs
                        // the completion branch.
                        param.addCreateIndexSuccess(targ.TableNumber);
                        RemoveFromList(bean);
                    }
                    catch (Exception e)
                    {
                        logger.Error("インデックス再構築でエラー" + targ.TableNumber.ToString(),
                            e);
                        param.addCreateIndexError(targ.TableNumber,
                            e.Message);
                        // The setting is read again under the lock, and the entry is marked
                        // ErrorReindex so the scan skips it. exec still returns true and goes on
                        // to the remaining tables.
                        lock (lockObj)
                        {
                            rs = SettingManager.getInstance().
                                   getSetting<RestorationSetting>();
                            if (rs.UpdatePgrnDropTables(
                                bean, EventLogTableDataStatus.ErrorReindex))
                                SettingManager.getInstance().saveSettingFile(rs);
                        }
                    }
                    finally
                    {
                        if (dp_flg)
                        {
                            logger.Warn("記録中のテーブルに対するインデックス作成"
                                + "が完了したので、DB登録ジョブを起動します");
                            job.DataRegisterBatch.getInstance().Start();
                        }
                    }
                }
                // True makes the job call exec again for the next waiting table.
                return true;
            }
            catch (Exception e)
            {
                logger.Error("予期しないエラーが発生しました。"
                    +"インデックス再作成ジョブを一時停止します。", e);
            }
            return false;
        }

        /// <summary>
        /// テーブルをインデックス作成待ちとして登録し、ジョブに通知します
        /// </summary>
        /// <param name="table"></param>
        public void Set(EventLogTableBean table)
        {
            // The setting file is saved only when UpdatePgrnDropTables reports a change. Notice is
            // called either way.
            lock(lockObj)
            {
                RestorationSetting rs = SettingManager.getInstance().
                    getSetting<RestorationSetting>();
                if (rs.UpdatePgrnDropTables(table, EventLogTableDataStatus.DuringReindex))
                    SettingManager.getInstance().saveSettingFile(rs);
            }
            Notice();
        }

        /// <summary>
        /// インデックス作成対象の一覧からテーブルを削除します
        /// </summary>
        /// <param name="bean"></param>
        public void RemoveFromList(EventLogTableBean bean)
        {
            // An entry is matched on both table number and table type. The file is saved only when
            // at least one entry was removed.
            RestorationSetting rs = null;
            lock (lockObj)
            {
                rs = SettingManager.getInstance().
                    getSetting<RestorationSetting>();
                int cnt=rs.PgrnDropTables.RemoveAll(
                    rst => rst.TableNumber == bean.table_number
                    && bean.table_type.Equals(rst.TableType));
                if (cnt > 0)
                    SettingManager.getInstance().saveSettingFile(rs);
            }
            // An empty list wakes the job so exec can leave restoration mode.
            if (rs.PgrnDropTables.Count == 0)
                Notice();
        }

        /// <summary>
        /// Cancels any SQL registered under this type's name before the thread is killed, so a
        /// running index creation does not keep going.
        /// </summary>
        public override void Kill()
        {
            DBManagerBase.cancelSQL(this.GetType().FullName);
            base.Kill();
        }

    }
}
