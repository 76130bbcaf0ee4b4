/*
 * Runs a form holding one of each idle timer kind so their events can be watched live. Main reads
 * an optional idle interval in seconds. The constructor gives every timer that interval with a
 * warning one second earlier, hooks each event to a handler built by Report, and enables the
 * timers only once the form is shown. The timers live in the form's container, so disposing the
 * form disposes them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using ObriMex.Timers;

namespace IdleDemo
{
    /// <summary>
    /// A form holding the three Windows Forms idle timers. Every IdleWarning, Idle and Resume is
    /// written to standard output and listed on the form.
    /// </summary>
    internal class IdleDemoForm : Form
    {
        private readonly IContainer components = new Container();
        private readonly ListBox eventList = new ListBox { Dock = DockStyle.Fill };

        internal IdleDemoForm(double? idleSeconds)
        {
            Text = "ObriMex.Timers IdleDemo";
            Controls.Add(eventList);

            var idleTimer = new IdleTimer(components);
            var applicationIdleTimer = new ApplicationIdleTimer();
            // The parameterless constructor takes no container, so this timer is added here to be
            // disposed with the form like the other two.
            components.Add(applicationIdleTimer);
            var winFormsTimer = new WinFormsApplicationIdleTimer(components);

            if (idleSeconds.HasValue)
            {
                idleTimer.IdleIntervalInSeconds = idleSeconds.Value;
                // The warning comes one second before idle; for example an argument of 5 gives
                // IdleWarning after 4 s and Idle after 5 s.
                idleTimer.WarningIntervalInSeconds = idleSeconds.Value - 1;
                applicationIdleTimer.IdleIntervalInSeconds = idleSeconds.Value;
                applicationIdleTimer.WarningIntervalInSeconds = idleSeconds.Value - 1;
                winFormsTimer.IdleIntervalInSeconds = idleSeconds.Value;
                winFormsTimer.WarningIntervalInSeconds = idleSeconds.Value - 1;
            }

            idleTimer.IdleWarning += Report("IdleTimer IdleWarning");
            idleTimer.Idle += Report("IdleTimer Idle");
            idleTimer.Resume += Report("IdleTimer Resume");
            applicationIdleTimer.IdleWarning += Report("ApplicationIdleTimer IdleWarning");
            applicationIdleTimer.Idle += Report("ApplicationIdleTimer Idle");
            applicationIdleTimer.Resume += Report("ApplicationIdleTimer Resume");
            winFormsTimer.IdleWarning += Report("WinFormsApplicationIdleTimer IdleWarning");
            winFormsTimer.Idle += Report("WinFormsApplicationIdleTimer Idle");
            winFormsTimer.Resume += Report("WinFormsApplicationIdleTimer Resume");

            // Enabling waits for Shown because the handlers call BeginInvoke, which needs the
            // form's window handle to exist.
            Shown += (sender, e) =>
            {
                idleTimer.Enabled = true;
                applicationIdleTimer.Enabled = true;
                winFormsTimer.Enabled = true;
            };
        }

        // The timers raise their events on their own thread, so the list is filled on the UI thread.
        private EventHandler<EventArgs> Report(string line)
        {
            return (sender, e) =>
            {
                Console.WriteLine(line);
                // BeginInvoke queues the add without making the timer's thread wait for the UI
                // thread.
                BeginInvoke((Action)(() => eventList.Items.Add(line)));
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Usage: IdleDemo [idle interval in seconds]
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            double? idleSeconds = null;
            if (args.Length > 0)
                idleSeconds = double.Parse(args[0], CultureInfo.InvariantCulture);

            // Disposing the form after the message loop ends also disposes the components
            // container, and with it the timers.
            using (var form = new IdleDemoForm(idleSeconds))
                Application.Run(form);
        }
    }
}
