/*
 * Base of the graph controls (WpfGraph, SkiaSharpGraph, SlimDxGraph): the data, colour and view
 * dependency properties with their change hooks, the bindings GraphView and GraphHelper set up,
 * the events, and the mouse logic the engines share. Property changes reach the engine through
 * OnPropertyChanged with the property's name, and changes inside a bound list through
 * OnCollectionChanged. Mouse input drags the view (Offset), draws a rubber-band marker while
 * IsAddingMarker is set, clicks markers and indicators, draws template points when scrolling is
 * off, and picks the hover point from graphPoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Draws nothing itself: OnPropertyChanged, OnCollectionChanged, OnIsAddingMarkerChanged and
    /// Dispose(bool) are empty here, so each engine that derives from it overrides them to rebuild
    /// or free what it draws.
    /// </summary>
    public class GraphBaseControl : Border, IDisposable
    {
        #region - Dependency Properties -

        /// <summary>
        /// Every colour starts as black until the constructor binds it to the options object. A
        /// change to any of them reaches OnPropertyChanged with its name, for example "StimColor3".
        /// </summary>
        public static readonly DependencyProperty WorkColor1Property = Register("WorkColor1", Colors.Black);
        public static readonly DependencyProperty WorkColor2Property = Register("WorkColor2", Colors.Black);
        public static readonly DependencyProperty WorkColor3Property = Register("WorkColor3", Colors.Black);
        public static readonly DependencyProperty WorkColor4Property = Register("WorkColor4", Colors.Black);
        public static readonly DependencyProperty RestColor1Property = Register("RestColor1", Colors.Black);
        public static readonly DependencyProperty RestColor2Property = Register("RestColor2", Colors.Black);
        public static readonly DependencyProperty RestColor3Property = Register("RestColor3", Colors.Black);
        public static readonly DependencyProperty RestColor4Property = Register("RestColor4", Colors.Black);
        public static readonly DependencyProperty TemplateColor1Property = Register("TemplateColor1", Colors.Black);
        public static readonly DependencyProperty TemplateColor2Property = Register("TemplateColor2", Colors.Black);
        public static readonly DependencyProperty RegaColorProperty = Register("RegaColor", Colors.Black);
        public static readonly DependencyProperty StimColor1Property = Register("StimColor1", Colors.Black);
        public static readonly DependencyProperty StimColor2Property = Register("StimColor2", Colors.Black);
        public static readonly DependencyProperty StimColor3Property = Register("StimColor3", Colors.Black);
        public static readonly DependencyProperty StimColor4Property = Register("StimColor4", Colors.Black);

        public static readonly DependencyProperty IsFilledProperty = Register("IsFilled", false);
        public static readonly DependencyProperty IsThreshold1EnabledProperty = Register("IsThreshold1Enabled", false);
        public static readonly DependencyProperty IsThreshold2EnabledProperty = Register("IsThreshold2Enabled", false);
        public static readonly DependencyProperty ShowMarkersProperty = Register("ShowMarkers", false);
        public static readonly DependencyProperty MarkerHeadersProperty = Register("MarkerHeaders", true);
        public static readonly DependencyProperty IsScrollingEnabledProperty = Register("IsScrollingEnabled", true);
        /// <summary>
        /// Two-way, so when the mouse code sets it through SetCurrentValue at the start and end of
        /// a drag, the bound source sees the change too.
        /// </summary>
        public static readonly DependencyProperty IsScrollingProperty = Register("IsScrolling", false, twoWay: true);
        /// <summary>
        /// Registered by hand rather than through Register because its change goes to
        /// OnIsAddingMarkerChanged, not OnPropertyChanged. It is two-way so that InvokeMouseUp
        /// turning it off reaches the bound source.
        /// </summary>
        public static readonly DependencyProperty IsAddingMarkerProperty = DependencyProperty.Register("IsAddingMarker", typeof(bool), typeof(GraphBaseControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GraphBaseControl)d).OnIsAddingMarkerChanged()));
        public static readonly DependencyProperty EnableHoverDotsProperty = Register("EnableHoverDots", true);

        /// <summary>
        /// ScaleX is the number of seconds across the full width, ScaleY the value at the top edge,
        /// and Offset the time at the left edge. With a width of 1000 px and ScaleX 10, each pixel
        /// is 0.01 s.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = Register("ScaleX", 10.0);
        public static readonly DependencyProperty ScaleYProperty = Register("ScaleY", 100.0);
        public static readonly DependencyProperty OffsetProperty = Register("Offset", 0.0, twoWay: true);
        public static readonly DependencyProperty MaximumOffsetProperty = Register("MaximumOffset", 0.0);
        public static readonly DependencyProperty MaximumXProperty = Register("MaximumX", 0.0);
        public static readonly DependencyProperty TemplateThicknessProperty = Register("TemplateThickness", 10.0);
        /// <summary>
        /// Only the two SetupStim methods and ClearStim write it here: the two-graph SetupStim sets
        /// 1 on its second graph, and every other write sets 0.
        /// </summary>
        public static readonly DependencyProperty StimSkipProperty = Register("StimSkip", 0);
        public static readonly DependencyProperty AddingMarkerTypeProperty = Register("AddingMarkerType", GraphMarkerType.Marker);
        /// <summary>
        /// The type is spelled out because a null default gives Register nothing to infer
        /// GraphPoint? from.
        /// </summary>
        public static readonly DependencyProperty HoverPointProperty = Register<GraphPoint?>("HoverPoint", null);

        /// <summary>
        /// Each list defaults to null and goes through ListChangedCallback, so both replacing a
        /// list and editing one that raises CollectionChanged reach the engine.
        /// </summary>
        public static readonly DependencyProperty Channel1Property = RegisterList<Sample>("Channel1");
        public static readonly DependencyProperty Channel2Property = RegisterList<Sample>("Channel2");
        public static readonly DependencyProperty Channel3Property = RegisterList<Sample>("Channel3");
        public static readonly DependencyProperty Channel4Property = RegisterList<Sample>("Channel4");
        public static readonly DependencyProperty Template1Property = RegisterList<Sample>("Template1");
        public static readonly DependencyProperty Template2Property = RegisterList<Sample>("Template2");
        public static readonly DependencyProperty Threshold1Property = RegisterList<Sample>("Threshold1");
        public static readonly DependencyProperty Threshold2Property = RegisterList<Sample>("Threshold2");
        public static readonly DependencyProperty Stim1Property = RegisterList<Sample>("Stim1");
        public static readonly DependencyProperty Stim2Property = RegisterList<Sample>("Stim2");
        public static readonly DependencyProperty Stim3Property = RegisterList<Sample>("Stim3");
        public static readonly DependencyProperty Stim4Property = RegisterList<Sample>("Stim4");
        public static readonly DependencyProperty WorkRestLinesProperty = RegisterList<Sample>("WorkRestLines");
        public static readonly DependencyProperty StimParamsProperty = RegisterList<StimSample>("StimParams");
        public static readonly DependencyProperty IndicatorsProperty = RegisterList<GraphIndicator>("Indicators");
        public static readonly DependencyProperty MarkersProperty = RegisterList<GraphMarker>("Markers");

        /// <summary>
        /// Index i holds the property of channel i + 1; BindChannel, SetupStim and GetStim rely on
        /// this order.
        /// </summary>
        private static readonly DependencyProperty[] ChannelProperties = { Channel1Property, Channel2Property, Channel3Property, Channel4Property };
        /// <summary>
        /// Only two entries, so BindChannel binds a threshold only for channels 1 and 2.
        /// </summary>
        private static readonly DependencyProperty[] ThresholdProperties = { Threshold1Property, Threshold2Property };
        /// <summary>
        /// StimProperties and StimColorProperties share index order (0 for stimulation 1).
        /// SetupStim, ClearStim, GetStim and GetStimColor all index them from 0.
        /// </summary>
        private static readonly DependencyProperty[] StimProperties = { Stim1Property, Stim2Property, Stim3Property, Stim4Property };
        private static readonly DependencyProperty[] StimColorProperties = { StimColor1Property, StimColor2Property, StimColor3Property, StimColor4Property };

        /// <summary>
        /// Bound to the options object that InitializeOptions hands over, by the same names.
        /// </summary>
        private static readonly DependencyProperty[] OptionProperties = {
            WorkColor1Property, WorkColor2Property, WorkColor3Property, WorkColor4Property,
            RestColor1Property, RestColor2Property, RestColor3Property, RestColor4Property,
            TemplateColor1Property, TemplateColor2Property, RegaColorProperty,
            StimColor1Property, StimColor2Property, StimColor3Property, StimColor4Property, IsFilledProperty
        };

        /// <summary>
        /// The property's type is the type of the default value. ScaleX registered with 10 instead
        /// of 10.0 would be an int property, and the double wrapper's cast would throw. Every
        /// change, whatever its source, calls OnPropertyChanged with the property's name.
        /// </summary>
        private static DependencyProperty Register<T>(string name, T defaultValue, bool twoWay = false)
        {
            return DependencyProperty.Register(name, typeof(T), typeof(GraphBaseControl), new FrameworkPropertyMetadata(defaultValue,
                twoWay ? FrameworkPropertyMetadataOptions.BindsTwoWayByDefault : FrameworkPropertyMetadataOptions.None,
                (d, e) => ((GraphBaseControl)d).OnPropertyChanged(e.Property.Name)));
        }

        /// <summary>
        /// The type is IList&lt;T&gt; with a null default. Unlike Register, no two-way option is
        /// given, so these bind one-way unless a binding asks otherwise.
        /// </summary>
        private static DependencyProperty RegisterList<T>(string name)
        {
            return DependencyProperty.Register(name, typeof(IList<T>), typeof(GraphBaseControl), new FrameworkPropertyMetadata(null, ListChangedCallback));
        }

        /// <summary>
        /// Moves the subscription from the old list to the new one, so edits in the bound list reach
        /// OnCollectionChanged.
        /// </summary>
        private static void ListChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing from the old list matters: without it, edits to a list the graph no
            // longer shows would still trigger redraws, and that list would keep a reference to
            // this graph.
            var graph = (GraphBaseControl)d;
            if (e.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= graph.Collection_CollectionChanged;
            // A list that does not implement INotifyCollectionChanged, such as a plain List<T>,
            // gets no subscription. Only assigning a new list is then noticed.
            if (e.NewValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += graph.Collection_CollectionChanged;
            // Replacing a list is reported like any other property, by name, for example
            // "Markers".
            graph.OnPropertyChanged(e.Property.Name);
        }

        /// <summary>
        /// Sender and arguments are dropped, so OnCollectionChanged cannot tell which list changed
        /// or how.
        /// </summary>
        private void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // CollectionChanged may be raised on a worker thread. On the UI thread the hook runs
            // at once; otherwise BeginInvoke queues it on the UI thread, and the raising thread
            // does not wait.
            if (Dispatcher.CheckAccess())
                OnCollectionChanged();
            else
                Dispatcher.BeginInvoke(new Action(OnCollectionChanged));
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// These are plain wrappers over GetValue and SetValue. Bindings and XAML set the
        /// dependency property directly and skip them, so logic belongs in the registered
        /// callbacks, not in a setter.
        /// </summary>
        public Color WorkColor1 { get { return (Color)GetValue(WorkColor1Property); } set { SetValue(WorkColor1Property, value); } }
        public Color WorkColor2 { get { return (Color)GetValue(WorkColor2Property); } set { SetValue(WorkColor2Property, value); } }
        public Color WorkColor3 { get { return (Color)GetValue(WorkColor3Property); } set { SetValue(WorkColor3Property, value); } }
        public Color WorkColor4 { get { return (Color)GetValue(WorkColor4Property); } set { SetValue(WorkColor4Property, value); } }
        public Color RestColor1 { get { return (Color)GetValue(RestColor1Property); } set { SetValue(RestColor1Property, value); } }
        public Color RestColor2 { get { return (Color)GetValue(RestColor2Property); } set { SetValue(RestColor2Property, value); } }
        public Color RestColor3 { get { return (Color)GetValue(RestColor3Property); } set { SetValue(RestColor3Property, value); } }
        public Color RestColor4 { get { return (Color)GetValue(RestColor4Property); } set { SetValue(RestColor4Property, value); } }
        public Color TemplateColor1 { get { return (Color)GetValue(TemplateColor1Property); } set { SetValue(TemplateColor1Property, value); } }
        public Color TemplateColor2 { get { return (Color)GetValue(TemplateColor2Property); } set { SetValue(TemplateColor2Property, value); } }
        public Color RegaColor { get { return (Color)GetValue(RegaColorProperty); } set { SetValue(RegaColorProperty, value); } }
        public Color StimColor1 { get { return (Color)GetValue(StimColor1Property); } set { SetValue(StimColor1Property, value); } }
        public Color StimColor2 { get { return (Color)GetValue(StimColor2Property); } set { SetValue(StimColor2Property, value); } }
        public Color StimColor3 { get { return (Color)GetValue(StimColor3Property); } set { SetValue(StimColor3Property, value); } }
        public Color StimColor4 { get { return (Color)GetValue(StimColor4Property); } set { SetValue(StimColor4Property, value); } }

        public bool IsFilled { get { return (bool)GetValue(IsFilledProperty); } set { SetValue(IsFilledProperty, value); } }
        public bool IsThreshold1Enabled { get { return (bool)GetValue(IsThreshold1EnabledProperty); } set { SetValue(IsThreshold1EnabledProperty, value); } }
        public bool IsThreshold2Enabled { get { return (bool)GetValue(IsThreshold2EnabledProperty); } set { SetValue(IsThreshold2EnabledProperty, value); } }
        public bool ShowMarkers { get { return (bool)GetValue(ShowMarkersProperty); } set { SetValue(ShowMarkersProperty, value); } }
        public bool MarkerHeaders { get { return (bool)GetValue(MarkerHeadersProperty); } set { SetValue(MarkerHeadersProperty, value); } }
        public bool IsScrollingEnabled { get { return (bool)GetValue(IsScrollingEnabledProperty); } set { SetValue(IsScrollingEnabledProperty, value); } }
        public bool IsScrolling { get { return (bool)GetValue(IsScrollingProperty); } set { SetValue(IsScrollingProperty, value); } }
        public bool IsAddingMarker { get { return (bool)GetValue(IsAddingMarkerProperty); } set { SetValue(IsAddingMarkerProperty, value); } }
        public bool EnableHoverDots { get { return (bool)GetValue(EnableHoverDotsProperty); } set { SetValue(EnableHoverDotsProperty, value); } }

        public double ScaleX { get { return (double)GetValue(ScaleXProperty); } set { SetValue(ScaleXProperty, value); } }
        public double ScaleY { get { return (double)GetValue(ScaleYProperty); } set { SetValue(ScaleYProperty, value); } }
        public double Offset { get { return (double)GetValue(OffsetProperty); } set { SetValue(OffsetProperty, value); } }
        public double MaximumOffset { get { return (double)GetValue(MaximumOffsetProperty); } set { SetValue(MaximumOffsetProperty, value); } }
        public double MaximumX { get { return (double)GetValue(MaximumXProperty); } set { SetValue(MaximumXProperty, value); } }
        public double TemplateThickness { get { return (double)GetValue(TemplateThicknessProperty); } set { SetValue(TemplateThicknessProperty, value); } }
        public int StimSkip { get { return (int)GetValue(StimSkipProperty); } set { SetValue(StimSkipProperty, value); } }
        public GraphMarkerType AddingMarkerType { get { return (GraphMarkerType)GetValue(AddingMarkerTypeProperty); } set { SetValue(AddingMarkerTypeProperty, value); } }
        public GraphPoint? HoverPoint { get { return (GraphPoint?)GetValue(HoverPointProperty); } set { SetValue(HoverPointProperty, value); } }

        public IList<Sample> Channel1 { get { return (IList<Sample>)GetValue(Channel1Property); } set { SetValue(Channel1Property, value); } }
        public IList<Sample> Channel2 { get { return (IList<Sample>)GetValue(Channel2Property); } set { SetValue(Channel2Property, value); } }
        public IList<Sample> Channel3 { get { return (IList<Sample>)GetValue(Channel3Property); } set { SetValue(Channel3Property, value); } }
        public IList<Sample> Channel4 { get { return (IList<Sample>)GetValue(Channel4Property); } set { SetValue(Channel4Property, value); } }
        public IList<Sample> Template1 { get { return (IList<Sample>)GetValue(Template1Property); } set { SetValue(Template1Property, value); } }
        public IList<Sample> Template2 { get { return (IList<Sample>)GetValue(Template2Property); } set { SetValue(Template2Property, value); } }
        public IList<Sample> Threshold1 { get { return (IList<Sample>)GetValue(Threshold1Property); } set { SetValue(Threshold1Property, value); } }
        public IList<Sample> Threshold2 { get { return (IList<Sample>)GetValue(Threshold2Property); } set { SetValue(Threshold2Property, value); } }
        public IList<Sample> Stim1 { get { return (IList<Sample>)GetValue(Stim1Property); } set { SetValue(Stim1Property, value); } }
        public IList<Sample> Stim2 { get { return (IList<Sample>)GetValue(Stim2Property); } set { SetValue(Stim2Property, value); } }
        public IList<Sample> Stim3 { get { return (IList<Sample>)GetValue(Stim3Property); } set { SetValue(Stim3Property, value); } }
        public IList<Sample> Stim4 { get { return (IList<Sample>)GetValue(Stim4Property); } set { SetValue(Stim4Property, value); } }
        public IList<Sample> WorkRestLines { get { return (IList<Sample>)GetValue(WorkRestLinesProperty); } set { SetValue(WorkRestLinesProperty, value); } }
        public IList<StimSample> StimParams { get { return (IList<StimSample>)GetValue(StimParamsProperty); } set { SetValue(StimParamsProperty, value); } }
        public IList<GraphIndicator> Indicators { get { return (IList<GraphIndicator>)GetValue(IndicatorsProperty); } set { SetValue(IndicatorsProperty, value); } }
        public IList<GraphMarker> Markers { get { return (IList<GraphMarker>)GetValue(MarkersProperty); } set { SetValue(MarkersProperty, value); } }

        #endregion

        #region - Events -

        /// <summary>
        /// All events bubble, so elements that contain the graph can handle them. Only DrawStarted,
        /// Draw, RedrawBuffer, MarkerClicked, MarkerAdded, GraphMouseDown and the three indicator
        /// events are raised in this class.
        /// </summary>
        public static readonly RoutedEvent DrawEvent = RegisterEvent<EventHandler<DrawEventArgs>>("Draw");
        public static readonly RoutedEvent DrawStartedEvent = RegisterEvent<EventHandler<DrawEventArgs>>("DrawStarted");
        public static readonly RoutedEvent RedrawBufferEvent = RegisterEvent<RoutedEventHandler>("RedrawBuffer");
        public static readonly RoutedEvent RenderBufferEvent = RegisterEvent<RoutedEventHandler>("RenderBuffer");
        public static readonly RoutedEvent MarkerClickedEvent = RegisterEvent<EventHandler<MarkerEventArgs>>("MarkerClicked");
        public static readonly RoutedEvent MarkerAddedEvent = RegisterEvent<EventHandler<MarkerEventArgs>>("MarkerAdded");
        public static readonly RoutedEvent IndicatorDragEvent = RegisterEvent<EventHandler<GraphIndicatorEventArgs>>("IndicatorDrag");
        public static readonly RoutedEvent IndicatorDeleteEvent = RegisterEvent<EventHandler<GraphIndicatorEventArgs>>("IndicatorDelete");
        public static readonly RoutedEvent IndicatorCommentEditEvent = RegisterEvent<EventHandler<GraphIndicatorEventArgs>>("IndicatorCommentEdit");
        public static readonly RoutedEvent GraphMouseDownEvent = RegisterEvent<RoutedEventHandler>("GraphMouseDown");

        private static RoutedEvent RegisterEvent<T>(string name)
        {
            return EventManager.RegisterRoutedEvent(name, RoutingStrategy.Bubble, typeof(T), typeof(GraphBaseControl));
        }

        /// <summary>
        /// Event wrappers for the routed events. A handler added here also receives the event when
        /// it bubbles up from a child element.
        /// </summary>
        public event EventHandler<DrawEventArgs> Draw { add { AddHandler(DrawEvent, value); } remove { RemoveHandler(DrawEvent, value); } }
        public event EventHandler<DrawEventArgs> DrawStarted { add { AddHandler(DrawStartedEvent, value); } remove { RemoveHandler(DrawStartedEvent, value); } }
        public event RoutedEventHandler RedrawBuffer { add { AddHandler(RedrawBufferEvent, value); } remove { RemoveHandler(RedrawBufferEvent, value); } }
        public event RoutedEventHandler RenderBuffer { add { AddHandler(RenderBufferEvent, value); } remove { RemoveHandler(RenderBufferEvent, value); } }
        public event EventHandler<MarkerEventArgs> MarkerClicked { add { AddHandler(MarkerClickedEvent, value); } remove { RemoveHandler(MarkerClickedEvent, value); } }
        public event EventHandler<MarkerEventArgs> MarkerAdded { add { AddHandler(MarkerAddedEvent, value); } remove { RemoveHandler(MarkerAddedEvent, value); } }
        public event EventHandler<GraphIndicatorEventArgs> IndicatorDrag { add { AddHandler(IndicatorDragEvent, value); } remove { RemoveHandler(IndicatorDragEvent, value); } }
        public event EventHandler<GraphIndicatorEventArgs> IndicatorDelete { add { AddHandler(IndicatorDeleteEvent, value); } remove { RemoveHandler(IndicatorDeleteEvent, value); } }
        public event EventHandler<GraphIndicatorEventArgs> IndicatorCommentEdit { add { AddHandler(IndicatorCommentEditEvent, value); } remove { RemoveHandler(IndicatorCommentEditEvent, value); } }
        public event RoutedEventHandler GraphMouseDown { add { AddHandler(GraphMouseDownEvent, value); } remove { RemoveHandler(GraphMouseDownEvent, value); } }

        #endregion

        #region - Protected State -

        /// <summary>
        /// Set when the drawn buffers no longer match the data; the engines rebuild and clear it.
        /// </summary>
        protected bool changed = true;
        /// <summary>
        /// The marker being added, in seconds; -1 when none.
        /// </summary>
        protected double markerStart = -1;
        /// <summary>
        /// May fall below markerStart when the drag goes left; InvokeMouseUp puts the two in order
        /// before building the marker.
        /// </summary>
        protected double markerEnd = -1;
        /// <summary>
        /// This literal is larger than int.MaxValue, so unchecked reinterprets its bits as a
        /// negative int. The Bg literals fit in an int without it.
        /// </summary>
        protected int markerFg = unchecked((int)0xFFFFA500);
        protected int markerBg = 0x55FFA500;
        protected int artifactFg = unchecked((int)0xFFA5A5A5);
        protected int artifactBg = 0x55A5A5A5;
        /// <summary>
        /// The points the engine drew last, in pixels; hover picks from them.
        /// </summary>
        protected List<GraphPoint> graphPoints = new List<GraphPoint>();

        /// <summary>
        /// Chosen at mouse-down and kept until mouse-up; it decides what each mouse move does. In
        /// None, moves only update the hover point.
        /// </summary>
        private enum MouseMode { None, Scrolling, Drawing, AddingMarker }
        private MouseMode mouseMode;
        /// <summary>
        /// Saved at mouse-down so each move computes the offset from the start of the drag; offsets
        /// are never added up move by move, which would let rounding drift.
        /// </summary>
        private double dragStartX;
        private double dragStartOffset;

        /// <summary>
        /// The height of an indicator's grip, and the width of its comment and delete boxes.
        /// </summary>
        public const double IndicatorGrip = 5;
        /// <summary>
        /// Also used at half its size as the hover pick radius, 8 px.
        /// </summary>
        public const double IndicatorBoxWidth = 16;

        #endregion

        #region - Options and Setup -

        /// <summary>
        /// Static, so a single options object serves every graph. Graphs built before
        /// InitializeOptions keep their black defaults, and a later call does not rebind them.
        /// </summary>
        private static object options;

        /// <summary>
        /// Remembers the application's options; each graph created afterwards binds its colours and
        /// IsFilled to the options' properties of the same names.
        /// </summary>
        public static void InitializeOptions(object options)
        {
            GraphBaseControl.options = options;
        }

        public GraphBaseControl()
        {
            // A background makes the whole area take the mouse, not only what is drawn.
            Background = Brushes.Transparent;
            // Each binding's path is the property's own name, so the options object needs
            // properties named WorkColor1, IsFilled and so on. A missing name fails the binding,
            // and the default stays in place.
            if (options != null)
            {
                // The options entries are not registered two-way, so these bindings are one-way:
                // the graph reads the options and never writes them.
                foreach (var property in OptionProperties)
                    SetBinding(property, new Binding(property.Name) { Source = options });
            }
        }

        /// <summary>
        /// Makes the graph of the engine asked for; an engine that is not available here (its
        /// constructor throws) falls back to WpfGraph.
        /// </summary>
        public static GraphBaseControl CreateGraph(GraphEngine engine)
        {
            // Any exception from an engine's constructor is swallowed, and control continues to
            // the WpfGraph fallback.
            try
            {
                // Only SkiaSharp and Direct2D get their own engines; every other value falls
                // through to WpfGraph.
                switch (engine)
                {
                    case GraphEngine.SkiaSharp:
                        return new SkiaSharpGraph();
                    case GraphEngine.Direct2D:
                        return new SlimDxGraph();
                }
            }
            catch (Exception)
            {
            }

            var graph = new WpfGraph();
            // GdiLow differs from the default WpfGraph only by aliased edges.
            if (engine == GraphEngine.GdiLow)
                RenderOptions.SetEdgeMode(graph, EdgeMode.Aliased);
            return graph;
        }

        /// <summary>
        /// Binds channel n (1 to 4) to Channel{n}.Samples{suffix} of the data context, and for the
        /// first two channels the threshold line of the same number.
        /// </summary>
        public void BindChannel(int n, string suffix)
        {
            // The binding has no Source, so it resolves against the DataContext. With n 2 and an
            // empty suffix the path is "Channel2.Samples". An n outside 1 to 4 throws
            // IndexOutOfRangeException.
            SetBinding(ChannelProperties[n - 1], new Binding("Channel" + n + ".Samples" + suffix));
            if (n <= ThresholdProperties.Length)
                SetBinding(ThresholdProperties[n - 1], new Binding("Threshold" + n));
        }

        public void ClearBindings()
        {
            // Clearing a binding drops the value back to the null default, which runs
            // ListChangedCallback: the old list is unsubscribed and the engine is told.
            foreach (var property in ChannelProperties.Concat(ThresholdProperties))
                BindingOperations.ClearBinding(this, property);
        }

        /// <summary>
        /// Binds Stim1 to StimN of the data context and clears the rest.
        /// </summary>
        public void SetupStim(int stimCount)
        {
            // A stimCount above 4 binds all four properties, and 0 or less clears all of them.
            // Each property at or beyond stimCount is cleared, so earlier bindings do not linger.
            for (int i = 0; i < StimProperties.Length; i++)
            {
                if (i < stimCount)
                    SetBinding(StimProperties[i], new Binding("Stim" + (i + 1)));
                else
                    BindingOperations.ClearBinding(this, StimProperties[i]);
            }
            // Resetting StimSkip calls OnPropertyChanged only if the value was not already 0.
            StimSkip = 0;
        }

        /// <summary>
        /// Spreads the stimulation channels over two graphs in turn: channels 1 and 3 go to graph1,
        /// channels 2 and 4 to graph2, whose colours start one further on.
        /// </summary>
        public static void SetupStim(GraphBaseControl graph1, GraphBaseControl graph2, int stimCount)
        {
            // With stimCount 3, graph1 shows Stim1 and Stim3 and graph2 shows Stim2. Properties
            // for counts not reached are left as they were, not cleared, so bindings from an
            // earlier setup survive on them.
            if (stimCount > 0) graph1.SetBinding(Stim1Property, new Binding("Stim1"));
            if (stimCount > 1) graph2.SetBinding(Stim1Property, new Binding("Stim2"));
            if (stimCount > 2) graph1.SetBinding(Stim2Property, new Binding("Stim3"));
            if (stimCount > 3) graph2.SetBinding(Stim2Property, new Binding("Stim4"));
            graph1.StimSkip = 0;
            graph2.StimSkip = 1;
        }

        public void ClearStim()
        {
            foreach (var property in StimProperties)
                BindingOperations.ClearBinding(this, property);
            StimSkip = 0;
        }

        /// <summary>
        /// Index is 0-based (0 is Stim1), unlike BindChannel's 1-based n; an index outside 0 to 3
        /// throws. The result is null when nothing is bound.
        /// </summary>
        public IList<Sample> GetStim(int index)
        {
            return (IList<Sample>)GetValue(StimProperties[index]);
        }

        public Color GetStimColor(int index)
        {
            return (Color)GetValue(StimColorProperties[index]);
        }

        #endregion

        #region - Change Hooks -

        /// <summary>
        /// Receives the name of every property registered through Register or RegisterList. The
        /// mouse code also calls it with "Markers" so the rubber band is redrawn.
        /// </summary>
        protected virtual void OnPropertyChanged(string name)
        {
        }

        /// <summary>
        /// Called on the UI thread after any change inside a subscribed list.
        /// </summary>
        protected virtual void OnCollectionChanged()
        {
        }

        /// <summary>
        /// Also runs when InvokeMouseUp turns adding mode off.
        /// </summary>
        protected virtual void OnIsAddingMarkerChanged()
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Each time WPF renders this element, for example after InvalidateVisual, RedrawBuffer
            // is raised after the base has drawn the background.
            RaiseEvent(new RoutedEventArgs(RedrawBufferEvent));
        }

        #endregion

        #region - Mouse -

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button is handled, both here and on mouse-up.
            if (e.ChangedButton != MouseButton.Left) return;
            // Capturing the mouse keeps move and up events coming to this control even when the
            // pointer leaves it during a drag.
            CaptureMouse();
            InvokeMouseDown(e.GetPosition(this));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Positions are passed relative to this control, in the pixels that ToTime and ToValue
            // expect.
            InvokeMouseMove(e.GetPosition(this));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.ChangedButton != MouseButton.Left) return;
            // Capture is released before the gesture ends, so event handlers raised by
            // InvokeMouseUp run without it.
            ReleaseMouseCapture();
            InvokeMouseUp(e.GetPosition(this));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            InvokeMouseLeave();
        }

        /// <summary>
        /// The time (seconds) at a horizontal pixel position.
        /// </summary>
        public double ToTime(double x)
        {
            // Width 1000, ScaleX 10, Offset 5 and x 250 give 250 * 10 / 1000 + 5 = 7.5 s. A zero
            // width would divide by zero, which is why the mouse handlers stop on a zero size.
            return x * ScaleX / ActualWidth + Offset;
        }

        /// <summary>
        /// The value at a vertical pixel position (from the top).
        /// </summary>
        public double ToValue(double y)
        {
            // Flips the axis: the top (y 0) gives ScaleY and the bottom gives 0. Height 200,
            // ScaleY 100 and y 50 give 150 * 100 / 200 = 75.
            return (ActualHeight - y) * ScaleY / ActualHeight;
        }

        /// <summary>
        /// The vertical pixel position (from the top) of an indicator's line.
        /// </summary>
        public double GetIndicatorY(GraphIndicator indicator)
        {
            // The inverse of ToValue: value 75 on a 200 px height with ScaleY 100 gives 200 - 75 *
            // 200 / 100 = 50.
            return ActualHeight - indicator.Value * ActualHeight / ScaleY;
        }

        protected void InvokeMouseDown(Point position)
        {
            // Raised on every left press, before the size check and whichever branch then handles
            // the press.
            RaiseEvent(new RoutedEventArgs(GraphMouseDownEvent));
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            // Indicators are checked before anything else, so a press on an indicator line wins
            // even in adding mode. An indicator at y 50 is hit from y 45 to 55; the first match in
            // list order is taken.
            var indicator = Indicators?.FirstOrDefault(i => Math.Abs(GetIndicatorY(i) - position.Y) <= IndicatorGrip);
            if (indicator != null)
            {
                // The right 16 px delete the indicator, the left 16 px edit its comment, and the
                // rest drags it. On a graph narrower than 32 px the delete test wins where the
                // boxes overlap.
                var routedEvent = position.X >= ActualWidth - IndicatorBoxWidth ? IndicatorDeleteEvent
                    : position.X <= IndicatorBoxWidth ? IndicatorCommentEditEvent
                    : IndicatorDragEvent;
                RaiseEvent(new GraphIndicatorEventArgs(indicator, position, routedEvent));
                // mouseMode stays None here, so the following moves only update the hover point in
                // this class.
                return;
            }

            double time = ToTime(position.X);
            if (IsAddingMarker)
            {
                mouseMode = MouseMode.AddingMarker;
                // The band starts with zero width at the press time; moves stretch it.
                markerStart = markerEnd = time;
                OnPropertyChanged(nameof(Markers));
                return;
            }

            // Markers are hit only while ShowMarkers is set. Both ends count as inside, and where
            // markers overlap the first in the list wins.
            var marker = ShowMarkers ? Markers?.FirstOrDefault(m => time >= m.StartTime.TotalSeconds && time <= m.EndTime.TotalSeconds) : null;
            if (marker != null)
            {
                RaiseEvent(new MarkerEventArgs(marker, MarkerClickedEvent));
                return;
            }

            if (IsScrollingEnabled)
            {
                mouseMode = MouseMode.Scrolling;
                dragStartX = position.X;
                dragStartOffset = Offset;
                // SetCurrentValue changes the value without removing its binding, so the two-way
                // binding still carries it to the source.
                SetCurrentValue(IsScrollingProperty, true);
            }
            else
            {
                mouseMode = MouseMode.Drawing;
                // Draw events carry seconds and values, not pixels. DrawStarted marks a new
                // stroke, and its first point also goes out as Draw.
                var point = new Point(time, ToValue(position.Y));
                RaiseEvent(new DrawEventArgs(point, DrawStartedEvent));
                RaiseEvent(new DrawEventArgs(point, DrawEvent));
            }
        }

        protected void InvokeMouseMove(Point position)
        {
            // With a zero size nothing happens, and that includes the hover point.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;

            switch (mouseMode)
            {
                case MouseMode.AddingMarker:
                    markerEnd = ToTime(position.X);
                    OnPropertyChanged(nameof(Markers));
                    break;
                case MouseMode.Scrolling:
                    // Dragging right shows earlier time. ScaleX 10, width 1000, start offset 5 and
                    // a 200 px move right give 5 - 200 * 10 / 1000 = 3.
                    double offset = dragStartOffset - (position.X - dragStartX) * ScaleX / ActualWidth;
                    // Clamped to the range 0 to MaximumOffset. If MaximumOffset is negative, Min
                    // gives that negative value and Max then gives 0.
                    SetCurrentValue(OffsetProperty, Math.Max(0, Math.Min(MaximumOffset, offset)));
                    break;
                case MouseMode.Drawing:
                    RaiseEvent(new DrawEventArgs(new Point(ToTime(position.X), ToValue(position.Y)), DrawEvent));
                    break;
                default:
                    UpdateHoverPoint(position);
                    break;
            }
        }

        protected void InvokeMouseUp(Point position)
        {
            // The mode is read and then cleared first, so every release ends the gesture whichever
            // branch runs. A release after a drawing drag, or without a press, raises nothing.
            var mode = mouseMode;
            mouseMode = MouseMode.None;
            if (mode == MouseMode.Scrolling)
            {
                SetCurrentValue(IsScrollingProperty, false);
            }
            else if (mode == MouseMode.AddingMarker)
            {
                markerEnd = ToTime(position.X);
                // A drag from 8 s back to 6 s gives start 6 and end 8.
                var start = Math.Min(markerStart, markerEnd);
                var end = Math.Max(markerStart, markerEnd);
                // A click that never moved gives end equal to start, so no marker is made, yet
                // adding mode still ends below.
                if (end > start)
                {
                    var marker = new GraphMarker
                    {
                        StartTime = TimeSpan.FromSeconds(start),
                        EndTime = TimeSpan.FromSeconds(end),
                        Type = AddingMarkerType,
                        Comments = ""
                    };
                    // The new marker only goes to the handlers; it is not added to Markers here.
                    RaiseEvent(new MarkerEventArgs(marker, MarkerAddedEvent));
                }
                // The control ends the adding mode itself; OnIsAddingMarkerChanged clears the band.
                SetCurrentValue(IsAddingMarkerProperty, false);
            }
        }

        protected void InvokeMouseLeave()
        {
            // Leaving ends a scroll. An adding-marker drag is kept, so its mouse-up can still
            // finish it, while any other mode drops back to None.
            if (mouseMode == MouseMode.Scrolling)
                SetCurrentValue(IsScrollingProperty, false);
            if (mouseMode != MouseMode.AddingMarker)
                mouseMode = MouseMode.None;
            // Clearing the hover point only when one is set avoids a needless property change on
            // every leave.
            if (HoverPoint != null)
                SetCurrentValue(HoverPointProperty, null);
        }

        /// <summary>
        /// Picks the drawn point nearest to the mouse horizontally, within a few pixels.
        /// </summary>
        private void UpdateHoverPoint(Point position)
        {
            GraphPoint? nearest = null;
            // Only horizontal distance counts, within 8 px. Because the test is <=, a tie goes to
            // the later point. Points at x 100, 104 and 110 with the mouse at 106 are 6, 2 and 4
            // px away, so 104 is picked.
            double distance = IndicatorBoxWidth / 2;
            foreach (var point in graphPoints)
            {
                double d = Math.Abs(point.X - position.X);
                if (d <= distance)
                {
                    distance = d;
                    nearest = point;
                }
            }
            // The property is written only when the pick differs, so moving across the same point
            // does not raise a change on every mouse move.
            if (!Nullable.Equals(nearest, HoverPoint))
                SetCurrentValue(HoverPointProperty, nearest);
        }

        #endregion

        #region - Dispose -

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty here; engines override it to free what they hold. Dispose calls it with true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
