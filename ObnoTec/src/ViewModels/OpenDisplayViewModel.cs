/*
 * Runs a free recording under the user's control. Start, Pause and Continue only start and stop
 * the session timer, and Clear and Finish ask for confirmation first. The Can properties are
 * derived from Time and IsStarted and are re-announced when either changes. Threshold buttons move
 * the two threshold traces in steps of 1. Connection and pump changes go through a small state
 * machine that shows a notice on the graph, pauses the recording, and resumes it when the cause is
 * gone.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Framework;

namespace ObnoTec.ViewModels
{
    public class OpenDisplayViewModel : SessionBaseViewModel<OpenDisplaySession>
    {
        public bool CanFinish
        {
            get { return Time != System.TimeSpan.Zero; }
        }

        /// <summary>
        /// Start is offered only from zero time. After a pause with time recorded, Continue is
        /// offered instead.
        /// </summary>
        public bool CanStart
        {
            get { return !IsStarted && Time == System.TimeSpan.Zero; }
        }

        public bool CanPause
        {
            get { return IsStarted; }
        }

        public bool CanContinue
        {
            get { return !IsStarted && Time != System.TimeSpan.Zero; }
        }

        public bool CanExportAsCsv
        {
            get { return Time != System.TimeSpan.Zero; }
        }

        public OpenDisplayViewModel(OpenDisplaySession session, SessionSettings settings)
            : base(session, settings)
        {
            ResetThresholds();
        }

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
            // A confirmed clear drops all samples and resets the timer to zero, so CanStart
            // becomes true again. It also restores the thresholds.
            if (Show.Confirmation("ConfirmAbortSession"))
            {
                Graph.Clear(true);
                ClearTimer();

                ResetThresholds();
            }
        }

        public override void Finish()
        {
            if (Show.Confirmation("ConfirmFinishSession"))
            {
                base.Finish();
            }
        }

        public void ExportAsCsv()
        {
            string path = Show.SaveFileDialog(ExportHelper.GetDefaultEmgFileName(session), ".csv", "CSV Files|*.csv");
            // A null path means the dialog was cancelled, and nothing is exported. Both channels'
            // data go into one file, which is then opened.
            if (path != null)
            {
                ExportHelper.ExportEmg(session, path, Graph.Channel1.GetData(), Graph.Channel2.GetData());
                Show.Notice("EmgExported");
                ProcessHelper.OpenFile(path);
            }
        }

        public void IncreaseThreshold1()
        {
            ChangeThreshold(Graph.Threshold1, +1);
        }

        public void DecreaseThreshold1()
        {
            ChangeThreshold(Graph.Threshold1, -1);
        }

        public void IncreaseThreshold2()
        {
            ChangeThreshold(Graph.Threshold2, +1);
        }

        public void DecreaseThreshold2()
        {
            ChangeThreshold(Graph.Threshold2, -1);
        }

        /// <summary>
        /// Steps the last threshold value by amount and ignores results not strictly between 0 and
        /// Constants.ChannelMax. A point at the current graph time is overwritten, so repeated
        /// presses while paused leave one point. Otherwise a new point makes a step, e.g. last (0,
        /// 5) at graph time 12 adds (12, 6).
        /// </summary>
        private void ChangeThreshold(IList<Sample> threshold, double amount)
        {
            Sample last = threshold.LastOrDefault();
            double newValue = last.Value + amount;
            if (newValue > 0 && newValue < Constants.ChannelMax)
            {
                if (last.Time == Graph.Time)
                {
                    threshold[threshold.Count - 1] = new Sample(last.Time, newValue, SampleType.None);
                }
                else
                {
                    threshold.Add(new Sample(Graph.Time, newValue, SampleType.None));
                }
            }
        }

        protected override void OnTimeChanged()
        {
            NotifyChange(() => CanFinish);
            NotifyChange(() => CanStart);
            NotifyChange(() => CanContinue);
            NotifyChange(() => CanExportAsCsv);
        }

        protected override void OnIsStartedChanged()
        {
            NotifyChange(() => CanStart);
            NotifyChange(() => CanPause);
            NotifyChange(() => CanContinue);
        }

        protected override void OnIsConnectedChanged(bool connected)
        {
            // Both handlers pass the current values of the other two inputs, since the state
            // machine needs all three.
            SetNotificationState(connected, Graph.IsPumpActive, IsStarted);
        }

        protected override void OnIsPumpActiveChanged(bool isPumpActive)
        {
            SetNotificationState(!Graph.IsNotConnected, isPumpActive, IsStarted);
        }

        /// <summary>
        /// A notice state can be entered from Hidden only while recording, and entering it pauses
        /// the recording. Returning to Hidden resumes it, but moving between the two notice states
        /// keeps it paused. Example: a reconnect with the pump active shows PumpIsActive and stays
        /// paused. Any other state value throws NotSupportedException.
        /// </summary>
        private void SetNotificationState(bool isConnected, bool isPumpActive, bool isStarted)
        {
            bool pause = false;
            bool resume = false;

            switch (Graph.NotificationState)
            {
                case GraphViewModel.NotificationStateEnum.Hidden:
                    if (isStarted)
                    {
                        if (isConnected && isPumpActive)
                        {
                            Graph.NotificationState = GraphViewModel.NotificationStateEnum.PumpIsActive;
                            pause = true;
                        }
                        else if (!isConnected)
                        {
                            Graph.NotificationState = GraphViewModel.NotificationStateEnum.IsNotConnected;
                            pause = true;
                        }
                    }
                    break;
                case GraphViewModel.NotificationStateEnum.IsNotConnected:
                    if (isConnected)
                    {
                        if (isPumpActive)
                        {
                            Graph.NotificationState = GraphViewModel.NotificationStateEnum.PumpIsActive;
                        }
                        else
                        {
                            Graph.NotificationState = GraphViewModel.NotificationStateEnum.Hidden;
                            resume = true;
                        }
                    }
                    break;
                case GraphViewModel.NotificationStateEnum.PumpIsActive:
                    if (!isConnected)
                    {
                        Graph.NotificationState = GraphViewModel.NotificationStateEnum.IsNotConnected;
                    }
                    else if (!isPumpActive)
                    {
                        Graph.NotificationState = GraphViewModel.NotificationStateEnum.Hidden;
                        resume = true;
                    }
                    break;

                default:
                    throw new System.NotSupportedException();
            }

            if (pause)
            {
                Pause();
            }
            if (resume)
            {
                Continue();
            }
        }
    }
}
