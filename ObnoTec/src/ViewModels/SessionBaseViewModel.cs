/*
 * Generic base screen for a session of type T that ties the device's sample and property events to
 * a graph and a session clock. Activate subscribes to the device and starts a background thread
 * that advances Time every 32 ms while IsStarted is true. Incoming samples are stamped as
 * timerOffset plus their time since timerStarted, so paused intervals are left out of the graph's
 * time axis. Finish stops the clock, copies the totals into the session and shows the review
 * screen. Deactivate disposes the screen, which unsubscribes from the device and ends the timer
 * thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;


using ObnoTec.Models;
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.ViewModels.Helpers;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// Subclasses supply the session-specific behaviour by overriding the protected hooks and timer
    /// methods, and they read the session and settings fields.
    /// </summary>
    public abstract class SessionBaseViewModel<T> : StackableScreenViewModel, IDisposable where T : Session
    {
        /// <summary>
        /// Volatile because the timer thread polls it in its loop while Dispose clears it from the
        /// calling thread; the loop exits within about one 32 ms sleep.
        /// </summary>
        private volatile bool isTimerRunning;
        private bool disposed = false;
        /// <summary>
        /// timerStarted is the wall-clock start of the current running interval, and timerOffset is
        /// the total length of the intervals already finished. A sample's timestamp is timerOffset
        /// + (time - timerStarted): after running 10 s, stopping and restarting, a sample 2 s after
        /// the restart gets 12 s.
        /// </summary>
        private DateTime timerStarted;
        private TimeSpan timerOffset;
        /// <summary>
        /// Set by FinishSession so that CanClose lets the screen go without asking for
        /// confirmation.
        /// </summary>
        private bool done;
        /// <summary>
        /// The moment up to which Time has been advanced. Both the timer loop and StopTimer add now
        /// - lastTick, so each stretch of time is counted only once.
        /// </summary>
        private DateTime lastTick;
        private readonly object timeLock = new object();
        private DateTime lastMemoryCheck = DateTime.Now;

        private TimeSpan _time;
        private TimeSpan _displayTime;
        private bool _isStarted;
        private EmgStim _emgStim;
        private Thread timerThread;

        /// <summary>
        /// Indicates if user can manipulate graph.
        /// </summary>
        public bool CanManipulateGraph { get; protected set; }
        public Options Options => App.Options;
        public DeviceManager Manager => App.DeviceManager;

        protected T session;
        protected SessionSettings settings;

        public GraphViewModel Graph { get; private set; }
        public StimViewModel Stim { get; private set; }
        public ChannelViewModel Channel1 => Graph.Channel1;
        public ChannelViewModel Channel2 => Graph.Channel2;

        public bool IsChannel1Visible => App.Device.IsConnected && EmgStim == EmgStim.Emg;
        public bool IsChannel2Visible => App.Device.IsConnected && EmgStim == EmgStim.Emg && App.Device.HasTwoChannels;
        public bool IsStimVisible => App.Device.IsConnected && EmgStim == EmgStim.Stim;

        public EmgStim EmgStim
        {
            get => _emgStim;
            set
            {
                if (_emgStim != value)
                {
                    _emgStim = value;
                    NotifyChange(() => EmgStim);
                    // Force update
                    NotifyChange(() => IsChannel1Visible);
                    NotifyChange(() => IsChannel2Visible);
                    NotifyChange(() => IsStimVisible);
                }
            }
        }

        public TimeSpan DisplayTime
        {
            get => _displayTime;
            set
            {
                if (_displayTime != value)
                {
                    _displayTime = value;
                    NotifyChange(() => DisplayTime);
                }
            }
        }

        public TimeSpan Time
        {
            get => _time;
            private set
            {
                if (_time != value)
                {
                    _time = value;
                    // Drops the fractional seconds, so 1:02:03.750 shows as 1:02:03. DisplayTime
                    // therefore notifies about once a second, while Time changes every tick.
                    DisplayTime = new TimeSpan(_time.Hours, _time.Minutes, _time.Seconds);
                    NotifyChange("Time");
                    // When the timer thread sets Time, this hook and the notifications above run
                    // on that background thread, not the UI thread.
                    OnTimeChanged();
                }
            }
        }

        public bool IsStarted
        {
            get => _isStarted;
            set
            {
                if (_isStarted != value)
                {
                    _isStarted = value;
                    NotifyChange(() => IsStarted);
                    OnIsStartedChanged();
                }
            }
        }

        public SessionBaseViewModel(T session, SessionSettings settings)
        {
            this.session = session;
            this.settings = settings;

            // Initialize properties
            Stim = new StimViewModel();
            Graph = new GraphViewModel(new Graph(), null)
            {
                OwnerInfo = GetType().Name,
            };

            if (Graph.IsAutoScaleEnabled)
            {
                // With auto-scale on, the Y range is twice the larger threshold: thresholds 30 and
                // 50 give ScaleY 100, and ScaleY2 also 100 from Threshold2 alone.
                Graph.ScaleY = Math.Max(settings.Threshold1, settings.Threshold2) * 2;
                Graph.ScaleY2 = settings.Threshold2 * 2;
            }
            CanManipulateGraph = true;
            lastTick = DateTime.Now;
            timerStarted = DateTime.Now; // Initialize to avoid negative first measurement
            timerOffset = TimeSpan.Zero; // Initialize offset
        }

        ~SessionBaseViewModel()
        {
            Dispose(false);
        }

        public override void Activate()
        {
            // Subscribe to device events
            App.Device.EmgReceived += Device_EmgReceived;
            App.Device.StimReceived += Device_StimReceived;
            App.Device.PropertyChanged += Device_PropertyChanged;

            // Initialize device settings
            Graph.Channel1.Filter = App.Device.Filter1;
            Graph.Channel2.Filter = App.Device.Filter2;
            Graph.Channel1.Mode = App.Device.State;
            Graph.HasMoreChannels = App.Device.HasTwoChannels;
            Graph.Channel1.ValueUnit = App.Device.IsPressureModeOfSimplexProOnChannelA ? "mmHg" : null;
            Graph.Channel2.ValueUnit = App.Device.IsPressureModeOfSimplexProOnChannelB ? "mmHg" : null;

            // Start timer thread if not already running
            if (!isTimerRunning)
            {
                // Set before the thread starts, so the loop condition is already true on its first
                // check and a repeated Activate won't start a second thread.
                isTimerRunning = true;
                timerThread = new Thread(UpdateTime)
                {
                    Name = "Update Time",
                    IsBackground = true,
                    Priority = ThreadPriority.AboveNormal // Higher priority for timing accuracy
                };
                timerThread.Start();
            }

            // Update StimEmgPro-specific features
            EmgStim = App.Device.EmgStim;
        }

        public override void Deactivate()
        {
            // Leaving the screen disposes it for good, which removes the device subscriptions and
            // stops the timer thread.
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path (disposing false) only marks the object as disposed. Exceptions from
        /// unsubscribing are swallowed so that the timer thread is still stopped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        App.Device.EmgReceived -= Device_EmgReceived;
                        App.Device.StimReceived -= Device_StimReceived;
                        App.Device.PropertyChanged -= Device_PropertyChanged;
                    }
                    catch (Exception)
                    {
                    }

                    // Clean up timer thread
                    if (isTimerRunning)
                    {
                        isTimerRunning = false;
                        if (timerThread != null && timerThread.IsAlive)
                        {
                            // The wait is bounded. If the thread hasn't exited within a second, it
                            // is left running as a background thread and won't keep the process
                            // alive.
                            timerThread.Join(1000); // Wait up to 1 second
                        }
                    }
                }
                disposed = true;
            }
        }

        public override bool CanClose()
        {
            if (done) return true;

            // A clock still at zero means nothing was recorded, so the screen closes without
            // asking. Otherwise it closes only if the user confirms, and returning false keeps it
            // open.
            if (Time == TimeSpan.Zero || Show.Confirmation("ConfirmAbortSession"))
            {
                // Stop timer if running
                if (IsStarted)
                    StopTimer();

                return true;
            }

            return false;
        }

        public virtual void Finish()
        {
            // Stopping first adds the last partial interval to Time before the total is copied
            // into the session.
            if (IsStarted)
                StopTimer();

            session.TotalTime = Time;
            session.HasTwoChannels = App.Device.Channel2State == OnOff.On;
            session.Graph = Graph.GetGraph();
            session.Graph.Settings.Offset = 0;
            // Statistics are computed from the graph copy just taken, with its offset set to zero.
            session.CalculateStatistics(session.Graph);

            FinishSession(session);
        }

        protected virtual void ResetThresholds()
        {
            Graph.IsThreshold1Enabled = settings.IsThreshold1Enabled;
            Graph.IsThreshold2Enabled = settings.IsThreshold2Enabled;

            // Each threshold is added as a single sample at time 0. Repeated calls append more
            // samples and don't replace the earlier ones.
            Graph.Threshold1.Add(new Sample(0, settings.Threshold1, SampleType.Threshold));
            Graph.Threshold2.Add(new Sample(0, settings.Threshold2, SampleType.Threshold));
        }

        // Timer management methods
        protected virtual void StartTimer()
        {
            if (!IsStarted)
            {
                // Resetting both marks to now keeps the paused time out of Time and out of the
                // sample timestamps.
                lastTick = timerStarted = DateTime.Now;
                IsStarted = true;
            }
        }

        protected virtual void StopTimer()
        {
            lock (timeLock)
            {
                if (IsStarted)
                {
                    IsStarted = false;
                    DateTime now = DateTime.Now;
                    // Adds the remainder since the last tick: a last tick at 10.000 s and a stop at
                    // 10.020 s add 20 ms.
                    Time += now - lastTick;
                    // The offset grows by the whole interval that just ended, so the next interval's
                    // timestamps continue from it.
                    timerOffset += now - timerStarted;
                    lastTick = timerStarted = now;
                }
            }
        }

        protected virtual void ClearTimer()
        {
            // Resets the clock and the timestamp base to zero but leaves IsStarted and lastTick
            // unchanged.
            timerOffset = TimeSpan.Zero;
            timerStarted = DateTime.Now;
            Time = TimeSpan.Zero;
        }

        protected virtual void OnIsConnectedChanged(bool connected) { }
        protected virtual void OnIsPumpActiveChanged(bool isPumpActive) { }
        protected virtual void OnTimeChanged() { }
        protected virtual void OnIsStartedChanged() { }
        protected virtual void OnEmgReceived(double time, double channel1, double channel2)
        {
            // Passes IsStarted with each sample so the channel knows whether the clock is running.
            // Channel 2 is only fed while the device reports it as on.
            Graph.Channel1.AddSample(new Sample(time, channel1), IsStarted);

            if (App.Device.Channel2State == OnOff.On)
                Graph.Channel2.AddSample(new Sample(time, channel2), IsStarted);

            // Periodic memory monitoring
            if ((DateTime.Now - lastMemoryCheck).TotalSeconds > 10)
            {
                MonitorMemory();
                lastMemoryCheck = DateTime.Now;
            }
        }

        private void MonitorMemory()
        {
            // Whole megabytes from integer division. Passing false measures without forcing a
            // collection first.
            long memory = GC.GetTotalMemory(false) / (1024 * 1024);

            if (memory > 800) // Log if over 800MB
            {
                // Get diagnostic info from collections
                string data1Info = Graph?.Channel1?.GetMemoryInfo() ?? "N/A";
                string data2Info = Graph?.Channel2?.GetMemoryInfo() ?? "N/A";

                App.Log($"High memory usage: {memory}MB, Channel1: [{data1Info}], Channel2: [{data2Info}]");

                // Force garbage collection if critically high
                if (memory > 1400)
                {
                    App.Log("Critical memory usage, forcing garbage collection");
                    // A collection, then the pending finalizers, then a second collection reclaims
                    // objects that are freed only once their finalizers have run.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                    // Passing true lets a collection finish before measuring, so the logged
                    // difference reflects what was freed.
                    long newMemory = GC.GetTotalMemory(true) / (1024 * 1024);
                    App.Log($"Memory after GC: {newMemory}MB (freed: {memory - newMemory}MB)");
                }
            }
        }

        protected virtual void OnStimReceived(double time, double channel1, double channel2, double channel3, double channel4) { }
        protected virtual void OnDevicePropertyChanged(double time, PropertyChangedEventArgs e)
        {
            // Property names not listed here are ignored.
            switch (e.PropertyName)
            {
                case "Filter1":
                    Graph.Channel1.Filter = App.Device.Filter1;
                    break;
                case "Filter2":
                    Graph.Channel2.Filter = App.Device.Filter2;
                    break;
                case "EmgStim":
                    EmgStim = App.Device.EmgStim;
                    break;
                case "HasTwoChannels":
                    NotifyChange(() => IsChannel2Visible);
                    Graph.HasMoreChannels = App.Device.HasTwoChannels;
                    break;
                case "State":
                    Graph.Channel1.Mode = App.Device.State;
                    // A State change also re-evaluates connection status, because Standby counts
                    // as not connected for the graph.
                    goto case "IsConnected";
                case "IsConnected":
                    Graph.IsNotConnected = !App.Device.IsConnected || App.Device.State == DeviceState.Standby;
                    NotifyChange(() => IsChannel1Visible);
                    NotifyChange(() => IsChannel2Visible);
                    NotifyChange(() => IsStimVisible);
                    OnIsConnectedChanged(App.Device.IsConnected);
                    break;
                case "IsPumpActive":
                    Graph.IsPumpActive = App.Device.IsPumpActive;
                    OnIsPumpActiveChanged(App.Device.IsPumpActive);
                    break;
                case "IsPressureModeOfSimplexProOnChannelA":
                    Graph.Channel1.ValueUnit = App.Device.IsPressureModeOfSimplexProOnChannelA ? "mmHg" : null;
                    break;
                case "IsPressureModeOfSimplexProOnChannelB":
                    Graph.Channel2.ValueUnit = App.Device.IsPressureModeOfSimplexProOnChannelB ? "mmHg" : null;
                    break;
            }
        }

        protected override string GetScreenName()
        {
            // The screen title is the translated name of the session's protocol value.
            return Translate.String(session.Protocol.ToString());
        }

        protected void FinishSession(Session session)
        {
            // Set before the review screen is shown, so this screen's CanClose allows it to close
            // without confirmation.
            done = true;
            Show.Screen(new ReviewSessionViewModel(session, true) { IsNew = true }, true);
        }

        // Thread-based time update loop
        private void UpdateTime()
        {
            while (isTimerRunning)
            {
                // Time advances only while started. Because StartTimer resets lastTick, a pause is
                // never added on the first tick after resuming.
                lock (timeLock)
                {
                    if (IsStarted)
                    {
                        DateTime now = DateTime.Now;
                        Time += now - lastTick;
                        lastTick = now;
                        // The graph's time follows the clock in seconds and is also set from this
                        // background thread.
                        Graph.Time = Time.TotalSeconds;
                    }
                }

                // Sleep briefly to prevent CPU overload
                Thread.Sleep(32);
            }
        }

        private void Device_EmgReceived(DateTime time, double channel1, double channel2)
        {
            // Samples stamped at or before timerStarted are dropped. With a 10 s offset, a sample
            // 0.5 s after a restart is stamped 10.5 s.
            if (time > timerStarted)
            {
                TimeSpan timestamp = timerOffset + (time - timerStarted);
                OnEmgReceived(timestamp.TotalSeconds, channel1, channel2);
            }
        }

        private void Device_StimReceived(DateTime time, double channel1, double channel2, double channel3, double channel4)
        {
            if (time > timerStarted)
            {
                TimeSpan timestamp = timerOffset + (time - timerStarted);
                OnStimReceived(timestamp.TotalSeconds, channel1, channel2, channel3, channel4);
            }
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Passes the current clock in seconds. The base handler doesn't use this time
            // argument.
            OnDevicePropertyChanged(Time.TotalSeconds, args);
        }
    }
}
