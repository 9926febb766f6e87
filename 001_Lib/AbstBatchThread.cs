/*
 * Runs a subclass's exec on one dedicated background thread, calling init once per thread and then
 * looping until a stop is requested. Two events drive the loop: stopEvent stays signalled once set
 * and ends the loop at its next check, while noticeEvent wakes the thread after exec returns false
 * or throws. Start creates the thread or, if it is alive, only signals noticeEvent. Stop and Kill
 * set stopEvent, and wait and checkStop let exec see that request by throwing InterupptException,
 * which the loop logs before it exits.
 */
using System;
using System.Threading;

namespace Common
{
    /// <summary>
    /// ジョブ専用のスレッドで exec を繰り返す基底。
    /// 開始時に init を1回呼び、exec が true なら直ちに再実行、false なら Notice されるまで待って reset の後に再実行する。
    /// Stop はスレッドの終了を待ち、その後の Start で再開できる
    /// </summary>
    public abstract class AbstBatchThread<T>
    {
        private static readonly ILogger logger = LogManager.GetLogger();

        private readonly object sync = new object();
        /// <summary>
        /// Manual reset, so once Stop or Kill sets it every later check sees the request until
        /// Start clears it for a new thread.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto reset, so several Notice calls made while exec is running collapse into a single
        /// extra pass.
        /// </summary>
        private readonly AutoResetEvent noticeEvent = new AutoResetEvent(false);
        private Thread thread = null;
        /// <summary>
        /// volatile so that IsRnning, read from another thread, sees the worker's latest write.
        /// </summary>
        private volatile bool isRunning = false;

        /// <summary>exec の実行中か</summary>
        public bool IsRnning
        {
            get { return isRunning; }
        }

        /// <summary>true：直ちに再実行する、false：Notice まで待つ</summary>
        protected abstract bool exec(T param);

        protected virtual void init(T param)
        {
        }

        protected virtual void reset(T param)
        {
        }

        public void Start()
        {
            Start(default(T));
        }

        /// <summary>スレッドを開始する（既に動いていれば起こすだけ）</summary>
        public virtual void Start(T param)
        {
            lock (sync)
            {
                // A live thread is only woken and param is ignored here; the running loop keeps
                // the param it was started with.
                if (thread != null && thread.IsAlive)
                {
                    noticeEvent.Set();
                    return;
                }
                // Both events are cleared for the new thread, so a stop request or Notice left
                // over from the previous run neither ends nor wakes the new loop at once.
                stopEvent.Reset();
                noticeEvent.Reset();
                thread = new Thread(() => run(param));
                thread.IsBackground = true;
                thread.Name = GetType().Name;
                thread.Start();
            }
        }

        /// <summary>待機中のスレッドを起こす（実行中なら終了後にもう一度実行する）</summary>
        public virtual void Notice()
        {
            noticeEvent.Set();
        }

        /// <summary>停止を要求し、スレッドの終了を待つ</summary>
        public virtual void Stop()
        {
            Thread current;
            lock (sync)
            {
                stopEvent.Set();
                current = thread;
            }
            // Join runs outside the lock, so Start and Kill calls from other threads are not
            // blocked while the worker finishes its current exec.
            if (current != null) current.Join();
        }

        /// <summary>停止を要求し、スレッドを強制終了する（終了は待たない）</summary>
        public virtual void Kill()
        {
            lock (sync)
            {
                stopEvent.Set();
                if (thread != null) thread.Abort();
            }
        }

        /// <summary>seconds 秒待つ。停止要求があれば InterupptException</summary>
        protected void wait(int seconds)
        {
            // Example: wait(5) blocks for up to 5000 ms; if Stop is called after 2 s, the throw
            // reaches run, which logs it and then leaves the loop.
            if (stopEvent.WaitOne(seconds * 1000)) throw new InterupptException();
        }

        /// <summary>停止要求があれば InterupptException</summary>
        protected void checkStop()
        {
            if (stopEvent.WaitOne(0)) throw new InterupptException();
        }

        private void run(T param)
        {
            WaitHandle[] handles = { stopEvent, noticeEvent };
            bool isNoticed = false;
            try
            {
                // An init failure is only logged; the loop still starts and exec runs.
                init(param);
            }
            catch (Exception e)
            {
                logger.Error(GetType().Name + "の初期化でエラー", e);
            }
            while (!stopEvent.WaitOne(0))
            {
                bool again = false;
                isRunning = true;
                try
                {
                    // reset runs only on a pass that follows a wait, never on the first pass or
                    // after exec returned true.
                    if (isNoticed) reset(param);
                    again = exec(param);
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
                    isRunning = false;
                }
                // WaitAny returns the lowest signalled index, so when stop and notice are both
                // set, index 0 (stop) wins and the loop ends. Example: exec returns false and
                // Notice is called, so index 1 comes back and the next pass runs with isNoticed
                // true.
                if (!again && WaitHandle.WaitAny(handles) == 0) break;
                isNoticed = !again;
            }
        }
    }
}
