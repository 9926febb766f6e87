/*
 * Collects notification entries for the restoration jobs in four WarnObstacleManager instances and
 * sends them through complete. Each add uses a fixed code: -1 for damage, 10 and -10 for the drop
 * result, and 100 and -100 per table, keyed by the table number. complete sends each manager's
 * mail for the period from start to now and then clears it, so an entry is reported only once.
 * Count is the retry counter used by DropAllPgrn, and init resets it.
 */
using System;
using Bravolia.Audit;

namespace AgentService.Restoration
{
    public class RestorationParam
    {
        private WarnObstacleManager dbError = new WarnObstacleManager(
            WarnObstacleJobType.DBDamageError);
        private WarnObstacleManager clearAll = new WarnObstacleManager(
            WarnObstacleJobType.RestorationInit);
        private WarnObstacleManager successRI = new WarnObstacleManager(
            WarnObstacleJobType.RestorationReIndex);
        /// <summary>
        /// Same job type as successRI, but a separate instance, so failures and successes are
        /// collected and sent apart.
        /// </summary>
        private WarnObstacleManager errorRI = new WarnObstacleManager(
            WarnObstacleJobType.RestorationReIndex);

        public DateTime? start = null;
        public int Count { get; set; }
        public void init()
        {
            Count = 0;
        }

        public void addDetectDBDamageError(string msg)
        {
            dbError.add(-1, "", msg);
        }

        public void AllIndexRestoration()
        {
            // Removes the -1 damage entry added by addDetectDBDamageError.
            dbError.delete(-1, "");
        }

        public void addDropIndexSuccess(string msg)
        {
            clearAll.add(10, "", msg);
        }

        public void addIndexDropError(string msg)
        {
            clearAll.add(-10, "", msg);
        }

        public void addCreateIndexError(int table_number, string msg)
        {
            errorRI.add(-100, table_number.ToString(), msg);
        }

        public void addCreateIndexSuccess(int table_number)
        {
            successRI.add(100, table_number.ToString(), "");
        }

        public void complete()
        {
            // start may still be null when no caller stamped it.
            DateTime? end = DateTime.Now;
            dbError.sendMail(start, end);
            clearAll.sendMail(start, end);
            successRI.sendMail(start, end);
            errorRI.sendMail(start, end);
            // Clearing after sending keeps the next complete() from sending the same entries
            // again.
            dbError.init();
            clearAll.init();
            successRI.init();
            errorRI.init();
        }
    }
}
