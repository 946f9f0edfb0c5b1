/*
 * Edits a target-curve template before a template session. The user picks a recorded period for
 * each channel, sets the trial count and line width, names the template and saves it. Almost all
 * state lives in the GraphViewModel, and the properties here read and write it directly while
 * raising the dependent Can* flags and Time. On first activation, unless editing, the user's last
 * template opens at once. Every path that runs a template goes through Start, which records it as
 * the last one and switches to the display screen.
 */
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;

namespace ObnoTec.ViewModels
{
    public class TemplatesViewModel : StackableScreenViewModel
	{
        private TemplatesSession session;
        private SessionSettings settings;

		private string _name;
        private bool openedOnce;

        /// <summary>
        /// Total duration equals the graph's X range, read as seconds.
        /// </summary>
        public TimeSpan Time {
            get {
				return TimeSpan.FromSeconds(this.Graph.ScaleX);
			}
		}

        public double LineWidth
        {
            get
            {
                return Graph.TemplateThickness;
            }
            set
            {
                if (Graph.TemplateThickness != value)
                {
                    Graph.TemplateThickness = value;
                    this.NotifyChange(() => this.LineWidth);
                }
            }
        }

        [Required]
        [Range(1, 100)]
        public int Trials
        {
            get
			{
				return Graph.Trials;
			}
            set 
            {
                // Out-of-range input is clamped to 1..100 rather than rejected.
                value = MathHelper.Clamp(value,1,100);
                if (Graph.Trials != value)
                {
                    // The X range scales with the trial count so each trial keeps its width: going
                    // from 2 to 4 trials turns a ScaleX of 20 into 40.
                    if (value > 0 && Graph.Trials > 0)
                        Graph.ScaleX = Graph.ScaleX * value / Graph.Trials;
                    Graph.Trials = value;
                    this.NotifyChange(() => this.Trials);
                    this.NotifyChange(() => this.CanStart);
                    this.NotifyChange(() => this.CanSave);
                    this.NotifyChange(() => this.CanIncreaseTrials);
                    this.NotifyChange(() => this.CanDecreaseTrials);
                    this.NotifyChange(() => this.Time);
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    this.NotifyChange(() => this.Name);
                    this.NotifyChange(() => this.CanSave);
                }
            }
        }

        public Period Period1
        {
            get
            {
                return Graph.Period1;
            }
            set
            {
                if (Graph.Period1 != value)
                {
                    Graph.Period1 = value;
                    this.NotifyChange(() => this.Period1);
                    this.NotifyChange(() => this.CanStart);
                    this.NotifyChange(() => this.CanSave);
                    this.NotifyChange(() => this.CanClearPeriod1);
                    this.NotifyChange(() => this.Time); 
                }
            }
        }

        public Period Period2
        {
            get
            {
                return Graph.Period2;
            }
            set
            {
                if (Graph.Period2 != value)
                {
                    Graph.Period2 = value;
                    this.NotifyChange(() => this.Period2);
                    this.NotifyChange(() => this.CanStart);
                    this.NotifyChange(() => this.CanSave);
                    this.NotifyChange(() => this.CanClearPeriod2);
                    this.NotifyChange(() => this.Time);
                }
            }
        }

        public GraphViewModel Graph { get; private set; }

        /// <summary>
        /// Needs at least one channel period and a positive trial count.
        /// </summary>
        public bool CanStart { get { return (Period1 != null || Period2 != null) && Trials > 0; } }

        public bool CanSave { 
            // Reading requires a scalable graph, a startable state and a non-blank name; writing
            // only sets Graph.CanScale, which is also what CanChangeTrials reports.
            get { return Graph.CanScale && CanStart && !string.IsNullOrWhiteSpace(Name); }
            set
            {
                if (Graph.CanScale != value)
                {
                    Graph.CanScale = value;
                    this.NotifyChange(() => this.CanSave);
                    this.NotifyChange(() => this.CanChangeTrials);
                }
            }
        }

        public bool CanIncreaseTrials { get { return Trials < 100; } }

        public bool CanDecreaseTrials { get { return Trials > 1; } }

        public bool CanChangeTrials { get { return Graph.CanScale; } }

        public bool IsTrialsReadOnly { get { return false; } }

        public bool CanClearPeriod1 { get { return this.Period1 != null; } }

        public bool CanClearPeriod2 { get { return this.Period2 != null; } }

        private ITemplateRepository repo = Repository.Get<ITemplateRepository>();
        private IUserRepository userRepo = Repository.Get<IUserRepository>();
		private bool edit = false;

        public TemplatesViewModel(TemplatesSession session, SessionSettings settings, Template template = null)
        {
            this.session = session;
			this.settings = settings;

			this.edit = template != null;

            this.Graph = new GraphViewModel(new Graph(), null)
			{
				OwnerInfo = "TemplatesViewModel",
				PaddingX = 0,
				IsAutoScrollEnabled = false,
				IsAutoScaleEnabled = false,
				MinScaleX = 1,
				HasMarkers = false,
				ScalingToolbar = false
			};

            // Default vertical ranges are twice the session thresholds, with channel 1 using the
            // larger of the two.
            this.Graph.ScaleY = Math.Max(settings.Threshold1, settings.Threshold2) * 2;
            this.Graph.ScaleY2 = settings.Threshold2 * 2;

			// Sets a single trial as the starting count; the setter skips the X rescale when the
			// previous count was not positive.
			Trials = 1;

			if (template != null)
			{
				// Trials is assigned before ScaleX because the Trials setter rescales ScaleX; the
				// template's own ScaleX then overwrites that result.
				this.Trials = template.Trials;
				this.Graph.ScaleX = template.ScaleX;
				this.Graph.ScaleY = template.ScaleY;
				this.Graph.ScaleY2 = template.ScaleY2;
                // Converts the stored width, which is relative to a height of 500, to this graph's
                // height; Save converts it back.
                LineWidth = Math.Max(Constants.MinTemplateThickness, template.LineWidth * Graph.GraphHeight / 500);
				// Stored channel curves are wrapped as periods so the editor treats them like
				// freshly selected ones.
				Period1 = template.Channel1 == null ? null : new Period() { Name = template.Channel1Name, Samples = template.Channel1 };
                Period2 = template.Channel2 == null ? null : new Period() { Name = template.Channel2Name, Samples = template.Channel2 };
			}
        }

        public override void Activate()
        {
            // Only the first activation looks up the last template; coming back to this screen
            // later, for example from the display, stays in the editor.
            Template template = openedOnce ? 
                null : repo.GetById(App.User.LastTemplateId);
            openedOnce = true;

            if (!edit && template != null)
            {
                Start(template);
            }
            else
            {
                // The editor path subscribes to graph changes here, and Deactivate releases the
                // handler.
                this.Graph.HasMoreChannels = App.Device.HasTwoChannels;
				this.Graph.PropertyChanged += HandlePropertyChanged;

                string name = Translate.String("Template") + " #";
                // Picks the first free default name: with #1 and #2 taken, the name ends in #3.
                int n = 1;
                while (this.repo.NameExists(name + n.ToString())) ++n;
                this.Name = name + n.ToString();
            }
        }

        public override void Deactivate()
        {
            this.Graph.PropertyChanged -= HandlePropertyChanged;
        }

        public void Load()
        {
            Template template = Show.Window(new TemplateListViewModel(isLoading: true));
            if (template != null)
            {
                Start(template);
            }
        }

        public void Save()
        {
            // An existing name is overwritten only after confirmation; GetByName then returns that
            // record, and its nonzero Id makes the save an update instead of an add.
            if (!repo.NameExists(this.Name) || Show.Confirmation("TemplateNameExists"))
            {
                Template template = repo.GetByName(this.Name) ?? new Template();
                template.AuthorId = App.User.Id;
                template.Date = DateTime.Now;
                template.Name = this.Name;
                // Stores the width relative to a graph height of 500: a width of 3 at height 300
                // is saved as 5.
                template.LineWidth = this.LineWidth * 500 / Graph.GraphHeight;
                template.Trials = this.Trials;
                template.ScaleX = this.Graph.ScaleX;
                template.ScaleY = this.Graph.ScaleY;
                template.ScaleY2 = this.Graph.ScaleY2;
                // A channel is written only when its period is set.
                if (this.Period1 != null)
                {
                    template.Channel1Name = this.Period1.Name;
                    template.Channel1 = this.Period1.Samples;
                }
                if (this.Period2 != null)
                {
                    template.Channel2Name = this.Period2.Name;
                    template.Channel2 = this.Period2.Samples;
                }
                
				if (template.Id != 0)
                {
                    repo.Update(template);
                }
                else
                {
                    repo.Add(template);
                }

                // A confirmed save always goes straight on to running the template.
                Start(template);
            }
        }

        public void SelectPeriod1()
        {
            Period period = Show.Window(new PeriodListViewModel(true));
            if (period != null)
            {
                // Each trial spans at least 5, even for shorter periods.
                double scaleX = Math.Max(5, period.ScaleX);
                double scaleY = period.ScaleY;
                // Samples are normalized by the period's own scales, with time reduced to one unit
                // and values to 95% of the range; the display later stretches them by the template
                // scales.
                period.Samples = period.Samples.Rescale(1 / period.ScaleX, 0.95 / period.ScaleY);
                // With channel 2 present, only the vertical range changes, to whichever is larger;
                // the reference is ScaleY2 while channel 1 is still empty. A lone channel 1 also
                // sets the X range: a period ScaleX of 3 becomes 5, and 4 trials give 20.
                if (this.Period2 != null)
                {
                    Graph.ScaleY = Math.Max(this.Period1 == null ? Graph.ScaleY2 : Graph.ScaleY, scaleY);
                }
                else
                {
                    Graph.ScaleY = scaleY;
                    Graph.ScaleX = scaleX * Trials;
                }

                Show.Notice("PeriodLoaded");
                this.Period1 = period;
                // Marks the graph as scalable, which enables saving and trial changes.
                this.CanSave = true;
            }
        }

        /// <summary>
        /// Does the same as SelectPeriod1 for channel 2, using ScaleY2 and deferring to Period1 for
        /// the vertical reference.
        /// </summary>
        public void SelectPeriod2()
        {
            Period period = Show.Window(new PeriodListViewModel(true));
            if (period != null)
            {
                double scaleX = Math.Max(5, period.ScaleX);
                double scaleY = period.ScaleY;
                period.Samples = period.Samples.Rescale(1 / period.ScaleX, 0.95 / period.ScaleY);
                if (this.Period1 != null)
                {
                    Graph.ScaleY2 = Math.Max(this.Period2 == null ? Graph.ScaleY : Graph.ScaleY2, scaleY);
                }
                else
                {
                    Graph.ScaleY2 = scaleY;
                    Graph.ScaleX = scaleX * Trials;
                }

                Show.Notice("PeriodLoaded");
                this.Period2 = period;
                this.CanSave = true;
            }
        }

        public void ClearPeriod1()
        {
            this.Period1 = null;
            // Clearing also marks the graph scalable; CanStart and CanSave still fail if both
            // periods are now empty.
            this.CanSave = true;
        }

        public void ClearPeriod2()
        {
            this.Period2 = null;
            this.CanSave = true;
        }

        public void IncreaseTrials()
        {
            if (Trials < 100)
                Trials++;
        }

        public void DecreaseTrials()
        {
            if (Trials > 1)
                Trials--;
        }

        protected override string GetScreenName()
        {
            return Translate.String("TemplateTraining");
        }

        private void Start(Template template)
        {
            // Records the template as the user's last one and persists it, so the next first
            // activation of an editor reopens it.
            App.User.LastTemplateId = template.Id;
            this.userRepo.Update(App.User);

            // Hands the editor's current graph settings to the display screen.
            GraphSettings graphSettings = this.Graph.GetSettings();
            Show.Screen(new TemplatesDisplayViewModel(this.session, this.settings, template, graphSettings), true);
        }

        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Time is derived from Graph.ScaleX, so a change there is relayed as a Time change.
            if (args.Is<GraphViewModel>(g => g.ScaleX))
            {
				this.NotifyChange(() => Time);
            }
        }
    }
}
