/*
 * Watches the Security log for new records during a bounded period and counts them. exec blocks on
 * resetEv until the deadline, and ends early only through cancellation of tokenSource. The event
 * handler cancels it when the count passes the limit. When a remote object is given, a polling
 * thread cancels it once check() returns false or remoting fails. Cancellation reaches the caller
 * as OperationCanceledException from exec.
 */
using System;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics;
using System.Runtime.Remoting;

using Common;
using Common.eventlog;
using Bravolia.Audit;

namespace EventSurveillant
{
    public class ShareSurveillance : IDisposable
    {
        private static ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// Counts records written during watching, including those after the limit was passed.
        /// </summary>
        public int Count { get; private set; }

        public ShareSurveillance() : this(null) { }

        ESVRemoteObject svrObj = null;
        ManualResetEventSlim resetEv = null;
        CancellationTokenSource tokenSource = new CancellationTokenSource();
        int _limitCount = 0;

        public ShareSurveillance(ESVRemoteObject remoteObj)
        {
            this.svrObj = remoteObj;
            this.resetEv = new ManualResetEventSlim();
            this.Count = 0;
        }

        public void Dispose()
        {
            this.resetEv.Dispose();
            this.tokenSource.Dispose();
        }

        public void exec(DateTime limitSpan, int limitCount)
        {
            using (EventLogWatcher watcher = new EventLogWatcher("Security"))
            {
                this._limitCount = limitCount;
                // A deadline already in the past gives a negative span. The wait below clamps it
                // to zero and returns at once.
                TimeSpan suspendSpan = limitSpan - DateTime.Now;

                logger.DebugFormat("監視開始 終了予定：{0}", limitSpan);

                if (this.svrObj != null)
                {
                    logger.DebugFormat("監視の開始通知");
                    // The start notice is sent before the watcher is enabled, so the remote side
                    // hears of the start even when watching cannot begin.
                    this.svrObj.StartSurveillant((long)Process.GetCurrentProcess().Id);
                    logger.DebugFormat("監視の開始通知完了");
                }
                // 監視を始められなくても開始は通知する（エージェントは通知まで前回のプロセスを待たせる）
                watcher.Enabled = true;
                watcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(EventLogEntryWritten);

                // Polls check() once per second and cancels the token when it returns false or
                // throws RemotingException.
                Thread forceStop = new Thread(new ThreadStart(() => {
                    try
                    {
                        while (this.svrObj.check()) { Thread.Sleep(1000); }
                    }
                    catch (RemotingException ex) { logger.Error("中断チェックでエラー", ex); }
                    tokenSource.Cancel();
                }));
                // The thread is started only with a remote object, because it calls svrObj.check()
                // without a null test.
                if (this.svrObj != null) forceStop.Start();
                try
                {
                    // Returns at the deadline, or throws OperationCanceledException once
                    // tokenSource is cancelled.
                    resetEv.Wait(suspendSpan > TimeSpan.Zero ? suspendSpan : TimeSpan.Zero, tokenSource.Token);
                }
                finally
                {
                    try
                    {
                        forceStop.Abort();
                    }
                    catch (Exception) { }
                }
            }
        }

        private void EventLogEntryWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                if (e.EventException != null) logger.Warn("EventException出力", e.EventException);
                Count++;
                // The test is strictly greater. With a limit of 10000, the 10001st event cancels
                // the wait.
                if (Count > this._limitCount)
                {
                    tokenSource.Cancel();
                }

                // The record is disposed right away; only its occurrence is counted.
                e.EventRecord.Dispose();
            }
            catch (Exception ex)
            {
                logger.Warn("イベントログ監視処理中に予期しないエラーが発生しました", ex);
            }
        }

    }
}
