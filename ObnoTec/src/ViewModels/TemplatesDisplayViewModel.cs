/*
 * Runs a template session. The stored template curves are stretched to the trial count and
 * plotted, and a timer drives the recording until incoming EMG time passes the template length.
 * The constructor prepares the graph, and Start, Pause and Continue switch the timer on and off.
 * The base class hooks for time and started state refresh the Can* flags. Clear resets the run
 * after confirmation, and EditTemplate returns to the editor with the same session and template.
 */
using System;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Framework;
using System.Linq.Expressions;
using ObnoTec.Localization;

namespace ObnoTec.ViewModels
{
    public class TemplatesDisplayViewModel : SessionBaseViewModel<TemplatesSession>
    {
        private double length;
        private Template template;

	    /// <summary>
	    /// Start applies only to a fresh run with zero elapsed time; after a pause with time
	    /// recorded, Continue is offered instead.
	    /// </summary>
	    public bool CanStart { get { return !this.IsStarted && this.Time == TimeSpan.Zero; } }
        public bool CanPause { get { return this.IsStarted; } }
        public bool CanContinue { get { return !this.IsStarted && this.Time != TimeSpan.Zero; } }

        public TemplatesDisplayViewModel(TemplatesSession session, SessionSettings settings, Template template, GraphSettings graphSettings) : base(session, settings)
        {
            this.template = template;
			// Template samples use a unit time base per trial, so each trial spans ScaleX /
			// Trials: a ScaleX of 30 with 3 trials gives 10 per trial.
			double scale = template.ScaleX / template.Trials;
			Graph.Template1.SetData(ScaleSamples(template.Channel1, scale, template.ScaleY), template.Trials, 5);
            Graph.Template2.SetData(ScaleSamples(template.Channel2, scale, template.ScaleY2), template.Trials, 5);
            
			// The run finishes once EMG time passes this value, which is 5 beyond the end of the
			// plotted templates.
			this.length = this.Graph.GetTemplatesTime() + 5;
			this.Graph.SetSettings(graphSettings);
            // Stored line width is relative to a graph height of 500, so a width of 4 draws 2 on a
            // graph 250 high, never below the minimum thickness.
            this.Graph.TemplateThickness = Math.Max(Constants.MinTemplateThickness, template.LineWidth * Graph.GraphHeight / 500);
            this.Graph.Offset = 0;
            this.Graph.ScaleY = template.ScaleY;
            this.Graph.ScaleY2 = template.ScaleY2;
            // The visible X range covers the whole run plus one, capped at 60.
            this.Graph.ScaleX = Math.Min(60, this.length + 1);
            this.ResetThresholds();
            this.Graph.AddStartEndLines();
        }

        public void Start()
        {
            this.StartTimer();
        }

        public void Pause()
        {
            this.StopTimer();
        }

        public void Continue()
        {
            this.StartTimer();
        }

        public void Clear()
        {
            if (Show.Confirmation("ConfirmAbortSession"))
            {
                this.Graph.Clear(false);
                this.ClearTimer();
                this.ResetThresholds();
                this.Graph.AddStartEndLines();
            }
        }

        public override void Close()
        {
            Show.Screen(new ProtocolViewModel(), false);
        }

        public void EditTemplate()
        {
            Show.Screen(new TemplatesViewModel(this.session, this.settings, this.template), false);
        }

        protected override void OnTimeChanged()
        {
            this.NotifyChange(() => this.CanStart);
            this.NotifyChange(() => this.CanContinue);
        }

        protected override void OnIsStartedChanged()
        {
            this.NotifyChange(() => this.CanStart);
            this.NotifyChange(() => this.CanPause);
            this.NotifyChange(() => this.CanContinue);
        }

        protected override void OnEmgReceived(double time, double channel1, double channel2)
        {
            base.OnEmgReceived(time, channel1, channel2);
            // Samples that arrive while paused never finish the run, even past the length.
            if (this.IsStarted && time > this.length)
            {
				this.Finish();
            }
        }

        /// <summary>
        /// Returns new samples with times and values multiplied and each type kept; a missing
        /// channel stays null, so the template line for it receives null.
        /// </summary>
        private Sample[] ScaleSamples(Sample[] samples, double scaleX, double scaleY)
        {
            if (samples == null)
            {
                return null;
            }
            Sample[] ret = new Sample[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                Sample sample = samples[i];
                ret[i] = new Sample(sample.Time * scaleX, sample.Value * scaleY, sample.Type);
            }
            return ret;
        }
    }
}
