/*
 * Hosts one replaceable graph control per channel, built for whichever drawing engine the options
 * select, binds each to the view model and routes their drawing, marker, indicator and comment
 * events back to it. Dependency properties bound to the DataContext turn view-model changes of
 * view mode, stimulus count, time scale, offset and selected marker into rebinding,
 * resolution-suffix and popup-placement updates. Under SkiaSharp the view also builds the target
 * templates itself, tiling each channel's period across the trials, and keeps channel 2's gain
 * linked to channel 1's in merged mode. Indicator drags and the marker and comment popups keep
 * their state in fields shared by the mouse handlers, so a drag or edit starts in one event and
 * finishes in another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ObnoTec.Controls;
using ObnoTec.Models;
using ObnoTec.ViewModels;
using ObnoTec.ViewModels.Helpers;

namespace ObnoTec.Views {
    /// <summary>
    /// Interaction logic for GraphView.xaml
    /// </summary>
    public partial class GraphView {
        /// <summary>
        /// Bound two-way to the view model's ViewMode; every change reruns ViewModeChanged, which
        /// rebinds both graphs and the captions.
        /// </summary>
        public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register("ViewMode", typeof(ViewMode), typeof(GraphView),
            new UIPropertyMetadata(ViewMode.ViewDual, ViewModeChangedCallback));

        /// <summary>
        /// Shares ViewModeChangedCallback, so a new stimulus count goes through the same rebinding
        /// path as a view-mode switch.
        /// </summary>
        public static readonly DependencyProperty StimCountProperty = DependencyProperty.Register("StimCount", typeof(int), typeof(GraphView),
            new UIPropertyMetadata(0, ViewModeChangedCallback));

        /// <summary>
        /// A new time span changes both the resolution suffix and the marker popup's position, so
        /// its callback recomputes both.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(GraphView),
            new UIPropertyMetadata(0.0, ScaleChangedCallback));

        /// <summary>
        /// Scrolling moves the marker's on-screen time position, so only the popup placement is
        /// recomputed.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register("Offset", typeof(double), typeof(GraphView),
            new UIPropertyMetadata(0.0, OffsetChangedCallback));

        /// <summary>
        /// Follows the view model's Marker; each change reopens the popup at the new marker or
        /// closes it when the marker is null.
        /// </summary>
        public static readonly DependencyProperty SelectedMarkerProperty = DependencyProperty.Register("SelectedMarker", typeof(GraphMarkerViewModel),
            typeof(GraphView), new UIPropertyMetadata(null, MarkerChangedCallback));

        /// <summary>
        /// Start of the current sampling window for channel1_RedrawBuffer's rate display; last2
        /// plays the same role for channel1_RenderBuffer.
        /// </summary>
        private DateTime last = DateTime.Now;
        private DateTime last2 = DateTime.Now;
        /// <summary>
        /// Replaced wholesale by SetupGraphs, so its bindings and event handlers must be detached
        /// from the old instance before a new one is created.
        /// </summary>
        private GraphBaseControl channel1;
        private GraphBaseControl channel2;
        /// <summary>
        /// Window whose Deactivated and LocationChanged events this view is attached to.
        /// </summary>
        private Window parentWindow;
        /// <summary>
        /// Picks which gain scales a drag in foo_PreviewMouseMove; set to 1 or 2 by
        /// Ch1_IndicatorDrag, Ch2_IndicatorDrag and Graph_IndicatorDrag, and 1 until one of them runs.
        /// </summary>
        private int channel = 1;

        /// <summary>
        /// Last ScaleY of Channel1 when in merged mode, used to detect delta for Channel2 gain sync.
        /// </summary>
        private double? _lastMergedScaleY;
        /// <summary>
        /// Guards against re-entrant updates when syncing ScaleY2 with ScaleY.
        /// </summary>
        private bool _updatingScaleY2;

        public GraphView() {
            InitializeComponent();

            // These bindings have no explicit source, so they resolve against whatever DataContext
            // is set later; their property-changed callbacks are how view-model changes reach this
            // code.
            SetBinding(ViewModeProperty, new Binding("ViewMode") { Mode = BindingMode.TwoWay });
            SetBinding(StimCountProperty, new Binding("StimCount") { Mode = BindingMode.OneWay });
            SetBinding(ScaleXProperty, new Binding("ScaleX") { Mode = BindingMode.OneWay });
            SetBinding(OffsetProperty, new Binding("Offset") { Mode = BindingMode.OneWay });
            SetBinding(SelectedMarkerProperty, new Binding("Marker") { Mode = BindingMode.OneWay });

            // Runs before anything reads channel1 or channel2, because every later handler
            // dereferences them without a null check.
            SetupGraphs();
            if (ViewModel != null) {
                // Before the first layout pass ActualHeight is 0 here; ScaleOrSizeChanged and
                // ViewModeChanged later write the real height.
                ViewModel.GraphHeight = channel1.ActualHeight;
            }
            Loaded += GraphView_Loaded;
            Unloaded += (s, e) => {
                if (parentWindow != null) {
                    parentWindow.Deactivated -= ParentWindow_Deactivated;
                    parentWindow.LocationChanged -= ParentWindow_LocationChanged;
                    parentWindow = null;
                }
            };
            PreviewMouseDown += GraphView_PreviewMouseDown;
            // Detaching from the old view model stops a replaced one from still rebuilding this
            // view's templates.
            DataContextChanged += (s, e) => {
                if (e.OldValue is GraphViewModel oldVm) oldVm.PropertyChanged -= ViewModel_PropertyChanged;
                if (e.NewValue is GraphViewModel vm) {
                    SetSkiaSharpTemplates(vm);
                    // The subscription depends on the engine chosen at the moment DataContext
                    // changes; under the other engine ViewModel_PropertyChanged is never attached.
                    if (App.Options.GraphEngine == GraphEngine.SkiaSharp)
                        vm.PropertyChanged += ViewModel_PropertyChanged;
                }
            };
        }

        private GraphViewModel ViewModel {
            // A direct cast: a DataContext of any other type throws InvalidCastException, while
            // null passes through as null.
            get { return (GraphViewModel)DataContext; }
        }

        /// <summary>
        /// Set only by ScaleOrSizeChanged to "", "4x", "16x", "64x" or "256x", then passed to
        /// GraphHelper.SetupBindings and copied to the view model.
        /// </summary>
        public string Suffix { get; private set; }

        /// <summary>
        /// Width feeds both the suffix computation and the clamp on the marker popup's position, so
        /// both are redone on every resize.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);

            ScaleOrSizeChanged();
            SetupMarkerView();
        }

        private void GraphView_Loaded(object sender, RoutedEventArgs e) {
            if (DataContext is GraphViewModel vm) {
                vm.AttachScaleBar(scaleY1);
                vm.AttachScaleBar(scaleY2);
                // Rebuilds the SkiaSharp templates again at load time, in addition to the rebuild
                // on DataContext change.
                SetSkiaSharpTemplates(vm);
            }
            var window = Window.GetWindow(this);
            if (window != null) {
                parentWindow = window;
                // Removing before adding keeps the handlers from stacking up when Loaded fires
                // more than once for the same window.
                window.Deactivated -= ParentWindow_Deactivated;
                window.Deactivated += ParentWindow_Deactivated;
                window.LocationChanged -= ParentWindow_LocationChanged;
                window.LocationChanged += ParentWindow_LocationChanged;
            }
        }

        private void ParentWindow_LocationChanged(object sender, EventArgs e) {
            if (markerPopup.IsOpen) {
                // A Popup stays at its old screen position when its window moves; changing the
                // offset and restoring it makes WPF recompute the placement so the popup follows
                // the window.
                markerPopup.HorizontalOffset = markerPopup.HorizontalOffset + 1;
                markerPopup.HorizontalOffset = markerPopup.HorizontalOffset - 1;
            }
            if (indicatorCommentPopup.IsOpen) {
                indicatorCommentPopup.HorizontalOffset = indicatorCommentPopup.HorizontalOffset + 1;
                indicatorCommentPopup.HorizontalOffset = indicatorCommentPopup.HorizontalOffset - 1;
            }
        }

        private void ParentWindow_Deactivated(object sender, EventArgs e) {
            if (markerPopup.IsOpen) {
                // After Close, SetupMarkerView keeps the popup open only if ViewModel.Marker is
                // still non-null.
                if (ViewModel?.Marker != null) {
                    ViewModel.Marker.Close();
                    SetupMarkerView();
                }
            }
            if (indicatorCommentPopup.IsOpen) {
                // Closes the comment editor without writing the typed text back, unlike a click
                // outside the popup, which saves it.
                indicatorCommentPopup.IsOpen = false;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            var vm = sender as GraphViewModel;
            if (vm == null) return;
            // Only ScaleY notifications in merged mode that are not raised while this handler is
            // itself setting ScaleY2 count as a user gain change.
            if (e.PropertyName == nameof(GraphViewModel.ScaleY) && vm.ViewMode == ViewMode.ViewMerged && !_updatingScaleY2) {
                // When user changes Channel 1 gain in merged mode, keep Channel 2 gain in sync (linked)
                if (_lastMergedScaleY.HasValue) {
                    // Example: baseline 100, ScaleY moves to 150, ScaleY2 at 80 becomes 130;
                    // changes of 0.001 or less are ignored.
                    var deltaY = vm.ScaleY - _lastMergedScaleY.Value;
                    if (Math.Abs(deltaY) > 0.001) {
                        _updatingScaleY2 = true;
                        // Clamped at 1: baseline 150, ScaleY drops to 20, so the delta of -130
                        // applied to ScaleY2 = 130 gives 0, stored as 1.
                        vm.ScaleY2 = Math.Max(1, vm.ScaleY2 + deltaY);
                        _updatingScaleY2 = false;
                    }
                }
                // The first ScaleY change after the baseline is cleared only records a baseline
                // and leaves ScaleY2 untouched.
                _lastMergedScaleY = vm.ScaleY;
            }
            if (e.PropertyName == nameof(GraphViewModel.ViewMode)) {
                // Entering merged mode seeds the baseline with the current gain; leaving it clears
                // the baseline, so changes made outside merged mode are not applied later.
                _lastMergedScaleY = vm.ViewMode == ViewMode.ViewMerged ? vm.ScaleY : (double?)null;
            }
            // Any change that alters trial tiling, time span, gain, layout or period data rebuilds
            // both templates.
            if (e.PropertyName == nameof(GraphViewModel.Trials) ||
                e.PropertyName == nameof(GraphViewModel.ScaleX) ||
                e.PropertyName == nameof(GraphViewModel.ViewMode) ||
                e.PropertyName == nameof(GraphViewModel.ScaleY) ||
                e.PropertyName == nameof(GraphViewModel.ScaleY2) ||
                e.PropertyName == nameof(GraphViewModel.Period1) ||
                e.PropertyName == nameof(GraphViewModel.Period2))
                SetSkiaSharpTemplates(vm);
        }

        /// <summary>
        /// Does nothing unless the SkiaSharp engine is active and a view model exists.
        /// </summary>
        private void SetSkiaSharpTemplates(GraphViewModel vm) {
            if (App.Options.GraphEngine != GraphEngine.SkiaSharp || vm == null) return;

            var merged = vm.ViewMode == ViewMode.ViewMerged;

            // In merged mode, both templates share the same graph area, so use a common scale factor
            // to maintain relative proportions between channels while staying within bounds
            IList<Models.Sample> ch1Template, ch2Template;

            if (merged) {
                // In merged mode: Channel 1 is drawn with Channel2 overlaid (black)
                // Calculate common scaling to maintain relative proportions between channels
                double maxScaleY = Math.Max(vm.ScaleY, vm.ScaleY2);
                // Example: ScaleY 200, ScaleY2 400 gives maxScaleY 400 and commonScale 0.5, so the
                // channels get 100 and 200 and keep their 1:2 ratio; with ScaleY 400 and ScaleY2
                // 200, commonScale is 1 and the gains pass through unchanged.
                double commonScale = vm.ScaleY / maxScaleY; // Scale factor to bring both within bounds

                double scaledVm1Y = vm.ScaleY * commonScale;
                double scaledVm2Y = vm.ScaleY2 * commonScale;

                ch1Template = GetScaledTemplateForSkiaSharp(vm, 1, scaledVm1Y);
                ch2Template = GetScaledTemplateForSkiaSharp(vm, 2, scaledVm2Y);
            } else {
                // Side-by-side mode: each channel scaled independently
                ch1Template = GetScaledTemplateForSkiaSharp(vm, 1, vm.ScaleY);
                ch2Template = GetScaledTemplateForSkiaSharp(vm, 2, vm.ScaleY2);
            }

            // Clear previous templates
            channel1.Template1 = null;
            // Resetting all four slots first stops a mode switch from leaving the previous mode's
            // channel 2 template assigned, for example in channel2.Template2 after switching to
            // merged mode.
            channel1.Template2 = null;
            channel2.Template1 = null;
            channel2.Template2 = null;
            
            // A null or empty result leaves the slot null, so that channel draws no template.
            if (ch1Template != null && ch1Template.Count > 0) {
                channel1.Template1 = ch1Template;
            }
            if (ch2Template != null && ch2Template.Count > 0) {
                if (merged) {
                    // In merged mode, channel2 is rendered as Template2 inside channel1 (Template1)
                    channel1.Template2 = ch2Template;
                } else {
                    // In side-by-side mode, channel2 is rendered as its own Template2
                    channel2.Template2 = ch2Template;
                }
            }
            // Queued at Loaded priority, so the redraw runs after binding and render work that is
            // already queued and sees the new template slots.
            Dispatcher.BeginInvoke(new Action(() => {
                channel1?.InvalidateVisual();
                channel2?.InvalidateVisual();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Builds the template for one channel from its period when period samples exist, falling
        /// back to the saved template's samples otherwise, and returns null when neither has any.
        /// </summary>
        private IList<Models.Sample> GetScaledTemplateForSkiaSharp(GraphViewModel vm, int channel, double graphScaleY) {
            var period = channel == 1 ? vm.Period1 : vm.Period2;
            var template = channel == 1 ? vm.Template1 : vm.Template2;
            if (period?.Samples != null && period.Samples.Length > 0) {
                // A trial count of 0 or less is treated as 1, so the period is drawn once across
                // the whole span.
                int trials = Math.Max(1, vm.Trials);
                // Each trial gets an equal share of the time span, for example ScaleX 60 with 3
                // trials gives 20 per trial.
                double timePerTrialWidth = vm.ScaleX / trials;
                double periodMaxY = period.ScaleY > 0 ? period.ScaleY : 1.0;
                // Maps period values onto the graph's gain: graphScaleY 200 with period.ScaleY 400
                // gives 0.5, so a value of 300 is drawn at 150; a period scale of 0 or less counts
                // as 1.
                double requiredScaleY = graphScaleY / periodMaxY;

                var result = new List<Models.Sample>();
                double currentX = 0;
                for (int i = 0; i < trials; i++) {
                    foreach (var sample in period.Samples) {
                        // Time is multiplied by one trial's width and shifted by that trial's
                        // start: with width 20, Time 0.5 in the second trial gives 0.5 × 20 +
                        // 20.01 = 30.01.
                        double newX = (sample.Time * timePerTrialWidth) + currentX;
                        double newY = sample.Value * requiredScaleY;
                        result.Add(new Models.Sample(newX, newY, sample.Type));
                    }
                    // The extra 0.01 keeps the last point of one trial and the first point of the
                    // next from sharing an X.
                    currentX += timePerTrialWidth + 0.01;
                }
                return result;
            }
            // Fallback: period data not yet loaded; show saved template only so existing template is visible
            if (template?.Samples != null && template.Samples.Count > 0)
                return template.Samples;
            // Neither period nor saved template has samples, so the caller leaves the slot empty.
            return null;
        }

        private void GraphView_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // If indicator comment popup is open, check if click was outside it
            if (indicatorCommentPopup.IsOpen) {
                if (indicatorCommentPopup.Child is FrameworkElement popupContent) {
                    var clickPoint = e.GetPosition(popupContent);
                    // The click is measured in the popup content's own coordinates, so its bounds
                    // are simply 0,0 to its actual size.
                    var popupBounds = new Rect(0, 0, popupContent.ActualWidth, popupContent.ActualHeight);
                    
                    // If click is outside popup content, save and close
                    if (!popupBounds.Contains(clickPoint)) {
                        // SaveIndicatorComment is a no-op when no comment is being edited, so this
                        // is harmless if another handler already saved the comment.
                        SaveIndicatorComment();
                    }
                }
            }
        }

        private void Marker_SizeChanged(object sender, SizeChangedEventArgs e) {
            // The popup's clamp depends on the Marker content's width, so a size change can shift
            // where it must sit.
            SetupMarkerView();
        }

        private void Graph_MarkerClicked(object sender, MarkerEventArgs e) {
            // Clicking a different marker closes the current editor and opens a new one; clicking
            // the marker already open closes it.
            if (ViewModel.Marker == null || ViewModel.Marker.Marker != e.Marker) {
                if (ViewModel.Marker != null) {
                    ViewModel.Marker.Close();
                }
                ViewModel.Marker = new GraphMarkerViewModel(e.Marker, ViewModel);
            } else if (ViewModel.Marker != null) {
                ViewModel.Marker.Close();
            }
            SetupMarkerView();
        }

        private void Graph_MarkerAdded(object sender, MarkerEventArgs e) {
            // Adds a new marker through the view model using the start, end and type of the one
            // the graph reports.
            ViewModel.AddMarker(e.Marker.StartTime, e.Marker.EndTime, e.Marker.Type);
        }

        private void channel1_Draw(object sender, DrawEventArgs e) {
            // Each channel's strokes go to that channel's own template; AddPoint drops them unless
            // drawing is enabled.
            AddPoint(ViewModel.Template1, e.Point);
        }

        private void channel2_Draw(object sender, DrawEventArgs e) {
            AddPoint(ViewModel.Template2, e.Point);
        }

        private void channel1_DrawStarted(object sender, DrawEventArgs e) {
            if (ViewModel.IsDrawingEnabled) {
                // Marks the template for undo when a stroke begins, before any of its points
                // arrive through Draw.
                ViewModel.Template1.SetUndoMark();
            }
        }

        private void channel2_DrawStarted(object sender, DrawEventArgs e) {
            if (ViewModel.IsDrawingEnabled) {
                ViewModel.Template2.SetUndoMark();
            }
        }

        private void scrollBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // IsScrolling is bound to both graphs' IsScrollingProperty, so pressing the scrollbar
            // tells both graphs a scroll is in progress.
            ViewModel.IsScrolling = true;
        }

        private void scrollBar_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            ViewModel.IsScrolling = false;
        }

        private void SetupMarkerView() {
            // With no selected marker the popup is hidden and no position is computed.
            if (ViewModel?.Marker == null) {
                markerPopup.IsOpen = false;
                return;
            }

            var w = channel1.ActualWidth;
            // When first channel is collapsed, ActualWidth is 0, so use second channel width
            var w2 = channel2.ActualWidth;
            // Both channels share one time axis, so either width gives the same pixel position.
            var mainWidth = w == 0 ? w2 : w;
            var marker = ViewModel.Marker.Marker;
            // Pixels per second of visible time: width 600 with ScaleX 60 gives 10, so a marker
            // ending at 25 s with Offset 10 lands at 150 px.
            double timePerPixel = mainWidth / ViewModel.ScaleX;
            double timeOffset = (marker.EndTime.TotalSeconds - ViewModel.Offset) * timePerPixel;
            // Keeps the popup inside the graph: with width 600 and content width 120 the offset
            // cannot exceed 470.
            timeOffset = MathHelper.Clamp(timeOffset, 0, mainWidth - Marker.ActualWidth - 10);
            // The 30 skips the Y scale-bar column, which the layout makes 30 wide, and the 5 adds
            // a small gap; 150 px becomes 185.
            markerPopup.HorizontalOffset = timeOffset + 30 + 5;
            markerPopup.VerticalOffset = 50;
            markerPopup.IsOpen = true;
        }

        private void ScaleOrSizeChanged() {
            if (ViewModel == null) return;
            string newSuffix = "";
            double time = ViewModel.ScaleX;
            double windowWidth = ActualWidth;
            // 16 times the visible seconds per pixel of view width: ScaleX 300 over 800 px gives
            // 6, so "4x"; ScaleX 1000 gives 20, so "16x"; ScaleX 60 gives 1.2, so no suffix.
            double pixelsPerSecond = 16 * time / windowWidth;
            if (pixelsPerSecond > 4) {
                newSuffix = "4x";
            }
            if (pixelsPerSecond > 16) {
                newSuffix = "16x";
            }
            if (pixelsPerSecond > 64) {
                newSuffix = "64x";
            }
            if (pixelsPerSecond > 256) {
                newSuffix = "256x";
            }

            // Rebinding is costly, so it runs only when the suffix actually changes, not on every
            // resize.
            if (Suffix != newSuffix) {
                Suffix = newSuffix;
                ViewModeChanged();
            }
            ViewModel.Suffix = Suffix;
            
            // Keep GraphHeight in sync with the graph size
            if (ViewModel != null) {
                // GraphHeight tracks channel 1's current height on every scale or size change.
                ViewModel.GraphHeight = channel1.ActualHeight;
            }
        }

        /// <summary>
        /// Ignores points while drawing is disabled, so strokes made then leave neither template
        /// nor Time changed.
        /// </summary>
        private void AddPoint(TemplateChannelViewModel template, Point point) {
            if (ViewModel.IsDrawingEnabled) {
                template.AddSample(new Models.Sample(point.X, point.Y, Models.SampleType.Normal));
                // Time is bound to both graphs' MaximumX, so drawing past the current end extends
                // the graph to include the new point.
                ViewModel.Time = Math.Max(ViewModel.Time, point.X);
            }
        }

        private void ViewModeChanged() {
            if (ViewModel == null) return;
            // Rebinds both graphs, both channel grids and all captions for the current mode,
            // stimulus count and suffix in one call.
            GraphHelper.SetupBindings(ViewModel.ViewMode, ViewModel.StimCount, Suffix, channel1, channel2, channel1Grid, channel2Grid,
                channel1Caption, channel1And2Caption, captions1, captions2, stimCaptions1, stimCaptions2);

            // The overlay canvas for channel 2's template on channel 1 is shown only in merged
            // mode.
            ch2onch1tpl.Visibility = ViewModel.ViewMode == ViewMode.ViewMerged ? Visibility.Visible : Visibility.Collapsed;
            // Ensure GraphHeight is set so second channel template is scaled and drawn in merged mode
            if (ViewModel != null) {
                // Sets the height before rebuilding the templates, so the second channel's
                // template uses the current height in merged mode.
                ViewModel.GraphHeight = channel1.ActualHeight;
                if (App.Options.GraphEngine == GraphEngine.SkiaSharp) {
                    SetSkiaSharpTemplates(ViewModel);
                }
            }
        }

        private void ClearBindings(GraphBaseControl graph) {
            // Clears every dependency-property binding on a graph being replaced, so the old
            // control no longer tracks the view model.
            graph.ClearBindings();

            BindingOperations.ClearBinding(graph, GraphBaseControl.WorkColor1Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.WorkColor2Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.RestColor1Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.RestColor2Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.TemplateColor1Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.TemplateColor2Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.RegaColorProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IsFilledProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.StimColor1Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.StimColor2Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.StimColor3Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.StimColor4Property);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IsThreshold1EnabledProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IsThreshold2EnabledProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.ScaleXProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.ScaleYProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.OffsetProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.MaximumOffsetProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IsScrollingEnabledProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.TemplateThicknessProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IsScrollingProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.MaximumXProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.WorkRestLinesProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.StimParamsProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IndicatorsProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.MarkersProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.ShowMarkersProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.IsAddingMarkerProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.AddingMarkerTypeProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.MarkerHeadersProperty);
            BindingOperations.ClearBinding(graph, GraphBaseControl.HoverPointProperty);
        }

        private void SetupGraphs() {
            // On a rebuild, the old channel 1 loses its bindings and handlers before the new
            // control replaces it, so events from it cannot reach this view.
            if (channel1 != null) {
                ClearBindings(channel1);

                channel1.Draw -= channel1_Draw;
                channel1.DrawStarted -= channel1_DrawStarted;
                channel1.RedrawBuffer -= channel1_RedrawBuffer;
                channel1.RenderBuffer -= channel1_RenderBuffer;
                channel1.MarkerClicked -= Graph_MarkerClicked;
                channel1.MarkerAdded -= Graph_MarkerAdded;
                channel1.IndicatorDrag -= Graph_IndicatorDrag;
                channel1.IndicatorDelete -= Graph_IndicatorDelete;
                channel1.IndicatorCommentEdit -= Graph_IndicatorCommentEdit;
                channel1.GraphMouseDown -= Graph_MouseDown;
            }
            
            // Create the appropriate graph control based on settings
            channel1 = GraphBaseControl.CreateGraph(App.Options.GraphEngine);
            
            // Set common bindings
            channel1.SetBinding(GraphBaseControl.IsThreshold1EnabledProperty, new Binding("IsThreshold1Enabled"));
            // Channel 1 is bound to ScaleY and both threshold flags; channel 2 binds ScaleY2 and
            // only the second threshold flag.
            channel1.SetBinding(GraphBaseControl.IsThreshold2EnabledProperty, new Binding("IsThreshold2Enabled"));
            channel1.SetBinding(GraphBaseControl.ScaleXProperty, new Binding("ScaleX"));
            channel1.SetBinding(GraphBaseControl.ScaleYProperty, new Binding("ScaleY"));
            // Two-way on both graphs, so scrolling in either writes the shared Offset and the
            // other graph follows.
            channel1.SetBinding(GraphBaseControl.OffsetProperty, new Binding("Offset") { Mode = BindingMode.TwoWay });
            channel1.SetBinding(GraphBaseControl.MaximumOffsetProperty, new Binding("MaxOffset"));
            channel1.SetBinding(GraphBaseControl.IsScrollingEnabledProperty, new Binding("IsScrollingEnabled"));
            channel1.SetBinding(GraphBaseControl.TemplateThicknessProperty, new Binding("TemplateThickness"));
            channel1.SetBinding(GraphBaseControl.IsScrollingProperty, new Binding("IsScrolling"));
            channel1.SetBinding(GraphBaseControl.MaximumXProperty, new Binding("Time"));
            channel1.SetBinding(GraphBaseControl.WorkRestLinesProperty, new Binding("Channel1.WorkRestLines"));
            channel1.SetBinding(GraphBaseControl.StimParamsProperty, new Binding("StimParams"));
            channel1.SetBinding(GraphBaseControl.IndicatorsProperty, new Binding("IndicatorModels"));
            channel1.SetBinding(GraphBaseControl.MarkersProperty, new Binding("Markers"));
            channel1.SetBinding(GraphBaseControl.ShowMarkersProperty, new Binding("ShowMarkers"));
            // Two-way so the graph can clear the adding state itself once a marker or artifact has
            // been placed.
            channel1.SetBinding(GraphBaseControl.IsAddingMarkerProperty, new Binding("IsAddingMarkerOrArtifact") { Mode = BindingMode.TwoWay });
            channel1.SetBinding(GraphBaseControl.AddingMarkerTypeProperty, new Binding("AddingMarkerType") { Mode = BindingMode.OneWay });
            // One-way to source: the graph reports the hovered point to HoverPoint1 and never
            // reads it back.
            channel1.SetBinding(GraphBaseControl.HoverPointProperty, new Binding("HoverPoint1") { Mode = BindingMode.OneWayToSource });

            channel1.Draw += channel1_Draw;
            channel1.DrawStarted += channel1_DrawStarted;
            // Only channel 1 raises the buffer events that drive the two rate counters in its
            // caption row.
            channel1.RedrawBuffer += channel1_RedrawBuffer;
            channel1.RenderBuffer += channel1_RenderBuffer;
            channel1.MarkerClicked += Graph_MarkerClicked;
            channel1.MarkerAdded += Graph_MarkerAdded;
            channel1.IndicatorDrag += Graph_IndicatorDrag;
            channel1.IndicatorDelete += Graph_IndicatorDelete;
            channel1.IndicatorCommentEdit += Graph_IndicatorCommentEdit;
            channel1.GraphMouseDown += Graph_MouseDown;

            // As the border's child the new control inherits the DataContext, which is what the
            // source-less bindings above resolve against.
            channel1box.Child = channel1;

            if (channel2 != null) {
                ClearBindings(channel2);

                channel2.Draw -= channel2_Draw;
                channel2.DrawStarted -= channel2_DrawStarted;
                channel2.MarkerClicked -= Graph_MarkerClicked;
                channel2.MarkerAdded -= Graph_MarkerAdded;
                channel2.IndicatorDrag -= Graph_IndicatorDrag;
                channel2.IndicatorDelete -= Graph_IndicatorDelete;
                channel2.IndicatorCommentEdit -= Graph_IndicatorCommentEdit;
                channel2.GraphMouseDown -= Graph_MouseDown;
            }
            
            // Create the appropriate graph control based on settings
            channel2 = GraphBaseControl.CreateGraph(App.Options.GraphEngine);
            
            // Set common bindings
            channel2.SetBinding(GraphBaseControl.IsThreshold2EnabledProperty, new Binding("IsThreshold2Enabled"));
            channel2.SetBinding(GraphBaseControl.ScaleXProperty, new Binding("ScaleX"));
            // Channel 2 follows its own gain, ScaleY2, which merged mode keeps linked to ScaleY.
            channel2.SetBinding(GraphBaseControl.ScaleYProperty, new Binding("ScaleY2"));
            channel2.SetBinding(GraphBaseControl.OffsetProperty, new Binding("Offset") { Mode = BindingMode.TwoWay });
            channel2.SetBinding(GraphBaseControl.MaximumOffsetProperty, new Binding("MaxOffset"));
            channel2.SetBinding(GraphBaseControl.IsScrollingEnabledProperty, new Binding("IsScrollingEnabled"));
            channel2.SetBinding(GraphBaseControl.TemplateThicknessProperty, new Binding("TemplateThickness"));
            channel2.SetBinding(GraphBaseControl.IsScrollingProperty, new Binding("IsScrolling"));
            channel2.SetBinding(GraphBaseControl.MaximumXProperty, new Binding("Time"));
            channel2.SetBinding(GraphBaseControl.WorkRestLinesProperty, new Binding("Channel2.WorkRestLines"));
            channel2.SetBinding(GraphBaseControl.StimParamsProperty, new Binding("StimParams"));
            channel2.SetBinding(GraphBaseControl.IndicatorsProperty, new Binding("IndicatorModels"));
            channel2.SetBinding(GraphBaseControl.MarkersProperty, new Binding("Markers"));
            channel2.SetBinding(GraphBaseControl.ShowMarkersProperty, new Binding("ShowMarkers"));
            channel2.SetBinding(GraphBaseControl.IsAddingMarkerProperty, new Binding("IsAddingMarkerOrArtifact") { Mode = BindingMode.TwoWay });
            channel2.SetBinding(GraphBaseControl.AddingMarkerTypeProperty, new Binding("AddingMarkerType") { Mode = BindingMode.OneWay });
            // Only channel 2 binds marker headers, to ShowMarkerHeaders2.
            channel2.SetBinding(GraphBaseControl.MarkerHeadersProperty, new Binding("ShowMarkerHeaders2"));
            channel2.SetBinding(GraphBaseControl.HoverPointProperty, new Binding("HoverPoint2") { Mode = BindingMode.OneWayToSource });

            channel2.Draw += channel2_Draw;
            channel2.DrawStarted += channel2_DrawStarted;
            channel2.MarkerClicked += Graph_MarkerClicked;
            channel2.MarkerAdded += Graph_MarkerAdded;
            channel2.IndicatorDrag += Graph_IndicatorDrag;
            channel2.IndicatorDelete += Graph_IndicatorDelete;
            channel2.IndicatorCommentEdit += Graph_IndicatorCommentEdit;
            channel2.GraphMouseDown += Graph_MouseDown;

            // Marker, indicator and comment events from either channel reach the same handlers;
            // only drawing keeps per-channel handlers.
            channel2box.Child = channel2;
            
            // When switching to SkiaSharp, hide captions/indicators/canvases that only exist in WPF (avoid duplicate)
            bool isSkiaSharp = App.Options.GraphEngine == GraphEngine.SkiaSharp;
            // These WPF overlays would duplicate what the SkiaSharp control draws itself, so they
            // are collapsed under that engine.
            captions1.Visibility = isSkiaSharp ? Visibility.Collapsed : Visibility.Visible;
            captions2.Visibility = isSkiaSharp ? Visibility.Collapsed : Visibility.Visible;
            indicators1.Visibility = isSkiaSharp ? Visibility.Collapsed : Visibility.Visible;
            indicators2.Visibility = isSkiaSharp ? Visibility.Collapsed : Visibility.Visible;
            tplCanvas1.Visibility = isSkiaSharp ? Visibility.Collapsed : Visibility.Visible;
            tplCanvas2.Visibility = isSkiaSharp ? Visibility.Collapsed : Visibility.Visible;
            // Under WPF the overlay keeps the visibility ViewModeChanged last gave it.
            ch2onch1tpl.Visibility = isSkiaSharp ? Visibility.Collapsed : ch2onch1tpl.Visibility;
            
            // Ensure GraphHeight is set after graph creation
            if (ViewModel != null) {
                // Keeps GraphHeight current after the controls are replaced, when a view model is
                // already attached.
                ViewModel.GraphHeight = channel1.ActualHeight;
            }
        }

        private static void ViewModeChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as GraphView).ViewModeChanged();
        }

        private static void ScaleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            // Recomputes the suffix first, then places the popup using the new time scale.
            var graph = (d as GraphView);
            graph.ScaleOrSizeChanged();
            graph.SetupMarkerView();
        }

        private static void OffsetChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as GraphView).SetupMarkerView();
        }

        private static void MarkerChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as GraphView).SetupMarkerView();
        }

        /// <summary>
        /// Counts redraws per window; over a second's elapsed time, the rate is count divided by
        /// elapsed seconds and the count restarts.
        /// </summary>
        private int redrawCount = 0;
        private double fps = 0.0;
        private void channel1_RedrawBuffer(object sender, RoutedEventArgs e) {
            redrawCount++;
            DateTime now = DateTime.Now;
            if ((now - last).TotalSeconds > 1) {
                // Example: 45 redraws over 1.2 s gives 37.50, shown with two decimals.
                fps = redrawCount / (now - last).TotalSeconds;
                last = now;
                redrawCounter.Text = fps.ToString("0.00");
                redrawCount = 0;
            }

        }

        private int redrawCount2 = 0;
        private double fps2 = 0.0;
        /// <summary>
        /// Same rate counter as channel1_RedrawBuffer, counting render events into the second
        /// caption.
        /// </summary>
        private void channel1_RenderBuffer(object sender, RoutedEventArgs e) {
            redrawCount2++;
            DateTime now = DateTime.Now;
            if ((now - last2).TotalSeconds > 1) {
                fps2 = redrawCount2 / (now - last2).TotalSeconds;
                last2 = now;
                redrawCounter2.Text = fps2.ToString("0.00");
                redrawCount2 = 0;
            }
        }


        /// <summary>
        /// Indicator being dragged; non-null means foo_PreviewMouseMove converts mouse movement
        /// into its value, and clearing it ends the drag.
        /// </summary>
        private GraphIndicatorViewModel draggedIndicator;
        /// <summary>
        /// Pointer position and indicator value at drag start; each move is applied relative to
        /// these, not to the previous move, so rounding does not accumulate.
        /// </summary>
        private Point startLocation;
        private double startValue;
        /// <summary>
        /// Indicator whose comment the popup is editing; non-null only while the comment popup is
        /// in use.
        /// </summary>
        private GraphIndicatorViewModel editingCommentIndicator;
        private void foo_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (draggedIndicator != null) {
                // A release outside the grids reaches no mouse-up handler, so the first move after
                // it saves the value and ends the drag.
                if (e.MouseDevice.LeftButton == MouseButtonState.Released) {
                    draggedIndicator.Save();
                    draggedIndicator = null;
                    return;
                }

                // The drag is scaled by the gain of the channel chosen in the channel field.
                var scale = channel == 1 ? ViewModel.ScaleY : ViewModel.ScaleY2;
                var totalHeight = channel1.ActualHeight == 0 ? channel2.ActualHeight : channel1.ActualHeight;
                var position = e.GetPosition(this);
                // Screen Y grows downward, so moving up gives a positive delta: 60 px up on a 300
                // px graph with gain 100 adds 20.
                var deltaY = (startLocation.Y - position.Y) / totalHeight * scale;
                // The value stays between 0 and the channel's gain: a start of 90 plus 20 is
                // stored as 100.
                draggedIndicator.Value = MathHelper.Clamp(startValue + deltaY, 0, scale);
            }
        }

        private void channel1Grid_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
            // Ends a drag on mouse-up inside either channel grid and saves the indicator's final
            // value.
            if (draggedIndicator != null) {
                draggedIndicator.Save();
                draggedIndicator = null;
            }
        }

        private void Ch1_IndicatorDrag(object sender, IndicatorEventArgs e) {
            channel = 1;
            // Records the start point relative to this view, the same frame foo_PreviewMouseMove
            // measures in.
            startLocation = e.Mouse.GetPosition(this);
            startValue = e.Indicator.Value;

            draggedIndicator = e.Indicator;
        }

        private void Ch2_IndicatorDrag(object sender, IndicatorEventArgs e) {
            channel = 2;
            startLocation = e.Mouse.GetPosition(this);
            startValue = e.Indicator.Value;

            draggedIndicator = e.Indicator;
        }

        private void IndicatorDelete(object sender, IndicatorEventArgs e) {
            // Clearing the drag first keeps later mouse moves from writing to a removed indicator.
            draggedIndicator = null;
            ViewModel.RemoveIndicator(e.Indicator);
        }

        /// <summary>
        /// Handles indicator drag from SkiaSharp (GraphIndicatorEventArgs). Sets draggedIndicator so PreviewMouseMove can update Value.
        /// </summary>
        private void Graph_IndicatorDrag(object sender, GraphIndicatorEventArgs e) {
            // Events in GraphIndicatorEventArgs form are acted on only under SkiaSharp.
            if (App.Options.GraphEngine != GraphEngine.SkiaSharp) return;
            // Maps the graph's indicator back to its view model by reference; an indicator with no
            // match is ignored.
            var indicator = ViewModel.Indicators?.FirstOrDefault(i => i.GraphIndicator == e.Indicator);
            if (indicator != null) {
                channel = sender == channel2 ? 2 : 1;
                draggedIndicator = indicator;
                startValue = indicator.Value;
                startLocation = e.StartPosition;
            }
        }

        /// <summary>
        /// Handles indicator delete from SkiaSharp (GraphIndicatorEventArgs). Same as IndicatorDelete.
        /// </summary>
        private void Graph_IndicatorDelete(object sender, GraphIndicatorEventArgs e) {
            // Deletes only when the graph's indicator maps to a view-model indicator; the drag is
            // cleared first, as in IndicatorDelete.
            if (App.Options.GraphEngine != GraphEngine.SkiaSharp) return;
            var indicator = ViewModel.Indicators?.FirstOrDefault(i => i.GraphIndicator == e.Indicator);
            if (indicator != null) {
                draggedIndicator = null;
                ViewModel.RemoveIndicator(indicator);
            }
        }

        /// <summary>
        /// Handles indicator comment edit from SkiaSharp (GraphIndicatorEventArgs). Shows the comment popup.
        /// </summary>
        private void Graph_IndicatorCommentEdit(object sender, GraphIndicatorEventArgs e) {
            if (App.Options.GraphEngine != GraphEngine.SkiaSharp) return;
            var indicator = ViewModel.Indicators?.FirstOrDefault(i => i.GraphIndicator == e.Indicator);
            if (indicator != null) {
                editingCommentIndicator = indicator;
                // Prefills the editor with the current comment, or an empty string when there is
                // none.
                indicatorCommentTextBox.Text = indicator.Comments ?? "";
                // Places the popup just right of and slightly above the point where the edit was
                // requested.
                indicatorCommentPopup.HorizontalOffset = e.StartPosition.X + 30;
                indicatorCommentPopup.VerticalOffset = e.StartPosition.Y - 12;
                indicatorCommentPopup.IsOpen = true;
                // Focusing and selecting all lets typing replace the existing comment at once.
                indicatorCommentTextBox.Focus();
                indicatorCommentTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Handles mouse down on graph. If a comment popup is open and user clicks elsewhere, save and close the popup.
        /// </summary>
        private void Graph_MouseDown(object sender, RoutedEventArgs e) {
            // Does nothing unless a comment is being edited.
            if (indicatorCommentPopup.IsOpen && editingCommentIndicator != null) {
                // Only handle this if it's not from a GraphIndicatorEventArgs (which is handled by Graph_IndicatorCommentEdit)
                // This is a graph background click, so save and close the comment popup
                if (!(e is GraphIndicatorEventArgs)) {
                    SaveIndicatorComment();
                }
            }
        }

        /// <summary>
        /// Handles OK button click on indicator comment popup.
        /// </summary>
        private void IndicatorCommentOK_Click(object sender, RoutedEventArgs e) {
            SaveIndicatorComment();
        }

        /// <summary>
        /// Handles Cancel button click on indicator comment popup.
        /// </summary>
        private void IndicatorCommentCancel_Click(object sender, RoutedEventArgs e) {
            // Closes the editor without touching the indicator's comment.
            indicatorCommentPopup.IsOpen = false;
            editingCommentIndicator = null;
        }

        /// <summary>
        /// Saves the comment for the current editing indicator and closes the popup.
        /// </summary>
        private void SaveIndicatorComment() {
            // Both checks must hold, so a second call for the same click, from another handler,
            // saves nothing twice.
            if (editingCommentIndicator != null && indicatorCommentPopup.IsOpen) {
                editingCommentIndicator.Comments = indicatorCommentTextBox.Text;
                // The comment is written to the indicator and saved before the popup closes and
                // the editing reference is cleared.
                editingCommentIndicator.Save();
                indicatorCommentPopup.IsOpen = false;
                editingCommentIndicator = null;
                // Trigger redraw so comment symbol appears
                channel1?.InvalidateVisual();
                channel2?.InvalidateVisual();
            }
        }
    }
}
