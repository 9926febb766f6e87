/*
 * Finds every running process whose main module file matches a given path, comparing
 * case-insensitively. Processes whose module cannot be read because of access denial, and the
 * system processes with IDs 0 and 4, are skipped. Any other Win32Exception stops the search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Bravolia.Audit
{
    /// <summary>
    /// Process を操作するユーティリティ
    /// </summary>
    public static class ProcessUtil
    {
        /// <summary>
        /// 絶対パスを指定して，プロセス群を取得する
        /// </summary>
        /// <param name="modPath">モジュールのパス</param>
        /// <returns>プロセスのリスト</returns>
        public static List<Process> getProcByPath(string modPath) {
            List<Process> result = new List<Process>();
            foreach (Process proc in Process.GetProcesses())
            {
                try
                {
                    // Paths are compared after ToLower on both sides, with no path normalization,
                    // so equivalent paths written differently do not match. The returned Process
                    // objects belong to the caller to dispose.
                    if (proc.MainModule.FileName.ToLower().Equals(modPath.ToLower()))
                    {
                        result.Add(proc);
                    }
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    // IDs 0 and 4 always refuse MainModule and are skipped. Error 5 (access
                    // denied) is skipped for any process. Only Win32Exception is handled here;
                    // other exceptions reach the caller.
                    switch (proc.Id)
                    {
                        case 0: //System Idle Process の場合
                        case 4: //System Process       の場合
                            continue;
                    }
                    switch (e.NativeErrorCode) {
                        case 5: //アクセス権なし
                            continue;
                    }
                    throw;
                }
            }
            return result;
        }
    }
}
