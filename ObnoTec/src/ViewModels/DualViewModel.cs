/*
 * Shows live EMG signals from two connected devices on four graph channels while a session clock
 * runs, pauses and resumes. A background thread started in Activate polls every 32 ms under
 * timerLock and adds the elapsed wall-clock time to Time while IsStarted is true; StopTimer takes
 * the same lock to add the last partial tick. Device events stamp each sample with timerOffset
 * plus the time since the last start, so the graph time axis skips paused intervals. Deactivate
 * unsubscribes the devices and joins the thread, and CanClose asks before leaving a non-empty
 * session.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.ViewModels.Helpers;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace ObnoTec.ViewModels
{
    public class DualViewModel : StackableScreenViewModel
    {
        /// <summary>
        /// Keeps the polling loop alive; volatile so the loop thread sees Deactivate clearing it.
        /// </summary>
        private volatile bool isTimerRunning;
        /// <summary>
        /// Moment of the most recent start or clear; device samples stamped before it are ignored.
        /// </summary>
        private DateTime timerStarted;
        /// <summary>
        /// Running time from completed run intervals, added at each pause and reset by ClearTimer.
        /// </summary>
        private TimeSpan timerOffset;
        /// <summary>
        /// Last moment whose elapsed time has already been added to Time.
        /// </summary>
        private DateTime lastTick;
        private readonly object timerLock = new object();

        private TimeSpan _time;
        private TimeSpan _displayTime;
        private bool _isStarted;
        private Thread timerThread;

        private Device[] devices;

        public bool CanManipulateGraph { get; protected set; }
        public GraphViewModel Graph { get; private set; }
        public ChannelViewModel Channel1 { get { return Graph.Channel1; } }
        public ChannelViewModel Channel2 { get { return Graph.Channel2; } }
        public TimeSpan DisplayTime
        {
            get { return _displayTime; }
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
            get { return _time; }
            private set
            {
                if (_time != value)
                {
                    _time = value;
                    // Drops fractional seconds for display, e.g. 0:01:05.750 shows as 0:01:05.
                    DisplayTime = new TimeSpan(_time.Hours, _time.Minutes, _time.Seconds);

                    NotifyChange("Time");
                    OnTimeChanged();
                }
            }
        }
        public bool IsStarted
        {
            get { return _isStarted; }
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

        public bool CanFinish { get { return Time != TimeSpan.Zero; } }
        /// <summary>
        /// Idle means not started with Time zero, running means IsStarted, and paused means stopped
        /// with Time not zero; these flags follow from that.
        /// </summary>
        public bool CanStart { get { return !IsStarted && Time == TimeSpan.Zero; } }
        public bool CanPause { get { return IsStarted; } }
        public bool CanContinue { get { return !IsStarted && Time != TimeSpan.Zero; } }

        public DualViewModel()
        {
            Graph = new GraphViewModel(new Graph()) { OwnerInfo = "DualViewModel" };

            CanManipulateGraph = true;

            lastTick = DateTime.Now;
            timerStarted = DateTime.Now;
            timerOffset = TimeSpan.Zero;
        }

        public override void Activate()
        {
            // Takes the connected devices in manager order; the next two lines need at least two
            // of them.
            devices = App.DeviceManager.Devices.Where(d => d.IsConnected).ToArray();
            devices[0].EmgReceived += Device_EmgReceived1;
            devices[1].EmgReceived += Device_EmgReceived2;
            // The guard keeps a second Activate from starting another polling thread.
            if (!isTimerRunning)
            {
                isTimerRunning = true;
                timerThread = new Thread(UpdateTime);
                timerThread.Name = "Update Time";
                timerThread.IsBackground = true;
                timerThread.Priority = ThreadPriority.AboveNormal;
                timerThread.Start();
            }
        }

        public override void Deactivate()
        {
            devices[0].EmgReceived -= Device_EmgReceived1;
            devices[1].EmgReceived -= Device_EmgReceived2;
            devices = null;

            if (isTimerRunning)
            {
                isTimerRunning = false;
                // Waits for the loop to see the cleared flag, which takes at most one 32 ms sleep
                // plus one pass.
                timerThread.Join();
            }
        }

        public override bool CanClose()
        {
            // An empty session closes without asking; a running clock is stopped before closing.
            if (Time == TimeSpan.Zero || Show.Confirmation("ConfirmAbortSession"))
            {
                if (IsStarted) { StopTimer(); }
                return true;
            }
            return false;
        }

        #region Commands

        public void Start()
        {
            StartTimer();
        }
        public void Pause()
        {
            StopTimer();
        }
        public void Continue()
        {
            StartTimer();
        }
        public void Clear()
        {
            if (Show.Confirmation("ConfirmAbortSession"))
            {
                Graph.Clear(true);
                ClearTimer();
            }
        }
        public void Finish()
        {
            Close();
        }

        #endregion

        #region Timer

        /// <summary>
        /// Body of the polling thread; each pass holds timerLock so a concurrent StopTimer cannot
        /// add the same interval twice.
        /// </summary>
        private void UpdateTime()
        {
            while (isTimerRunning)
            {
                lock (timerLock)
                {
                    if (IsStarted)
                    {
                        DateTime now = DateTime.Now;
                        // Adds the wall time since the previous tick, e.g. a pass 33 ms after the
                        // last one adds 33 ms.
                        Time += now - lastTick;
                        lastTick = now;
                        Graph.Time = Time.TotalSeconds;
                    }
                }

                // Sleeping
                Thread.Sleep(32);
            }
        }

        private void StartTimer()
        {
            // Resetting lastTick here keeps the paused interval out of Time.
            lastTick = timerStarted = DateTime.Now;
            IsStarted = true;
        }

        private void StopTimer()
        {
            lock (timerLock)
            {
                if (IsStarted)
                {
                    IsStarted = false;

                    DateTime now = DateTime.Now;
                    Time += now - lastTick;
                    // E.g. a run from 0 s to 10 s adds 10 s here, so after Continue a sample 2 s
                    // later is plotted at 12 s.
                    timerOffset += now - timerStarted;
                }
            }
        }

        private void ClearTimer()
        {
            // All three values return to zero, so the clock and new samples restart at the origin
            // of the graph.
            timerOffset = TimeSpan.Zero;
            timerStarted = DateTime.Now;
            Time = TimeSpan.Zero;
        }

        private void OnTimeChanged()
        {
            NotifyChange(() => CanFinish);
            NotifyChange(() => CanStart);
            NotifyChange(() => CanContinue);
        }

        private void OnIsStartedChanged()
        {
            NotifyChange(() => CanStart);
            NotifyChange(() => CanPause);
            NotifyChange(() => CanContinue);
        }

        #endregion

        /// <summary>
        /// The first device feeds graph channels 1 and 2 and the second feeds channels 3 and 4;
        /// each sample is passed with the current IsStarted flag.
        /// </summary>
        private void Device_EmgReceived1(DateTime time, double channel1, double channel2)
        {
            if (time > timerStarted)
            {
                var offset = timerOffset + (time - timerStarted);
                double seconds = offset.TotalSeconds;
                Graph.Channel1.AddSample(new Sample(seconds, channel1, SampleType.Filtered), IsStarted);
                Graph.Channel2.AddSample(new Sample(seconds, channel2, SampleType.Filtered), IsStarted);
            }
        }
        private void Device_EmgReceived2(DateTime time, double channel1, double channel2)
        {
            if (time > timerStarted)
            {
                var offset = timerOffset + (time - timerStarted);
                double seconds = offset.TotalSeconds;
                Graph.Channel3.AddSample(new Sample(seconds, channel1, SampleType.Filtered), IsStarted);
                Graph.Channel4.AddSample(new Sample(seconds, channel2, SampleType.Filtered), IsStarted);
            }
        }
    }
}
