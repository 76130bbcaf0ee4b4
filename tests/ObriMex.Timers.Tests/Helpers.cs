using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ObriMex.Timers.Tests
{
    /// <summary>
    /// Records the timers' events by name, in the order they arrive on the timer's thread.
    /// </summary>
    internal class EventLog
    {
        private readonly List<string> events = new List<string>();

        internal EventHandler<EventArgs> Record(string name)
        {
            return (sender, e) => { lock (events) events.Add(name); };
        }

        internal string[] Events
        {
            get { lock (events) return events.ToArray(); }
        }

        internal int Count(string name)
        {
            return Array.FindAll(Events, e => e == name).Length;
        }

        /// <summary>
        /// Waits until the event has been raised the given number of times, then a little longer
        /// for any repeat.
        /// </summary>
        internal void WaitFor(string name, int count = 1)
        {
            var clock = Stopwatch.StartNew();
            while (Count(name) < count && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// A shown Form whose message loop runs on a thread of its own, as a program's UI thread.
    /// </summary>
    internal sealed class UiThread : IDisposable
    {
        private readonly Thread thread;
        private readonly ManualResetEvent shown = new ManualResetEvent(false);

        internal Form Form { get; private set; }

        internal UiThread()
        {
            thread = new Thread(() =>
            {
                Form = new Form { Text = "ObriMex.Timers.Tests", Width = 300, Height = 200 };
                Form.Shown += (sender, e) => shown.Set();
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!shown.WaitOne(10000))
                throw new TimeoutException("the form was not shown");
        }

        internal T Invoke<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        /// <summary>
        /// Real input through the X server with xdotool, with the pointer on the form.
        /// </summary>
        internal void Input(string action)
        {
            long window = Invoke(() => Form.Handle.ToInt64());
            Xdotool("mousemove --window " + window + " 100 80 " + action);
        }

        public void Dispose()
        {
            Form.BeginInvoke((Action)Form.Close);
            thread.Join(10000);
        }

        internal static void Xdotool(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
                process.WaitForExit();
            Thread.Sleep(200);
        }
    }
}
