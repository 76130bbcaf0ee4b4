using System;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using Interop;

namespace ObriMex.Timers
{
    /// <summary>
    /// A thread timer used to detect and notify when a user interaction has once again occurred after an Idle.
    /// </summary>
    [ToolboxItem(true)]
    public class IdleTimer : CustomTimer
    {

        // Polling interval in milliseconds
        private readonly int WINDOWS_SLEEP_PARAMETER = 46;        

        // Default Idle interval
        private int _interval = 5000; // 5 Seconds

        // Default Warning interval (One Second Prior Idle)
        private int _warnInterval = 4000; 

        // Represents the state whether the model is already idle
        private volatile bool isAlreadyIdle = false;

        // Represents the state whether the model already warned prior to idle
        private volatile bool isAlreadyWarned = false;

        // Automatically set to current time when the SystemIdleTime is reset by the user.
        private DateTime resetTime = DateTime.Now;

        /// <summary>
        /// The time interval of idle in milliseconds. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in milliseconds. When this interval of idle is expired then the Idle event is fired.")]
        public int IdleInterval
        {
            get { return _interval; }
            set
            {
                if (value != _interval)
                {
                    _interval = value;
                    // Changing the period restarts the relative idle clock and clears the warned
                    // and idle flags. The seconds and minutes setters below do neither.
                    ResetSystemIdleTime();
                }
            }
        }

        /// <summary>
        /// The time interval of idle in seconds. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in seconds. When this interval of idle is expired then the Idle event is fired.")]
        public double IdleIntervalInSeconds
        {
            get { return _interval / 1000.0; }
            // Negative values are ignored and fractions of a millisecond are truncated, for
            // example 1.5 s becomes 1500 ms.
            set { if (value >= 0) _interval = (int)(value * 1000); }
        }

        /// <summary>
        /// The time interval of idle in minutes. When this interval of idle is expired then the Idle event is fired.
        /// </summary>
        [Description("The time interval of idle in minutes. When this interval of idle is expired then the Idle event is fired.")]
        public double IdleIntervalInMinutes
        {
            get { return _interval / 60000.0; }
            set { if (value >= 0) _interval = (int)(value * 60000); }
        }

        /// <summary>
        /// The time interval before idle in milliseconds. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in milliseconds. When this interval is expired then the IdleWarning event is fired.")]
        public int WarningInterval
        {
            get { return _warnInterval; }
            set
            {
                if (value != _warnInterval)
                {
                    // The warning must not come later than idle. A value above the current idle
                    // period is silently ignored, but lowering IdleInterval afterwards does not
                    // pull the warning down.
                    if (value <= this._interval)
                        _warnInterval = value;
                }
            }
        }

        /// <summary>
        /// The time interval before idle in seconds. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in seconds. When this interval is expired then the IdleWarning event is fired.")]
        public double WarningIntervalInSeconds
        {
            get { return _warnInterval / 1000.0; }
            // The same rule applies after conversion, for example 4.5 s becomes 4500 and is kept
            // only if it is at most _interval.
            set { if (value >= 0) { int warn = (int)(value * 1000); if (warn <= this._interval) _warnInterval = warn; } }
        }

        /// <summary>
        /// The time interval before idle in minutes. When this interval is expired then the IdleWarning event is fired.
        /// </summary>
        [Description("The time interval before idle in minutes. When this interval is expired then the IdleWarning event is fired.")]
        public double WarningIntervalInMinutes
        {
            get { return _warnInterval / 60000.0; }
            set { if (value >= 0) { int warn = (int)(value * 60000); if (warn <= this._interval) _warnInterval = warn; } }
        }

        // Events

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

        // Initialisation ( Default )

        /// <summary>
        /// Initializes the IdleTimer class.
        /// </summary>
        public IdleTimer()
        {
            // The base Interval is the polling period. The idle period lives in this class's own
            // _interval field, which hides the base field of the same name.
            Interval = WINDOWS_SLEEP_PARAMETER;
        }

        /// <summary>
        /// Initializes the IdleTimer class.
        /// </summary>
        /// <param name="idleInterval">The time interval when the idle will be detected.</param>
        public IdleTimer(int idleInterval)
        {
            _interval = idleInterval;
            _warnInterval = Math.Min(_warnInterval, idleInterval);
            Interval = WINDOWS_SLEEP_PARAMETER;
        }

        /// <summary>
        /// Initializes the IdleTimer class.
        /// </summary>
        /// <param name="container">Container to hold the new instance.</param>
        public IdleTimer(IContainer container) : base(container)
        {
            Interval = WINDOWS_SLEEP_PARAMETER;
        }

        /// <summary>
        /// Sets whether the timer is enabled or disabled.
        /// </summary>
        /// <param name="value">Whether the timer is enabled or disabled.</param>
        protected override void SetEnabled(bool value)
        {
            if (value != _enabled)
                // Reset system idle time when TimerIdle start and stop to avoid false detection.
                this.ResetSystemIdleTime();
            base.SetEnabled(value);
        }

        /// <summary>
        /// Returns the system's idle time in milliseconds ( Windows api call )
        /// </summary>
        public static int GetSystemIdleTime()
        {
            NativeMethods.LastInputInfo pInfo = new NativeMethods.LastInputInfo();
            // GetLastInputInfo requires the size field to be set before the call. StructSize is
            // the marshalled size of this two-field struct.
            pInfo.CbSize = NativeMethods.LastInputInfo.StructSize;
            // On failure 0 is returned, which reads as just active, so no Idle fires that tick.
            // The difference is taken in int arithmetic against the millisecond tick count.
            if (NativeMethods.GetLastInputInfo(ref pInfo))
                return (NativeMethods.GetTickCount() - pInfo.TickTime);
            else
                return 0;
        }

        /// <summary>
        /// Gets the total time in milliseconds without any user action. To be called inside the timed event.
        /// </summary>
        public int GetRelativeSystemIdleTime()
        {
            // Taking the minimum makes a ResetSystemIdleTime call count as input. For example,
            // 60000 ms of system idle with a reset 2000 ms ago yields 2000.
            TimeSpan relativeSpan = DateTime.Now.Subtract(resetTime);
            /* The idle could be calculated using either the relative time which includes user idling and the
             * windows idle time.
             */
            return Math.Min(GetSystemIdleTime(), (int)relativeSpan.TotalMilliseconds);
        }

        /// <summary>
        /// Resets the system's idle time.
        /// </summary>
        public void ResetSystemIdleTime()
        {
            // The flags are cleared together with the clock so that a warning and an idle can fire
            // again for the next idle stretch.
            resetTime = DateTime.Now;
            isAlreadyIdle = false;
            isAlreadyWarned = false;
        }

        /// <summary>
        /// Raises the Idle event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>
        protected virtual void OnIdle(EventArgs e)
        {
            if (Idle != null)
                Idle(this, e);
        }

        /// <summary>
        /// Raises the Resume event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>
        protected virtual void OnResume(EventArgs e)
        {
            if (this.Resume != null)
                this.Resume(this, e);
        }

        /// <summary>
        /// Raises the IdleWarning event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>
        protected virtual void OnIdleWarning(EventArgs e)
        {
            if (this.IdleWarning != null)
                this.IdleWarning(this, e);
        }

        /// <summary>
        /// Raises the Tick event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>        
        protected override void OnTick(EventArgs e)
        {
            // The warning window starts at _warnInterval. A zero or negative warning interval
            // disables the warning.
            if (this._interval > 0 && this._warnInterval > 0 && this._warnInterval <= this.GetRelativeSystemIdleTime()) // Within the Warning Interval
            {
                // The warning fires only within one polling period past the threshold. With a 4000
                // ms warning interval, an idle time of 4030 fires (30 ≤ 46) but 4080 does not, so
                // a poll that lands late skips the warning for that stretch.
                if (!isAlreadyWarned && (this.GetRelativeSystemIdleTime() - _warnInterval <= this.WINDOWS_SLEEP_PARAMETER))
                {
                    this.OnIdleWarning(e);

                    // Sleep this Thread in order not to invoke the Warning event for k: sleep * k times when k is a natural integer. 
                    System.Threading.Thread.Sleep(this.WINDOWS_SLEEP_PARAMETER);

                    // The flag is set after the handler and the sleep. It stops a second warning
                    // until activity or a reset clears it.
                    isAlreadyWarned = true;
                }
            }

            // Idle fires once per idle stretch, guarded by the isAlreadyIdle flag, so a poll that
            // lands late, for example behind another timer's tick, still raises it.
            if (_interval > 0 && (this.GetRelativeSystemIdleTime() >= _interval))
            {
                if (!isAlreadyIdle)
                {
                    this.OnIdle(e);

                    // Sleep this Thread in order not to invoke the Idle event for k: sleep * k times when k is a natural integer. 
                    System.Threading.Thread.Sleep(this.WINDOWS_SLEEP_PARAMETER);

                    // This records that Resume is owed on the next reading below the idle period.
                    isAlreadyIdle = true;
                }
            }
            else
            {
                // Resets the isAlreadyWarned flag
                this.isAlreadyWarned = false;

                // Checks whether the model already idled
                if (isAlreadyIdle)
                {
                    // Raise the Resume event only once after an idle.
                    this.isAlreadyIdle = false;

                    // Reaching this point means the idle time fell below _interval, either through
                    // user input or a reset. Resume is raised once, after the flag is cleared.
                    this.OnResume(e);

                    // The pause spaces the Resume from the next poll in the same way as the other
                    // events.
                    System.Threading.Thread.Sleep(this.WINDOWS_SLEEP_PARAMETER);
                }

            }            
        }


        /// <summary>
        /// Raises the Stopped event.
        /// </summary>
        /// <param name="e">A EventArgs that contains the event data.</param>
        protected override void OnStopped (EventArgs e)
        {
            // The flags are cleared so that a restart begins without a pending Resume or a
            // suppressed warning.
            this.isAlreadyIdle = false;
            this.isAlreadyWarned = false;
        }

        /// <summary>
        /// Release the unmanaged object.
        /// </summary>
        /// <param name="disposing">false if only called by Finalize destructor.</param>
        protected override void Dispose(bool disposing)
        {
            // User-Code
            _enabled = false;

            // Setting the flag first lets the worker thread exit on its next check.
            base.Dispose(disposing);
        }

    }
}
