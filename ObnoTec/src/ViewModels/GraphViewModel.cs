using ObnoTec.Controls;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.ViewModels.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using Graph = ObnoTec.Models.Graph;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// Most setters below raise a change only when the value really differs, and they also raise
    /// the computed properties that depend on it (MaxOffset, ScaleY2ByY,
    /// TemplateThicknessForSecondChannel and others), so bindings to those stay current.
    /// </summary>
    public class GraphViewModel : ViewModel
    {
        /// <summary>
        /// Values for NotificationState; this class only stores and raises the state, and callers
        /// decide when each value applies.
        /// </summary>
        public enum NotificationStateEnum
        {
            Hidden = 0,
            IsNotConnected = 1,
            PumpIsActive = 2
        }

        private ViewMode _viewMode;
        private GraphType _graphType;
        private double _scaleX;
        private double _scaleY;
        private double _scaleY2;
        /// <summary>
        /// Vertical scales restored by RescaleGraph when auto scale is off; the ScaleY and ScaleY2
        /// setters overwrite them while the scale bar is being dragged, so they hold the last
        /// hand-set scale.
        /// </summary>
        private double _manualScaleY;
        private double _manualScaleY2;
        private double _offset;
        private double _paddingX;
        private double _templateThickness;
        private double _time;
        private double _minScaleX;
        private bool _smoothScrolling;
        private bool _isDrawingEnabled;
        private bool _isScrolling;
        private bool _isThreshold1Enabled;
        private bool _isThreshold2Enabled;
        private bool _isAutoScrollEnabled;
        private bool _isNotConnected;
        private bool _isPumpActive;
        private bool _hasMoreChannels;
        private bool _hasMarkers;
        private bool _canScale;
        private bool _isUserAdjustingScaleBar;
        private int _stimCount;
        private int _trials;
        private bool _scalingToolbar;
        private GraphPoint? _hoverPoint1;
        private GraphPoint? _hoverPoint2;
        private Period _period1;
        private Period _period2;

        /// <summary>
        /// Parent review view model, null when none is passed; RefreshArtifacts uses it to trigger
        /// statistics recalculation.
        /// </summary>
        private ReviewSessionViewModel viewModel;
        /// <summary>
        /// Match automatically numbered names, made of the translated word followed by " #" and
        /// digits; such names are kept out of the common comment lists.
        /// </summary>
        private Regex newMarkerRegex;
        private Regex newArtifactRegex;

        /// <summary>
        /// Zero means the graph has no stored record yet; marker and indicator writes to the
        /// repositories are held back until this is set and the Save methods run.
        /// </summary>
        public long GraphId;

        public ChannelViewModel Channel1 { get; private set; }
        public ChannelViewModel Channel2 { get; private set; }
        public ChannelViewModel Channel3 { get; private set; }
        public ChannelViewModel Channel4 { get; private set; }
        public TemplateChannelViewModel Template1 { get; private set; }
        public TemplateChannelViewModel Template2 { get; private set; }
        /// <summary>
        /// LoadGraph may replace these collections with new instances, which is why the constructor
        /// subscribes to their change events only after loading.
        /// </summary>
        public ObservableCollection<Sample> Threshold1 { get; private set; }
        public ObservableCollection<Sample> Threshold2 { get; private set; }
        public ObservableCollection<Sample> Stim1 { get; private set; }
        public ObservableCollection<Sample> Stim2 { get; private set; }
        public ObservableCollection<Sample> Stim3 { get; private set; }
        public ObservableCollection<Sample> Stim4 { get; private set; }
        public ObservableCollection<StimSample> StimParams { get; private set; }
        public string OwnerInfo { get; set; } 

        /// <summary>
        /// A selected Period's samples win; otherwise the template's own samples are used, and the
        /// result is null when neither has samples, including a Period whose Samples is null and an
        /// empty template.
        /// </summary>
        public IList<Sample> Template1Samples
        {
            get
            {
                return (IList<Sample>)Period1?.Samples
                    ?? (Template1?.Samples?.Count > 0 ? Template1.Samples : null);
            }
        }

        public IList<Sample> Template2Samples
        {
            get
            {
                return (IList<Sample>)Period2?.Samples
                    ?? (Template2?.Samples?.Count > 0 ? Template2.Samples : null);
            }
        }
        
        public bool IsNotConnected
        {
            get { return _isNotConnected; }
            set
            {
                if (_isNotConnected != value)
                {
                    _isNotConnected = value;
                    NotifyChange(() => IsNotConnected);
                }
            }
        }
        /// <summary>
        /// Unlike most setters here, this raises a change on every assignment, even when the value
        /// is unchanged.
        /// </summary>
        public bool IsPumpActive
        {
            get { return _isPumpActive; }
            set
            {
                _isPumpActive = value;
                NotifyChange(() => IsPumpActive);
            }
        }

        /// <summary>
        /// ShowMarkerHeaders2 depends on ViewMode, and RescaleGraph sizes ScaleY differently in
        /// Overlay mode, so both are refreshed here.
        /// </summary>
        public ViewMode ViewMode
        {
            get { return _viewMode; }
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    NotifyChange(() => ViewMode);
                    NotifyChange(() => ShowMarkerHeaders2);
                    if (IsAutoScaleEnabled)
                        RescaleGraph();
                }
            }
        }

        /// <summary>
        /// Writing App.Options.IsFilled makes the choice the default for the next GraphViewModel,
        /// whose constructor reads that option.
        /// </summary>
        public GraphType GraphType
        {
            get { return _graphType; }
            set
            {
                if (_graphType != value)
                {
                    _graphType = value;
                    App.Options.IsFilled = value == GraphType.Filled;
                    NotifyChange(() => GraphType);
                }
            }
        }

        public bool SmoothScrolling
        {
            get { return _smoothScrolling; }
            set
            {
                if (_smoothScrolling != value)
                {
                    _smoothScrolling = value;
                    App.Options.SmoothScrolling = value;
                    NotifyChange(() => SmoothScrolling);
                }
            }
        }
        /// <summary>
        /// The value is clamped to [MinScaleX, MaxScaleX]; a wider view lowers MaxOffset, so Offset
        /// is pulled back. With Time 100, widening ScaleX from 20 to 60 drops MaxOffset from 94 to
        /// 82, and an Offset of 90 becomes 82.
        /// </summary>
        public double ScaleX
        {
            get { return _scaleX; }
            set
            {
                value = MathHelper.Clamp<double>(value, MinScaleX, Constants.MaxScaleX);
                if (_scaleX != value)
                {
                    _scaleX = value;
                    NotifyChange("ScaleX");
                    NotifyChange("MaxOffset");
                    if (Offset > MaxOffset)
                        Offset = MaxOffset;
                }
            }
        }
        /// <summary>
        /// While the scale bar is being dragged, each change turns auto scale off and records the
        /// value as ManualScaleY. Because IsUserAdjustingScaleBar is still true, that
        /// IsAutoScaleEnabled setter skips RescaleGraph, so it cannot overwrite the value being
        /// dragged.
        /// </summary>
        public double ScaleY
        {
            get { return _scaleY; }
            set
            {
                value = MathHelper.Clamp<double>(value, Constants.MinScaleY, Constants.MaxScaleY);
                if (_scaleY != value)
                {
                    _scaleY = value;
                    NotifyChange("ScaleY");
                    NotifyChange("ScaleY2ByY");
                    NotifyChange("ScaleYByY2");
                    NotifyChange("TemplateThicknessForSecondChannel");
                    if (IsUserAdjustingScaleBar)
                    {
                        IsAutoScaleEnabled = false;
                        ManualScaleY = value;
                    }
                }
            }
        }
        /// <summary>
        /// Clamped to the same range as ScaleY, so a restored manual scale is always a legal
        /// ScaleY.
        /// </summary>
        public double ManualScaleY
        {
            get { return _manualScaleY; }
            set
            {
                value = MathHelper.Clamp<double>(value, Constants.MinScaleY, Constants.MaxScaleY);
                if (_manualScaleY != value)
                {
                    _manualScaleY = value;
                    NotifyChange("ManualScaleY");
                }
            }
        }
        public double ManualScaleY2
        {
            get { return _manualScaleY2; }
            set
            {
                value = MathHelper.Clamp<double>(value, Constants.MinScaleY, Constants.MaxScaleY);
                if (_manualScaleY2 != value)
                {
                    _manualScaleY2 = value;
                    NotifyChange("ManualScaleY2");
                }
            }
        }
        /// <summary>
        /// Mirrors ScaleY for the second channel, with the same drag handling that records into
        /// ManualScaleY2.
        /// </summary>
        public double ScaleY2
        {
            get { return _scaleY2; }
            set
            {
                value = MathHelper.Clamp<double>(value, Constants.MinScaleY, Constants.MaxScaleY);
                if (_scaleY2 != value)
                {
                    _scaleY2 = value;
                    NotifyChange("ScaleY2");
                    NotifyChange("ScaleY2ByY");
                    NotifyChange("ScaleYByY2");
                    NotifyChange("TemplateThicknessForSecondChannel");
                    if (IsUserAdjustingScaleBar)
                    {
                        IsAutoScaleEnabled = false;
                        ManualScaleY2 = value;
                    }
                }
            }
        }
        /// <summary>
        /// Ratios between the two vertical scales, used to draw the second channel against the
        /// first channel's axis; with ScaleY 100 and ScaleY2 50, ScaleY2ByY is 0.5 and ScaleYByY2
        /// is 2.
        /// </summary>
        public double ScaleY2ByY
        {
            get { return ScaleY2 / ScaleY; }
        }
        public double ScaleYByY2
        {
            get { return ScaleY / ScaleY2; }
        }

        public int Trials
        {
            get { return _trials; }
            set
            {
                if (_trials != value)
                {
                    _trials = value;
                    NotifyChange(() => Trials);
                }
            }
        }

        /// <summary>
        /// No clamping happens here; the ScaleX and Time setters keep Offset within MaxOffset, but
        /// a direct assignment such as the one in SetSettings is stored as given.
        /// </summary>
        public double Offset
        {
            get { return _offset; }
            set
            {
                if (_offset != value)
                {
                    _offset = value;
                    NotifyChange("Offset");
                }
            }
        }

        /// <summary>
        /// Offset that places the newest time at the PaddingX fraction of the visible width. With
        /// Time 100, ScaleX 20 and PaddingX 0.9 it is 100 - 18 = 82. It is floored at zero while
        /// the data is shorter than that.
        /// </summary>
        public double EndOffset
        {
            get { return Math.Max(0, Time - PaddingX * ScaleX); }
        }
        /// <summary>
        /// Furthest scroll allowed, which leaves the newest time 30% of the way across the view;
        /// with Time 100 and ScaleX 20 it is 100 - 6 = 94, and it is zero for short data.
        /// </summary>
        public double MaxOffset
        {
            get { return Math.Max(0, Time - ScaleX * 0.3); }
        }
        /// <summary>
        /// Fraction of the visible width at which auto scroll keeps the newest sample; the
        /// constructor sets 0.9.
        /// </summary>
        public double PaddingX
        {
            get { return _paddingX; }
            set
            {
                if (_paddingX != value)
                {
                    _paddingX = value;
                    NotifyChange(() => PaddingX);
                    NotifyChange(() => MaxOffset);
                }
            }
        }
        public double TemplateThickness
        {
            get { return _templateThickness; }
            set
            {
                if (_templateThickness != value)
                {
                    _templateThickness = value;
                    NotifyChange(() => TemplateThickness);
                    NotifyChange(() => TemplateThicknessForSecondChannel);
                }
            }
        }
        /// <summary>
        /// Template thickness scaled by ScaleY / ScaleY2; with TemplateThickness 30, ScaleY 100 and
        /// ScaleY2 50 this gives 60.
        /// </summary>
        public double TemplateThicknessForSecondChannel
        {
            get { return TemplateThickness * ScaleYByY2; }
        }

        public bool IsAutoScrollEnabled
        {
            get { return _isAutoScrollEnabled; }
            set
            {
                if (_isAutoScrollEnabled != value)
                {
                    _isAutoScrollEnabled = value;
                    NotifyChange(() => IsAutoScrollEnabled);
                }
            }
        }
        /// <summary>
        /// Stored in App.Options rather than in a field, so it is shared with every other graph
        /// reading the same options. Rescaling is skipped during a scale-bar drag so the dragged
        /// value is kept.
        /// </summary>
        public bool IsAutoScaleEnabled
        {
            get { return App.Options.EnableGraphAutoScale; }
            set
            {
                if (App.Options.EnableGraphAutoScale != value)
                {
                    App.Options.EnableGraphAutoScale = value;
                    NotifyChange(() => IsAutoScaleEnabled);
                    if (!IsUserAdjustingScaleBar)
                        RescaleGraph();
                }
            }
        }
        /// <summary>
        /// Drawing and scrolling exclude each other: IsScrollingEnabled is always the inverse, so
        /// its change is raised too.
        /// </summary>
        public bool IsDrawingEnabled
        {
            get { return _isDrawingEnabled; }
            set
            {
                if (_isDrawingEnabled != value)
                {
                    _isDrawingEnabled = value;
                    NotifyChange(() => IsDrawingEnabled);
                    NotifyChange(() => IsScrollingEnabled);
                }
            }
        }
        public bool IsScrollingEnabled
        {
            get { return !_isDrawingEnabled; }
        }
        public bool IsScrolling
        {
            get { return _isScrolling; }
            set
            {
                if (_isScrolling != value)
                {
                    _isScrolling = value;
                    NotifyChange(() => IsScrolling);
                }
            }
        }
        public bool IsThreshold1Enabled
        {
            get { return _isThreshold1Enabled; }
            set
            {
                if (_isThreshold1Enabled != value)
                {
                    _isThreshold1Enabled = value;
                    NotifyChange(() => IsThreshold1Enabled);
                }
            }
        }
        public bool IsThreshold2Enabled
        {
            get { return _isThreshold2Enabled; }
            set
            {
                if (_isThreshold2Enabled != value)
                {
                    _isThreshold2Enabled = value;
                    NotifyChange(() => IsThreshold2Enabled);
                }
            }
        }
        /// <summary>
        /// Turning this off forces single-channel view, which can itself trigger a rescale through
        /// the ViewMode setter.
        /// </summary>
        public bool HasMoreChannels
        {
            get { return _hasMoreChannels; }
            set
            {
                if (_hasMoreChannels != value)
                {
                    _hasMoreChannels = value;
                    if (!HasMoreChannels)
                        ViewMode = ViewMode.ViewChannel1;
                    NotifyChange(() => HasMoreChannels);
                    NotifyChange(() => HasMoreChannelsAndScalingToolbar);
                }
            }
        }
        public bool HasMoreChannelsAndScalingToolbar { get { return HasMoreChannels && ScalingToolbar; } }
        public bool HasMarkers
        {
            get { return _hasMarkers; }
            set
            {
                if (_hasMarkers != value)
                {
                    _hasMarkers = value;
                    NotifyChange(() => HasMarkers);
                    NotifyChange(() => HasArtifacts);
                }
            }
        }
        /// <summary>
        /// Artifacts are shown whenever markers are, so HasMarkers raises this as well.
        /// </summary>
        public bool HasArtifacts { get { return HasMarkers; } }
        public bool CanScale
        {
            get { return _canScale; }
            set
            {
                if (_canScale != value)
                {
                    _canScale = value;
                    NotifyChange(() => CanScale);
                }
            }
        }
        public bool IsUserAdjustingScaleBar
        {
            get { return _isUserAdjustingScaleBar; }
            set
            {
                if (_isUserAdjustingScaleBar != value)
                {
                    _isUserAdjustingScaleBar = value;
                    NotifyChange(() => IsUserAdjustingScaleBar);
                }
            }
        }
        public int StimCount
        {
            get { return _stimCount; }
            set
            {
                if (_stimCount != value)
                {
                    _stimCount = value;
                    NotifyChange(() => StimCount);
                }
            }
        }

        /// <summary>
        /// Advancing time keeps the view following new data only when auto scroll is on, the user
        /// is not scrolling, EndOffset is nonzero, and the view sits within 5% of ScaleX of the
        /// end. That check runs before _time changes, so it uses the old end position.
        /// </summary>
        public double Time
        {
            get { return _time; }
            set
            {
                if (_time != value)
                {
                    // With ScaleX 20, PaddingX 0.9 and Time 100, EndOffset is 82, and an Offset of
                    // 81.5 is within the tolerance of 1.0. When Time becomes 101, Offset moves to
                    // 83 under smooth scrolling, or else to MaxOffset, which is 95.
                    var endScroll = !IsScrolling && IsAutoScrollEnabled && EndOffset != 0 && Math.Abs(EndOffset - Offset) < ScaleX * 0.05;
                    _time = value;
                    NotifyChange("Time");
                    NotifyChange("MaxOffset");
                    if (endScroll)
                    {
                        if (SmoothScrolling) Offset = EndOffset;
                        else Offset = MaxOffset;
                    }
                    else Offset = Math.Min(Offset, MaxOffset);
                }
            }
        }
        public double MinScaleX
        {
            get { return _minScaleX; }
            set
            {
                if (_minScaleX != value)
                {
                    _minScaleX = value;
                    NotifyChange(() => MinScaleX);
                }
            }
        }

        public bool ScalingToolbar
        {
            get { return _scalingToolbar; }
            set
            {
                if (_scalingToolbar != value)
                {
                    _scalingToolbar = value;
                    NotifyChange(() => ScalingToolbar);
                    NotifyChange(() => HasMoreChannelsAndScalingToolbar);
                }
            }
        }
        /// <summary>
        /// Nullable Equals treats two nulls as equal, so clearing an already empty hover point
        /// raises nothing.
        /// </summary>
        public GraphPoint? HoverPoint1
        {
            get { return _hoverPoint1; }
            set
            {
                if (!_hoverPoint1.Equals(value))
                {
                    _hoverPoint1 = value;
                    NotifyChange(() => HoverPoint1);
                }
            }
        }
        public GraphPoint? HoverPoint2
        {
            get { return _hoverPoint2; }
            set
            {
                if (!_hoverPoint2.Equals(value))
                {
                    _hoverPoint2 = value;
                    NotifyChange(() => HoverPoint2);
                }
            }
        }
        /// <summary>
        /// Compared by reference, so assigning a different Period with equal contents still
        /// refreshes Template1Samples.
        /// </summary>
        public Period Period1
        {
            get { return _period1; }
            set
            {
                if (!ReferenceEquals(_period1, value))
                {
                    _period1 = value;
                    NotifyChange(() => Period1);
                    NotifyChange(() => Template1Samples);
                }
            }
        }
        public Period Period2
        {
            get { return _period2; }
            set
            {
                if (!ReferenceEquals(_period2, value))
                {
                    _period2 = value;
                    NotifyChange(() => Period2);
                    NotifyChange(() => Template2Samples);
                }
            }
        }

        public Session Session { get; set; }
        public string Suffix { get; set; }
        public double GraphHeight { get; set; }

        /// <summary>
        /// Setup order matters. Defaults are applied first, the graph is loaded next, and change
        /// handlers are attached after that, so loading does not trigger a rescale for every
        /// sample. The comment lists are built last.
        /// </summary>
        public GraphViewModel(Graph graph, ReviewSessionViewModel viewModel = null)
        {
            var options = App.Options;

            // Set the review Session ViewModel as the parent of the Graph ViewModel.
            // Used to call a function in the Session ViewModel.
            this.viewModel = viewModel;
            GraphHeight = 500;

            // Only the first channel shows its mode.
            Channel1 = new ChannelViewModel() { IsModeVisible = true };
            Channel2 = new ChannelViewModel();
            Channel3 = new ChannelViewModel();
            Channel4 = new ChannelViewModel();
            Threshold1 = new ObservableCollection<Sample>();
            Threshold2 = new ObservableCollection<Sample>();
            Stim1 = new ObservableCollection<Sample>();
            Stim2 = new ObservableCollection<Sample>();
            Stim3 = new ObservableCollection<Sample>();
            Stim4 = new ObservableCollection<Sample>();
            StimParams = new ObservableCollection<StimSample>();
            Template1 = new TemplateChannelViewModel();
            Template2 = new TemplateChannelViewModel();
            // Template1Samples can switch between template samples and null as the template fills
            // or empties, so any change to the collection raises it.
            Template1.Samples.CollectionChanged += (s, e) => NotifyChange(() => Template1Samples);
            Template2.Samples.CollectionChanged += (s, e) => NotifyChange(() => Template2Samples);
            Markers = new ObservableCollection<GraphMarker>();
            Indicators = new ObservableCollection<GraphIndicatorViewModel>();

            // Thresholds start from the options, but LoadGraph turns a threshold on whenever the
            // loaded graph contains one.
            IsThreshold1Enabled = !options.DisableChannel1Threshold;
            IsThreshold2Enabled = !options.DisableChannel2Threshold;

            // MinScaleX is still zero at this point because it is set further down, so this first
            // clamp uses zero as its lower bound.
            ScaleX = options.DefaultViewableTimeOfGraph.TotalSeconds;
            ScaleY = ScaleY2 = options.DefaultGraphScale;
            ManualScaleY = ManualScaleY2 = options.DefaultGraphScale;
            // Setting ViewMode can already run RescaleGraph on the empty channels when auto scale
            // is on.
            ViewMode = options.ViewMode;
            GraphType = options.IsFilled ? GraphType.Filled : GraphType.Line;
            TemplateThickness = 30;
            IsDrawingEnabled = false;
            SmoothScrolling = options.SmoothScrolling;
            PaddingX = 0.9;
            Offset = 0;
            IsAutoScrollEnabled = true;
            StimCount = 4;
            // The field starts as false, so this assignment raises HasMoreChannels and the
            // combined toolbar flag.
            HasMoreChannels = true;
            ShowMarkers = true;
            Suffix = "";
            MinScaleX = Constants.MinScaleX;
            HasMarkers = true;
            CanScale = true;
            ScalingToolbar = true;
            // Puts _addingMarkerType on the not-adding sentinel; without this line the field would
            // keep the enum's zero value.
            IsAddingMarkerOrArtifact = false;

            // LoadGraph runs before the handlers below are attached. Threshold1 and Threshold2 may
            // be replaced during loading, and subscribing afterwards attaches the rescale handler
            // to the instances actually kept.
            if (graph != null)
                LoadGraph(graph);
            Channel1.PropertyChanged += Channel_PropertyChanged;
            Channel2.PropertyChanged += Channel_PropertyChanged;

            Threshold1.CollectionChanged += Threshold_CollectionChanged;
            Threshold2.CollectionChanged += Threshold_CollectionChanged;

            // Each common list starts with a no-selection entry at index 0 and the translated
            // "new" entry at index 1, followed by stored comments; the Marker setter relies on
            // this by inserting recent comments at index 2.
            CommonMarkers = new ObservableCollection<string>();
            CommonMarkers.Add(noMarker = "");
            CommonMarkers.Add(newMarker = Localization.Translate.String("<[NewMarker]>").ToLower());

            CommonArtifacts = new ObservableCollection<string>();
            CommonArtifacts.Add(noArtifact = "");
            CommonArtifacts.Add(newArtifact = Localization.Translate.String("<[NewArtifact]>").ToLower());

            // Automatically numbered names are recognised by pattern so that they never enter the
            // common lists.
            newMarkerRegex = new Regex(Localization.Translate.String("Marker") + " #\\d+");
            newArtifactRegex = new Regex(Localization.Translate.String("Artifact") + " #\\d+");

            // Stored comments from earlier sessions are offered, except automatically numbered
            // ones.
            foreach (var comment in markerRepo.GetCommonComments(GraphMarkerType.Marker))
            {
                if (!newMarkerRegex.IsMatch(comment))
                    CommonMarkers.Add(comment);
            }
            foreach (var comment in markerRepo.GetCommonComments(GraphMarkerType.Artifact))
            {
                if (!newArtifactRegex.IsMatch(comment))
                    CommonArtifacts.Add(comment);
            }

            // _selectedCommonMarker is still null, so this assignment runs the setter; because the
            // value is the no-selection entry, no marker is primed.
            SelectedCommonMarker = CommonMarkers.First();
            SelectedCommonArtifact = CommonArtifacts.First();
        }

        /// <summary>
        /// Snapshot of the view state stored with the graph; SetSettings applies it back.
        /// </summary>
        public GraphSettings GetSettings()
        {
            return new GraphSettings()
            {
                TemplateLineWidth = TemplateThickness,
                Offset = Offset,
                ScaleX = ScaleX,
                ScaleY = ScaleY,
                ScaleY2 = ScaleY2,
                ViewMode = ViewMode,
                Threshold1Enabled = IsThreshold1Enabled,
                Threshold2Enabled = IsThreshold2Enabled,
                MarkersVisible = ShowMarkers
            };
        }

        /// <summary>
        /// A zero scale is taken as unset and replaced by the defaults from the options. ViewMode
        /// is applied only when more channels exist, and Offset is assigned after ScaleX without
        /// being clamped to MaxOffset.
        /// </summary>
        public void SetSettings(GraphSettings settings)
        {
            TemplateThickness = settings.TemplateLineWidth;
            ScaleX = settings.ScaleX == 0 ? App.Options.DefaultViewableTimeOfGraph.TotalSeconds : settings.ScaleX;
            ScaleY = settings.ScaleY == 0 ? App.Options.DefaultGraphScale : settings.ScaleY;
            ScaleY2 = settings.ScaleY2 == 0 ? App.Options.DefaultGraphScale : settings.ScaleY2;
            ViewMode = HasMoreChannels ? settings.ViewMode : ViewMode.ViewChannel1;
            Offset = settings.Offset;
            IsThreshold1Enabled = settings.Threshold1Enabled;
            IsThreshold2Enabled = settings.Threshold2Enabled;
            ShowMarkers = settings.MarkersVisible;
        }

        /// <summary>
        /// Time becomes the latest time across channels, templates and stim traces, and is zero
        /// when everything is empty. For stim traces only the last element is read, which relies on
        /// samples being appended in time order.
        /// </summary>
        public void SetTimeFromLength()
        {
            double time = 0;
            time = Math.Max(time, Channel1.Samples.GetMaxTime());
            time = Math.Max(time, Channel2.Samples.GetMaxTime());
            time = Math.Max(time, Template1.Samples.GetMaxTime());
            time = Math.Max(time, Template2.Samples.GetMaxTime());
           
            if (Stim1.Count > 0)
                time = Math.Max(time, Stim1.Last().Time);
            if (Stim2.Count > 0)
                time = Math.Max(time, Stim2.Last().Time);
            if (Stim3.Count > 0) 
                time = Math.Max(time, Stim3.Last().Time);
            if (Stim4.Count > 0)
                time = Math.Max(time, Stim4.Last().Time);
            
            // The Time setter then clamps Offset or follows the end, as described there.
            Time = time;
        }

        /// <summary>
        /// Builds the stored graph. Optional parts are left null rather than empty: thresholds only
        /// when enabled and non-empty, stim traces only when StimCount admits them and they hold
        /// more than one sample, and markers, indicators and stim parameters only when present.
        /// </summary>
        public Graph GetGraph()
        {
            Graph graph = new Graph()
            {
                Channel1Emg = Channel1.GetData(),
                Channel2Emg = Channel2.GetData(),
                Channel1Template = Template1.GetData(),
                Channel2Template = Template2.GetData(),
                Settings = GetSettings()
            };
            if (IsThreshold1Enabled && Threshold1.Count > 0)
                graph.Channel1Threshold = Threshold1.ToArray();
            if (IsThreshold2Enabled && Threshold2.Count > 0)
                graph.Channel2Threshold = Threshold2.ToArray();
            if (StimCount > 0 && Stim1.Count > 1)
                graph.Stim1 = Stim1.ToArray();
            if (StimCount > 1 && Stim2.Count > 1)
                graph.Stim2 = Stim2.ToArray();
            if (StimCount > 2 && Stim3.Count > 1)
                graph.Stim3 = Stim3.ToArray();
            if (StimCount > 2 && Stim4.Count > 1)
                graph.Stim4 = Stim4.ToArray();
            if (StimParams.Count > 0)
                graph.StimParams = StimParams.ToArray();
            if (Markers.Count > 0)
                graph.Markers = Markers.ToArray();
            if (Indicators.Count > 0)
                graph.Indicators = Indicators.Select(i => i.GraphIndicator).ToArray();
            return graph;
        }

        /// <summary>
        /// Empties the sample data and optionally the templates, then recomputes Time, which can
        /// pull Offset back. Markers and indicators are left in place.
        /// </summary>
        public void Clear(bool clearTemplates = true)
        {
            Channel1.Clear();
            Channel2.Clear();
            Channel3.Clear();
            Channel4.Clear();
            Threshold1.Clear();
            Threshold2.Clear();
            Stim1.Clear();
            Stim2.Clear();
            Stim3.Clear();
            Stim4.Clear();
            StimParams.Clear();
            if (clearTemplates)
            {
                Template1.Clear();
                Template2.Clear();
            }
            SetTimeFromLength();
        }
        /// <summary>
        /// With auto scale on, each channel's scale is the largest of 1.1 times the channel
        /// maximum, twice the threshold maximum, and the template maximum, capped at 500. For
        /// example, a channel max of 40, threshold max of 25 and template max of 30 give max(44,
        /// 50, 30) = 50. With auto scale off, the manual scales are restored.
        /// </summary>
        public void RescaleGraph()
        {
            if (IsAutoScaleEnabled)
            {
                var maxScaleY = Math.Min(500, Math.Max(Math.Max(Channel1.Max * 1.1, Threshold1.GetMaxValue() * 2.0), Template1.Samples.GetMaxValue()));
                var maxScaleY2 = Math.Min(500, Math.Max(Math.Max(Channel2.Max * 1.1, Threshold2.GetMaxValue() * 2.0), Template2.Samples.GetMaxValue()));
                // In Overlay mode both channels share the first axis, so it is sized to the larger
                // channel.
                if (ViewMode == ViewMode.ViewMerged)
                    ScaleY = Math.Max(maxScaleY, maxScaleY2);
                else
                    ScaleY = maxScaleY;
                ScaleY2 = maxScaleY2;
            }
            else
            {
                ScaleY = ManualScaleY;
                ScaleY2 = ManualScaleY2;
            }
        }
        /// <summary>
        /// Fits the vertical scale to the data, then shows the whole time range.
        /// </summary>
        public void InitialRescale()
        {
            RescaleGraph();
            ShowWholeGraph();
        }
        /// <summary>
        /// With Time 120 the view becomes 125 seconds wide, subject to the ScaleX clamp, and is
        /// scrolled to the start.
        /// </summary>
        public void ShowWholeGraph()
        {
            SetTimeFromLength();
            ScaleX = Time + 5;
            Offset = 0;
        }
        /// <summary>
        /// Inserts a rest break at the given time. If the break type differs from the last
        /// channel-1 sample's type (or from Start when there are no samples), Resume is added.
        /// Channel 2 receives a break only if it already has data, and Stim1 receives a zero
        /// sample.
        /// </summary>
        public void BreakEmg(double time, double channel1, double channel2, SampleType type)
        {
            if ((Channel1.Samples.Count > 0 ? Channel1.Samples.Last().Type : SampleType.Start) != type)
                type |= SampleType.Resume;
            Channel1.AddSample(new Sample(time, channel1, type | SampleType.Rest), true);
            if (Channel2.Samples.Count > 0)
                Channel2.AddSample(new Sample(time, channel2, type | SampleType.Rest), true);
            Stim1.Add(new Sample(time, 0, SampleType.Default));
            // Don't break the other Stim's here.
        }
        /// <summary>
        /// Applies the private BreakStim to all four traces, so only traces that already have
        /// samples receive a break.
        /// </summary>
        public void BreakStim(double time)
        {
            BreakStim(Stim1, time);
            BreakStim(Stim2, time);
            BreakStim(Stim3, time);
            BreakStim(Stim4, time);
        }

        /// <summary>
        /// Renders the bound view to a JPEG at its current size and 96 DPI. This requires the bound
        /// view to be a Control containing an element named toolbar.
        /// </summary>
        public void SaveGraphTo(Stream stream, string title)
        {
            var control = boundView as Control;
            var toolbar = control.FindName("toolbar") as ToolBar;
            RenderTargetBitmap bmp = null;
            try
            {
                // The toolbar is hidden only for the duration of the render so that it does not
                // appear in the image.
                toolbar.Visibility = System.Windows.Visibility.Hidden;
                bmp = new RenderTargetBitmap((int)control.ActualWidth, (int)control.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(control);
                toolbar.Visibility = System.Windows.Visibility.Visible;
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(stream);
            }
            catch (COMException)
            {
                throw;
            }
            finally
            {
                if (toolbar != null)
                    toolbar.Visibility = System.Windows.Visibility.Visible;
                if (bmp != null)
                {
                    bmp.Clear();
                    bmp = null;
                }
                GC.Collect(2, GCCollectionMode.Optimized);
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Latest time across both templates, used to place the start, work and rest lines.
        /// </summary>
        public double GetTemplatesTime()
        {
            var time1 = Template1.Samples.GetMaxTime();
            var time2 = Template2.Samples.GetMaxTime();
            return Math.Max(time1, time2);
        }

        public void AddStartEndLines()
        {
            double templateTime = GetTemplatesTime();
            double endTime = templateTime + 5;
            if(templateTime > 0)
            {
                // start line
                Channel1.WorkRestLines.Add(new Sample(5, 0, SampleType.StartLine | SampleType.Resume));
                // work line
                Channel1.WorkRestLines.Add(new Sample(templateTime, 0, SampleType.WorkLine | SampleType.Resume));
                // rest line
                Channel1.WorkRestLines.Add(new Sample(endTime, 0, SampleType.RestLine | SampleType.Resume));
                // start line
                Channel2.WorkRestLines.Add(new Sample(5, 0, SampleType.StartLine | SampleType.Resume));
                // work line
                Channel2.WorkRestLines.Add(new Sample(templateTime, 0, SampleType.WorkLine | SampleType.Resume));
                // rest line
                Channel2.WorkRestLines.Add(new Sample(endTime, 0, SampleType.RestLine | SampleType.Resume));
            }

        }

        #region Privates

        /// <summary>
        /// Closes a running stim trace with two zero samples at the same time, Default followed by
        /// Rest; an empty trace is left untouched, so no break exists before the first stimulus.
        /// </summary>
        private void BreakStim(ICollection<Sample> stim, double time)
        {
            if (stim.Count > 0)
            {
                stim.Add(new Sample(time, 0, SampleType.Default));
                stim.Add(new Sample(time, 0, SampleType.Rest));
            }
        }

        /// <summary>
        /// Copies the stored graph into the view model. Collections for thresholds, stims, stim
        /// parameters and indicators are replaced only when the graph has them, and the default
        /// empty ones stay otherwise.
        /// </summary>
        private void LoadGraph(Graph graph)
        {
            GraphId = graph.Id;
            Channel1.SetData(graph.Channel1Emg);
            Channel2.SetData(graph.Channel2Emg);
            Template1.SetData(graph.Channel1Template, 1, 0);
            Template2.SetData(graph.Channel2Template, 1, 0);
            // A stored threshold switches its display on regardless of the option set in the
            // constructor.
            if (graph.Channel1Threshold != null)
            {
                Threshold1 = new ObservableCollection<Sample>(graph.Channel1Threshold);
                IsThreshold1Enabled = true;
            }
            if (graph.Channel2Threshold != null)
            {
                Threshold2 = new ObservableCollection<Sample>(graph.Channel2Threshold);
                IsThreshold2Enabled = true;
            }
            // Template thickness is taken from the stored settings only when there is a template
            // to draw.
            if (graph.Channel1Template != null || graph.Channel2Template != null)
                TemplateThickness = graph.Settings.TemplateLineWidth;
            // StimCount is recounted from the number of non-empty stored traces.
            StimCount = 0;
            if (!graph.Stim1.IsNullOrZero())
            {
                Stim1 = new ObservableCollection<Sample>(graph.Stim1);
                StimCount++;
            }
            if (!graph.Stim2.IsNullOrZero())
            {
                Stim2 = new ObservableCollection<Sample>(graph.Stim2);
                StimCount++;
            }
            if (!graph.Stim3.IsNullOrZero())
            {
                Stim3 = new ObservableCollection<Sample>(graph.Stim3);
                StimCount++;
            }
            if (!graph.Stim4.IsNullOrZero())
            {
                Stim4 = new ObservableCollection<Sample>(graph.Stim4);
                StimCount++;
            }
            if (graph.StimParams != null)
                StimParams = new ObservableCollection<StimSample>(graph.StimParams);
            // Markers are re-added one at a time through AddMarker, which restores the ordering
            // that places markers before artifacts.
            if (graph.Markers != null)
            {
                Markers = new ObservableCollection<GraphMarker>();
                foreach (var item in graph.Markers)
                    AddMarker(item);
            }
            if (graph.Indicators != null)
            {
                Indicators = new ObservableCollection<GraphIndicatorViewModel>(graph.Indicators.Select(i => new GraphIndicatorViewModel(i)));
                NotifyChange(() => IndicatorModels);
            }
            // These steps must run after the data is in place: Time is set from the loaded
            // samples, template lines are placed, and the artifacts are pushed into the channels,
            // which also triggers recalculation of the parent statistics.
            SetTimeFromLength();
            AddStartEndLines();
            RefreshArtifacts();
        }

        /// <summary>
        /// A changed threshold changes the 2× threshold term in RescaleGraph.
        /// </summary>
        private void Threshold_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RescaleGraph();
        }
        /// <summary>
        /// Only a change of the channel maximum affects the auto scale, so other property changes
        /// are ignored.
        /// </summary>
        private void Channel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Max")
                RescaleGraph();
        }
        
        #endregion

        /// <summary>
        /// Brackets a scale-bar drag with IsUserAdjustingScaleBar, which the ScaleY setters use to
        /// turn auto scale off and record manual values.
        /// </summary>
        public void AttachScaleBar(ScaleBar scaleBar)
        {
            scaleBar.UserInteractionStarted += (s, e) => {
                IsUserAdjustingScaleBar = true;
            };
            scaleBar.UserInteractionEnded += (s, e) => {
                IsUserAdjustingScaleBar = false;
            };
        }

        #region Indicators
        public ObservableCollection<GraphIndicatorViewModel> Indicators { get; private set; }
        /// <summary>
        /// Rebuilt on every read; it is raised explicitly whenever Indicators is changed or
        /// replaced.
        /// </summary>
        public IList<GraphIndicator> IndicatorModels { get { return Indicators?.Select(i => i.GraphIndicator).ToList(); } }

        /// <summary>
        /// Places a new indicator at half the visible vertical range of the channel shown; for
        /// example, ScaleY 80 gives a value of 40. It is stored right away only when the graph
        /// already has an id.
        /// </summary>
        public void AddIndicator()
        {
            var newIndicator = new GraphIndicator()
            {
                GraphId = GraphId,
                Comments = Localization.Translate.String("DefaultIndicatorText"),
                Value = ViewMode == ViewMode.ViewChannel2 ? ScaleY2 / 2.0 : ScaleY / 2.0
            };
            var model = new GraphIndicatorViewModel(newIndicator);
            Indicators.Add(model);
            NotifyChange(() => IndicatorModels);
            if (newIndicator.GraphId != 0)
                indicatorRepo.Add(newIndicator);
        }
        /// <summary>
        /// An Id of zero means the indicator was never stored, so it is removed only from the list.
        /// </summary>
        public void RemoveIndicator(GraphIndicatorViewModel indicator)
        {
            if (indicator.GraphIndicator.Id != 0)
                indicatorRepo.Remove(indicator.GraphIndicator.Id);
            Indicators.Remove(indicator);
            NotifyChange(() => IndicatorModels);
        }
        /// <summary>
        /// Stores the indicators not yet saved after the graph has an id, stamping each with that
        /// id first; indicators that already have an Id are skipped, so repeated calls do not add
        /// duplicates.
        /// </summary>
        public void SaveAllIndicators()
        {
            if (GraphId != 0)
            {
                foreach (var item in Indicators)
                {
                    if (item.GraphIndicator.Id == 0)
                    {
                        item.GraphIndicator.GraphId = GraphId;
                        indicatorRepo.Add(item.GraphIndicator);
                    }
                }
            }
        }
        /// <summary>
        /// Resolved from the repository registry while the object is being constructed.
        /// </summary>
        private IGraphIndicatorRepository indicatorRepo = Repository.Get<IGraphIndicatorRepository>();
        #endregion

        #region Markers
        /// <summary>
        /// Kept with all markers first and all artifacts after them; AddMarker maintains this
        /// order.
        /// </summary>
        public ObservableCollection<GraphMarker> Markers { get; private set; }
        public ObservableCollection<String> CommonMarkers { get; private set; }
        public ObservableCollection<String> CommonArtifacts { get; private set; }
        /// <summary>
        /// Choosing any entry other than the no-selection entry primes a marker: markers are shown,
        /// the current marker is deselected (which promotes used comments), marker mode is entered,
        /// and the comment is remembered. The "new" entry becomes a numbered name one past the
        /// marker count, so two existing markers give number 3.
        /// </summary>
        public string SelectedCommonMarker
        {
            get { return _selectedCommonMarker; }
            set
            {
                if (_selectedCommonMarker != value)
                {
                    _selectedCommonMarker = value;
                    NotifyChange(() => SelectedCommonMarker);
                    if (value != noMarker)
                    {
                        ShowMarkers = true;
                        Marker = null;
                        AddingMarkerType = GraphMarkerType.Marker;
                        addMarker = value;
                        if (addMarker == newMarker)
                            addMarker = Localization.Translate.Format("[Marker] #{0}", Markers.Where(m => m.Type == GraphMarkerType.Marker).Count() + 1);
                    }
                }
            }
        }
        /// <summary>
        /// Same priming flow as SelectedCommonMarker, but for artifacts, numbered by the artifact
        /// count.
        /// </summary>
        public string SelectedCommonArtifact
        {
            get { return _selectedCommonArtifact; }
            set
            {
                if (_selectedCommonArtifact != value)
                {
                    _selectedCommonArtifact = value;
                    NotifyChange(() => SelectedCommonArtifact);
                    if (value != noArtifact)
                    {
                        ShowMarkers = true;
                        Marker = null;
                        AddingMarkerType = GraphMarkerType.Artifact;
                        addArtifact = value;
                        if (addArtifact == newArtifact)
                            addArtifact = Localization.Translate.Format("[Artifact] #{0}", Markers.Where(m => m.Type == GraphMarkerType.Artifact).Count() + 1);
                    }
                }
            }
        }
        public bool IsAddingMarker { get { return _addingMarkerType == GraphMarkerType.Marker; } }
        public bool IsAddingArtifact { get { return _addingMarkerType == GraphMarkerType.Artifact; } }
        /// <summary>
        /// Setting true always starts marker mode, never artifact mode; setting false returns to
        /// the not-adding sentinel.
        /// </summary>
        public bool IsAddingMarkerOrArtifact
        {
            get { return _addingMarkerType != NotAddingMarkerType; }
            set { AddingMarkerType = value ? GraphMarkerType.Marker : NotAddingMarkerType; }
        }
        public GraphMarkerType AddingMarkerType
        {
            get { return _addingMarkerType; }
            set
            {
                if (_addingMarkerType != value)
                {
                    _addingMarkerType = value;
                    NotifyChange(() => IsAddingMarker);
                    NotifyChange(() => IsAddingArtifact);
                    NotifyChange(() => IsAddingMarkerOrArtifact);
                    NotifyChange(() => AddingMarkerType);
                }
            }
        }
        /// <summary>
        /// The second header also depends on ViewMode, so both header flags are raised.
        /// </summary>
        public bool ShowMarkers
        {
            get { return _showMarkers; }
            set
            {
                if (_showMarkers != value)
                {
                    _showMarkers = value;
                    NotifyChange(() => ShowMarkers);
                    NotifyChange(() => ShowMarkerHeaders1);
                    NotifyChange(() => ShowMarkerHeaders2);
                }
            }
        }
        public bool ShowMarkerHeaders1 { get { return ShowMarkers; } }
        /// <summary>
        /// In Separate mode the second header row is hidden.
        /// </summary>
        public bool ShowMarkerHeaders2 { get { return ShowMarkers && ViewMode != ViewMode.ViewDual; } }
        /// <summary>
        /// Deselecting, by setting null, moves each used comment to the top of its common list,
        /// right after the two fixed entries. The no-selection entry, the "new" entry and numbered
        /// names are skipped. Markers later in the list end up nearer the top, because each insert
        /// goes to index 2.
        /// </summary>
        public GraphMarkerViewModel Marker
        {
            get { return _marker; }
            set
            {
                if (!ReferenceEquals(_marker, value))
                {
                    _marker = value;
                    NotifyChange(() => Marker);
                    if (value == null)
                    {
                        foreach (var marker in Markers)
                        {
                            var comment = marker.Comments;
                            if (!string.IsNullOrWhiteSpace(comment))
                            {
                                if (marker.Type == GraphMarkerType.Marker)
                                {
                                    if (comment != noMarker && comment != newMarker && !newMarkerRegex.IsMatch(comment))
                                    {
                                        // Removing first and then inserting moves an existing
                                        // comment instead of duplicating it; for example, [none,
                                        // new, A, B] becomes [none, new, B, A] for comment B.
                                        CommonMarkers.Remove(comment);
                                        if (!CommonMarkers.Contains(comment))
                                            CommonMarkers.Insert(2, comment);
                                    }
                                }
                                else
                                {
                                    if (comment != noArtifact && comment != newArtifact && !newArtifactRegex.IsMatch(comment))
                                    {
                                        CommonArtifacts.Remove(comment);
                                        if (!CommonArtifacts.Contains(comment))
                                            CommonArtifacts.Insert(2, comment);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Artifacts go to the end, and a marker is inserted right after the last marker. With [M1,
        /// M2, A1], a new marker goes to index 2, giving [M1, M2, M3, A1].
        /// </summary>
        public void AddMarker(GraphMarker marker)
        {
            if (marker.Type == GraphMarkerType.Artifact)
                Markers.Add(marker);
            else
                Markers.Insert(Markers.Count(m => m.Type == GraphMarkerType.Marker), marker);
        }
        /// <summary>
        /// Completes the add started by a common-comment selection, using the primed comment for
        /// the given type. The marker is stored when the graph has an id, its comment is offered in
        /// the common list unless it is a numbered name, both selections are reset, and the new
        /// marker becomes the one being edited.
        /// </summary>
        public void AddMarker(TimeSpan startTime, TimeSpan endTime, GraphMarkerType type)
        {
            var marker = new GraphMarker();
            marker.StartTime = startTime;
            marker.EndTime = endTime;
            marker.GraphId = GraphId;
            marker.Comments = type == GraphMarkerType.Marker ? addMarker : addArtifact;
            marker.Type = type;
            if (marker.GraphId != 0)
                markerRepo.Add(marker);
            if (type == GraphMarkerType.Marker)
            {
                if (addMarker != null && !newMarkerRegex.IsMatch(addMarker) && !CommonMarkers.Contains(addMarker))
                    CommonMarkers.Add(addMarker);
            }
            else
            {
                if (addArtifact != null && !newArtifactRegex.IsMatch(addArtifact) && !CommonArtifacts.Contains(addArtifact))
                    CommonArtifacts.Add(addArtifact);
            }
            AddMarker(marker);
            // Both cancels run, so neither marker nor artifact mode remains active after an add.
            CancelMarker();
            CancelArtifact();
            Marker = new GraphMarkerViewModel(marker, this);
            // Only artifacts change channel data and statistics, so markers skip the refresh.
            if (type == GraphMarkerType.Artifact)
                RefreshArtifacts();
        }
        /// <summary>
        /// Leaves adding mode and selects the no-selection entry; the setter ignores that entry, so
        /// nothing is primed again.
        /// </summary>
        public void CancelMarker()
        {
            IsAddingMarkerOrArtifact = false;
            SelectedCommonMarker = noMarker;
        }
        public void CancelArtifact()
        {
            IsAddingMarkerOrArtifact = false;
            SelectedCommonArtifact = noArtifact;
        }
        /// <summary>
        /// Stores the markers not yet saved after the graph has an id, stamping each with that id;
        /// markers that already have an Id are skipped.
        /// </summary>
        public void SaveAllMarkers()
        {
            if (GraphId != 0)
            {
                foreach (var item in Markers)
                {
                    if (item.Id == 0)
                    {
                        item.GraphId = GraphId;
                        markerRepo.Add(item);
                    }
                }
            }
        }
        /// <summary>
        /// Hands the current artifact list to every channel, then asks the parent review view
        /// model, when there is one, to recalculate statistics.
        /// </summary>
        public void RefreshArtifacts()
        {
            var artifacts = Markers.Where(m => m.Type == GraphMarkerType.Artifact).ToList();
            Channel1.RefreshArtifacts(artifacts);
            Channel2.RefreshArtifacts(artifacts);
            Channel3.RefreshArtifacts(artifacts);
            Channel4.RefreshArtifacts(artifacts);

            if (viewModel != null)
            {
                viewModel.RecalculateStatistics();
            }
        }
        /// <summary>
        /// Sentinel meaning no marker or artifact is being added; IsAddingMarkerOrArtifact compares
        /// against it.
        /// </summary>
        private const GraphMarkerType NotAddingMarkerType = unchecked((GraphMarkerType)999);
        private IGraphMarkerRepository markerRepo = Repository.Get<IGraphMarkerRepository>();
        private string noMarker;
        private string newMarker;
        private string addMarker;
        private string noArtifact;
        private string newArtifact;
        private string addArtifact;
        private string _selectedCommonMarker;
        private string _selectedCommonArtifact;
        private GraphMarkerType _addingMarkerType;
        private GraphMarkerViewModel _marker;
        private bool _showMarkers;

        private NotificationStateEnum _notificationState;

        /// <summary>
        /// Raises a change on every assignment, even when the state is unchanged.
        /// </summary>
        public NotificationStateEnum NotificationState
        {
            get { return _notificationState; }
            set {
                _notificationState = value;
                NotifyChange("NotificationState");
            }
        }


        #endregion
    }
}
