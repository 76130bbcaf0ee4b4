/*
 * Tests IdleTimer on the system-wide idle time. Its xdotool input goes to the display rather than
 * to a window, so no form is needed.
 */
using System.Threading;
using Xunit;

namespace ObriMex.Timers.Tests
{
    public class IdleTimerTests
    {
        [Fact]
        public void WarnsThenIdlesOnceAndResumesOnceOnRealInput()
        {
            var log = new EventLog();
            using (var timer = new IdleTimer())
            {
                timer.IdleInterval = 1500;
                timer.WarningInterval = 1000;
                timer.IdleWarning += log.Record("IdleWarning");
                timer.Idle += log.Record("Idle");
                timer.Resume += log.Record("Resume");
                timer.Enabled = true;

                log.WaitFor("Idle");
                Assert.Equal(new[] { "IdleWarning", "Idle" }, log.Events);

                // The relative move and click are real input anywhere on the display, and the
                // timer should see them and raise Resume once.
                UiThread.Xdotool("mousemove_relative 5 5 click 1");
                log.WaitFor("Resume");
                Assert.Equal(new[] { "IdleWarning", "Idle", "Resume" }, log.Events);
            }
        }

        [Fact]
        public void IdlesBesideOtherTimersThatHoldTheTickAtTheSameMoment()
        {
            var log = new EventLog();
            // Both WinForms timers share the IdleTimer's 2000 ms idle and 1000 ms warning
            // intervals and are enabled just after it, so their ticks fall at nearly the same
            // moments. The IdleTimer must still raise Idle exactly once.
            using (var first = new WinFormsApplicationIdleTimer(2000))
            using (var second = new WinFormsApplicationIdleTimer(2000))
            using (var timer = new IdleTimer(2000))
            {
                first.WarningInterval = second.WarningInterval = timer.WarningInterval = 1000;
                timer.Idle += log.Record("Idle");
                timer.Enabled = true;
                first.Enabled = true;
                second.Enabled = true;

                log.WaitFor("Idle");
                Assert.Equal(1, log.Count("Idle"));
            }
        }

        [Fact]
        public void ResetCountsAsInputInTheRelativeIdleTime()
        {
            using (var timer = new IdleTimer())
            {
                Thread.Sleep(300);
                timer.ResetSystemIdleTime();
                // The reset leaves the system count alone, so the 300 ms without input still
                // shows, while the relative time restarts near zero.
                Assert.InRange(IdleTimer.GetSystemIdleTime(), 300, int.MaxValue);
                Assert.InRange(timer.GetRelativeSystemIdleTime(), 0, 100);
            }
        }

        [Fact]
        public void WarningIntervalAboveIdleIntervalIsIgnored()
        {
            using (var timer = new IdleTimer())
            {
                timer.IdleInterval = 1000;
                timer.WarningInterval = 1500;
                timer.WarningIntervalInSeconds = 2;
                // Both 1500 ms and 2 s exceed the 1000 ms idle interval, so the timer keeps 4000
                // ms, the warning interval it already had.
                Assert.Equal(4000, timer.WarningInterval);
            }
        }
    }
}
