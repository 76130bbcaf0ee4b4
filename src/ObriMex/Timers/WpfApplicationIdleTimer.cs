using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading;

namespace ObriMex.Timers
{
    /// <summary>
    /// Defines a Timer component which monitors keyboard and mouse activities and fires the Idle event
    /// when the keyboard and mouse are not moved for a period of time defined by the IdleInterval property in milliseconds.
    /// This component should be used for WPF application only and it has the same functionality as ApplicationIdleTimer.
    /// </summary>
    [ToolboxItem(true)]
    public class WpfApplicationIdleTimer : CustomTimer
    {
        HwndSource messageSourceManager;

        private readonly int defaultInterval;
        private int idleInterval = 5000;
        private int warningInterval = 4000;
        private volatile bool hasIdled = false;
        private volatile bool hasIdleWarning = false;
        private DateTime applicationIdleTimeStart = DateTime.Now;


        /// <summary>
        /// Gets/sets the time interval of idle in milliseconds. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in milliseconds. When this interval of idle is expired then the Idle event is fired.")]
        public int IdleInterval
        {
            get
            {
                return idleInterval;
            }
            set
            {
                // Setting the same value does nothing and leaves the running idle count alone.
                if (value != idleInterval)
                {
                    // Changing the idle interval restarts the idle count and clears both the
                    // warning and idle flags, so neither event fires for the old interval.
                    idleInterval = value;
                    ResetApplicationIdleTime();
                }
            }
        }


        /// <summary>
        /// Gets/sets the time interval of idle in seconds. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in seconds. When this interval of idle is expired then the Idle event is fired.")]
        public double IdleIntervalInSeconds
        {
            get
            {
                return idleInterval / 1000.0;
            }
            set
            {
                // Negative seconds are ignored. The fraction is truncated, so 2.5 s gives 2500 ms
                // and 0.0005 s gives 0, which turns idle detection off in OnTick.
                if (value >= 0)
                {
                    idleInterval = (int)(value * 1000);
                    this.ResetApplicationIdleTime();
                }
            }
        }
        /// <summary>
        /// Gets/sets the time interval of idle in minutes. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in minutes. When this interval of idle is expired then the Idle event is fired.")]
        public double IdleIntervalInMinutes
        {
            get
            {
                return idleInterval / 60000.0;
            }
            set
            {
                // Negative minutes are ignored. 1.5 min gives 90000 ms. Values above about 35791
                // minutes overflow the int cast.
                if (value >= 0)
                {
                    idleInterval = (int)(value * 60000);
                    this.ResetApplicationIdleTime();
                }
            }
        }

        /// <summary>
        /// Gets/sets the time interval before application-wide idle in milliseconds. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before application-wide idle in milliseconds. When this interval is expired then the IdleWarning event is fired.")]
        public int WarningInterval
        {
            get
            {
                return warningInterval;
            }
            set
            {
                // A warning longer than the idle interval is silently rejected. The check is only
                // made here, so lowering IdleInterval later can leave the warning above it.
                if ((value != warningInterval) && (value <= idleInterval))
                {
                    warningInterval = value;
                }
            }
        }

        /// <summary>
        /// Gets/sets the time interval before idle in seconds. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in seconds. When this interval is expired then the IdleWarning event is fired.")]
        public double WarningIntervalInSeconds
        {
            get
            {
                return warningInterval / 1000.0;
            }
            set
            {
                if (value >= 0)
                {
                    int newValue = (int)(value * 1000);
                    // The warning must not exceed the idle interval, or the setter keeps the old
                    // value. With IdleInterval 5000, 4.5 s is accepted and 6 s is ignored.
                    if (newValue <= idleInterval)
                    {
                        warningInterval = newValue;
                    }
                }
            }
        }
        /// <summary>
        /// Gets/sets the time interval before idle in minutes. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in minutes. When this interval is expired then the IdleWarning event is fired.")]
        public double WarningIntervalInMinutes
        {
            get
            {
                return warningInterval / 60000.0;
            }
            set
            {
                if (value >= 0)
                {
                    int newValue = (int)(value * 60000);
                    if (newValue <= idleInterval)
                    {
                        warningInterval = newValue;
                    }
                }
            }
        }


        /// <summary>
        /// Occurs when IdleInterval is expired.
        /// </summary>
        [Description("Occurs when IdleInterval is expired.")]
        public event EventHandler<EventArgs> Idle;

        /// <summary>
        /// Occurs after the idle time interval is expired and the idle time counter is reset due to user intervention.
        /// </summary>
        [Description("Occurs after the idle time interval is expired and the idle time counter is reset due to user intervention.")]
        public event EventHandler<EventArgs> Resume;

        /// <summary>
        /// Occurs before IdleInterval is expired. The interval is set by WarningInterval property.
        /// </summary>
        [Description("Occurs before IdleInterval is expired. The interval is set by WarningInterval property.")]
        public event EventHandler<EventArgs> IdleWarning;

        public WpfApplicationIdleTimer()
        {
            // The tick period is 45 ms and is also reused as the sleep after Idle fires. Activity
            // is detected by handlers, and this period only sets how quickly the warning and idle
            // checks react.
            this.defaultInterval = 45;
            this.Interval = this.defaultInterval;
        }

        public WpfApplicationIdleTimer(int idleInterval)
        {
            this.defaultInterval = 45;
            // This constructor stores the value without going through IdleInterval, so the idle
            // count starts from construction time.
            this.idleInterval = idleInterval;
            this.warningInterval = Math.Min(this.warningInterval, idleInterval);
            this.Interval = this.defaultInterval;
        }

        protected override void SetEnabled(bool value)
        {
            // Only a real change of Enabled restarts the idle count, so enabling measures idle
            // time from that moment rather than from construction.
            if (value != this._enabled)
            {
                this.ResetApplicationIdleTime();
            }
            base.SetEnabled(value);
        }

        /// <summary>
        /// Gets the time interval of idle in milliseconds from the time the Enabled property is set to true or the last user activity
        /// (keydown or mousedown) recorded by the timer.
        /// This method is not effected by the Interval property.
        /// </summary>
        /// <returns></returns>
        public int GetApplicationIdleTime()
        {
            try
            {
                // This uses local wall-clock time, so a clock change or a daylight-saving shift
                // moves the result. Going back makes it negative, so neither event fires until the
                // clock catches up.
                DateTime applicationIdleTimeEnd = DateTime.Now;
                TimeSpan duration = applicationIdleTimeEnd.Subtract(this.applicationIdleTimeStart);
                return (int)duration.TotalMilliseconds;
            }
            catch (Exception)
            {
                // If the span cannot be converted, the count restarts and 0 is returned rather
                // than throwing from a tick or an input handler.
                this.applicationIdleTimeStart = DateTime.Now;
                return 0;
            }
        }

        /// <summary>
        /// Resets the application idle time to zero.
        /// </summary>
        public void ResetApplicationIdleTime()
        {
            this.applicationIdleTimeStart = DateTime.Now;
            hasIdled = false;
            hasIdleWarning = false;
        }

        internal void HandleUserActivity()
        {
            // Resume fires only if the timer was enabled and the idle interval had already been
            // reached, which is when Idle would have fired. Activity before that only restarts the
            // count.
            if (this.Enabled && (this.IdleInterval > 0))	//reset idle status
            {
                if (this.IdleInterval <= this.GetApplicationIdleTime()) //idle
                {
                    this.OnResume(new EventArgs());
                }
            }
            // This reset also clears the flags, so a later idle period can raise IdleWarning and
            // Idle again.
            this.ResetApplicationIdleTime();
        }

        /// <summary>
        /// Raises the Idle event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnIdle(EventArgs e)
        {
            if (this.Idle != null)
            {
                this.Idle(this, e);
            }
        }

        /// <summary>
        /// Raises the Resume event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnResume(EventArgs e)
        {
            if (this.Resume != null)
            {
                this.Resume(this, e);
            }
        }

        /// <summary>
        /// Raises the IdleWarning event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnIdleWarning(EventArgs e)
        {
            if (this.IdleWarning != null)
            {
                this.IdleWarning(this, e);
            }
        }

        /// <summary>
        /// Enumerate all children of a DependencyObject
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="depObj"></param>
        /// <returns></returns>
        private static System.Collections.Generic.IEnumerable<T>
            GetChildren<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            // This is a depth-first walk of the visual tree. It yields matching nodes and still
            // descends through non-matching ones, so a Control inside a plain Panel is found.
            if (depObj != null)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                        yield return (T)child;
                    foreach (T ct in GetChildren<T>(child))
                    {
                        yield return ct;
                    }
                }
        }

        /// <summary>
        /// This runs on every tick, so windows and controls created after start-up are picked up.
        /// </summary>
        private void RegisterUserInputEvents()
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window != null)
                {
                    // Removing before adding keeps exactly one subscription per element, even
                    // though this runs every 45 ms.
                    window.KeyDown -= new KeyEventHandler(this.window_KeyDown);
                    window.MouseDown -= new MouseButtonEventHandler(this.window_MouseDown);
                    window.KeyDown += new KeyEventHandler(this.window_KeyDown);
                    window.MouseDown += new MouseButtonEventHandler(this.window_MouseDown);

                    foreach (Control ctrl in GetChildren<Control>(window))
                    {
                        if (ctrl != null)
                        {
                            ctrl.KeyDown -= new KeyEventHandler(this.window_KeyDown);
                            ctrl.MouseDown -= new MouseButtonEventHandler(this.window_MouseDown);
                            ctrl.KeyDown += new KeyEventHandler(this.window_KeyDown);
                            ctrl.MouseDown += new MouseButtonEventHandler(this.window_MouseDown);
                        }
                    }
                }
            }

            // The hook is attached when the main window's handle is created. If that has already
            // happened, SourceInitialized does not fire again, so the hook is attached at once.
            Application.Current.MainWindow.SourceInitialized -= new EventHandler(this.MainWindow_SourceInitialized);
            Application.Current.MainWindow.SourceInitialized += new EventHandler(this.MainWindow_SourceInitialized);
            if (this.messageSourceManager == null && PresentationSource.FromVisual(Application.Current.MainWindow) != null)
                this.MainWindow_SourceInitialized(Application.Current.MainWindow, EventArgs.Empty);
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            messageSourceManager = PresentationSource.FromVisual(Application.Current.MainWindow) as HwndSource;
            if (messageSourceManager != null)
            {
                // The hook sees raw Win32 messages for the main window, so input still counts when
                // a control marks the routed event as handled.
                messageSourceManager.AddHook(new HwndSourceHook(this.messageSourceManager_MessageHook));
            }
        }

        /// <summary>
        /// Registers the user input handlers and checks the idle state.
        /// Called after the timer interval is expired.
        /// </summary>
        protected override void OnTick(EventArgs e)			//overriden
        {
            // Ticks may arrive off the UI thread. Window enumeration and the WPF event handlers
            // need the dispatcher thread, and Invoke blocks until they finish.
            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                if (Application.Current.MainWindow != null)
                {
                    this.RegisterUserInputEvents();
                }
                // The warning fires once per idle period, guarded by hasIdleWarning. A zero
                // warning or idle interval disables it.
                if ((this.idleInterval > 0) && (this.warningInterval > 0) &&
                    (this.warningInterval <= this.GetApplicationIdleTime()) && (!hasIdleWarning)) //idle critical (warning)
                {
                    hasIdleWarning = true;
                    this.OnIdleWarning(e);
                }
                // The idle check reads the clock again, so it can be true on a tick where the
                // warning check was false just before.
                if ((this.idleInterval > 0) && (this.idleInterval <= this.GetApplicationIdleTime())) //idle
                {
                    if (!hasIdled)	//prevent event firing every Interval milliseconds
                    {
                        hasIdled = true;
                        this.OnIdle(e);
                        //Fixed 100% CPU usage problem indtroduced in .NET Framework 3.5 SP1
                        System.Threading.Thread.Sleep(defaultInterval);
                    }
                }
                else
                {
                    // Leaving the idle state without user activity, for example after the interval
                    // was raised, re-arms both events.
                    if (hasIdled)
                    {
                        hasIdled = false;
                        hasIdleWarning = false;
                    }
                }
            });
        }

        protected override void OnStopped(EventArgs e)
        {
            // Only the warning flag is cleared on stop, so Idle does not fire again after a
            // restart until activity or a reset clears hasIdled.
            this.hasIdleWarning = false;
        }

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            // The enabled field is cleared directly instead of through SetEnabled, which skips the
            // idle-time reset.
            this._enabled = false;
            base.Dispose(disposing);
        }

        #endregion

        private void window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.HandleUserActivity();
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            this.HandleUserActivity();
        }

        private IntPtr messageSourceManager_MessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Key and button-down messages count as activity. Mouse movement does not reset the
            // idle count.
            switch (msg)
            {
                case 0x0100: //WM_KEYDOWN
                case 0x0101: //WM_KEYUP
                case 0x0102: //WM_CHAR
                case 0x0104: //WM_SYSKEYDOWN
                case 0x0105: //WM_SYSKEYUP
                case 0x0201: //WM_LBUTTONDOWN
                case 0x0203: //WM_LBUTTONDBLCLK
                case 0x0204: //WM_RBUTTONDOWN
                case 0x0206: //WM_RBUTTONDBLCLK
                case 0x0207: //WM_MBUTTONDOWN
                case 0x0209: //WM_MBUTTONDBLCLK
                    this.HandleUserActivity();
                    break;
            }
            // Returning zero without setting handled lets WPF keep processing every message.
            return IntPtr.Zero;
        }
    }
}
