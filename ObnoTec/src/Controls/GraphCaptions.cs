/*
 * Draws text captions over a session graph: work, rest, start and end labels from the sample
 * trace, stimulation settings boxes, current levels in mA for up to four channels, marker comments
 * and the value under the cursor. Everything is drawn in OnRender from dependency properties.
 * Times become pixels by multiplying with ActualWidth / ScaleX. Horizontal scrolling is done by a
 * TranslateTransform driven by Offset rather than by redrawing. Property callbacks decide which
 * changes redraw and which only move the transform, and observable lists are watched so in-place
 * edits also redraw. SetupStim sets up the stim bindings and ClearStim removes them.
 */
using ObnoTec.Localization;
using ObnoTec.Models;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;

namespace ObnoTec.Controls
{
    public class GraphCaptions : FrameworkElement
    {
        /// <summary>
        /// Nullable, so no hover point means no hover caption; DrawHoverPoint returns early on
        /// null.
        /// </summary>
        public static readonly DependencyProperty HoverPointProperty = DependencyProperty.Register(
            "HoverPoint", typeof(GraphPoint?), typeof(GraphCaptions), new PropertyMetadata(null, ValuesChangedCallback));
        /// <summary>
        /// Watched for in-place changes through CollectionChangedCallback, as are the other list
        /// properties registered with that callback.
        /// </summary>
        public static readonly DependencyProperty SamplesProperty = DependencyProperty.Register(
            "Samples", typeof(IList<Sample>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        public static readonly DependencyProperty StimSamplesProperty = DependencyProperty.Register(
            "StimSamples", typeof(IList<StimSample>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        public static readonly DependencyProperty Stim1Property = DependencyProperty.Register(
            "Stim1", typeof(IList<Sample>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        public static readonly DependencyProperty Stim2Property = DependencyProperty.Register(
            "Stim2", typeof(IList<Sample>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        public static readonly DependencyProperty Stim3Property = DependencyProperty.Register(
            "Stim3", typeof(IList<Sample>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        public static readonly DependencyProperty Stim4Property = DependencyProperty.Register(
            "Stim4", typeof(IList<Sample>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        public static readonly DependencyProperty MarkersProperty = DependencyProperty.Register(
            "Markers", typeof(IList<GraphMarker>), typeof(GraphCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));
        /// <summary>
        /// Time units across the full width, defaulting to 1.0. Example: with 1000 px and ScaleX
        /// 100, each time unit is 10 px; a ScaleX of zero would make every computed x infinite.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register(
            "ScaleX", typeof(double), typeof(GraphCaptions), new UIPropertyMetadata(1.0, ValuesChangedCallback));
        /// <summary>
        /// Scroll position in the same time units. Its callback only updates the render transform,
        /// so scrolling moves the captions already drawn without a new OnRender pass.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            "Offset", typeof(double), typeof(GraphCaptions), new UIPropertyMetadata(0.0, OffsetChangedCallback));
        public static readonly DependencyProperty WorkTextProperty = DependencyProperty.Register(
            "WorkText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty RestTextProperty = DependencyProperty.Register(
            "RestText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty WorkLetterProperty = DependencyProperty.Register(
            "WorkLetter", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty RestLetterProperty = DependencyProperty.Register(
            "RestLetter", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty RateTextProperty = DependencyProperty.Register(
            "RateText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty WidthTextProperty = DependencyProperty.Register(
            "WidthText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty RampUpTextProperty = DependencyProperty.Register(
            "RampUpText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty RampDownTextProperty = DependencyProperty.Register(
            "RampDownText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty StartTextProperty = DependencyProperty.Register(
            "StartText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty EndTextProperty = DependencyProperty.Register(
            "EndText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        public static readonly DependencyProperty EndFinishTextProperty = DependencyProperty.Register(
            "EndFinishText", typeof(string), typeof(GraphCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));
        /// <summary>
        /// When true and markers exist, OnRender reserves Constants.GraphsMarkerHeight at the top
        /// and pushes the other caption rows down by that amount.
        /// </summary>
        public static readonly DependencyProperty MarkerHeadersProperty = DependencyProperty.Register(
            "MarkerHeaders", typeof(bool), typeof(GraphCaptions), new UIPropertyMetadata(true, ValuesChangedCallback));

        /// <summary>
        /// The order must match Stim1 to Stim4, because SetupStim maps index i to the data property
        /// named Stim(i+1).
        /// </summary>
        public static readonly DependencyProperty[] StimProperties = new DependencyProperty[]
        {
            Stim1Property, Stim2Property, Stim3Property, Stim4Property
        };

        /// <summary>
        /// White at alpha 200 of 255, drawn behind stim settings and hover text so they stay
        /// readable over the trace.
        /// </summary>
        private Brush bgBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        /// <summary>
        /// FormattedText instances keyed by their exact string and reused across renders; a null
        /// key is rejected by Dictionary, so callers must pass non-null text.
        /// </summary>
        private Dictionary<string, FormattedText> cache = new Dictionary<string, FormattedText>();
        /// <summary>
        /// Holds the 14 unit Arial variants apart from the caption-font ones, so the two styles
        /// never share an entry.
        /// </summary>
        private Dictionary<string, FormattedText> cacheLarge = new Dictionary<string, FormattedText>();

        public GraphPoint? HoverPoint
        {
            get { return (GraphPoint?)GetValue(HoverPointProperty); }
            set { SetValue(HoverPointProperty, value); }
        }

        public IList<Sample> Samples
        {
            get { return (IList<Sample>)GetValue(SamplesProperty); }
            set { SetValue(SamplesProperty, value); }
        }

        public IList<StimSample> StimSamples
        {
            get { return (IList<StimSample>)GetValue(StimSamplesProperty); }
            set { SetValue(StimSamplesProperty, value); }
        }

        public IList<Sample> Stim1
        {
            get { return (IList<Sample>)GetValue(Stim1Property); }
            set { SetValue(Stim1Property, value); }
        }

        public IList<Sample> Stim2
        {
            get { return (IList<Sample>)GetValue(Stim2Property); }
            set { SetValue(Stim2Property, value); }
        }

        public IList<Sample> Stim3
        {
            get { return (IList<Sample>)GetValue(Stim3Property); }
            set { SetValue(Stim3Property, value); }
        }

        public IList<Sample> Stim4
        {
            get { return (IList<Sample>)GetValue(Stim4Property); }
            set { SetValue(Stim4Property, value); }
        }

        public IList<GraphMarker> Markers
        {
            get { return (IList<GraphMarker>)GetValue(MarkersProperty); }
            set { SetValue(MarkersProperty, value); }
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        public string WorkText
        {
            get { return (string)GetValue(WorkTextProperty); }
            set { SetValue(WorkTextProperty, value); }
        }

        public string RestText
        {
            get { return (string)GetValue(RestTextProperty); }
            set { SetValue(RestTextProperty, value); }
        }

        public string WorkLetter {
            get { return (string)GetValue(WorkLetterProperty); }
            set { SetValue(WorkLetterProperty, value); }
        }

        public string RestLetter
        {
            get { return (string)GetValue(RestLetterProperty); }
            set { SetValue(RestLetterProperty, value); }
        }

        public string RateText
        {
            get { return (string)GetValue(RateTextProperty); }
            set { SetValue(RateTextProperty, value); }
        }

        public string WidthText
        {
            get { return (string)GetValue(WidthTextProperty); }
            set { SetValue(WidthTextProperty, value); }
        }

        public string RampUpText
        {
            get { return (string)GetValue(RampUpTextProperty); }
            set { SetValue(RampUpTextProperty, value); }
        }

        public string RampDownText
        {
            get { return (string)GetValue(RampDownTextProperty); }
            set { SetValue(RampDownTextProperty, value); }
        }

        public string StartText
        {
            get { return (string)GetValue(StartTextProperty); }
            set { SetValue(StartTextProperty, value); }
        }

        public string EndText
        {
            get { return (string)GetValue(EndTextProperty); }
            set { SetValue(EndTextProperty, value); }
        }

        public string EndFinishText
        {
            get { return (string)GetValue(EndFinishTextProperty); }
            set { SetValue(EndFinishTextProperty, value); }
        }

        public bool MarkerHeaders
        {
            get { return (bool)GetValue(MarkerHeadersProperty); }
            set { SetValue(MarkerHeadersProperty, value); }
        }

        public GraphCaptions()
        {
            // Captions take no mouse input; hit testing skips this element and reaches whatever
            // lies under it.
            IsHitTestVisible = false;

            // Each caption string is bound through Translate.Binding with the key shown, and the
            // callbacks on these properties redraw when a bound value changes.
            SetBinding(GraphCaptions.RestTextProperty, Translate.Binding("Rest"));
            SetBinding(GraphCaptions.WorkTextProperty, Translate.Binding("Work"));
            SetBinding(GraphCaptions.RestLetterProperty, Translate.Binding("RestLetter"));
            SetBinding(GraphCaptions.WorkLetterProperty, Translate.Binding("WorkLetter"));
            SetBinding(GraphCaptions.RateTextProperty, Translate.Binding("Rate"));
            SetBinding(GraphCaptions.WidthTextProperty, Translate.Binding("Width"));
            SetBinding(GraphCaptions.RampUpTextProperty, Translate.Binding("RampUp"));
            SetBinding(GraphCaptions.RampDownTextProperty, Translate.Binding("RampDown"));
            SetBinding(GraphCaptions.StartTextProperty, Translate.Binding("Start"));
            SetBinding(GraphCaptions.EndTextProperty, Translate.Binding("End"));
            SetBinding(GraphCaptions.EndFinishTextProperty, Translate.Binding("EndFinish"));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Marker headers take space only if enabled and at least one marker exists; otherwise
            // the rows start near the top.
            var drawMarkers = this.MarkerHeaders && Markers != null && Markers.Count > 0;
            var markerHeight = drawMarkers ? Constants.GraphsMarkerHeight : 0.0;

            base.OnRender(drawingContext);

            // Drawing order is layering order, so the hover caption painted last ends up on top.
            // Work and rest labels sit 2 px below the marker band and the settings boxes 18 px
            // below them.
            DrawWorkRest(drawingContext, markerHeight + 2);
            DrawStimParams(drawingContext, markerHeight + 20);
            DrawStimValues(drawingContext);
            if (drawMarkers) DrawMarkers(drawingContext);
            DrawHoverPoint(drawingContext);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The translation depends on ActualWidth, so it has to be recomputed whenever the size
            // changes.
            UpdateRenderTransform();
        }

        /// <summary>
        /// Labels each sample whose type carries all StartStop bits, centred on its x. The full
        /// word is used when it fits between the end of the previous label and the start of the
        /// next sample's one-letter label. Otherwise the letter is tried, and if that does not fit
        /// either, nothing is drawn, though lastDrawn still advances as if the letter were placed.
        /// </summary>
        private void DrawWorkRest(DrawingContext drawingContext, double y)
        {
            if (Samples == null) return;

            var trace = Samples;
            var secondsWidth = ActualWidth / ScaleX;

            FormattedText workText = CreateFormattedText(WorkText);
            FormattedText restText = CreateFormattedText(RestText);
            FormattedText workL = CreateFormattedText(WorkLetter);
            FormattedText restL = CreateFormattedText(RestLetter);
            FormattedText end = CreateFormattedText(EndText);
            FormattedText endF = CreateFormattedText(EndFinishText);
            FormattedText start = CreateFormattedText(StartText);

            // Starts far left of zero so the first label is never blocked.
            double lastDrawn = -1000;
            for (var i = 0; i < trace.Count; i++)
            {
                var sample = trace[i];

                if ((sample.Type & SampleType.StartStop) != SampleType.StartStop) continue;

                // Example: at 10 px per time unit, a sample at time 12 lands at x = 120.
                var x = sample.Time * secondsWidth;
                var isWork = (sample.Type & SampleType.Work) == SampleType.Work;

                var label = isWork ? workText : restText;
                var labelL = isWork ? workL : restL;
                // End, finish and start types use the same text for the word and letter forms, so
                // they never shrink to a letter.
                if (sample.Type == SampleType.End) label = labelL = end;
                else if (sample.Type == SampleType.EndFinish) label = labelL = endF;
                else if (sample.Type == SampleType.Start) label = labelL = start;

                var halfLabel = label.Width / 2;
                var halfLabelL = labelL.Width / 2;

                double nextDrawPoint = Double.MaxValue;
                // The last sample has no neighbour, so its right limit stays at Double.MaxValue.
                // The limit set by a neighbour is always its work or rest letter, even for an end
                // or start neighbour, whether or not it carries the StartStop bits.
                if (i < trace.Count - 1)
                {
                    var next = trace[i + 1];
                    var isWorkNext = (next.Type & SampleType.Work) == SampleType.Work;
                    var labelNext = isWorkNext ? workL : restL;
                    nextDrawPoint = next.Time * secondsWidth - labelNext.Width / 2;
                }

                // Example: a 40 px word at x = 120 spans 100 to 140; it is drawn if the previous
                // label ended before 100 and the next letter starts after 140.
                if (lastDrawn < x - halfLabel && nextDrawPoint > x + halfLabel)
                {
                    drawingContext.DrawText(label, new Point(x - halfLabel, y));
                    lastDrawn = x + halfLabel;
                }
                else
                {
                    if (lastDrawn < x - halfLabelL && nextDrawPoint > x + halfLabelL)
                        drawingContext.DrawText(labelL, new Point(x - halfLabelL, y));
                    lastDrawn = x + halfLabelL;
                }
            }
        }

        /// <summary>
        /// Draws one settings box per stimulation sample, starting at the sample's x with 3 px of
        /// padding on each side of the text; samples of type NONE are skipped.
        /// </summary>
        private void DrawStimParams(DrawingContext drawingContext, double y)
        {
            if (StimSamples == null) return;

            var secondsWidth = ActualWidth / ScaleX;

            foreach (var sample in StimSamples)
            {
                var x = sample.Time * secondsWidth;

                if (sample.Type == StimType.Emg) continue;

                // The text is built from the localized captions, so a language change produces new
                // cache keys.
                var formattedText = CreateFormattedText(sample);

                drawingContext.DrawRectangle(bgBrush, null,
                    new Rect(x, y, formattedText.Width + 6, formattedText.Height));
                drawingContext.DrawText(formattedText, new Point(x + 3, y));
            }
        }

        /// <summary>
        /// For each channel, adds up how long each non-zero current level was held between
        /// consecutive samples. At every Param sample it labels the level held longest since the
        /// last label; for example, 10 held for 4 and 12 held for 6 gives "12 mA". Channels stack
        /// in equal bands from the bottom. Within its band a label rises by the peak level divided
        /// by Constants.GraphsMaxStim.
        /// </summary>
        private void DrawStimValues(DrawingContext drawingContext)
        {
            var secondsWidth = ActualWidth / ScaleX;
            var height = ActualHeight;

            var stims = new IList<Sample>[] { Stim1, Stim2, Stim3, Stim4 }.Where(s => s != null).ToArray();
            var numberOfMeasurements = stims.Where(s => s != null).Count();
            if (numberOfMeasurements == 0) return;
            // Example: if the height were 400 and the padding 40, two channels would get 180 px
            // each.
            var stimHeight = (height - Constants.GraphsTopPadding) / numberOfMeasurements;

            for (var s = 0; s < numberOfMeasurements; s++)
            {
                var durations = new Dictionary<double, double>();

                var trace = stims[s];
                double lastStim = 0;
                double lastTime = 0;
                double lastDrawn = -1000;
                double max = 0;

                for (var i = 0; i < trace.Count; i++)
                {
                    var sample = trace[i];
                    var stim = sample.Value;
                    var time = sample.Time;

                    // The span since the previous sample is credited to the previous level, the
                    // value held during it; zero levels are never counted.
                    if (lastStim != 0)
                    {
                        if (durations.ContainsKey(lastStim))
                            durations[lastStim] += time - lastTime;
                        else
                            durations.Add(lastStim, time - lastTime);
                    }

                    // The peak since the last label, used only for vertical placement.
                    max = Math.Max(max, stim);

                    if ((sample.Type & SampleType.Param) == SampleType.Param)
                    {
                        // The comparison is strictly greater, so on a tie the entry enumerated
                        // first wins.
                        var longest = 0.0;
                        var duration = 0.0;
                        foreach (var dur in durations)
                        {
                            if (dur.Value > duration)
                            {
                                longest = dur.Key;
                                duration = dur.Value;
                            }
                        }

                        // When no non-zero level was held, nothing is drawn, and the totals and
                        // the peak carry on into the next Param sample.
                        if (longest != 0)
                        {
                            var stimText = CreateFormattedTextLarge(longest.ToString() + " mA");
                            // Right-aligned so the text ends 5 px before the Param sample's x.
                            var xText = sample.Time * secondsWidth - stimText.Width - 5;
                            // Example: height 400, text height 16, band 180, s = 1 and max at half
                            // of GraphsMaxStim give 400 - 16 - 5 - 180 × 1.5 = 109.
                            var yText = height - stimText.Height - 5 - stimHeight *
                                (s + max / Constants.GraphsMaxStim);

                            // Keeps the label at least 5 px inside the top and bottom edges.
                            yText = MathHelper.Clamp(yText, 5, height - stimText.Height - 5);

                            // A label that would overlap the one drawn before it on this channel
                            // is skipped, but the totals are still reset below.
                            if (lastDrawn < xText)
                            {
                                drawingContext.DrawText(stimText, new Point(xText, yText));
                                lastDrawn = xText + stimText.Width;
                            }

                            max = 0;
                            durations.Clear();
                        }
                    }

                    lastTime = time;
                    lastStim = stim;
                }
            }
        }

        /// <summary>
        /// Walks markers from the latest start time to the earliest, so each comment's width can be
        /// capped at the x of the marker to its right; the rightmost comment has no cap. A capped
        /// comment is drawn 5 px right of its marker and 3 px from the top only if its allowed
        /// width exceeds that of "...". lastDrawn moves to each marker's x even when its text is
        /// skipped.
        /// </summary>
        private void DrawMarkers(DrawingContext drawingContext)
        {
            var secondsWidth = ActualWidth / ScaleX;

            var dashes = CreateFormattedText("...");
            double lastDrawn = double.NaN;
            var sorted = Markers.OrderBy((m) => m.StartTime);
            foreach (var m in sorted.Reverse())
            {
                var x = m.StartTime.TotalSeconds * secondsWidth;
                var text = CreateFormattedText(m.Comments);
                if (!double.IsNaN(lastDrawn))
                    text.MaxTextWidth = Math.Max(0, lastDrawn - x);
                else
                    text.MaxTextWidth = 0;
                // With the 16 unit line height set in CreateFormattedText, a 20 unit limit leaves
                // room for one line.
                text.MaxTextHeight = 20;

                if (double.IsNaN(lastDrawn) || dashes.Width < text.MaxTextWidth)
                    drawingContext.DrawText(text, new Point(x + 5, 3));
                lastDrawn = x;
            }
        }

        /// <summary>
        /// Shows the hovered value to one decimal in µV, centred on the point's NonOffsetX and 10
        /// px above its Y, and clamped to 2 px from the top and bottom edges.
        /// </summary>
        private void DrawHoverPoint(DrawingContext drawingContext)
        {
            if (HoverPoint == null) return;

            var height = (int)ActualHeight;

            var point = HoverPoint.Value;

            var formattedText = CreateFormattedText(point.Value.ToString("0.0") + " µV");

            var th = formattedText.Height;
            var tw = formattedText.Width;

            // The casts to int snap the box and the text to whole pixels.
            var x = (int)(point.NonOffsetX - tw / 2);

            var y = (int)(point.Y - th - 10);
            y = (int)MathHelper.Clamp(y, 2, height - th - 2);

            drawingContext.DrawRectangle(bgBrush, null, new Rect(x - 2, y, tw + 4, th));
            drawingContext.DrawText(formattedText, new Point(x, y));
        }

        private void UpdateRenderTransform()
        {
            // Shifts everything left by Offset time units converted to pixels; at 10 px per unit,
            // an Offset of 5 moves the captions 50 px left.
            RenderTransform = new TranslateTransform(-(ActualWidth / ScaleX) * Offset, 0);
        }

        /// <summary>
        /// Handles in-place list changes, and only requests a redraw.
        /// </summary>
        private void CollectionChangedCallback(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Moves the subscription from the old list to the new one, so edits to the current list
        /// redraw and the old list no longer holds a handler on this element. Lists that raise no
        /// change notifications redraw only when the property itself is replaced.
        /// </summary>
        private static void CollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var graph = (GraphCaptions)d;

            var oldCollection = e.OldValue as INotifyCollectionChanged;
            var newCollection = e.NewValue as INotifyCollectionChanged;

            if (oldCollection != null)
                oldCollection.CollectionChanged -= graph.CollectionChangedCallback;

            if (newCollection != null)
                newCollection.CollectionChanged += graph.CollectionChangedCallback;

            graph.InvalidateVisual();
        }

        /// <summary>
        /// ScaleX also uses this callback, and it changes the pixels per time unit, so the
        /// transform is refreshed along with the redraw.
        /// </summary>
        private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var graph = (GraphCaptions)d;
            graph.InvalidateVisual();
            graph.UpdateRenderTransform();
        }

        private static void OffsetChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var graph = (GraphCaptions)d;
            graph.UpdateRenderTransform();
        }

        /// <summary>
        /// Example: rate 35 and width 200 give the two lines "Rate: 35 Hz" and "Width: 200 µS".
        /// Types that are not biphasic add ramp up and ramp down seconds, shown with at most one
        /// decimal.
        /// </summary>
        private FormattedText CreateFormattedText(StimSample s)
        {
            var text = this.RateText + ": " + s.Rate + " Hz" + "\r\n" +
                       this.WidthText + ": " + s.Width + " µS";

            if (s.Type != StimType.BIPHASIC && s.Type != StimType.BIPHASIC_CC)
            {
                text += "\r\n" + this.RampUpText + ": " + s.RampUp.ToString("0.#") + " sec" + "\r\n" +
                        this.RampDownText + ": " + s.RampDown.ToString("0.#") + " sec";
            }

            return CreateFormattedText(text);
        }

        /// <summary>
        /// Uses the caption font at 12 units with a fixed 16 unit line height, so multi-line
        /// settings boxes have even spacing.
        /// </summary>
        private FormattedText CreateFormattedText(string text)
        {
            FormattedText ret = null;
            if (!cache.TryGetValue(text, out ret))
            {
                var typeface = new Typeface(SystemFonts.CaptionFontFamily, SystemFonts.CaptionFontStyle,
                    SystemFonts.CaptionFontWeight, FontStretches.Normal);
                ret = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, 12, Brushes.Black, 1.0);
                ret.LineHeight = 16;
                cache.Add(text, ret);
            }
            return ret;
        }

        /// <summary>
        /// 14 unit Arial for the current level labels.
        /// </summary>
        private FormattedText CreateFormattedTextLarge(string text)
        {
            FormattedText ret = null;
            if (!cacheLarge.TryGetValue(text, out ret))
            {
                var typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);
                ret = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, 14, Brushes.Black, 1.0);
                cacheLarge.Add(text, ret);
            }
            return ret;
        }

        /// <summary>
        /// Removes the bindings on all four channel properties; they fall back to their null
        /// default, so DrawStimValues draws nothing.
        /// </summary>
        public void ClearStim()
        {
            foreach (var property in StimProperties)
                BindingOperations.ClearBinding(this, property);
        }

        /// <summary>
        /// Binds the first stimCount channel properties to the data context properties Stim1 to
        /// StimN and clears the rest; the loop bound of 4 matches StimProperties. Example:
        /// stimCount 2 binds Stim1 and Stim2 and clears Stim3 and Stim4.
        /// </summary>
        public void SetupStim(int stimCount)
        {
            var props = StimProperties;
            for (var i = 0; i < 4; i++)
            {
                if (i < stimCount)
                    SetBinding(props[i], new Binding("Stim" + (i + 1)));
                else
                    BindingOperations.ClearBinding(this, props[i]);
            }
        }

        /// <summary>
        /// Spreads the channels over two graphs in turn: channels 1 and 3 go to graph1's Stim1 and
        /// Stim2, and channels 2 and 4 to graph2's. Bindings are only added, so any left from an
        /// earlier call stay until ClearStim removes them.
        /// </summary>
        public static void SetupStim(GraphCaptions graph1, GraphCaptions graph2, int stimCount)
        {
            if (stimCount > 0) graph1.SetBinding(Stim1Property, new Binding("Stim1"));
            if (stimCount > 1) graph2.SetBinding(Stim1Property, new Binding("Stim2"));
            if (stimCount > 2) graph1.SetBinding(Stim2Property, new Binding("Stim3"));
            if (stimCount > 3) graph2.SetBinding(Stim2Property, new Binding("Stim4"));
        }
    }
}
