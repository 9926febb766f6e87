/*
 * A command-line entry point that reads options, sets up the database connection, loads one CSV
 * temp file through CSVToDB and turns the outcome into a process exit code. Options -s, -w and -p
 * are required, and -db is read alongside -s. -u connects a remote object for interruption and
 * pacing, -d turns on console logging, and -wait sets a per-row delay. Each caught exception type
 * maps to a fixed code listed by writeMsg, and the IPC client is disposed on every exit.
 */
using System;
using System.IO;
using Common;
using Bravolia.Audit.DB;
using Bravolia.Audit;
using Bravolia.Audit.IO;

namespace DataRegister
{
    class Program
    {
        // ロガー
        private static ILogger logger = LogManager.GetLogger();
        /// <summary>
        /// Failure reaches the caller as a negative return code instead of an exception; 0 means
        /// success.
        /// </summary>
        static int Main(string[] args)
        {
            int ret = 0;
            DRegRemoteObject remote = null;
            var param = new ConsoleParamList();
            IPCObjectManager ipc = null;

            try
            {
                // 共通処理
                param.AddAll(args);

                LogManager.setConsole(param.isExist("-d"));

                // Without -u the remote stays null, so CSVToDB runs without interruption checks
                // and uses the -wait value unchanged.
                if (param.isExist("-u"))
                {
                    // プロロセス通信オブジェクトの取得
                    try {
                        ipc = IPCObjectManager.getClientInstance();
                        remote = ipc.getObject<DRegRemoteObject>(new Uri(param.Get("-u").Value));
                    } catch (Exception e) {
                        // Any IPC setup failure is wrapped and falls to the general handler, which
                        // returns -1.
                        throw new Exception("プロセス間通信で問題が発生しました", e);
                    }
                }

                // 自分自身の設定ファイルを読み込む
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(dir, "VVAULTAUDITAgent.config");
                AgentSetting moniSet = null;
                // A missing agent settings file is not fatal; defaults supply ConvertedIndexType.
                if (File.Exists(path))
                {
                    moniSet = Common.SettingManager.getInstance().loadSettingFile<AgentSetting>(path);
                }
                else
                {
                    logger.Warn("　設定ファイルがなかったので、設定を読み込めませんでした。デフォルト値で処理を継続します。");
                    moniSet = new AgentSetting();
                }

                // DB接続情報読込
                DBSetting db = null;
                // The connection settings come only from -s, and -db is read in the same branch to
                // name the data folder used for PGroonga index sizes.
                if (param.isExist("-s"))
                {
                    db = new DBSetting(param.Get("-s").Value);
                    db.DB_Data_Dir = param.Get("-db").Value;
                }
                if (db == null) throw new Exception("DBサーバ接続設定が取得できません");
                // The shared connection string is set here, before the converter is created or
                // run.
                DBManagerBase.setConnectionStr(db.createConnectionStr());

                // 週区切り曜日取得
                int dow = -1;
                if (param.isExist("-w"))
                {
                    // int.Parse throws on non-numeric text, which ends with -1; a value of -1 is
                    // also refused below.
                    dow = int.Parse(param.Get("-w").Value);
                }
                if (dow == -1) throw new Exception("週区切り曜日が取得できません");

                string path_tmp = param.Get("-p").Value;
                // -wait defaults to 0, which disables the pause unless the remote object supplies
                // its own WaitTime.
                int wait = param.isExist("-wait") ? int.Parse(param.Get("-wait").Value) : 0;

                
                //コンバータ作成
                var converter = new CSVToDB(path_tmp, db.DB_Data_Dir, dow, moniSet.Basic.ConvertedIndexType);

                // CSVから分割済みテーブルにデータ登録
                converter.exec(remote, wait);                
            }
            catch (FailDBControleException e)
            {
                writeErrorMsg("DBエラー", e);
                // The message of the inner exception, when there is one, is searched for
                // PGroonga-related text. Matching error-code and text pairs return -20; every
                // other database failure returns -3.
                var msg = (e.InnerException == null ? e.Message : e.InnerException.Message);
                // 各仕様相違による障害対応
                if ((e.ErrorCode.Equals(FailDBControleException.INVALID_NAME) && msg.IndexOf("pgroonga") > 0) ||
                    (e.ErrorCode.Equals(FailDBControleException.SYSTEM_ERROR) && msg.IndexOf("pgroonga:") > 0 && msg.IndexOf("failed to set column value:") > 0) ||
                    (e.ErrorCode.Equals(FailDBControleException.SYSTEM_ERROR) && msg.IndexOf("pgroonga:") > 0 && msg.IndexOf("failed to create table:") > 0) ||
                    (e.ErrorCode.Equals(FailDBControleException.IO_ERROR) && msg.IndexOf("failed to open database") > 0))
                {
                    ret = -20;
                }
                else
                {
                    ret = -3;
                }
            }
            catch (CsvIOException e)
            {
                writeErrorMsg("一時ファイル読込エラー", e);
                ret = -2;
            }
            catch (CsvSkipException e)
            {
                writeErrorMsg("一時ファイル一部レコード読込スキップ", e);
                ret = -4;
            }
            catch (InterupptException)
            {
                // An interruption returns -11 and writes nothing to standard error.
                ret = -11;
            }
            catch (Exception e)
            {
                writeErrorMsg("予期しないエラー", e);
                // The usage text is printed only when running without a remote object.
                if (remote == null) writeMsg();
                ret = -1;
            }
            finally
            {
                try
                {
                    // Disposal failures are swallowed so they cannot replace the exit code.
                    if (ipc != null)
                        ipc.Dispose();
                }
                catch (Exception) { }
            }

            return ret;
        }

        private static void writeErrorMsg(string msg, Exception e)
        {
            // Writes the full exception text, stack trace included, to standard error.
            Console.Error.WriteLine(msg + " : " + e.ToString());
        }
        private static void writeMsg()
        {
            // Prints usage and the return-code list; options in braces are optional.
            Console.WriteLine("-s -p -db -w {-u -d -wait}");
            Console.WriteLine("-s ConnectionStr : DBサーバ接続文字列");
            Console.WriteLine("-db path : DBデータ保存先フォルダパス");
            Console.WriteLine("-p path : 一時ファイルパス");
            Console.WriteLine("-w DayOfWeek : テーブル区切り曜日（日：0～土：6）");
            Console.WriteLine("-u uri : プロセス通信オブジェクトURI");
            Console.WriteLine("-d : デバッグ情報の出力");
            Console.WriteLine("-wait : 一時ファイル読み込み一件当りの待ち時間[ms]");
            Console.WriteLine("戻り値");
            Console.WriteLine("-20：PGROONGAインデックス障害");
            Console.WriteLine("-11：中断");
            Console.WriteLine(" -4：CSVファイルの内容が不正");
            Console.WriteLine(" -3：DB接続エラー");
            Console.WriteLine(" -2：ファイル入力IOエラー");
            Console.WriteLine(" -1：エラー");
            Console.WriteLine("  0：正常終了");
        }
    }
}
