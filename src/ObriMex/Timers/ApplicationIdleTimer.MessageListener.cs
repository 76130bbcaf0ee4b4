using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
// Input is counted as activity by the same rule that IdleMessageWindow uses.
using static ObriMex.Timers.WinFormsApplicationIdleTimer.IdleMessageWindow;

namespace ObriMex.Timers
{
    public partial class ApplicationIdleTimer
    {
        /// <summary>
        /// Sees every message of the application's message loop and queues key presses and mouse
        /// button presses as activity of its timer. Messages are never swallowed.
        /// </summary>
        internal class MessageListener : IMessageFilter
        {
            // Timers with input since the last ClearMessageQueue. Filled on the UI thread and
            // emptied on the timers' thread, so every access holds the lock on the queue.
            private static readonly Queue<ApplicationIdleTimer> messageQueue = new Queue<ApplicationIdleTimer>();

            private readonly ApplicationIdleTimer _timer;

            internal MessageListener(ApplicationIdleTimer timer)
            {
                _timer = timer;
                // The filter belongs to the message loop of the thread that creates the listener.
                Application.AddMessageFilter(this);
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (IsUserInput(m.Msg))
                    lock (messageQueue)
                        messageQueue.Enqueue(_timer);
                return false;
            }

            /// <summary>
            /// Hands the queued input on to each timer as one activity and empties the queue.
            /// </summary>
            internal static void ClearMessageQueue()
            {
                ApplicationIdleTimer[] active;
                lock (messageQueue)
                {
                    active = messageQueue.Distinct().ToArray();
                    messageQueue.Clear();
                }
                foreach (ApplicationIdleTimer timer in active)
                    timer.messageListener_MessageReceived();
            }
        }
    }
}
