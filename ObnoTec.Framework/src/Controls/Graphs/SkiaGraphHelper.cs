/*
 * The SkiaSharp counterpart of GLDXHelper: builds SkiaSharpGraph's geometry (lines, fills, work
 * and rest lines, stimulation, markers, thresholds) in pixels with y growing downwards, relative to
 * the offset the buffers were built at; and draws the captions that GraphCaptions, StimCaptions and
 * GraphIndicators draw over the other engines (those WPF overlays are hidden under SkiaSharp).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Localization;
using ObnoTec.Models;
using SkiaSharp;

namespace ObnoTec.Controls.Graphs
{
    /// <summary>
    /// Holds no state of its own: the geometry methods append to lists and SkiaPathBuffers that the
    /// caller owns, and the caption methods draw straight onto a canvas and dispose every paint
    /// they create.
    /// </summary>
    internal static class SkiaGraphHelper
    {
        /// <summary>
        /// The unchecked cast is needed because this literal is above int.MaxValue; the 0x55
        /// background literals fit in an int without it and differ from their foregrounds only in
        /// the top byte.
        /// </summary>
        private static readonly SKColor MarkerColor = unchecked((int)0xFFFFA500).ToSKColor();
        private static readonly SKColor MarkerBackground = 0x55FFA500.ToSKColor();
        private static readonly SKColor ArtifactColor = unchecked((int)0xFFA5A5A5).ToSKColor();
        private static readonly SKColor ArtifactBackground = 0x55A5A5A5.ToSKColor();
        /// <summary>
        /// Alpha 68 of 255; DrawStim lays this over the full height of every stimulated span of the
        /// first channel.
        /// </summary>
        private static readonly SKColor StimBackground = new SKColor(107, 144, 109, 68);
        /// <summary>
        /// Alpha 200; used behind the DrawStimParams boxes and the DrawHoverPoint label.
        /// </summary>
        private static readonly SKColor CaptionBackground = new SKColor(255, 255, 255, 200);

        /// <summary>
        /// Turns a line of samples into stroke paths (and fill paths down to the bottom when filled),
        /// one per run of samples of one colour. With dots, each drawn sample is recorded in
        /// graphPoints for hover and, when the graph shows hover dots, marked in dotsBuffer.
        /// </summary>
        public static void BuildLineGeometry(GraphBaseControl graph, IList<Sample> points, SKColor workColor, SKColor restColor, SKColor regaColor,
            float thickness, bool filled, bool dots, ref bool drawnToEnd, List<GraphPoint> graphPoints,
            List<SkiaFillSegment> fills, List<SkiaStrokeSegment> strokes, SkiaPathBuffer dotsBuffer, double currentOffset, bool isTemplate)
        {
            if (points == null || points.Count == 0) return;

            // Pixels per second and per value unit, e.g. a width of 800 with ScaleX 10 gives sx =
            // 80, so a sample 2.5 s after the offset lands at x = 200.
            var w = (float)graph.ActualWidth;
            var h = (float)graph.ActualHeight;
            var sx = (float)(w / graph.ScaleX);
            var sy = (float)(h / graph.ScaleY);
            var offset = (float)currentOffset;
            var hover = graph.HoverPoint;

            // SampleHelper returns one sample beyond each edge (thickness included), so segments
            // that cross the left or right edge are still drawn.
            var start = SampleHelper.FindFirst(sx, offset, thickness, points);
            var last = SampleHelper.FindLast(w, sx, offset, thickness, points);
            // This only ever clears the flag; the caller's value stays true only if the last
            // visible sample is the final one.
            if (last != points.Count - 1) drawnToEnd = false;

            SKPath stroke = null, fill = null;
            var color = SKColors.Transparent;
            float lastX = 0;

            // Hands the open run to the output lists, which then own the paths, or disposes them
            // when there is no list; the fill is closed down to the bottom under the run's last x
            // so it forms a polygon under the line.
            void Flush()
            {
                if (stroke != null)
                {
                    if (strokes != null) strokes.Add(new SkiaStrokeSegment(stroke, color, thickness));
                    else stroke.Dispose();
                }
                if (fill != null)
                {
                    fill.LineTo(lastX, h);
                    fill.Close();
                    if (fills != null) fills.Add(new SkiaFillSegment(fill, color.WithAlpha(100)));
                    else fill.Dispose();
                }
                // Clearing both makes the next drawn segment open new paths.
                stroke = fill = null;
            }

            // Each pass draws the segment p0 to p1; when start equals last, nothing is drawn.
            for (int i = start + 1; i <= last; i++)
            {
                var p0 = points[i - 1];
                var p1 = points[i];
                // The break is decided by p0 alone: the open run is flushed and the gap is not
                // bridged, so the next drawn segment starts new paths.
                if ((p0.Type & SampleType.NonRecording) == SampleType.NonRecording)
                {
                    Flush();
                    continue;
                }

                // The colour comes from p0's type, so a segment takes the colour of the sample it
                // starts at; templates always use workColor.
                var c = isTemplate ? workColor : GLDXHelper.GetColor(p0.Type, regaColor.ToArgb(), workColor.ToArgb(), restColor.ToArgb()).ToSKColor();
                // Y is flipped: value 0 sits at the bottom (h) and ScaleY at the top, e.g. h 400,
                // ScaleY 100, value 25 gives y = 300.
                var a = new SKPoint(sx * ((float)p0.Time - offset), h - sy * (float)p0.Value);
                var b = new SKPoint(sx * ((float)p1.Time - offset), h - sy * (float)p1.Value);

                // A new run starts at a, which is where the previous run ended, so runs of
                // different colours join without a gap.
                if (stroke == null || c != color)
                {
                    Flush();
                    color = c;
                    stroke = new SKPath();
                    stroke.MoveTo(a);
                    // The fill starts at the bottom under a and rises to a, so it follows the
                    // stroke from there.
                    if (filled)
                    {
                        fill = new SKPath();
                        fill.MoveTo(a.X, h);
                        fill.LineTo(a);
                    }
                }
                stroke.LineTo(b);
                fill?.LineTo(b);
                // Kept for Flush, which closes the fill down to the bottom at this x.
                lastX = b.X;

                if (dots)
                {
                    // Records the segment's start point; NonOffsetX is the time in pixels without
                    // the offset subtracted.
                    var graphPoint = new GraphPoint { X = a.X, Y = a.Y, Value = (float)p0.Value, NonOffsetX = (float)p0.Time * sx };
                    graphPoints.Add(graphPoint);
                    if (dotsBuffer != null && graph.EnableHoverDots)
                    {
                        // Compared by exact equality of X, Y and Value; the matching dot is drawn
                        // at size 10 instead of 6.
                        bool isHover = hover != null && hover.Value.X == graphPoint.X && hover.Value.Y == graphPoint.Y && hover.Value.Value == graphPoint.Value;
                        dotsBuffer.AddPoint(a, SKColors.White, isHover ? 10 : 6);
                    }
                }
            }
            // Emits the last open run, which no colour change or gap has flushed.
            Flush();
        }

        /// <summary>
        /// A black bar for each work/rest change, from y (below the marker headers) to the bottom.
        /// </summary>
        public static void DrawWorkRestLines(GraphBaseControl graph, SkiaPathBuffer buffer, IList<Sample> points, float y, ref bool drawnToEnd)
        {
            if (points == null || points.Count == 0) return;

            // Half a second in pixels, capped at 2, e.g. width 800 with ScaleX 400 gives sx 2 and
            // a width of 1, while ScaleX 100 gives 4, capped to 2.
            var width = (float)Math.Min(2, 0.5 * graph.ActualWidth / graph.ScaleX);
            // Lets a bar that starts just past the right edge still be drawn.
            var wc = (float)graph.ActualWidth + width;
            var h = (float)graph.ActualHeight;
            var sx = (float)(graph.ActualWidth / graph.ScaleX);
            var offset = (float)graph.Offset;

            foreach (var point in points)
            {
                var x = ((float)point.Time - offset) * sx;
                // The points are taken as time-ordered: the first one beyond the right edge ends
                // the loop and clears drawnToEnd.
                if (x > wc)
                {
                    drawnToEnd = false;
                    return;
                }
                // Bars wholly left of the view are skipped; each bar is centred on x and reaches
                // one pixel past the bottom.
                if (x > -width)
                    buffer.AddRectangle(x - width / 2, y, width, h - y + 1, SKColors.Black);
            }
        }

        /// <summary>
        /// The stimulation level of one channel as steps in its band (bands stack from the bottom),
        /// with an outline; the first channel also shades the stimulated time over the full height.
        /// </summary>
        public static void DrawStim(GraphBaseControl graph, SkiaPathBuffer bgBuffer, SkiaPathBuffer buffer, SkiaPathBuffer outlineBuffer, IList<Sample> points,
            int number, int count, double maxX, int index, SKColor color, double currentOffset, ref bool drawnToEnd)
        {
            if (points == null || points.Count == 0) return;

            var w = (float)graph.ActualWidth;
            var h = (float)graph.ActualHeight;
            var sx = (float)(w / graph.ScaleX);
            var offset = (float)currentOffset;
            // The height below the top padding is split equally, e.g. h 420, padding 20 and count
            // 2 give 200-pixel bands, with baseY 420 for number 0 and 220 for number 1.
            var sectionHeight = (h - (float)Constants.GraphsTopPadding) / count;
            // Maps GraphsMaxStim to the full band height.
            var ssy = sectionHeight / (float)Constants.GraphsMaxStim;
            var baseY = h - number * sectionHeight;
            const float lineWidth = 2f, half = lineWidth / 2;
            var lastY = 0f;

            // The loop stops at the first sample after the offset, so p0 = points[i - 1] is the
            // last sample at or before the left edge; if there is none, only the last sample's
            // step is drawn.
            int i = 1;
            for (; i < points.Count; i++)
            {
                if (points[i].Time > offset) break;
            }

            // Runs one past the end: the last sample's step reaches maxX, with a level-0 sample
            // standing for the next level.
            for (; i <= points.Count; i++)
            {
                var p0 = points[i - 1];
                var p1 = i < points.Count ? points[i] : new Sample(maxX, 0, SampleType.Unknown);
                // Skipped steps leave lastY unchanged.
                if (p0.Type.HasFlag(SampleType.NonRecording)) continue;

                var value0 = (float)p0.Value * ssy;
                var value1 = (float)p1.Value * ssy;
                var x1 = sx * ((float)p0.Time - offset);
                var x2 = sx * ((float)p1.Time - offset);
                // Stops at the first step that starts past the right edge.
                if (x1 - half > w)
                {
                    drawnToEnd = false;
                    break;
                }

                buffer.AddRectangle(x1, baseY - value0, x2 - x1, value0, color);
                // Only the first channel shades the background, from one pixel above the top to
                // one below the bottom.
                if (index == 0)
                    bgBuffer.AddRectangle(x1, -1, x2 - x1, h + 2, StimBackground);

                // A zero lastY (first step, or a previous level of 0) draws the rising left edge;
                // otherwise the previous step's closing vertical already covers it.
                if (lastY == 0)
                    outlineBuffer.AddRectangle(x1 - half, baseY - value0 - half, lineWidth, value0 + lineWidth, color);
                outlineBuffer.AddRectangle(x1 - half, baseY - half, x2 - x1 + lineWidth, lineWidth, color);
                outlineBuffer.AddRectangle(x1 - half, baseY - value0 - half, x2 - x1 + lineWidth, lineWidth, color);
                // A vertical at x2 spanning from value0 to value1 joins this step to the next one.
                outlineBuffer.AddRectangle(x2 - half, baseY - Math.Max(value0, value1) - half, lineWidth, Math.Abs(value0 - value1) + lineWidth, color);
                lastY = value1;
            }
        }

        /// <summary>
        /// Markers (and the one being added, between start and end in seconds) as a shaded band with
        /// edge lines and, with headers, a filled header at the top; artifacts are grey.
        /// </summary>
        public static void DrawMarkers(GraphBaseControl graph, SkiaPathBuffer buffer, IList<GraphMarker> markers, double markerStart, double markerEnd,
            GraphMarkerType markerType, double currentOffset)
        {
            var w = (float)graph.ActualWidth;
            var h = (float)graph.ActualHeight;
            var sx = (float)(w / graph.ScaleX);
            var offset = (float)currentOffset;
            var header = graph.MarkerHeaders;

            // Converts seconds to x with the same sx and offset as the other geometry.
            void Add(double from, double to, GraphMarkerType type)
            {
                var x1 = (float)(from - offset) * sx;
                var x2 = (float)(to - offset) * sx;
                var fg = type == GraphMarkerType.Artifact ? ArtifactColor : MarkerColor;
                var bg = type == GraphMarkerType.Artifact ? ArtifactBackground : MarkerBackground;
                // The header strip of GraphsMarkerHeight pixels is added before the shaded band.
                if (header)
                    buffer.AddRectangle(x1, 0, x2 - x1, (float)Constants.GraphsMarkerHeight, fg);
                buffer.AddRectangle(x1, 0, x2 - x1, h + 1, bg);
                // Edge lines are 2 pixels wide, centred on each edge, and run one pixel past the
                // top and bottom.
                buffer.AddRectangle(x1 - 1, -1, 2, h + 2, fg);
                buffer.AddRectangle(x2 - 1, -1, 2, h + 2, fg);
            }

            // Stored markers are skipped when ShowMarkers is off, but the one being added is still
            // drawn.
            if (graph.ShowMarkers && markers != null)
            {
                foreach (var marker in markers)
                    Add(marker.StartTime.TotalSeconds, marker.EndTime.TotalSeconds, marker.Type);
            }

            // A negative start or end means no marker is being added; Min and Max give a positive
            // width when the drag ends left of where it began.
            if (markerStart >= 0 && markerEnd >= 0)
                Add(Math.Min(markerStart, markerEnd), Math.Max(markerStart, markerEnd), markerType);
        }

        /// <summary>
        /// The threshold as a step line: level until the next sample's time, then up or down.
        /// </summary>
        public static void DrawThreshold(GraphBaseControl graph, SkiaPathBuffer buffer, IList<Sample> points, SKColor color, float thickness, ref bool drawnToEnd, double currentOffset)
        {
            if (points == null || points.Count == 0) return;

            // The right limit is extended by thickness so a step that starts just past the edge
            // still counts as visible.
            var w = (float)graph.ActualWidth + thickness;
            var h = (float)graph.ActualHeight;
            var sx = (float)(graph.ActualWidth / graph.ScaleX);
            var sy = (float)(h / graph.ScaleY);
            var offset = (float)currentOffset;
            var half = thickness / 2;

            // Stops at the first sample right of the left edge, so p0 is the last sample at or
            // left of it.
            int i = 1;
            for (; i < points.Count; i++)
            {
                if (sx * ((float)points[i].Time - offset) > 0) break;
            }

            for (; i <= points.Count; i++)
            {
                var p0 = points[i - 1];
                var x1 = sx * ((float)p0.Time - offset);
                // The last sample's level runs to the right edge.
                var x2 = i < points.Count ? sx * ((float)points[i].Time - offset) : w;
                var y1 = h - sy * (float)p0.Value;
                if (x1 > w)
                {
                    drawnToEnd = false;
                    break;
                }
                // The horizontal is widened by half a thickness at each end, so it overlaps the
                // verticals at the corners.
                buffer.AddRectangle(x1 - half, y1 - half, x2 - x1 + thickness, thickness, color);
                if (i < points.Count)
                {
                    var y2 = h - sy * (float)points[i].Value;
                    // The vertical at x2 covers the jump from y1 to y2.
                    buffer.AddRectangle(x2 - half, Math.Min(y1, y2) - half, thickness, Math.Abs(y2 - y1) + thickness, color);
                }
            }
        }

        private static SKPaint CreateTextPaint(float size)
        {
            return new SKPaint { Color = SKColors.Black, TextSize = size, IsAntialias = true, Typeface = SKTypeface.Default };
        }

        /// <summary>
        /// Uses the control's own Offset, so captions follow its current scroll position.
        /// </summary>
        private static float ToX(GraphBaseControl graph, double time)
        {
            return (float)((time - graph.Offset) * graph.ActualWidth / graph.ScaleX);
        }

        /// <summary>
        /// Each marker's first comment line in its header, cut off at the next marker.
        /// </summary>
        public static void DrawMarkerHeaders(SKCanvas canvas, GraphBaseControl graph)
        {
            var markers = graph.Markers;
            if (!graph.ShowMarkers || !graph.MarkerHeaders || markers == null || markers.Count == 0) return;

            using (var paint = CreateTextPaint(12))
            {
                float right = float.NaN;
                // Descending start order lets each marker see the x of the one to its right; the
                // rightmost has right = NaN and is not cut.
                foreach (var marker in markers.OrderByDescending(m => m.StartTime))
                {
                    var x = ToX(graph, marker.StartTime.TotalSeconds);
                    // Null comments become an empty string, whose only line is empty and is not
                    // drawn.
                    var text = (marker.Comments ?? "").Split('\r', '\n')[0];
                    if (!float.IsNaN(right))
                    {
                        // The text starts 5 px after x, so it gets the room up to the next marker
                        // minus 5, e.g. markers at x 100 and 160 leave 55 px, and BreakText gives
                        // how many characters fit in it.
                        var count = (int)paint.BreakText(text, Math.Max(0, right - x - 5));
                        text = text.Substring(0, count);
                    }
                    if (text.Length > 0)
                        canvas.DrawText(text, x + 5, 15, paint);
                    // Updated even when nothing was drawn, so each marker's cut is set by the
                    // marker right after it.
                    right = x;
                }
            }
        }

        /// <summary>
        /// "Work"/"Rest" (or their letters, or Start/End) at each work/rest change, as room allows.
        /// </summary>
        public static void DrawWorkRestLabels(SKCanvas canvas, GraphBaseControl graph, IList<Sample> points, float top)
        {
            if (points == null || points.Count == 0) return;

            using (var paint = CreateTextPaint(12))
            {
                // The right end of the last drawn text; -1000 lets the first label always pass the
                // left test.
                double lastDrawn = -1000;
                for (int i = 0; i < points.Count; i++)
                {
                    var sample = points[i];
                    // Only samples that carry every StartStop flag get a label.
                    if ((sample.Type & SampleType.StartStop) != SampleType.StartStop) continue;

                    var x = ToX(graph, sample.Time);
                    var isWork = (sample.Type & SampleType.Work) == SampleType.Work;
                    var label = Translate.String(isWork ? "Work" : "Rest");
                    var letter = Translate.String(isWork ? "WorkLetter" : "RestLetter");
                    // Exact End, EndFinish and Start types replace both the label and the letter.
                    if (sample.Type == SampleType.End) label = letter = Translate.String("End");
                    else if (sample.Type == SampleType.EndFinish) label = letter = Translate.String("EndFinish");
                    else if (sample.Type == SampleType.Start) label = letter = Translate.String("Start");

                    // The left edge of the next sample's centred letter; the last sample has no
                    // limit on the right.
                    double next = double.MaxValue;
                    if (i < points.Count - 1)
                    {
                        var nextLetter = Translate.String((points[i + 1].Type & SampleType.Work) == SampleType.Work ? "WorkLetter" : "RestLetter");
                        next = ToX(graph, points[i + 1].Time) - paint.MeasureText(nextLetter) / 2;
                    }

                    var half = paint.MeasureText(label) / 2;
                    var halfLetter = paint.MeasureText(letter) / 2;
                    // The full label is used if it clears the previous text and the next letter;
                    // otherwise the letter is tried, e.g. a 30 px label at x 100 needs lastDrawn
                    // below 85 and next above 115.
                    if (lastDrawn < x - half && next > x + half)
                    {
                        canvas.DrawText(label, x - half, top + 12, paint);
                        lastDrawn = x + half;
                    }
                    else
                    {
                        if (lastDrawn < x - halfLetter && next > x + halfLetter)
                            canvas.DrawText(letter, x - halfLetter, top + 12, paint);
                        // Advances even when the letter is not drawn, so later labels keep clear
                        // of this spot.
                        lastDrawn = x + halfLetter;
                    }
                }
            }
        }

        /// <summary>
        /// A box with rate, width and (for ramped types) ramp times at each stimulation setting.
        /// </summary>
        public static void DrawStimParams(SKCanvas canvas, GraphBaseControl graph, IList<StimSample> stimParams, float top)
        {
            if (stimParams == null || stimParams.Count == 0) return;

            using (var paint = CreateTextPaint(12))
            using (var background = new SKPaint { Color = CaptionBackground, Style = SKPaintStyle.Fill })
            {
                foreach (var sample in stimParams)
                {
                    // Emg settings get no box.
                    if (sample.Type == StimType.Emg) continue;

                    var lines = new List<string>
                    {
                        Translate.String("Rate") + ": " + sample.Rate + " Hz",
                        Translate.String("Width") + ": " + sample.Width + " µS"
                    };
                    // Ramp times are shown only for types other than the two biphasic ones.
                    if (sample.Type != StimType.BIPHASIC && sample.Type != StimType.BIPHASIC_CC)
                    {
                        lines.Add(Translate.String("RampUp") + ": " + sample.RampUp.ToString("0.#") + " sec");
                        lines.Add(Translate.String("RampDown") + ": " + sample.RampDown.ToString("0.#") + " sec");
                    }

                    var x = ToX(graph, sample.Time);
                    // The box is the widest line plus 3 px on each side, with 16 px per line and
                    // each baseline 12 px into its row.
                    var width = lines.Max(l => paint.MeasureText(l));
                    canvas.DrawRect(x, top, width + 6, lines.Count * 16, background);
                    for (int i = 0; i < lines.Count; i++)
                        canvas.DrawText(lines[i], x + 3, top + 12 + i * 16, paint);
                }
            }
        }

        /// <summary>
        /// At each Param sample of a stimulation channel, the current held longest since the last
        /// label, in mA, placed in the channel's band by the peak level.
        /// </summary>
        public static void DrawStimValues(SKCanvas canvas, GraphBaseControl graph)
        {
            // Up to four channels from GetStim; null ones are dropped, so band positions count
            // only the channels present.
            var stims = Enumerable.Range(0, 4).Select(graph.GetStim).Where(s => s != null).ToList();
            if (stims.Count == 0) return;

            var height = graph.ActualHeight;
            // The same band height as DrawStim uses.
            var stimHeight = (height - Constants.GraphsTopPadding) / stims.Count;

            using (var paint = CreateTextPaint(14))
            {
                var textHeight = paint.FontSpacing;
                for (int s = 0; s < stims.Count; s++)
                {
                    // How long each level was held since the last label.
                    var durations = new Dictionary<double, double>();
                    double lastStim = 0, lastTime = 0, max = 0, lastDrawn = -1000;
                    foreach (var sample in stims[s])
                    {
                        // Adds the time from the previous sample to this one to the previous
                        // level's total; level 0 is not counted, e.g. 5 mA for 2 s then 8 mA for 1
                        // s makes 5 mA the longest.
                        if (lastStim != 0)
                            durations[lastStim] = (durations.TryGetValue(lastStim, out var d) ? d : 0) + sample.Time - lastTime;
                        max = Math.Max(max, sample.Value);

                        // A Param sample with no nonzero level held since the last label draws
                        // nothing.
                        if ((sample.Type & SampleType.Param) == SampleType.Param && durations.Count > 0)
                        {
                            var longest = durations.OrderByDescending(p => p.Value).First().Key;
                            var text = longest + " mA";
                            // Right-aligned so the text ends 5 px left of the sample.
                            var x = ToX(graph, sample.Time) - paint.MeasureText(text) - 5;
                            // Sits one text height and 5 px above the peak level within band s,
                            // counted up from the bottom, then clamped to stay inside the control.
                            var y = height - textHeight - 5 - stimHeight * (s + max / Constants.GraphsMaxStim);
                            y = MathHelper.Clamp(y, 5, height - textHeight - 5);
                            // A label that would overlap the previous one is skipped.
                            if (lastDrawn < x)
                            {
                                canvas.DrawText(text, x, (float)y + textHeight, paint);
                                lastDrawn = x + paint.MeasureText(text);
                            }
                            // Peak and durations restart for the next interval whether or not the
                            // label was drawn.
                            max = 0;
                            durations.Clear();
                        }
                        lastTime = sample.Time;
                        lastStim = sample.Value;
                    }
                }
            }
        }

        /// <summary>
        /// The hovered value in µV above the hovered point.
        /// </summary>
        public static void DrawHoverPoint(SKCanvas canvas, GraphBaseControl graph)
        {
            var hover = graph.HoverPoint;
            if (hover == null) return;

            using (var paint = CreateTextPaint(12))
            using (var background = new SKPaint { Color = CaptionBackground, Style = SKPaintStyle.Fill })
            {
                var text = hover.Value.Value.ToString("0.0") + " µV";
                var width = paint.MeasureText(text);
                var height = paint.FontSpacing;
                // Centred over the point and 10 px above it, kept 2 px inside the top and bottom.
                var x = hover.Value.X - width / 2;
                var y = MathHelper.Clamp(hover.Value.Y - height - 10, 2, (float)graph.ActualHeight - height - 2);
                canvas.DrawRect(x - 2, y, width + 4, height, background);
                // The baseline sits TextSize below the top of the box.
                canvas.DrawText(text, x, y + paint.TextSize, paint);
            }
        }

        /// <summary>
        /// Each indicator as a dashed line at its value, with a comment box at the left end and a
        /// delete box at the right end (the areas GraphBaseControl's mouse handling hits).
        /// </summary>
        public static void DrawIndicators(SKCanvas canvas, GraphBaseControl graph)
        {
            var indicators = graph.Indicators;
            if (indicators == null || indicators.Count == 0) return;

            var w = (float)graph.ActualWidth;
            // Each end has a square box of IndicatorBoxWidth pixels, with the dashed line running
            // between the two boxes.
            var box = (float)GraphBaseControl.IndicatorBoxWidth;
            using (var line = new SKPaint { Color = SKColors.DimGray, StrokeWidth = 2, Style = SKPaintStyle.Stroke, PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0) })
            using (var fill = new SKPaint { Color = SKColors.DimGray, Style = SKPaintStyle.Fill })
            using (var text = CreateTextPaint(12))
            using (var mark = CreateTextPaint(12))
            {
                mark.Color = SKColors.White;
                foreach (var indicator in indicators)
                {
                    var y = (float)graph.GetIndicatorY(indicator);
                    canvas.DrawLine(box, y, w - box, y, line);
                    // Both boxes are centred vertically on the line.
                    canvas.DrawRect(0, y - box / 2, box, box, fill);
                    canvas.DrawText("…", 3, y + 4, mark);
                    canvas.DrawRect(w - box, y - box / 2, box, box, fill);
                    canvas.DrawText("×", w - box + 4, y + 4, mark);
                    // The comment goes just above the line, 4 px after the left box.
                    if (!string.IsNullOrEmpty(indicator.Comments))
                        canvas.DrawText(indicator.Comments, box + 4, y - 4, text);
                }
            }
        }
    }
}
