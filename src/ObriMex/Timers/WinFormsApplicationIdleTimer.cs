using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace ObriMex.Timers
{
    /// <summary>
    /// This component can be used to detect the W/Forms application idle event on Windows.
    /// Unlike the System.Windows.Forms.Timer, this component can detect application idle and user intervention on a Windows W/Forms application.
    /// When application idle event occurs, the Idle event fires; also when user intervention occurs after idle, the Resume event fires.
    /// </summary>
    [ToolboxItem(true)]
    public class WinFormsApplicationIdleTimer : CustomTimer
    {
        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public WinFormsApplicationIdleTimer()
        {
            this.Interval = _interval ;
            // In the designer no native window is created, so _internalWindow stays null and
            // OnTick never tries to attach to a window.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                _internalWindow = new IdleMessageWindow();
                _internalWindow.SetOwner(this);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="idleInterval">The time interval to decide whether the application is idle or not. The value of this argument is assigned to IdleInterval property.</param>
        public WinFormsApplicationIdleTimer(int idleInterval)
        {
            // Assigned to the field directly, so the idle counter is not reset here; it still
            // starts from the time the field was initialised.
            _idleInterval = idleInterval;
            _warningInterval = Math.Min(_warningInterval, idleInterval);
            this.Interval = _interval;
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                _internalWindow = new IdleMessageWindow();
                _internalWindow.SetOwner(this);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container">The IContainer object to which to add this instance of component.</param>
        public WinFormsApplicationIdleTimer(IContainer container)
            : base(container)
        {
            this.Interval = _interval;
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                _internalWindow = new IdleMessageWindow();
                _internalWindow.SetOwner(this);
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Tick period of the base timer in milliseconds; it bounds how closely Idle and
        /// IdleWarning follow their thresholds.
        /// </summary>
        private readonly int _interval  = 45;

        private int _idleInterval = 5000;
        private int _warningInterval = 4000;

        private volatile bool _idleReached = false;
        private volatile bool _warningReached = false;

        private DateTime _idleStartTime = DateTime.Now;

        private readonly IdleMessageWindow _internalWindow;

        /// <summary>
        /// The time interval of idle in milliseconds. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in milliseconds. When this interval of idle is expired then the Idle event is fired.")]
        public int IdleInterval
        {
            get
            {
                return _idleInterval;
            }

            set
            {
                if (value != _idleInterval)
                {
                    _idleInterval = value;
                    // Changing the threshold restarts the idle count and clears both flags, so the
                    // new value is measured from now.
                    ResetApplicationIdleTime();
                }
            }
        }

        /// <summary>
        /// The time interval of idle in seconds. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in seconds. When this interval of idle is expired then the Idle event is fired.")]
        public double IdleIntervalInSeconds
        {
            get
            {
                return _idleInterval / 1000.0;
            }

            set
            {
                // Negative values are ignored. The cast truncates fractions of a millisecond: 2.5
                // seconds becomes 2500 ms, and 0.0004 seconds becomes 0, which turns idle
                // detection off.
                if (value >= 0.0)
                {
                    _idleInterval = (int)(value * 1000.0);
                    ResetApplicationIdleTime();
                }
            }
        }

        /// <summary>
        /// The time interval of idle in minutes. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in minutes. When this interval of idle is expired then the Idle event is fired.")]
        public double IdleIntervalInMinutes
        {
            get
            {
                return _idleInterval / 60000.0;
            }

            set
            {
                if (value >= 0.0)
                {
                    // Negative values are ignored. 1.5 minutes becomes 90000 ms.
                    _idleInterval = (int)(value * 60000.0);
                    ResetApplicationIdleTime();
                }
            }
        }

        /// <summary>
        /// The time interval before application-wide idle in milliseconds. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before application-wide idle in milliseconds. When this interval is expired then the IdleWarning event is fired.")]
        public int WarningInterval
        {
            get
            {
                return _warningInterval;
            }

            set
            {
                if (value != _warningInterval)
                {
                    // A value above IdleInterval is ignored without any error, so WarningInterval
                    // stays no greater than IdleInterval when set. Lowering IdleInterval later
                    // does not change the warning value already stored.
                    if (value <= _idleInterval)
                        _warningInterval = value;
                }
            }
        }

        /// <summary>
        /// The time interval before idle in seconds. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in seconds. When this interval is expired then the IdleWarning event is fired.")]
        public double WarningIntervalInSeconds
        {
            get
            {
                return _warningInterval / 1000.0;
            }

            set
            {
                if (value >= 0.0)
                {
                    int interval = (int)(value * 1000.0);
                    // Checked after conversion, so the limit compares milliseconds with
                    // milliseconds.
                    if (interval <= _idleInterval)
                        _warningInterval = interval;
                }
            }
        }

        /// <summary>
        /// The time interval before idle in minutes. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in minutes. When this interval is expired then the IdleWarning event is fired.")]
        public double WarningIntervalInMinutes
        {
            get
            {
                return _warningInterval / 60000.0;
            }

            set
            {
                if (value >= 0.0)
                {
                    int interval = (int)(value * 60000.0);
                    // The same limit applies after converting minutes to milliseconds.
                    if (interval <= _idleInterval)
                        _warningInterval = interval;
                }
            }
        }

        #endregion

        #region events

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

        #endregion

        #region methods

        /// <summary>
        /// The internal method for setting _enabled field to a new value.
        /// </summary>
        /// <param name="value">If True, then this component starts to detect Windows application idle, otherwise not.</param>
        protected override void SetEnabled(bool value)
        {
            // The counter is reset only when the enabled state actually changes, so enabling
            // starts counting from zero.
            if (value != _enabled)
                ResetApplicationIdleTime();
            base.SetEnabled(value);
        }

        /// <summary>
        /// Raises the Idle event when the time interval specified by IdleInterval elapses. 
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data. </param>
        protected virtual void OnIdle(EventArgs e)
        {
            if (Idle != null)
                Idle(this, e);
        }

        /// <summary>
        /// Raises the Resume event when the time interval specified by IdleInterval elapses and the idle time elapssed counter is reset due to user intervention. 
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data. </param>
        protected virtual void OnResume(EventArgs e)
        {
            if (Resume != null)
                Resume(this, e); 
        }

        /// <summary>
        /// Raises the IdleWarning event when the time interval specified by IdleInterval elapses. 
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data. </param>
        protected virtual void OnIdleWarning(EventArgs e)
        {
            if (IdleWarning != null)
                IdleWarning(this, e);
        }

        private void SetCurrentWindowMessageHook()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form == null || form.IsDisposed)
                    continue;

                // KeyPreview makes the form receive key presses before its focused control, so one
                // KeyPress handler covers typing in any child.
                form.KeyPreview = true;
                form.KeyPress += new KeyPressEventHandler(form_KeyPress);
                form.MouseDown += new MouseEventHandler(form_MouseDown);

                // Only direct children get the MouseDown handler; controls nested inside
                // containers are not hooked here.
                foreach (Control control in form.Controls)
                {
                    if (control == null)
                        continue;

                    control.MouseDown += new MouseEventHandler(form_MouseDown);
                }
            }
        }

        void form_KeyPress(object sender, KeyPressEventArgs e)
        {
            HandleUserActivity();
        }

        void form_MouseDown(object sender, MouseEventArgs e)
        {
            HandleUserActivity();
        }

        /// <summary>
        /// A method to get the current application idle time in milliseconds.
        /// </summary>
        /// <returns>The current application idle time in milliseconds.</returns>
        public int GetApplicationIdleTime()
        {
            try
            {
                DateTime now = DateTime.Now;
                // Idle time is measured on the local wall clock, so changing the system clock
                // shifts the measured idle time.
                TimeSpan span = now.Subtract(_idleStartTime);
                return (int)span.TotalMilliseconds;
            }
            catch
            {
                // If anything fails, the counter restarts and 0 is returned, so callers see no
                // idle time instead of an exception.
                _idleStartTime = DateTime.Now;
                return 0;
            }
        }

        /// <summary>
        /// A method to reset the application idle time counter.
        /// </summary>
        public void ResetApplicationIdleTime()
        {
            _idleStartTime = DateTime.Now;
            // Clearing both flags lets Idle and IdleWarning be raised again in the next idle
            // period.
            _idleReached = false;
            _warningReached = false;
        }

        internal void HandleUserActivity()
        {
            // Resume is raised only if the idle time had already reached IdleInterval before this
            // input, so ordinary activity before the idle point raises nothing. The check must
            // come before the reset below, which runs in either case.
            if (this.Enabled && _idleInterval > 0 && _idleInterval <= GetApplicationIdleTime())
                OnResume(new EventArgs());

            ResetApplicationIdleTime();
        }

        #endregion 

        #region events overridden

        /// <summary>
        /// It's an internal event. Timer events occur periodically, if the Enabled property is set to true and the Interval property has a value greater than zero.
        /// You don't need to handle this event. Use "Idle" event or "Resume" event to execute your code.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data. </param>
        protected override void OnTick(EventArgs e)
        {
            if (_internalWindow != null)
            {
                // The native window has no handle until it is attached. Attaching is retried on
                // every tick until the process has a main window, so a timer created before the
                // main form is shown still ends up listening.
                if (_internalWindow.Handle.ToInt64() <= 0)
                {
                    if (Process.GetCurrentProcess().MainWindowHandle.ToInt64() > 0)
                    {
                        SetCurrentWindowMessageHook();
                        // Attaching to the main window handle lets WndProc below see keyboard and
                        // mouse messages sent to that window, in addition to the form and control
                        // event handlers hooked just above.
                        _internalWindow.AssignHandle(Process.GetCurrentProcess().MainWindowHandle);
                    }
                }
            }

            // The warning is raised once per idle period, when idle time first reaches
            // WarningInterval; _warningReached stops later ticks from raising it again until the
            // counter is reset. With the defaults of 5000 and 4000 ms, IdleWarning comes about 4 s
            // after the last input and Idle about 1 s later.
            if (_idleInterval > 0 && _warningInterval > 0 && _warningInterval <= GetApplicationIdleTime())
            {
                if (!_warningReached)
                {
                    _warningReached = true;
                    OnIdleWarning(e);
                }
            }

            if (_idleInterval > 0 && _idleInterval <= GetApplicationIdleTime()) 
            {
                if (!_idleReached)
                {
                    _idleReached = true;
                    OnIdle(e);

                    // Blocks the thread running the tick for _interval milliseconds, 45 by
                    // default, once per idle period right after Idle is raised.
                    Thread.Sleep(_interval);
                }
            }
            else if (_idleReached == true)
            {
                // Idle time fell below IdleInterval while the idle flag was still set, which
                // happens when the counter was reset from elsewhere. Both flags are cleared so the
                // next idle period raises both events again.
                _idleReached = false;
                _warningReached = false;
            }
        }

        /// <summary>
        ///  Occurs when the component transitions from the running state to the stopped state.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data. </param>
        protected override void OnStopped(EventArgs e)
        {
            // Only the warning flag is cleared on stop; _idleReached keeps its value.
            _warningReached = false;
        }

        #endregion

        #region disposer

        #region IdleMessageWindow

        /// <summary>
        /// Watches messages for the window it is attached to and reports key presses and mouse
        /// button presses to its owner as user activity.
        /// </summary>
        internal class IdleMessageWindow : NativeWindow
        {
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_KEYUP = 0x0101;
            private const int WM_CHAR = 0x0102;
            private const int WM_SYSKEYDOWN = 0x0104;
            private const int WM_SYSKEYUP = 0x0105;
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_LBUTTONDBLCLK = 0x0203;
            private const int WM_RBUTTONDOWN = 0x0204;
            private const int WM_RBUTTONDBLCLK = 0x0206;
            private const int WM_MBUTTONDOWN = 0x0207;
            private const int WM_MBUTTONDBLCLK = 0x0209;

            WinFormsApplicationIdleTimer _timer;

            internal WinFormsApplicationIdleTimer GetOwner()
            {
                return _timer;
            }

            internal void SetOwner(WinFormsApplicationIdleTimer idleTimer)
            {
                _timer = idleTimer;
            }

            // Key messages and mouse button down and double-click messages count as user activity.
            internal static bool IsUserInput(int msg)
            {
                switch (msg)
                {
                    case WM_KEYDOWN:
                    case WM_KEYUP:
                    case WM_CHAR:
                    case WM_SYSKEYDOWN:
                    case WM_SYSKEYUP:
                    case WM_LBUTTONDOWN:
                    case WM_LBUTTONDBLCLK:
                    case WM_RBUTTONDOWN:
                    case WM_RBUTTONDBLCLK:
                    case WM_MBUTTONDOWN:
                    case WM_MBUTTONDBLCLK:
                        return true;
                }
                return false;
            }

            protected override void WndProc(ref Message m)
            {
                // The owner is null until SetOwner is called, and then no activity is
                // reported.
                if (IsUserInput(m.Msg) && GetOwner() != null)
                    GetOwner().HandleUserActivity();
                // Messages are always passed on to the window's own procedure, so observing input
                // never swallows it.
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// When overridden in a derived class, releases the unmanaged resources used by the WinFormsApplicationIdleTimer, and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_internalWindow != null)
                {
                    if (_internalWindow.Handle.ToInt64() >= 0)
                        _internalWindow.ReleaseHandle();
                }
            }

            // Cleared before base disposal so the component reports itself disabled from here on.
            _enabled = false;
            base.Dispose(disposing);
        }

        #endregion

        #endregion disposer
    }
}
