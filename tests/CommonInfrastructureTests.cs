/*
 * Exercises shared infrastructure through real use: SettingManager saving and reloading a settings
 * file, TimerBase firing on an interval, AbstBatchThread looping and waiting for Notice, and
 * IPCObjectManager publishing an object to a second process. Each timing test subclasses the base
 * type with a small recorder, CountingTimer or LoggingBatch, that counts or logs under locks. The
 * test drives the recorder with real sleeps and then checks the counts or the log order. Timing
 * checks use ranges because ticks depend on thread scheduling. The IPC test needs IpcClient.exe
 * and its Greeter type in the test binaries' folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Common;
using IpcClient;
using Xunit;

namespace Security.Tests
{
    public class CommonInfrastructureTests
    {
        public class TestSetting : XMLFile
        {
            /// <summary>
            /// Both fields start with values and are then changed, so a reload shows whether
            /// changes survive; the negative dictionary key checks that such keys round-trip.
            /// </summary>
            public string Name = "既定";
            public XMLDictionary<int, string> Messages = new XMLDictionary<int, string>();
        }

        [Fact]
        public void SettingSavedAndLoadedAgainKeepsItsValues()
        {
            // A new random folder for each run means no earlier file can be picked up; the finally
            // removes it even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                SettingManager manager = SettingManager.getInstance();
                // The file does not exist yet, and the first load is still expected to return an
                // instance, which the manager then hands back from getSetting.
                TestSetting setting = manager.loadSettingFile<TestSetting>(Path.Combine(dir, "Test.config"));
                Assert.Same(setting, manager.getSetting<TestSetting>());
                setting.Name = "変更後";
                setting.Messages.Add(-4, "空き容量が不足しています");
                manager.saveSettingFile(setting);

                TestSetting loaded = manager.loadSettingFile<TestSetting>(Path.Combine(dir, "Test.config"));
                // Loading again must give a new object and replace the one getSetting returns, so
                // the manager always serves the latest load.
                Assert.NotSame(setting, loaded);
                Assert.Same(loaded, manager.getSetting<TestSetting>());
                Assert.Equal("変更後", loaded.Name);
                Assert.Equal("空き容量が不足しています", loaded.Messages[-4]);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        private class CountingTimer : TimerBase
        {
            /// <summary>
            /// Running is the number of exec calls in progress and MaxRunning its peak, which stays
            /// 1 unless calls overlap; the counters use Interlocked, and the lock only covers the
            /// read-compare-write of MaxRunning.
            /// </summary>
            public int Count, Running, MaxRunning, BusyMilliseconds;

            public void Begin(int intervalMilliseconds)
            {
                // The first tick is due immediately and later ones follow every interval.
                Start(DateTime.Now, TimeSpan.FromMilliseconds(intervalMilliseconds));
            }

            protected override void exec(object state)
            {
                int running = Interlocked.Increment(ref Running);
                lock (this) MaxRunning = Math.Max(MaxRunning, running);
                Interlocked.Increment(ref Count);
                Thread.Sleep(BusyMilliseconds);
                Interlocked.Decrement(ref Running);
            }
        }

        [Fact]
        public void TimerRunsAtIntervalAndAgainAfterStopAndStart()
        {
            var job = new CountingTimer();
            job.Begin(100);
            // With a 100 ms interval, one second allows up to eleven ticks: one at the start and
            // one every 100 ms after it; the range of 3 to 11 absorbs scheduler delays.
            Thread.Sleep(1000);
            job.Stop();
            // The 200 ms pause lets a tick already in flight finish before counting, and the
            // unchanged count after another 300 ms shows that Stop halted the timer.
            Thread.Sleep(200);
            int count = job.Count;
            Assert.InRange(count, 3, 11);
            Thread.Sleep(300);
            Assert.Equal(count, job.Count);

            // The same instance must start again after Dispose and produce new ticks.
            job.Dispose();
            job.Begin(100);
            Thread.Sleep(500);
            job.Stop();
            Assert.True(job.Count > count);
        }

        [Fact]
        public void TimerSkipsTicksWhileBusy()
        {
            // Each exec takes 300 ms against a 50 ms interval. MaxRunning of 1 shows that ticks
            // falling during a run do not start a second exec. At most about four back-to-back
            // runs fit in a second, and a count of 1 to 5 shows ticks are skipped rather than
            // piled up.
            var job = new CountingTimer { BusyMilliseconds = 300 };
            job.Begin(50);
            Thread.Sleep(1000);
            job.Stop();
            Thread.Sleep(400);
            Assert.Equal(1, job.MaxRunning);
            Assert.InRange(job.Count, 1, 5);
        }

        private class LoggingBatch : AbstBatchThread<List<string>>
        {
            /// <summary>
            /// The flag is written by the test thread and read by the batch thread, so it is
            /// volatile.
            /// </summary>
            public volatile bool Slow;

            protected override void init(List<string> log)
            {
                add(log, "init");
            }

            protected override void reset(List<string> log)
            {
                add(log, "reset");
            }

            // 初回は true（直ちに再実行）、以後は false（Notice まで待つ）
            protected override bool exec(List<string> log)
            {
                // Each step is appended under the log's lock because the test thread reads the
                // same list while the batch runs.
                add(log, "exec");
                if (Slow)
                {
                    // In the slow path Stop arrives during the sleep. The expected log ends with
                    // done, so the run finishes its sleep, and no line after wait(30) is reached
                    // once Stop has been called.
                    Thread.Sleep(300);
                    add(log, "done");
                    wait(30);
                    add(log, "not interrupted");
                }
                // For a given log, the first exec leaves init,exec, which is 2 entries, so it
                // returns true and runs again at once. The second exec makes 3 entries, and later
                // calls only add more, so each later call returns false and the thread waits for
                // Notice.
                lock (log) return log.Count == 2;
            }

            private static void add(List<string> log, string entry)
            {
                lock (log) log.Add(entry);
            }
        }

        private static string joined(List<string> log)
        {
            lock (log) return string.Join(",", log);
        }

        private static void waitUntil(Func<bool> condition)
        {
            // Polls every 20 ms for up to five seconds, then asserts once more so a timeout fails
            // with the condition still false.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void BatchSleepsAfterFalseRunsOnNoticeAndStopWaits()
        {
            var job = new LoggingBatch();
            var log = new List<string>();
            job.Start(log);
            // Two execs without a Notice show that the true result re-ran at once; after 300 ms
            // with no change, the false result has left the thread idle.
            waitUntil(() => joined(log) == "init,exec,exec");
            Thread.Sleep(300);
            Assert.Equal("init,exec,exec", joined(log));

            job.Notice();
            // Notice wakes the thread, and reset is logged before the next exec.
            waitUntil(() => joined(log) == "init,exec,exec,reset,exec");

            job.Slow = true;
            job.Notice();
            // Waiting for IsRnning makes Stop land inside the slow run. Stop must return within
            // five seconds, and the log must then end at done.
            waitUntil(() => job.IsRnning);
            Stopwatch watch = Stopwatch.StartNew();
            job.Stop();
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
            Assert.Equal("init,exec,exec,reset,exec,reset,exec,done", joined(log));
            Assert.False(job.IsRnning);

            // After Stop, starting with a new log must run init and exec again from the beginning.
            var again = new List<string>();
            job.Slow = false;
            job.Start(again);
            waitUntil(() => joined(again).StartsWith("init,exec"));
            job.Stop();
        }

        [Fact]
        public void PublishedObjectIsCalledFromSecondProcess()
        {
            var lines = new List<string>();
            using (IPCObjectManager ipc = IPCObjectManager.getServerInstance())
            using (var client = new ApplicationLauncher(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IpcClient.exe")))
            {
                // The server publishes Greeter and passes its Uri to the client process, which
                // calls hello and prints the result. hello appends the id of the process it runs
                // in, so a single line with this test process's id shows the call ran here.
                Uri uri = ipc.setObject(new Greeter());
                client.IsConsoleRead = true;
                client.ConsoleMessageReceived += (proc, message, isError) => { lock (lines) lines.Add(message); };
                client.start(uri.AbsoluteUri);
                client.waitForExit();
                // The client must exit with 0, and exactly one output line must have been
                // captured.
                Assert.Equal(0, client.getExitCode());
            }
            Assert.Equal(new[] { "client@" + Process.GetCurrentProcess().Id }, lines);
        }
    }
}
