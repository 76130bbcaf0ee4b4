/*
 * Tests ApplicationIdleTimer against a real form running on its own UI thread, driven by xdotool
 * input, and checks the order of events through EventLog.
 */
using Xunit;

namespace ObriMex.Timers.Tests
{
    public class ApplicationIdleTimerTests
    {
        [Fact]
        public void WarnsThenIdlesOnceAndResumesOnceOnInputToTheForm()
        {
            var log = new EventLog();
            int keysSeenByForm = 0;
            // The timer is built through Invoke so it is created on the form's thread, whose
            // message loop receives the input.
            using (var ui = new UiThread())
            using (var timer = ui.Invoke(() => new ApplicationIdleTimer()))
            {
                timer.IdleInterval = 1500;
                timer.WarningInterval = 1000;
                timer.IdleWarning += log.Record("IdleWarning");
                timer.Idle += log.Record("Idle");
                timer.Resume += log.Record("Resume");
                timer.Enabled = true;
                ui.Form.KeyPress += (sender, e) => keysSeenByForm++;

                log.WaitFor("Idle");
                // Idle time reaches 1000 ms for the warning and 1500 ms for Idle, and the extra
                // 300 ms in WaitFor would catch a second Idle.
                Assert.Equal(new[] { "IdleWarning", "Idle" }, log.Events);

                ui.Input("click 1");
                log.WaitFor("Resume");
                Assert.Equal(new[] { "IdleWarning", "Idle", "Resume" }, log.Events);
                // The bound allows for the 200 ms pause in Input and the 300 ms pause in WaitFor
                // since the click.
                Assert.InRange(timer.GetApplicationIdleTime(), 0, 800);

                // Input before the idle interval restarts the count without a Resume, and the
                // listener lets the key through to the form.
                ui.Input("key a");
                Assert.InRange(timer.GetApplicationIdleTime(), 0, 400);
                Assert.Equal(1, log.Count("Resume"));
                // The filter returned false for the key, so the form still received it.
                Assert.Equal(1, keysSeenByForm);
            }
        }

        [Fact]
        public void IdleIntervalFromTheConstructorBelowTheDefaultWarningStillWarnsFirst()
        {
            var log = new EventLog();
            // 500 ms is below the default warning interval, and the test expects IdleWarning to
            // come before Idle anyway.
            using (var timer = new ApplicationIdleTimer(500))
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
