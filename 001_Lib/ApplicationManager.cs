/*
 * Keeps a process-wide registry of ApplicationLauncher objects, reached through getInstance.
 * createLauncher records each launcher and prunes the ones that have started and finished. The
 * kill and isExecuting methods take a snapshot of the launchers still executing under the list
 * lock and act on that snapshot.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// 起動した外部プログラムを管理する（createLauncherで作ったランチャーだけが対象）
    /// </summary>
    public class ApplicationManager
    {
        private static readonly ApplicationManager instance = new ApplicationManager();

        private readonly List<ApplicationLauncher> launchers = new List<ApplicationLauncher>();

        private ApplicationManager()
        {
        }

        public static ApplicationManager getInstance()
        {
            return instance;
        }

        public ApplicationLauncher createLauncher(string exe)
        {
            ApplicationLauncher launcher = new ApplicationLauncher(exe);
            lock (launchers)
            {
                // Pruning happens only here, so finished launchers stay listed until the next
                // createLauncher; launchers not yet started are never dropped.
                launchers.RemoveAll(l => l.IsStarted && !l.isExecuting());
                launchers.Add(launcher);
            }
            return launcher;
        }

        public bool isExecuting(int pid)
        {
            return getExecuting(l => l.ProcessId == pid).Count > 0;
        }

        /// <summary>このプロセスIDのプログラムを終了させる</summary>
        public void kill(int pid)
        {
            foreach (ApplicationLauncher launcher in getExecuting(l => l.ProcessId == pid)) launcher.stop();
        }

        /// <summary>このプログラムのプロセスをすべて終了させる</summary>
        public void kill(string exePath)
        {
            string path = ApplicationLauncher.toLocalPath(exePath);
            // The argument goes through toLocalPath and then must equal ExePath exactly, as a
            // case-sensitive string comparison.
            foreach (ApplicationLauncher launcher in getExecuting(l => l.ExePath == path)) launcher.stop();
        }

        private List<ApplicationLauncher> getExecuting(Predicate<ApplicationLauncher> match)
        {
            lock (launchers)
            {
                // A copy is returned so that stop is called on the launchers outside the lock.
                return launchers.FindAll(l => l.isExecuting() && match(l));
            }
        }
    }
}
