/*
 * Tests WinFormsApplicationIdleTimer both on a form's UI thread and without one. The tests check
 * the order of warning and Idle, and that a reset arms both events again.
 */
using Xunit;

namespace ObriMex.Timers.Tests
{
    public class WinFormsApplicationIdleTimerTests
    {
        [Fact]
        public void WarnsThenIdlesOnceAndResetReArmsBoth()
        {
            var log = new EventLog();
            using (var ui = new UiThread())
            using (var timer = ui.Invoke(() => new WinFormsApplicationIdleTimer()))
            {
                timer.IdleInterval = 1000;
                // The warning comes after 500 ms of idle time and Idle after 1000 ms.
                timer.WarningInterval = 500;
                timer.IdleWarning += log.Record("IdleWarning");
                timer.Idle += log.Record("Idle");
                timer.Enabled = true;

                log.WaitFor("Idle");
                Assert.Equal(new[] { "IdleWarning", "Idle" }, log.Events);

                // After the reset both events are expected again, so the log grows to four
                // entries.
                timer.ResetApplicationIdleTime();
                Assert.InRange(timer.GetApplicationIdleTime(), 0, 100);
                log.WaitFor("Idle", 2);
                Assert.Equal(new[] { "IdleWarning", "Idle", "IdleWarning", "Idle" }, log.Events);
            }
        }

        [Fact]
        public void IdleIntervalFromTheConstructorBelowTheDefaultWarningStillWarnsFirst()
        {
            var log = new EventLog();
            // The timer is built on the test thread with no UiThread. 500 ms is below the default
            // warning interval, yet IdleWarning must still come first.
            using (var timer = new WinFormsApplicationIdleTimer(500))
            {
                timer.IdleWarning += log.Record("IdleWarning");
                timer.Idle += log.Record("Idle");
                timer.Enabled = true;

                log.WaitFor("Idle");
                Assert.Equal(new[] { "IdleWarning", "Idle" }, log.Events);
            }
        }
    }
}
