/*
 * Runs a timed work/rest exercise session. Each incoming EMG sample is tagged as work or rest from
 * the elapsed time, then plotted per channel, and a sound prompt plays at each section change. The
 * session finishes once the configured number of trials has passed. Start, Pause, Continue and
 * Clear move the session between idle, running and paused, using two flags whose setters refresh
 * the CanStart, CanPause and CanContinue bindings. A device disconnect pauses a running session,
 * and reconnecting resumes it only if the disconnect caused that pause.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Views;
using System.Diagnostics.CodeAnalysis;

namespace ObnoTec.ViewModels {
    public class WorkRestViewModel : SessionBaseViewModel<WorkRestSession> {
        /// <summary>
        /// Time of the previous sample handled while running. It is compared with the current time
        /// to detect a section change for the sound prompt, and it is reset to zero on clear.
        /// </summary>
        private double lastTime;
        private bool _isSessionStarted;
        private bool _isSessionPaused;
        /// <summary>
        /// Set only when a disconnect paused a running session. Reconnecting resumes that session
        /// but never one the user paused by hand.
        /// </summary>
        private bool stoppedOnDisconnected;

        public ProtocolType ProtocolType => session.Protocol;

        public bool CanStart => !IsSessionStarted;

        public bool CanPause => IsSessionStarted;

        /// <summary>
        /// True only after Pause, so a fresh or cleared session offers Start rather than Continue.
        /// </summary>
        public bool CanContinue => !IsSessionStarted && IsSessionPaused;
        
        private bool IsSessionStarted {
            get => _isSessionStarted;
            set {
                if (_isSessionStarted != value) {
                    _isSessionStarted = value;
                    NotifyChange(() => CanStart);
                    NotifyChange(() => CanPause);
                    NotifyChange(() => CanContinue);
                }
            }
        }
        
        private bool IsSessionPaused {
            get => _isSessionPaused;
            set {
                if (_isSessionPaused != value) {
                    _isSessionPaused = value;
                    NotifyChange(() => CanContinue);
                }
            }
        }

        [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
        public WorkRestViewModel(WorkRestSession session, SessionSettings settings) : base(session, settings) {
            // Thresholds are reset here and again on every clear.
            ResetThresholds();
        }

        public override void Activate() {
            base.Activate();
            IsSessionPaused = false;
            IsSessionStarted = false;
            // The timer starts with both flags cleared, so it also runs while the screen is idle
            // before Start.
            StartTimer();
        }

        public void Start() {
            // A paused session keeps its graph and timer, so Start after Pause acts like Continue.
            // In any other state everything is wiped first.
            if (!IsSessionPaused) {
                InnerClear();
            }

            IsSessionPaused = false;
            IsSessionStarted = true;
            StartTimer();
        }

        public void Pause() {
            IsSessionPaused = true;
            IsSessionStarted = false;
            StopTimer();
        }

        public void Continue() {
            IsSessionPaused = false;
            IsSessionStarted = true;
            StartTimer();
        }

        public void Clear() {
            // Only an idle session is cleared without asking. A running or paused session needs
            // the user to confirm.
            if ((!IsSessionStarted && !IsSessionPaused)
                || Show.Confirmation("ConfirmAbortSession")) {
                InnerClear();
            }
        }

        [SuppressMessage("ReSharper", "RedundantBitwiseOp")]
        protected override void OnEmgReceived(double time, double channel1, double channel2) {
            if (IsSessionStarted) {
                var cycle = GetCycleNumber(time);
                var section = GetSectionType(time);
                double soundPromptDelay = App.Options.SoundPromptDelay.TotalSeconds;
                // Sections are also evaluated at times shifted back by the sound prompt delay. The
                // work/rest sound fires when that shifted time crosses a boundary, so it is offset
                // from the plotted section change by the delay.
                var lastSectionType = GetSectionType(lastTime - soundPromptDelay);
                var sectionType = GetSectionType(time - soundPromptDelay);

                // Example: RestTime 5 s, WorkTime 10 s and Trials 3 give a 15 s cycle. At time 50
                // the offset seconds are 45 and the cycle number is 3, so the session finishes and
                // this sample is not plotted.
                if (cycle >= session.Trials) {
                    Finish();
                } else {
                    if (lastSectionType != sectionType) {
                        SoundHelper.PlayWorkRestSound(sectionType == SampleType.Work);
                    }

                    if (Graph.Channel1.ShouldInsertLine(section == SampleType.Work)) {
                        // Adds the InsertLine flag when the channel 1 graph asks for a line at
                        // this sample. Channel 2 reuses the same tagged section.
                        section |= SampleType.InsertLine;
                    }

                    Graph.Channel1.AddSample(new Sample(time, channel1, section), true);
                    // Channel 2 is plotted only while the device reports it switched on.
                    if (App.Device.Channel2State == OnOff.On) {
                        Graph.Channel2.AddSample(new Sample(time, channel2, section), true);
                    }
                }
                
                lastTime = time;
            } else {
                // While idle or paused, samples are still plotted and always tagged Work. The
                // second argument is true only when not paused.
                Graph.Channel1.AddSample(new Sample(time, channel1, SampleType.Work), !IsSessionPaused);
                if (App.Device.Channel2State == OnOff.On) {
                    Graph.Channel2.AddSample(new Sample(time, channel2, SampleType.Work), !IsSessionPaused);
                }
            }
        }
        
        protected override void OnIsConnectedChanged(bool connected) {
            // IsStarted is inherited from the base class; it is not this class's IsSessionStarted
            // flag.
            if (!connected && IsStarted) {
                stoppedOnDisconnected = true;
                Pause();
            } else if (connected && stoppedOnDisconnected) {
                stoppedOnDisconnected = false;
                Continue();
            }
        }

        protected override void OnTimeChanged() {
            NotifyChange(() => CanStart);
            NotifyChange(() => CanContinue);
        }
        
        private void InnerClear() {
            IsSessionPaused = false;
            IsSessionStarted = false;
            Graph.Clear(true);
            ClearTimer();
            ResetThresholds();
            lastTime = 0;
        }

        private SampleType GetSectionType(double time) {
            // Example: RestTime 5 s and WorkTime 10 s give a 15 s cycle that starts with a rest.
            // Time 3 gives seconds -2 and Rest, time 7 gives 2 and Work, and time 17 gives 12 and
            // Rest. The int casts drop fractions of a second.
            var seconds = (int)time - (int)session.RestTime.TotalSeconds;
            var cycleSeconds = (int)(session.WorkTime + session.RestTime).TotalSeconds;
            return (seconds >= 0 && seconds % cycleSeconds < session.WorkTime.TotalSeconds)
                ? SampleType.Work
                : SampleType.Rest;
        }

        private int GetCycleNumber(double time) {
            // Uses the same offset as GetSectionType. Integer division truncates toward zero, so
            // the leading rest (seconds -5 to -1) counts as cycle 0. With the same times, time 21
            // gives 16 / 15 = 1.
            var seconds = (int)time - (int)session.RestTime.TotalSeconds;
            var cycleSeconds = (int)(session.WorkTime + session.RestTime).TotalSeconds;
            return seconds / cycleSeconds;
        }
    }
}
