/*
 * Tracks the chain of temporary folders left behind each time the temporary folder is switched.
 * Each newer folder holds a History.ves file whose first line names the folder it replaced.
 * CreateNewTmpDir writes that link, ReLoad follows the links from the configured Tmp_Dir into a
 * list ordered newest first, GetLoadDir returns the oldest entry, and CompleteLoadDir retires that
 * oldest folder once it has been loaded. One shared instance guards the list with a reader-writer
 * lock, and every lock wait throws InvalidOperationException when it times out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// 一時フォルダの切り替え時の履歴を管理するクラスです
    /// </summary>
    public class TmpDirHistoryManager
    {
        private static ILogger logger = LogManager.GetLogger();

        private static TmpDirHistoryManager _tdm = null;

        /// <summary>
        /// Index 0 is the newest folder and the last index is the oldest, and every entry is a
        /// normalized path.
        /// </summary>
        private List<String> tmpDirList = new List<String>();

        /// <summary>
        /// Recursion support is needed because Load holds an upgradeable read lock while it calls
        /// ReLoad, which then takes the write lock on the same thread.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// 履歴ファイル名(概要ファイル名)
        /// </summary>
        public const string HistoryFileName = "History.ves";
        /// <summary>
        /// 一時フォルダ初期化用テンポラリ
        /// </summary>
        public const string HistoryTmpFileName = "History.tmp";

        /// <summary>
        /// インスタンスを返します。
        /// </summary>
        /// <returns></returns>
        public static TmpDirHistoryManager GetInstance()
        {
            // Created on the first call and returned on every later call, so all callers share one
            // history list.
            if (_tdm == null)
            {
                _tdm = new TmpDirHistoryManager();
            }
            return _tdm;
        }

        /// <summary>
        /// 新たなtmp_dirから確認できる過去の履歴を作ります
        /// </summary>
        /// <param name="currentPath"></param>
        /// <param name="newPath"></param>
        public void CreateNewTmpDir(String currentPath, String newPath)
        {
            // Both paths are normalized so that they compare equal to the normalized entries in
            // tmpDirList.
            newPath = Utility.Normalize(newPath);
            currentPath = Utility.Normalize(currentPath);

            // まだ無い場合は新規に作る
            if (!Directory.Exists(newPath))
            {
                Directory.CreateDirectory(newPath);
            }

            String historyPath = Path.Combine(newPath, HistoryFileName);

            // A History.ves already in the target folder means it already links to an older
            // folder, so the switch is refused before the lock is taken or any file is written.
            if (File.Exists(historyPath))
            {
                throw new InvalidOperationException("History.vesが既に存在しています");
            }

            if (this._lock.TryEnterWriteLock(10000))
            {
                try
                {
                    // 既にtmp_dirに指定された経歴の場合はループ防止のためエラー
                    if (this.tmpDirList.Contains(newPath))
                    {
                        throw new InvalidOperationException("このフォルダは既に一時ファイル保存先として設定されています " + newPath);
                    }
                    // The new folder's History.ves gets one line, the previous folder's path. The
                    // new path goes to the front only after the write succeeds, so a failed write
                    // leaves the list unchanged.
                    File.WriteAllLines(historyPath, new String[] { Utility.Normalize(currentPath) });
                    this.tmpDirList.Insert(0, newPath);

                }
                finally
                {
                    this._lock.ExitWriteLock();
                }
            }
            else
            {
                throw new InvalidOperationException("TryEnterWriteLockタイムアウト");
            }
        }

        /// <summary>
        /// 指定のtmp_dirから過去のtmp_dirの列の読み込みを行います
        /// </summary>
        /// <param name="setting"></param>
        public void Load(AgentSetting setting)
        {
            if (this._lock.TryEnterUpgradeableReadLock(10000))
            {
                try
                {
                    // Once the list has entries, Load does nothing; only ReLoad reads the chain
                    // from disk again.
                    if (this.tmpDirList.Count > 0)
                    {
                        return;
                    }

                    ReLoad(setting);
                }
                finally
                {
                    this._lock.ExitUpgradeableReadLock();
                }
            }
            else
            {
                throw new InvalidOperationException("TryEnterUpgradeableReadLockタイムアウト");
            }
        }
        /// <summary>
        /// 一時フォルダ切り替え履歴を切り替え設定の状態に合わせます
        /// </summary>
        public void ReLoad(AgentSetting setting)
        {
            if (this._lock.TryEnterWriteLock(10000))
            {
                try
                {
                    // The chain is built in a separate list and copied in only at the end, so an
                    // exception anywhere in the walk leaves tmpDirList as it was.
                    var newHistory = new List<String>();

                    // 読み込めるまで読み込む
                    if (!Directory.Exists(setting.Basic.Tmp_Dir))
                    {
                        throw new System.IO.DirectoryNotFoundException(setting.Basic.Tmp_Dir);
                    }
                    newHistory.Add(Utility.Normalize(setting.Basic.Tmp_Dir));
                    String readHistoryPath = Path.Combine(setting.Basic.Tmp_Dir, HistoryFileName);

                    // expandした時に循環になってしまうことが無いかチェック
                    while (File.Exists(readHistoryPath))
                    {
                        // historypathを取得
                        String basePath = null;
                        try
                        {
                            // Only the first line is used. An empty or unreadable file ends up
                            // wrapped in IOException with the file path as its message.
                            var tmpList = new List<String>(File.ReadLines(readHistoryPath));
                            basePath = tmpList[0];
                        }
                        catch (Exception e)
                        {
                            throw new IOException(readHistoryPath, e);
                        }
                        if (String.IsNullOrWhiteSpace(basePath))
                        {
                            throw new IOException("このファイルは壊れています :: " + readHistoryPath);
                        }
                        // Compares case-insensitively with the unnormalized Tmp_Dir: a History.ves
                        // that points at its own folder is deleted as a leftover, and the walk
                        // stops there.
                        if (setting.Basic.Tmp_Dir.ToLower().Equals(basePath.ToLower()))
                        {
                            // 旧tmp_dirの場合はファイルを削除する
                            logger.Info("このファイルは旧バージョンのものなので削除します。" + readHistoryPath);
                            File.Delete(readHistoryPath);
                            break;
                        }
                        logger.Info(basePath + "にアクセスします");

                        if (!Directory.Exists(basePath))
                        {
                            throw new System.IO.DirectoryNotFoundException(basePath);
                        }

                        basePath = Utility.Normalize(basePath);
                        // Example: Tmp_Dir is folder C, C's History.ves names B, B's names A, and
                        // A has none, which gives [C, B, A]. If A's file named C instead, C would
                        // already be in the list and this check would throw.
                        if (newHistory.Contains(basePath))
                        {
                            throw new InvalidOperationException("履歴が循環状態になっています　" + basePath);
                        }
                        newHistory.Add(basePath);

                        readHistoryPath = Path.Combine(basePath, HistoryFileName);
                    }

                    this.tmpDirList.Clear();
                    this.tmpDirList.AddRange(newHistory);
                }
                finally
                {
                    this._lock.ExitWriteLock();
                }
            }
            else
            {
                throw new InvalidOperationException("TryEnterWriteLockタイムアウト");
            }
        }

        /// <summary>
        /// 最も古い一時フォルダ(ロード対象フォルダ)を返します。
        /// </summary>
        /// <returns>ロード対象フォルダのパス</returns>
        public string GetLoadDir()
        {
            string loadDir;
            if (this._lock.TryEnterReadLock(3000))
            {
                try
                {
                    // With an empty list, before Load or ReLoad has run, the index is -1 and the
                    // list access throws ArgumentOutOfRangeException.
                    loadDir = tmpDirList[tmpDirList.Count - 1];
                }
                finally
                {
                    this._lock.ExitReadLock();
                }
            }
            else
            {
                throw new InvalidOperationException("一時フォルダ履歴の取得に失敗しました。切り替え処理が正常に動作しているか確認して下さい。");
            }
            return loadDir;
        }

        /// <summary>
        /// ロードが完了した旧一時フォルダの情報を削除します。
        /// </summary>
        /// <param name="dirPath">lastLoadProcess.LoadDirの値をそのまま利用します</param>
        /// <returns>削除した場合はtrue、削除しなかった場合はfalseです。</returns>
        public bool CompleteLoadDir(string dirPath)
        {
            // With fewer than two entries there is no older folder to retire, so nothing is
            // deleted; this count is read before the lock is taken.
            if (tmpDirList.Count < 2)
            {
                return false;
            }

            dirPath = Utility.Normalize(dirPath);

            if (this._lock.TryEnterWriteLock(10000))
            {
                try
                {
                    // 切り替えが完了したフォルダが古い方から
                    if (tmpDirList.IndexOf(dirPath) != tmpDirList.Count - 1)
                    {
                        tmpDirList.ForEach(s => logger.Info("履歴：：" + s));
                        throw new InvalidOperationException("この履歴よりも古いものがまだ残っています :: " + dirPath);
                    }
                    logger.Info("過去フォルダの削除を開始します " + dirPath);

                    // The second-oldest folder's History.ves points at dirPath; deleting it ends
                    // the chain there, so the next ReLoad stops at that folder.
                    String successorDirName = tmpDirList[tmpDirList.Count - 2];
                    File.Delete(Path.Combine(successorDirName, HistoryFileName));
                    this.tmpDirList.Remove(dirPath);
                    // File deletions here only log a warning on failure, so retiring the folder
                    // carries on even when some files remain.
                    deleteFiles(successorDirName, "*.bk");
                    deleteFiles(dirPath, "*.bk");
                    deleteFiles(dirPath, "*.ves");
                    try
                    {
                        // A non-recursive delete fails while any file is left; that failure is
                        // only logged, and because the list entry is already removed the method
                        // still returns true.
                        System.IO.Directory.Delete(dirPath, false);
                    }
                    catch (Exception e)
                    {
                        logger.Warn("過去フォルダの削除に失敗しました：" + dirPath, e);
                    }
                    logger.Info("次のフォルダ　" + successorDirName);
                }
                finally
                {
                    this._lock.ExitWriteLock();
                }
            }
            else
            {
                throw new InvalidOperationException("TryEnterWriteLockタイムアウト");
            }
            
            return true;
        }

        /// <summary>
        /// 指定のフォルダから指定のフォーマットのファイルを削除する
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="filenamePtn"></param>
        private void deleteFiles(String dirPath, String filenamePtn)
        {
            try
            {
                // The try covers the whole loop, so the first failed delete skips the remaining
                // files in that folder.
                foreach (String filePath in System.IO.Directory.EnumerateFiles(dirPath, filenamePtn))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                logger.Warn("ファイルの削除に失敗しました：" + filenamePtn, e);
            }
        }

        /// <summary>
        /// デストラクタ（念のため）
        /// </summary>
        ~TmpDirHistoryManager()
        {
            if(this._lock != null)
            {
                // Releases the lock's resources when the instance is collected.
                this._lock.Dispose();
            }
        }
    }
}
