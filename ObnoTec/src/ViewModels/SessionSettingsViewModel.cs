/*
 * Collects the settings for a session before it runs and opens the matching screen. Range
 * attributes validate the fields, and CanStart follows that validation. Start clamps the values
 * again and builds SessionSettings from the threshold controls. It then stores the user's choices
 * in App.Options and dispatches on the session's runtime type to the work/rest, open display or
 * template editor screen. While active, the screen listens to device EMG to show live levels and
 * to run the automatic threshold calibration started by Auto.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using ObnoTec.ViewModels.Helpers;
using ObnoTec.Models;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models.Sessions;
using ObnoTec.Views;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace ObnoTec.ViewModels
{
    public class SessionSettingsViewModel : StackableScreenViewModel
	{
        private Session session;

        /// <summary>
        /// The protocol of the session passed in selects the assessment limits and the screen
        /// title.
        /// </summary>
        public ProtocolType ProtocolType { get { return this.session.Protocol; } }

        private int _qualityOfLife;
        [Range(1, 100)]
        public int QualityOfLife
        {
            get
            {
                return _qualityOfLife;
            }
            set
            {
                if (_qualityOfLife != value)
                {
                    this._qualityOfLife = value;
                    this.NotifyChange(() => QualityOfLife);
                    // Validity can change with this value, so CanStart is raised again; the other
                    // validated fields do the same.
                    this.NotifyChange(() => this.CanStart);
                }
            }
        }

        private int _rest;
        [Range(2, 99)]
        public int Rest
        {
            get
            {
                return _rest;
            }
            set
            {
                if (_rest != value)
                {
                    this._rest = value;
                    this.NotifyChange(() => Rest);
                    this.NotifyChange(() => this.CanStart);
                }
            }
        }

        private int _work;
        [Range(2, 99)]
        public int Work
        {
            get
            {
                return _work;
            }
            set
            {
                if (_work != value)
                {
                    this._work = value;
                    this.NotifyChange(() => Work);
                    this.NotifyChange(() => this.CanStart);
                }
            }
        }

        private int _trials;
        [Range(2, 99)]
        public int Trials
        {
            get
            {
                return _trials;
            }
            set
            {
                if (_trials != value)
                {
                    this._trials = value;
                    this.NotifyChange(() => Trials);
                    this.NotifyChange(() => this.CanStart);
                }
            }
        }

        private bool _disableChannel1Threshold;
        public bool DisableChannel1Threshold
        {
            get
            {
                return _disableChannel1Threshold;
            }
            set
            {
                if (_disableChannel1Threshold != value)
                {
                    this._disableChannel1Threshold = value;
                    this.NotifyChange(() => DisableChannel1Threshold);
                }
            }
        }

        private bool _disableChannel2Threshold;
        public bool DisableChannel2Threshold
        {
            get
            {
                return _disableChannel2Threshold;
            }
            set
            {
                if (_disableChannel2Threshold != value)
                {
                    this._disableChannel2Threshold = value;
                    this.NotifyChange(() => DisableChannel2Threshold);
                }
            }
        }

        private bool _isAutoStarted;
        public bool IsAutoStarted
        {
            get
            {
                return _isAutoStarted;
            }
            set
            {
                if (_isAutoStarted != value)
                {
                    _isAutoStarted = value;
                    this.NotifyChange(() => IsAutoStarted);
                    this.NotifyChange(() => CanAuto);
                }
            }
        }

        private double _releaseThreshold;
        [Range(0, 100)]
        public double ReleaseThreshold
        {
            get
            {
                return _releaseThreshold;
            }
            set
            {
                if (_releaseThreshold != value)
                {
                    // Clamped to 0..100 on assignment, so out-of-range input is stored as the
                    // nearest limit.
                    this._releaseThreshold = MathHelper.Clamp(value, 0, 100);
                    this.NotifyChange(() => ReleaseThreshold);
                }
            }
        }

        public ThresholdViewModel Channel1Threshold { get; private set; }

        public ThresholdViewModel Channel2Threshold { get; private set; }

        public int MinimumTrials
        {
            get
            {
                // Both protocol kinds use a minimum of 2.
                return this.IsAssessment ? 2 : 2;
            }
        }

        public int MaximumTrials
        {
            get
            {
                // Assessment sessions allow at most 10 trials, others 99.
                return this.IsAssessment ? 10 : 99;
            }
        }

        public bool IsAssessment
        {
            get
            {
                return this.ProtocolType == ProtocolType.WorkRestAssessment;
            }
        }

        public bool IsWorkRest {
            get
            {
                // Work/rest assessment and training count as work/rest.
                return this.ProtocolType == ProtocolType.WorkRestAssessment ||
                    this.ProtocolType == ProtocolType.WorkRestTraining;
            }
        }

        /// <summary>
        /// Auto can't be started again while a calibration is running.
        /// </summary>
        public bool CanAuto { get { return !IsAutoStarted; } }

        public bool CanStart { get { return this.IsValid; } }

        public SessionSettingsViewModel(Session session)
        {
            this.session = session;

            this.Channel1Threshold = new ThresholdViewModel();
            this.Channel2Threshold = new ThresholdViewModel();

			// Defaults come from saved options, and assessment and other sessions keep separate
			// trial counts.
			this.QualityOfLife = 1;
            this.Rest = App.Options.Rest;
			this.Work = App.Options.Work;
            this.Trials = this.IsAssessment ? App.Options.AssessmentTrials : App.Options.Trials;
			this.DisableChannel1Threshold = App.Options.DisableChannel1Threshold;
			this.DisableChannel2Threshold = App.Options.DisableChannel2Threshold;

			this.ReleaseThreshold = 1.5;

            this.ResetThreshold();
        }

        public override void Activate()
        {
            // Each activation discards any unfinished calibration and reloads the device
            // thresholds; Deactivate detaches the EMG handler.
            this.ResetThreshold();
            App.Device.EmgReceived += Device_EmgReceived;
        }

        public override void Deactivate()
        {
            App.Device.EmgReceived -= Device_EmgReceived;
        }

        public void ResetThreshold()
        {
            this.IsAutoStarted = false;
            // Device thresholds are truncated to whole numbers.
            this.Channel1Threshold.Threshold = (int)App.Device.Threshold1;
            this.Channel2Threshold.Threshold = (int)App.Device.Threshold2;
        }

        /// <summary>
        /// Start time of the running calibration and the levels collected for each channel.
        /// </summary>
        private DateTime autoStarted;
        private List<double> channel1Values = new List<double>();
        private List<double> channel2Values = new List<double>();
        public void Auto()
        {
            // Begins a 4-second calibration from now and clears earlier samples;
            // Device_EmgReceived collects the levels and computes the result.
            this.IsAutoStarted = true;
            this.autoStarted = DateTime.Now;
            this.channel1Values.Clear();
            this.channel2Values.Clear();
            (this.boundView as SessionSettingsView).Animate();
        }

        public void Start()
        {
            SessionSettings settings = new SessionSettings()
			{
                IsThreshold1Enabled = !DisableChannel1Threshold,
                IsThreshold2Enabled = !DisableChannel2Threshold,
                Threshold1 = Channel1Threshold.Threshold,
                Threshold2 = Channel2Threshold.Threshold
            };
            WorkRestSession workRestSession = session as WorkRestSession;
            OpenDisplaySession openDisplaySession = session as OpenDisplaySession;
            TemplatesSession templateSession = session as TemplatesSession;

            Options options = App.Options;
            options.DisableChannel1Threshold = DisableChannel1Threshold;
            options.DisableChannel2Threshold = DisableChannel2Threshold;
            
            if (workRestSession != null)
            {
                // Values are clamped again to the same limits as the Range attributes, with trials
                // bounded by MinimumTrials and MaximumTrials: 15 trials in an assessment become
                // 10.
                int qualityOfLife = (int)MathHelper.Clamp(QualityOfLife, 1, 100);
				int work = (int)MathHelper.Clamp(Work, 2, 99);
                int rest = (int)MathHelper.Clamp(Rest, 2, 99);
                int trials = (int)MathHelper.Clamp(Trials, this.MinimumTrials, this.MaximumTrials);
                workRestSession.QualityOfLifeFactor = qualityOfLife;
                workRestSession.WorkTime = TimeSpan.FromSeconds(work);
                workRestSession.RestTime = TimeSpan.FromSeconds(rest);
                workRestSession.Trials = trials;
                workRestSession.ReleaseThreshold = ReleaseThreshold;

                options.Work = work;
                options.Rest = rest;

                // The trial count goes to the option for this protocol kind, matching where the
                // constructor reads its default.
                if (IsAssessment)
                    options.AssessmentTrials = trials;
                else
                    options.Trials = trials;

                Show.Screen(new WorkRestViewModel(workRestSession, settings));
            }
            else if (openDisplaySession != null)
            {
                Show.Screen(new OpenDisplayViewModel(openDisplaySession, settings));
            } 
            else if (templateSession != null)
            {
                Show.Screen(new TemplatesViewModel(templateSession, settings));
            }
        }

        protected override string GetScreenName()
        {
            return Translate.String(ProtocolType.ToString()) + " " + Translate.String("Settings");
        }

        private void Device_EmgReceived(DateTime time, double channel1, double channel2)
        {
            // Live levels are shown on every sample, whether or not calibration is running.
            this.Channel1Threshold.Value = channel1;
            this.Channel2Threshold.Value = channel2;

            if (IsAutoStarted)
            {
                // Calibration uses wall-clock time, not the sample time. After 4 seconds each
                // threshold becomes 80% of the averaged samples, so an average of 50 gives 40; a
                // channel with no samples keeps its threshold.
                if (DateTime.Now - autoStarted >= TimeSpan.FromSeconds(4))
                {
                    if (this.channel1Values.Count > 0)
                        this.Channel1Threshold.Threshold = 0.8 * channel1Values.Average();
                    if (this.channel2Values.Count > 0)
                        this.Channel2Threshold.Threshold = 0.8 * channel2Values.Average();

                    this.IsAutoStarted = false;
                }
                else if (DateTime.Now - autoStarted > TimeSpan.FromSeconds(1))
                {
                    this.channel1Values.Add(channel1);
                    this.channel2Values.Add(channel2);
                }
            }
        }

    }
}
