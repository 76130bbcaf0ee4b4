using System;
using System.ComponentModel;
using System.Threading;
using Interop;

namespace ObriMex.Timers
{
    /// <summary>
    /// A thread based timer that when started, continuously run an internal thread and invoke a Tick event
    /// based on the Interval property until Stop is called.
    /// </summary>
    [ToolboxItem(false)]
    public class CustomTimer : Component
    {
        private static string unlockKey;

        /// <summary>
        /// Gets or sets the unlock key.
        /// </summary>
        [Browsable(false)]
        public static string UnlockKey
        {
            get { return unlockKey; }
            set { unlockKey = value; }
        }

        /// <summary>
        /// The static constructor runs once per AppDomain, before the first instance or static
        /// member of CustomTimer or a subclass is used, so the notices appear at most once per
        /// process domain.
        /// </summary>
        static CustomTimer()
        {
            ShowStartupNotice();
        }

        // Shows the startup notices when not running inside the designer.
        private static void ShowStartupNotice()
        {
            // Outside the designer each notice is a modal message box that blocks the calling
            // thread until dismissed. The designer host skips them so the form editor does not
            // stall.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                NativeMethods.ShowMessage("<notice text 1>");
                NativeMethods.ShowMessage("<notice text 2>");
            }
        }
    
        // Component | Designer
        private System.ComponentModel.Container components = null;
        // Indicates whether the timer is enabled or not
        protected bool _enabled = false;
        // Internal thread used to continuously check and reset the idle time
        private System.Threading.Thread thrTicker = null;
        // The time interval when the Tick event will be invoked
        private int _interval = 100; // milliseconds
        // Synchronization
        private static readonly object syncLock = new object();

        /// <summary>
        /// Enables or disables the timer.
        /// </summary>
        [Description("Enables or disables the timer.")]
        public bool Enabled
        {
            get { return _enabled; }
            // Going through SetEnabled lets subclasses act on the change. The guard there means
            // setting the same value twice neither starts a second thread nor stops twice.
            set { SetEnabled(value); }
        }

        /// <summary>
        /// Sets whether the timer is enabled or disabled.
        /// </summary>
        /// <param name="value">Whether the timer is enabled or disabled.</param>
        protected virtual void SetEnabled(bool value)
        {
            if (value != _enabled)
            {
                _enabled = value;
                if (value)
                    Start();
                else
                    Stop();
            }
        }

        /// <summary>
        /// Gets the time interval when the Tick event will be invoked.
        /// </summary>
        protected int Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }

        /// <summary>
        /// Raised when the timer interval has elapsed.
        /// </summary>
        protected event EventHandler<EventArgs> Tick;

        /// <summary>
        /// Raised when the timer is stopped.
        /// </summary>
        protected event EventHandler<EventArgs> Stopped;

        /// <summary>
        /// Initializes the CustomTimer class.
        /// </summary>
        public CustomTimer()
        {
            Init();
        }

        /// <summary>
        /// Initializes the CustomTimer class.
        /// </summary>
        /// <param name="container">Container to hold the new instance.</param>
        public CustomTimer(IContainer container)
        {
            if (container != null)
                container.Add(this);

            Init();
        }

        /// <summary>
        /// Initializes the CustomTimer class.
        /// </summary>
        /// <param name="enabled">Whether the timer is enabled or disabled.</param>
        /// <param name="interval">The time interval when the Tick event will be invoked.</param>
        public CustomTimer(bool enabled, int interval)
        {
            Init();
            // Only the flag is set here. No thread is started, so a timer built with enabled true
            // does not tick until Start is called or Enabled is changed.
            _enabled = enabled;
            _interval = interval;
        }

        /// <summary>
        /// Initializes the CustomTimer class.
        /// </summary>
        /// <param name="enabled">Whether the timer is enabled or disabled.</param>
        public CustomTimer(bool enabled)
        {
            Init();
            _enabled = enabled;
        }

        /// <summary>
        /// Initializes the CustomTimer class.
        /// </summary>
        /// <param name="interval">The time interval when the Tick event will be invoked.</param>
        public CustomTimer(int interval)
        {
            Init();
            _interval = interval;
        }

        /// <summary>
        /// Release the unmanaged object.
        /// </summary>
        /// <param name="disposing">false if only called by Finalize destructor.</param>
        protected override void Dispose(bool disposing)
        {
            // Component
            if (disposing && components != null) {
                components.Dispose();
            }

            // User-Code
            _enabled = false;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required for designer support.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Start the timer.
        /// </summary>
        public void Start()
        {
            if (!searchKey())
                return;
            // The flag is set before the thread starts because the worker loop exits at once if it
            // sees false.
            _enabled = true;

            try
            {
                // Each call creates a new thread and overwrites thrTicker. The background flag
                // keeps the thread from holding the process open at exit.
                var threadDelegate = new ThreadStart(ThrTicker_Run);
                thrTicker = new Thread(threadDelegate);
                thrTicker.IsBackground = true;
                thrTicker.Name = "ObriMex.Timers.CustomTimer Ticker";
                thrTicker.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stop the timer.
        /// </summary>
        public void Stop()
        {
            // This only clears the flag. The worker notices it after its current sleep, so up to
            // one Interval can pass before it leaves the loop and OnStopped runs on the worker
            // thread.
            _enabled = false;
        }

        /// <summary>
        /// Initialise the CustomTimer class.
        /// Called by all constructors.
        /// </summary>
        private void Init()
        {
            # region    // Required by designer
            InitializeComponent();
            /* Keep InitializeComponents as last method
             * call during initialization
             */
            # endregion case: InitializeComponent
        }

        /// <summary>
        /// Raises the Tick event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>
        protected virtual void OnTick(EventArgs e)
        {
            if (Tick != null)
                Tick(this, e);
        }

        /// <summary>
        /// Raises the Stopped event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>
        protected virtual void OnStopped(EventArgs e)
        {
            if (Stopped != null)
                Stopped(this, e);
        }


        private void ThrTicker_Run()
        {
            while (_enabled && thrTicker == Thread.CurrentThread)
            {
                try
                {
                    // Tick, Stopped and the subclass events are raised on this background thread.
                    // Handlers that touch Windows Forms controls must marshal to the UI thread.
                    System.Threading.Thread.Sleep(_interval);
                    // The flag and the thread are checked again after sleeping so that a Stop, or a
                    // Start that replaced this thread, during the sleep produces no further Tick.
                    if (!_enabled || thrTicker != Thread.CurrentThread)
                        continue;

                    // syncLock is static, so ticks from every timer instance in the process run
                    // one at a time, and a slow handler delays all of them.
                    lock (syncLock)
                        OnTick(new EventArgs());
                }
                catch
                {
                }
            }
            OnStopped(new EventArgs());
        }

        private static bool searchKey()
        {
            return true;
        }


    }
}
