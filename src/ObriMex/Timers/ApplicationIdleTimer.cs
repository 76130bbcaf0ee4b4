using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace ObriMex.Timers
{
    /// <summary>
    /// Defines a Timer component which monitors keyboard and mouse activities and fires the Idle event
    /// when the keyboard and mouse are not moved for a period of time defined by the IdleInterval property in milliseconds.
    /// This component should be used for Windows Forms only; the current functionality is limited to Windows OS Message Loop
    /// only (no Windows Gestures).
    /// </summary>
    [ToolboxItem(true)]
    public partial class ApplicationIdleTimer : CustomTimer
    {
        MessageListener messageListener;

        private readonly int defaultInterval;
        private int idleInterval = 5000;
        private int warningInterval = 4000;
        private bool hasIdled = false;
        private bool hasIdleWarning = false;
        private DateTime applicationIdleTimeStart = DateTime.Now;

        #region Properties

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
                if (value != idleInterval)
                {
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

        #endregion

        #region Events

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

        public ApplicationIdleTimer()
        {
            messageListener = new MessageListener(this);
            // Messages queued before construction are discarded so they do not count as the first
            // activity.
            MessageListener.ClearMessageQueue();
            defaultInterval = 45;
            this.Interval = defaultInterval;
        }

        public ApplicationIdleTimer(int idleInterval)
        {
            this.defaultInterval = 45;
            this.idleInterval = idleInterval;
            this.warningInterval = Math.Min(this.warningInterval, idleInterval);
            this.Interval = this.defaultInterval;
            // Unlike the default constructor, this one does not clear the message queue first.
            messageListener = new MessageListener(this);
        }

        protected override void SetEnabled(bool value)
        {
            // Only a real change of Enabled restarts the idle count, so enabling measures idle
            // time from that moment.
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
                // This uses local wall-clock time, so a clock change moves the result, and going
                // back makes it negative. A failed conversion restarts the count and returns 0.
                DateTime applicationIdleTimeEnd = DateTime.Now;
                TimeSpan duration = applicationIdleTimeEnd.Subtract(this.applicationIdleTimeStart);
                return (int)duration.TotalMilliseconds;
            }
            catch (Exception)
            {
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

        /// <summary>
        /// Resume fires only if the timer was enabled and the idle interval had already passed. Any
        /// activity then restarts the count and re-arms both events.
        /// </summary>
        internal void messageListener_MessageReceived()
        {
            // An IdleInterval of 0 or less suppresses Resume, but the count is still reset below.
            if (this.Enabled && (this.IdleInterval > 0))	//reset idle status
            {
                if (this.IdleInterval <= this.GetApplicationIdleTime()) //idle
                {
                    this.OnResume(new EventArgs());
                }
            }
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
        /// Filters Windows messages and clears the message queue.
        /// Called after the timer interval is expired.
        /// </summary>
        protected override void OnTick(EventArgs e)			//overriden
        {
            // The warning fires once per idle period. A zero warning or idle interval disables it.
            if ((this.idleInterval > 0) && (this.warningInterval > 0) &&
                (this.warningInterval <= this.GetApplicationIdleTime()) && (!hasIdleWarning)) //idle critical (warning)
            {
                hasIdleWarning = true;
                this.OnIdleWarning(e);
            }
            // The clock is read again here, so idle can be reached on a tick where the warning
            // check just failed. When that happens, IdleWarning is raised first.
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
                // Dropping below the interval without activity, for example after IdleInterval was
                // raised, re-arms both events.
                if (hasIdled)
                {
                    hasIdled = false;
                    hasIdleWarning = false;
                }
            }
            // The queue is cleared after the checks, once per 45 ms tick.
            MessageListener.ClearMessageQueue();
        }

        protected override void OnStopped(EventArgs e)
        {
            // Only the warning flag is cleared, so Idle stays suppressed after a restart until
            // activity or a reset.
            this.hasIdleWarning = false;
        }

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            this._enabled = false;
            base.Dispose(disposing);
        }

        #endregion
    }
}
