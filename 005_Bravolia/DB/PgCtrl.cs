/*
 * Drives the PostgreSQL command-line tools in DB_Install_Dir/bin for server control and per-table
 * backup. start, stop and status build pg_ctl arguments from a DBSetting and judge the exit code.
 * backupTable and restoreTable run pg_dump and pg_restore in custom format and log their console
 * output to a file. Both dump tools are run with -w and never prompt, so each run first writes a
 * password file with CreatePasswordFile and removes it in a finally block with DeletePasswordFile,
 * both using the same fixed path.
 */
using System;
using System.IO;
using Common;
using Common.crypto;

namespace Bravolia.Audit.DB
{
    public class PgCtrl
    {

        /// <summary>
        /// Starts pg_ctl with args without reading its console, waits for it to end and returns its
        /// exit code. A missing install directory throws before any process is started.
        /// </summary>
        private static int execPgCtlCommand(DBSetting setting, String args)
        {
            if (string.IsNullOrEmpty(setting.DB_Install_Dir)) throw new ArgumentNullException("setting.DB_Install_Dir");
            using (var launcher = new ApplicationLauncher(Path.Combine(setting.DB_Install_Dir, "bin", "pg_ctl.exe")))
            {
                launcher.IsConsoleRead = false;
                launcher.start(args);
                launcher.waitForExit();
                return launcher.getExitCode();
            }
        }

        public static void start(DBSetting setting)
        {
            var sb = new System.Text.StringBuilder(" -w -s");
            // Trailing backslashes are trimmed because Windows argument parsing would read a
            // backslash before the closing quote as an escaped quote. -o passes -p so the server
            // listens on the configured port, -l sends the server log to dblog.txt in the data
            // directory, and -w makes pg_ctl wait until startup finishes.
            sb.Append(" -D \"").Append(setting.DB_Data_Dir.TrimEnd('\\')).Append("\"");
            sb.Append(" -o \" -p ").Append(setting.Port).Append("\"");
            sb.Append(" -l \"").Append(Path.Combine(setting.DB_Data_Dir, "dblog.txt")).Append("\"");
            sb.Append(" start");
            int code = execPgCtlCommand(setting, sb.ToString());
            if (code != 0) throw new InvalidOperationException("Postgreサービス開始でエラー code:" + code);
            // Reached only after a zero exit code.
            DBManagerBase.clearPool();
        }

        public static void stop(DBSetting setting, Boolean isImmediate)
        {
            // 停止済みの場合
            if (string.IsNullOrEmpty(setting.DB_Data_Dir)) return;

            var sb = new System.Text.StringBuilder("-w -s");
            sb.Append(" -D \"").Append(setting.DB_Data_Dir.TrimEnd('\\')).Append("\"");
            if (isImmediate)
            {
                // immediate aborts the server processes without a clean shutdown and leaves
                // recovery to the next start. fast disconnects sessions and rolls back open
                // transactions, then shuts down cleanly.
                sb.Append(" -m immediate");
            }
            else
            {
                sb.Append(" -m fast");
            }
            sb.Append(" stop");
            int code = execPgCtlCommand(setting, sb.ToString());
            if (code != 0) throw new InvalidOperationException("Postgreサービス終了でエラー code:" + code);
            // Pauses one second after a successful stop before returning.
            System.Threading.Thread.Sleep(1 * 1000);
        }

        public static Boolean status(DBSetting setting)
        {
            // 停止済みの場合
            if (string.IsNullOrEmpty(setting.DB_Data_Dir)) return false;

            var sb = new System.Text.StringBuilder();
            sb.Append(" -D \"").Append(setting.DB_Data_Dir.TrimEnd('\\')).Append("\"");
            sb.Append(" status");
            int code = execPgCtlCommand(setting, sb.ToString());
            // pg_ctl status exits with 3 when the server is not running and with 4 when the data
            // directory is not accessible. Both count as stopped; every other code, 0 included, is
            // reported as running.
            return code != 3 && code != 4;
        }

        public static Boolean backupTable(DBSetting setting, int table_number
            , String dfpath, String lfpath, int compress)
        {
            // pg_dump's -t takes a pattern in which * matches any characters. Table number 5
            // therefore becomes *5 and selects every table whose name ends in 5.
            return backupTable(setting, "*" + table_number.ToString(), dfpath, lfpath, compress);
        }

        public static Boolean backupTable(DBSetting setting, String table_name
            , String dfpath, String lfpath, int compress)
        {
            if (string.IsNullOrEmpty(setting.DB_Install_Dir)) throw new ArgumentNullException("setting.DB_Install_Dir");
            // pg_dump writes to a .tmp sibling of dfpath; for example, bk/t5.dump is dumped into
            // bk/t5.tmp. An existing dump is replaced only after a successful run.
            String tmpFilePath = Path.Combine(Path.GetDirectoryName(dfpath), Path.GetFileNameWithoutExtension(dfpath) + ".tmp");
            // -Fc is the custom archive format that pg_restore reads, and -Z sets its compression
            // level. -w forbids a password prompt, so the password file must exist before pg_dump
            // starts.
            var sb = new System.Text.StringBuilder(" -Fc -v -Z ");
            sb.Append(compress);
            sb.Append(" -d ").Append(setting.Database);
            sb.Append(" -h ").Append(setting.Server);
            sb.Append(" -p ").Append(setting.Port);
            sb.Append(" -U ").Append(setting.User_id);
            sb.Append(" -w ");
            sb.Append(" -t \"").Append(table_name).Append("\"");
            sb.Append(" -f \"").Append(tmpFilePath).Append("\"");
            Boolean b = false;
            try
            {
                // The log file is opened without truncation. It is deleted after a successful
                // dump, so it only remains after a failure.
                using (var log = new StreamWriter(new FileStream(lfpath, FileMode.OpenOrCreate, FileAccess.Write), System.Text.Encoding.UTF8, 65536))
                {
                    log.WriteLine(DateTime.Now.ToString("o") + " ダンプ処理開始");
                    // パスワードファイル作成
                    CreatePasswordFile(setting);

                    using (var launcher = new ApplicationLauncher(Path.Combine(setting.DB_Install_Dir, "bin", "pg_dump.exe")))
                    {
                        launcher.IsConsoleRead = true;
                        // Every console message pg_dump produces is written to the log.
                        launcher.ConsoleMessageReceived += (proc, message, isError) =>
                        {
                            log.WriteLine(message);
                        };
                        launcher.start(sb.ToString());
                        launcher.waitForExit();
                        b = launcher.getExitCode() == 0;
                    }
                    log.WriteLine(DateTime.Now.ToString("o") + " ダンプ処理終了：" + b);
                }
            }
            finally
            {
                // On success, the old dump is deleted, the temporary file takes its name and the
                // log is removed. On failure, only the temporary file is removed. FileInfo.Delete
                // does nothing when the file is absent, and the password file is removed in either
                // case.
                if (b)
                {
                    new FileInfo(dfpath).Delete();
                    File.Move(tmpFilePath, dfpath);
                    new FileInfo(lfpath).Delete();
                }
                else
                {
                    new FileInfo(tmpFilePath).Delete();
                }
                // パスワードファイル削除
                DeletePasswordFile();
            }
            return b;
        }

        public static Boolean restoreTable(DBSetting setting, String dfpath, String lfpath, String hash)
        {
            // Restores the whole archive, schema as well as data.
            return restoreTable(setting, dfpath, lfpath, hash, false);
        }

        public static Boolean restoreTable(DBSetting setting, String dfpath, String lfpath, String hash, Boolean isDataOnly)
        {
            if (string.IsNullOrEmpty(setting.DB_Install_Dir)) throw new ArgumentNullException("setting.DB_Install_Dir");

            Boolean b = false;
            // Before pg_restore runs, the dump must exist. When hash is non-empty, the SHA256
            // string from HashConverter must also equal hash exactly, with an ordinal,
            // case-sensitive comparison. Either failure logs a line and returns false before any
            // process starts or any password file is written.
            using (var log = new StreamWriter(new FileStream(lfpath, FileMode.OpenOrCreate, FileAccess.Write), System.Text.Encoding.UTF8, 65536))
            {
                // ファイルは有るか？
                if (!new FileInfo(dfpath).Exists)
                {
                    log.WriteLine(DateTime.Now.ToString("o") + " ダンプファイルが存在しません：" + dfpath);
                    return false;
                }
                // ハッシュチェック
                if (!string.IsNullOrEmpty(hash) && !HashConverter.ComputeHashStr(AlgorithmName.SHA256, dfpath).Equals(hash))
                {
                    log.WriteLine(DateTime.Now.ToString("o") + " ダンプファイルが破損しています：" + dfpath);
                    return false;
                }
                var sb = new System.Text.StringBuilder(" -Fc -v");
                sb.Append(" -d ").Append(setting.Database);
                sb.Append(" -h ").Append(setting.Server);
                sb.Append(" -p ").Append(setting.Port);
                sb.Append(" -U ").Append(setting.User_id);
                sb.Append(" -w ");
                if (isDataOnly)
                {
                    // -a restores rows only, into tables that must already exist.
                    sb.Append(" -a ");
                }
                sb.Append(" \"").Append(dfpath).Append("\"");

                try
                {
                    log.WriteLine(DateTime.Now.ToString("o") + " リストア処理開始");
                    // パスワードファイル作成
                    CreatePasswordFile(setting);

                    using (var launcher = new ApplicationLauncher(Path.Combine(setting.DB_Install_Dir, "bin", "pg_restore.exe")))
                    {
                        launcher.IsConsoleRead = true;
                        launcher.ConsoleMessageReceived += (proc, message, isError) =>
                        {
                            log.WriteLine(message);
                        };
                        launcher.start(sb.ToString());
                        launcher.waitForExit();
                        b = launcher.getExitCode() == 0;
                    }
                    log.WriteLine(DateTime.Now.ToString("o") + " リストア処理終了：" + b);
                }
                finally
                {
                    // パスワードファイル削除
                    DeletePasswordFile();
                }
            }
            // Unlike in backupTable, the log is kept after a successful restore.
            return b;
        }

        public static void CreatePasswordFile(DBSetting setting)
        {
            // Writes one line in the pgpass format, host:port:database:user:password, which libpq
            // matches against each connection. The file goes under the per-user application data
            // folder. PGPASSFILE is set in this process's environment, which child processes such
            // as pg_dump inherit. On Unix-like systems, the file mode is narrowed to owner
            // read/write before the password is written.
            var di = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql"));
            string pgpass = Path.Combine(di.FullName, "pgpass_pgctrl.conf");
            var sw = File.CreateText(pgpass);
            // libpq はこのファイルを既定では読まないので PGPASSFILE で指す（所有者以外が読めるファイルは無視される）
            Environment.SetEnvironmentVariable("PGPASSFILE", pgpass);
            if (Path.DirectorySeparatorChar == '/') new Mono.Unix.UnixFileInfo(pgpass).FileAccessPermissions = Mono.Unix.FileAccessPermissions.UserRead | Mono.Unix.FileAccessPermissions.UserWrite;
            sw.WriteLine(setting.Server + ":" + setting.Port + ":" + setting.Database + ":" + setting.User_id + ":" + setting.planePassword);
            sw.Flush();
            sw.Close();
            sw.Dispose();
        }

        public static void DeletePasswordFile()
        {
            try
            {
                // File.Delete does nothing for an absent file but throws
                // DirectoryNotFoundException when the folder itself is missing; that exception is
                // ignored here, and any other error propagates.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql", "pgpass_pgctrl.conf"));
            }
            catch (DirectoryNotFoundException)
            {
                // ignore
            }
        }
    }
}
