/*
 * Tests the CustomTimer tick loop through a subclass that counts ticks and stops and records the
 * thread each tick ran on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

// X input is global to the display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriMex.Timers.Tests
{
    public class CustomTimerTests
    {
        private class CountingTimer : CustomTimer
        {
            internal int Ticks;
            internal int Stops;
            internal readonly HashSet<int> TickThreads = new HashSet<int>();

            /// <summary>
            /// A 10 ms interval gives about 20 ticks in the 200 ms sleep below, so the bound of 5
            /// leaves room for a slow scheduler.
            /// </summary>
            internal CountingTimer() { Interval = 10; }

            protected override void OnTick(EventArgs e)
            {
                Interlocked.Increment(ref Ticks);
                lock (TickThreads) TickThreads.Add(Thread.CurrentThread.ManagedThreadId);
            }

            protected override void OnStopped(EventArgs e) { Interlocked.Increment(ref Stops); }
        }

        [Fact]
        public void StartTicksRepeatedlyUntilStopThenStopsOnce()
        {
            using (var timer = new CountingTimer())
            {
                timer.Start();
                Thread.Sleep(200);
                Assert.True(timer.Ticks >= 5, "ticks: " + timer.Ticks);

                timer.Stop();
                // The first pause lets a tick already under way finish. After that, the count must
                // stay fixed.
                Thread.Sleep(100);
                int ticks = timer.Ticks;
                Thread.Sleep(100);
                Assert.Equal(ticks, timer.Ticks);
                // OnStopped runs exactly once for a single Stop.
                Assert.Equal(1, timer.Stops);
            }
        }

        [Fact]
        public void EnabledOffAndOnWithinOneIntervalLeavesOneThreadTicking()
        {
            using (var timer = new CountingTimer())
            {
                timer.Enabled = true;
                Thread.Sleep(50);
                timer.Enabled = false;
                timer.Enabled = true;
                Thread.Sleep(100);
                // Thread ids from before the toggle are cleared after a settling pause, so only
                // the following 200 ms count.
                lock (timer.TickThreads) timer.TickThreads.Clear();
                Thread.Sleep(200);
                // A second thread id here would mean the disabled loop kept ticking beside the new
                // one.
                lock (timer.TickThreads) Assert.Single(timer.TickThreads);
            }
        }
    }
}
