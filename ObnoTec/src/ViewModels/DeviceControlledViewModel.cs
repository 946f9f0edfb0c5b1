/*
 * Shows and records a session that the connected device runs. Activate clears the graph, starts
 * the timer and registers for the device's session download. While IsStarted is true, incoming EMG
 * and stimulation samples go into the graph traces. Device property changes start, stop or clear
 * the timer and graph, and log stimulation parameter and threshold changes. The fields last and
 * rega carry state between calls: last makes each mode switch break the old trace once, and rega
 * opens a flagging window after each return to EMG. A delivered daily entry, or an ETS run that
 * stops after its full length, finishes the session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.ViewModels
{
    public class DeviceControlledViewModel : SessionBaseViewModel<DeviceSession>
    {
        /// <summary>
        /// Subscription returned by App.Device.DownloadSession; disposing it stops
        /// DeviceManager_DownloadSession from being called. It is set in Activate and disposed in
        /// Deactivate and CompleteEtsSession.
        /// </summary>
        private IDisposable reportHandle;
        /// <summary>
        /// Set on disconnect. It clears only on a property change that arrives more than 5 seconds
        /// after the reconnect. While it is set, IsStarted and ClinicalMode changes do not clear
        /// the graph, so a reconnect keeps the recording.
        /// </summary>
        private bool disconnected;
        /// <summary>
        /// Time of the last reconnect, used with disconnected for the 5 second grace period.
        /// </summary>
        private DateTime reconnectTime;

        /// <summary>
        /// Start of the window after a return to EMG in which samples get the Rega flag. The -1000
        /// sentinel closes it: time - rega then equals time + 1000 seconds, which is outside the
        /// window unless MaxTimeOfRega is longer than that.
        /// </summary>
        private double rega = -1000;
        /// <summary>
        /// Mode of the previous sample. A sample or EmgStim change in the other mode breaks the old
        /// mode's trace once and then updates this.
        /// </summary>
        private EmgStim last = EmgStim.Emg;

        /// <summary>
        /// Settings are always a new SessionSettings. The user cannot pan or zoom. The Y scale is
        /// twice the larger threshold, e.g. thresholds 40 and 25 give a scale of 80, and both
        /// threshold lines are shown.
        /// </summary>
        public DeviceControlledViewModel(DeviceSession session)
            : base(session, new SessionSettings())
        {
            CanManipulateGraph = false;
            // Set the scale for the chart such that the maximum scale is enough to display both thresholds.
            Graph.ScaleY = Math.Max(App.Device.Threshold1, App.Device.Threshold2) * 2;
            Graph.IsThreshold1Enabled = true;
            Graph.IsThreshold2Enabled = true;
        }

        public override void Activate()
        {
            base.Activate();
            // Clear seeds the graph from the current device values before timing starts. The
            // handle kept below must be disposed to stop session downloads.
            Clear();
            StartTimer();

            reportHandle = App.Device.DownloadSession(DeviceManager_DownloadSession);
        }

        public override void Deactivate()
        {
            // Only stops timing and drops the download subscription; the graph is kept.
            base.Deactivate();
            StopTimer();
            if (reportHandle != null)
            {
                reportHandle.Dispose();
            }
        }

        /// <summary>
        /// Adds one EMG sample per channel while the session is started and the device is in EMG
        /// mode; samples arriving in stimulation mode are dropped. The flags combine Work or Rest,
        /// BreakLine at a work/rest switch, and Rega inside the window after a return to EMG.
        /// </summary>
        protected override void OnEmgReceived(double time, double channel1, double channel2)
        {
            if (!IsStarted)
            {
                return;
            }

            if (App.Device.EmgStim == EmgStim.Emg)
            {
                // First EMG sample after stimulation: close the stimulation traces at this time
                // and open the Rega window here.
                if (last != EmgStim.Emg)
                {
                    Graph.BreakStim(time);
                    rega = time;
                }
                bool started = App.Device.IsStarted;
                // Before the device starts, every sample counts as work.
                bool isWork = !started || App.Device.WorkRest == WorkRest.Work;
                var type = SampleType.None;
                if (isWork)
                {
                    type |= SampleType.Work;
                }
                else
                {
                    type |= SampleType.Rest;
                }

                // Break lines and their sound start only once the device runs. Channel 1's
                // ShouldInsertLine decides for both channels, which share the same type.
                if (started && Graph.Channel1.ShouldInsertLine(isWork))
                {
                    type |= SampleType.LineBreak;
                    SoundHelper.PlayWorkRestSound(isWork);
                }

                // Example: rega 12.0 s, MaxTimeOfRega 3 s, sample at 13.5 s gives 1.5 < 3, so the
                // sample is flagged Rega if channel 1 is at least MinMicroVoltLevel. A lower value
                // closes the window for all later samples.
                if (time - rega < App.Options.MaxTimeOfRega.TotalSeconds)
                {
                    if (channel1 < App.Options.MinMicroVoltLevel)
                    {
                        rega = -1000;
                    }
                    else
                    {
                        type |= SampleType.Rega;
                    }
                }
                Graph.Channel1.AddSample(new Sample(time, channel1, type), IsStarted);

                // Channel 2 is drawn only when switched on, using channel 1's flags.
                if (App.Device.Channel2State == OnOff.On)
                {
                    Graph.Channel2.AddSample(new Sample(time, channel2, type), IsStarted);
                }
                last = EmgStim.Emg;
            }
        }

        /// <summary>
        /// Adds stimulation levels while the session is started. Graph.StimCount, set from the
        /// device's stim channels in Clear, decides which traces are filled: 1 fills Stim1, 2 adds
        /// Stim2, and 3 or more adds Stim3 and Stim4.
        /// </summary>
        protected override void OnStimReceived(double time, double channel1, double channel2, double channel3, double channel4)
        {
            if (!IsStarted)
            {
                return;
            }
            int stimCount = Graph.StimCount;
            // First stimulation sample after EMG: play the work/rest sound and end the EMG traces
            // at the device's current channel values.
            if (last != EmgStim.Stim)
            {
                bool work = App.Device.WorkRest == WorkRest.Work;
                SoundHelper.PlayWorkRestSound(work);

                Graph.BreakEmg(time, App.Device.Channel1, App.Device.Channel2, work ? SampleType.Work : SampleType.Rest);
            }

            Graph.Stim1.AddStim(time, App.Device.Stim1);
            if (stimCount > 1)
            {
                Graph.Stim2.AddStim(time, App.Device.Stim2);
            }
            if (stimCount > 2)
            {
                Graph.Stim3.AddStim(time, App.Device.Stim3);
                Graph.Stim4.AddStim(time, App.Device.Stim4);
            }
            last = EmgStim.Stim;
        }

        /// <summary>
        /// States in which the device streams samples; in any other state the timer is stopped.
        /// </summary>
        private bool IsReceivingState(DeviceState state)
        {
            return state == DeviceState.Emg || state == DeviceState.Stim || state == DeviceState.InfrareOn;
        }

        /// <summary>
        /// Connection and state changes drive the timer; all other property changes are handled
        /// only while the device is connected.
        /// </summary>
        protected override void OnDevicePropertyChanged(double time, PropertyChangedEventArgs e)
        {
            base.OnDevicePropertyChanged(time, e);

            if (e.PropertyName == "IsConnected" || e.PropertyName == "State")
            {
                if (App.Device.IsConnected)
                {
                    // A Simplex device that has not started does not start the timer on connect.
                    if (App.Device.Type != DeviceType.Simplex || App.Device.IsStarted)
                    {
                        StartTimer();
                    }

                    reconnectTime = DateTime.Now;
                }
                else
                {
                    disconnected = true;
                    StopTimer();
                }

                // This runs after the branch above, so a connected device outside a receiving
                // state still ends with the timer stopped.
                if (!App.Device.IsConnected || !IsReceivingState(App.Device.State))
                {
                    StopTimer();
                    return;
                }
            }
            else if (App.Device.IsConnected)
            {
                DateTime now = DateTime.Now;
                // Example: a reconnect at 10:00:00 followed by a change at 10:00:03 keeps the flag
                // set; a change at 10:00:06 clears it.
                if (disconnected)
                {
                    if ((now - reconnectTime).TotalSeconds > 5)
                    {
                        disconnected = false;
                    }
                }

                if (e.PropertyName == "IsStarted")
                {
                    // An ETS device that stops in stimulation after Time passes (WorkTime +
                    // RestTime).Times(Trials) completes the run here instead of through a
                    // download.
                    if (!App.Device.IsStarted && App.Device.Type == DeviceType.Ets &&
                        App.Device.State == DeviceState.Stim && Time > (App.Device.WorkTime + App.Device.RestTime).Times(App.Device.Trials))
                    {
                        CompleteEtsSession();
                    }
                    else if (App.Device.Type == DeviceType.Simplex)
                    {
                        // For Simplex devices the timer runs only while the device is started and
                        // not paused.
                        if (App.Device.IsPaused || !App.Device.IsStarted)
                        {
                            StopTimer();
                            return;
                        }
                        StartTimer();
                    }
                    else if (App.Device.IsStarted && !disconnected && !(App.Device.CurrentPhaseNumber > 1 && App.Device.CurrentPhaseNumber <= 5))
                    {
                        Clear();
                    }
                }
                else if (e.PropertyName == "IsPaused")
                {
                    if (App.Device.Type == DeviceType.Simplex)
                    {
                        if (App.Device.IsPaused || !App.Device.IsStarted)
                        {
                            StopTimer();
                        }
                        else
                        {
                            StartTimer();
                        }
                    }
                    else if (App.Device.Type != DeviceType.Ets)
                    {
                        if (App.Device.IsPaused)
                        {
                            StopTimer();
                        }
                        else
                        {
                            StartTimer();
                        }
                    }
                }
                else if (e.PropertyName == "ClinicalMode")
                {
                    if (!disconnected)
                    {
                        Clear();
                    }
                }
                else if (e.PropertyName == "EmgStim")
                {
                    if (App.Device.EmgStim == EmgStim.Emg)
                    {
                        Graph.BreakStim(time);
                        rega = time;
                        // Setting last here means the next sample does not break the trace again.
                        last = EmgStim.Emg;
                    }
                    else
                    {
                        Graph.BreakEmg(time, App.Device.Channel1, App.Device.Channel2,
                            App.Device.WorkRest == WorkRest.Work ? SampleType.Work : SampleType.Rest);

                        // Each of the four stim traces gets a starting point at the switch time,
                        // whatever the stim channel count.
                        Graph.Stim1.Add(new Sample(time, App.Device.Stim1, SampleType.None));
                        Graph.Stim2.Add(new Sample(time, App.Device.Stim2, SampleType.None));
                        Graph.Stim3.Add(new Sample(time, App.Device.Stim3, SampleType.None));
                        Graph.Stim4.Add(new Sample(time, App.Device.Stim4, SampleType.None));

                        last = EmgStim.Stim;
                    }
                }
                else if (e.PropertyName == "StimType" || e.PropertyName == "RampDown" || e.PropertyName == "CurrentPhase" ||
                    e.PropertyName == "CurrentPhaseType" || e.PropertyName == "StimRate" || e.PropertyName == "StimWidth" || e.PropertyName == "RampUp")
                {
                    // Any of these changes logs the stimulation parameters unless StimType is None.
                    if (App.Device.StimType != Communication.StimType.None)
                    {
                        var stimSample = App.Device.GetStimSample(time);
                        ObservableCollection<StimSample> stimParams = Graph.StimParams;

                        if (stimParams.Count == 0)
                        {
                            stimParams.Add(stimSample);
                            return;
                        }

                        var previous = stimParams.Last();
                        if (!stimSample.ParamsEquals(previous))
                        {
                            // A change within 0.5 s of the last entry replaces it and keeps its
                            // time, so a burst collapses into one entry. Example: last entry at
                            // 10.0 s; a change at 10.3 s replaces it at 10.0 s, and a later change
                            // at 10.6 s is appended. Equal parameters are never logged.
                            if (time - previous.Time < 0.5)
                            {
                                stimSample.Time = previous.Time;
                                stimParams[stimParams.Count - 1] = stimSample;
                            }
                            else
                            {
                                stimParams.Add(stimSample);
                            }
                        }
                    }
                }
                else if (e.PropertyName == "Threshold1")
                {
                    UpdateThreshold(Graph.Threshold1, time, App.Device.Threshold1);
                }
                else if (e.PropertyName == "Threshold2")
                {
                    UpdateThreshold(Graph.Threshold2, time, App.Device.Threshold2);
                }
            }
        }

        /// <summary>
        /// Called by the device with the session's DailyEntry. It freezes timing, closes any open
        /// stimulation trace and copies the entry into the session. It then adds graph minimums and
        /// the graph, and finishes the session as a Simplex or plain session.
        /// </summary>
        private void DeviceManager_DownloadSession(DailyEntry entry)
        {
            StopTimer();
            if (App.Device.EmgStim == EmgStim.Stim)
            {
                Graph.BreakStim(Time.TotalSeconds);
            }

            session.SetFieldsFrom(entry);

            // A channel's minimum comes from the graph only when the entry gives that channel a
            // non-zero work or rest average.
            if (session.Channel1.WorkAverage != 0 || session.Channel1.RestAverage != 0)
            {
                session.Channel1.Minimum = Graph.Channel1.Min;
            }

            if (session.Channel2.WorkAverage != 0 || session.Channel2.RestAverage != 0)
            {
                session.Channel2.Minimum = Graph.Channel2.Min;
            }

            session.HasTwoChannels = App.Device.HasTwoChannels && App.Device.Channel2State == OnOff.On;
            session.Device = App.Device.Name;

            Graph graph = Graph.GetGraph();
            // An empty graph is not attached, so the session keeps whatever Graph it had.
            if (!graph.IsEmpty())
            {
                session.Graph = graph;
            }

            if (App.Device.IsSimplex || App.Device.IsSimplexPro)
            {
                FinishSimplexSession(entry);
            }
            else
            {
                FinishSession(session);
            }
        }

        /// <summary>
        /// Builds a one-channel SimplexSession. Header fields come from the session. All
        /// statistics, including Minimum, come from the entry's channel 1 rather than the graph.
        /// The unit is mmHg in pressure mode and µV otherwise.
        /// </summary>
        private void FinishSimplexSession(DailyEntry entry)
        {
            var simplexSession = new SimplexSession()
            {
                PatientId = session.PatientId,
                Patient = session.Patient,
                TherapistId = session.TherapistId,
                Therapist = session.Therapist,
                ConditionId = session.ConditionId,
                Condition = session.Condition,
                PainTypeId = session.PainTypeId,
                PainType = session.PainType,
                Number = session.Number,
                Date = session.Date,
                Protocol = ProtocolType.Simplex,
                Device = session.Device,
                Comments = session.Comments,
                TotalTime = session.TotalTime,
                HasTwoChannels = false,
                Notes = session.Notes,
                Graph = session.Graph,

                WorkAverage = entry.Channel1.WorkAverage,
                WorkAverageDeviation = entry.Channel1.WorkAverageDeviation,
                Peak = entry.Channel1.Peak,
                AverageOnset = entry.Channel1.AverageOnset,
                ValidOnsets = entry.Channel1.ValidOnsets,
                RestAverage = entry.Channel1.RestAverage,
                RestAverageDeviation = entry.Channel1.RestAverageDeviation,
                Minimum = entry.Channel1.Minimum,
                AverageRelease = entry.Channel1.AverageRelease,
                ValidReleases = entry.Channel1.ValidReleases,
                AverageThreshold = entry.Channel1.AverageThreshold,

                SessionCount = entry.Sessions,
                Unit = entry.Channel1.InPressureMode ? "mmHg" : "µV"
            };

            FinishSession(simplexSession);
        }

        /// <summary>
        /// Ends an ETS run from the device's current settings rather than from a download. The
        /// download subscription is disposed first, so DeviceManager_DownloadSession is no longer
        /// called for this run. The local session shadows the field, which is read here through
        /// this.session.
        /// </summary>
        private void CompleteEtsSession()
        {
            reportHandle.Dispose();
            if (App.Device.EmgStim == EmgStim.Stim)
            {
                Graph.BreakStim(Time.TotalSeconds);
            }

            var session = new EtsSession
            {
                WorkTime = App.Device.WorkTime,
                RestTime = App.Device.RestTime,
                Therapist = this.session.Therapist,
                TherapistId = this.session.TherapistId,
                Patient = this.session.Patient,
                PatientId = this.session.PatientId,
                Number = this.session.Number,
                HasTwoChannels = App.Device.HasTwoChannels,
                Protocol = ProtocolType.Ets,
                ElectrodeDischargeTime = (int)App.Device.ElectrodeDischargeTime,
                Date = DateTime.Now,
                Trials = App.Device.Trials,
                Rate = App.Device.StimRate,
                Width = App.Device.StimWidth,
                RampUpDown = App.Device.RampUp,
                TotalTime = Time,
                Device = App.Device.Name
            };

            Graph graph = Graph.GetGraph();
            if (!graph.IsEmpty())
            {
                session.Graph = graph;
            }

            // Statistics are computed from the graph samples, and the review screen opens with the
            // session marked as new.
            session.CalculateStatistics(session.Graph);

            Show.Screen(new ReviewSessionViewModel(session, true) { IsNew = true }, true);
        }

        /// <summary>
        /// A threshold trace holding only a single zero point is replaced, with the new value moved
        /// to time 0. Example: [(0, 0)] plus 40 at 12 s gives [(0, 40)], so the line runs flat from
        /// the start. Otherwise a point is appended at the change time.
        /// </summary>
        private void UpdateThreshold(IList<Sample> threshold, double time, double value)
        {
            if (threshold.Count == 1)
            {
                if (threshold[0].Value == 0)
                {
                    threshold.Clear();
                    time = 0;
                }
            }

            threshold.Add(new Sample(time, value, SampleType.None));
        }

        /// <summary>
        /// Resets the Rega window, timer and graph. It then seeds time 0 with the device's stim
        /// channel count, stimulation parameters and both thresholds. Stim traces get starting
        /// points only in stimulation mode, one for each of the device's channels.
        /// </summary>
        private void Clear()
        {
            rega = -1000;
            ClearTimer();

            Graph.Clear(true);
            Graph.StimCount = App.Device.StimChannels;
            Graph.StimParams.Add(App.Device.GetStimSample(0));
            Graph.Threshold1.Add(new Sample(0, App.Device.Threshold1, SampleType.None));
            Graph.Threshold2.Add(new Sample(0, App.Device.Threshold2, SampleType.None));
            if (App.Device.EmgStim == EmgStim.Stim)
            {
                Graph.Stim1.Add(new Sample(0, App.Device.Stim1, SampleType.None));
                if (App.Device.HasTwoChannels)
                {
                    Graph.Stim2.Add(new Sample(0, App.Device.Stim2, SampleType.None));
                }
                if (App.Device.HasFourChannels)
                {
                    Graph.Stim3.Add(new Sample(0, App.Device.Stim3, SampleType.None));
                    Graph.Stim4.Add(new Sample(0, App.Device.Stim4, SampleType.None));
                }
            }
        }
    }
}
