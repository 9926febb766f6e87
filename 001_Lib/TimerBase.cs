/*
 * Forms the base for periodic jobs on a System.Threading.Timer, which calls onTimer on a pool
 * thread. Start builds the timer once and reschedules it. Stop disposes the timer and raises
 * isInterrupted, which keeps onTimer from starting exec and lets a running exec stop through
 * checkInterrupt. isExecuting is swapped with Interlocked, so a tick that fires while exec is
 * still running returns at once.
 */
using System;
using System.Threading;

namespace Common
{
    /// <summary>
    /// 定期実行ジョブの基底（System.Threading.Timer）。
    /// exec の例外はすべてここで記録し、前回の exec が終わっていない間の回は飛ばす。
    /// Stop・Dispose の後も Start で再開できる
    /// </summary>
    public abstract class TimerBase : IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger();

        private readonly object sync = new object();
        private Timer timer = null;
        /// <summary>
        /// volatile so that a flag set by Stop is seen by an exec running on a pool thread.
        /// </summary>
        private volatile bool isInterrupted = false;
        /// <summary>
        /// 0 means idle and 1 means running; it is an int because Interlocked works on int, not
        /// bool.
        /// </summary>
        private int isExecuting = 0;

        protected TimerBase()
        {
        }

        protected abstract void exec(object state);

        /// <summary>first に初回、以後 interval ごとに実行する</summary>
        protected void Start(DateTime first, TimeSpan interval)
        {
            lock (sync)
            {
                // Clearing the flag before rescheduling lets a job that was stopped earlier run
                // again.
                isInterrupted = false;
                if (timer == null) timer = new Timer(onTimer);
                timer.Change(getDueTime(first), interval);
            }
        }

        /// <summary>毎日 hour:minute に実行する</summary>
        protected void Start(int hour, int minute)
        {
            Start(getNextTime(hour, minute), TimeSpan.FromDays(1));
        }

        /// <summary>実行中のスケジュールを変更する（停止中は何もしない）</summary>
        public void Change(DateTime first, TimeSpan interval)
        {
            lock (sync)
            {
                if (timer != null) timer.Change(getDueTime(first), interval);
            }
        }

        public void Change(int hour, int minute)
        {
            Change(getNextTime(hour, minute), TimeSpan.FromDays(1));
        }

        /// <summary>スケジュールを止め、実行中の exec には checkInterrupt で中断を知らせる（終了は待たない）</summary>
        public virtual void Stop()
        {
            lock (sync)
            {
                isInterrupted = true;
                // Dispose does not wait for a tick in progress; isInterrupted keeps a tick that is
                // already queued from starting exec.
                if (timer != null) timer.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>停止要求があれば InterupptException</summary>
        protected void checkInterrupt()
        {
            if (isInterrupted) throw new InterupptException();
        }

        private void onTimer(object state)
        {
            // Only the thread that changes 0 to 1 runs exec. Other ticks skip this turn and are
            // not replayed.
            if (Interlocked.CompareExchange(ref isExecuting, 1, 0) != 0) return;
            try
            {
                if (!isInterrupted) exec(state);
            }
            catch (InterupptException)
            {
                logger.Debug(GetType().Name + "の処理を中断しました");
            }
            catch (Exception e)
            {
                logger.Error(GetType().Name + "の処理でエラー", e);
            }
            finally
            {
                Interlocked.Exchange(ref isExecuting, 0);
            }
        }

        private static TimeSpan getDueTime(DateTime first)
        {
            TimeSpan due = first - DateTime.Now;
            // A first time already in the past gives zero, so the first run happens right away.
            return due < TimeSpan.Zero ? TimeSpan.Zero : due;
        }

        private static DateTime getNextTime(int hour, int minute)
        {
            DateTime next = DateTime.Today.AddHours(hour).AddMinutes(minute);
            // Example: at 10:30, (9, 0) gives 9:00 tomorrow and (11, 0) gives 11:00 today; a time
            // equal to now also moves to tomorrow.
            return next > DateTime.Now ? next : next.AddDays(1);
        }
    }
}
