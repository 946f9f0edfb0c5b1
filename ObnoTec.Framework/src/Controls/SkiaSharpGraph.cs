/*
 * Draws up to four signal channels, two templates, stimulation bands, thresholds, work/rest lines
 * and markers with SkiaSharp on each paint callback. Geometry is built into cached paths and
 * segment lists, then replayed under a shared lock on each render. Property and collection changes
 * only set dirty flags. The next render uses those flags to choose between a full rebuild and a
 * stimulation-only rebuild. Geometry is built at the offset stored in currentOffset, so scrolling
 * between rebuilds is drawn as a horizontal translation instead of rebuilding paths. Header,
 * label, stimulation-value and hover overlays are drawn afterwards in untransformed canvas
 * coordinates.
 */
using ObnoTec.Controls.Graphs;
using SkiaSharp;
using ObnoTec.Controls.Skia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Pairs one filled path with its colour; it owns the path and disposes it.
    /// </summary>
    internal sealed class SkiaFillSegment : IDisposable
    {
        public SkiaFillSegment(SKPath path, SKColor color)
        {
            Path = path;
            Color = color;
        }

        public SKPath Path { get; }
        public SKColor Color { get; }

        public void Dispose()
        {
            Path?.Dispose();
        }
    }

    /// <summary>
    /// Pairs one stroked path with its colour and width; it owns the path and disposes it.
    /// </summary>
    internal sealed class SkiaStrokeSegment : IDisposable
    {
        public SkiaStrokeSegment(SKPath path, SKColor color, float strokeWidth)
        {
            Path = path;
            Color = color;
            StrokeWidth = strokeWidth;
        }

        public SKPath Path { get; }
        public SKColor Color { get; }
        public float StrokeWidth { get; }

        public void Dispose()
        {
            Path?.Dispose();
        }
    }
    /// <summary>
    /// An EMG graph control using SkiaSharp for rendering.
    /// </summary>
    public class SkiaSharpGraph : SkiaSharpGraphBase
    {
        /// <summary>
        /// Cached pattern shader per stimulation slot, rebuilt by GetStimShader when the colour
        /// recorded in stimShaderColors no longer matches.
        /// </summary>
        private SKShader[] stimShaders = new SKShader[4];
        private System.Drawing.Color[] stimShaderColors = new System.Drawing.Color[4];
        /// <summary>
        /// Held for the whole rebuild-and-draw sequence in the render handler, so geometry lists
        /// are not replaced while they are being drawn.
        /// </summary>
        private readonly object bufferLock = new object();

        SKMatrix worldMatrix;
        private bool drawnToEnd = false;
        /// <summary>
        /// Offset value the cached geometry was built at; the render handler translates by the
        /// difference between Offset and this value.
        /// </summary>
        private double currentOffset = 0.0;
        /// <summary>
        /// Starts true so the first render without a full rebuild still builds the stimulation
        /// buffers.
        /// </summary>
        private bool stimChanged = true;
        private bool colorsChanged = false;
        private bool markersChanged = false;
        private bool thresholdChanged = false;
        public double LastRenderTime { get; private set; }
        // Vertex buffers (pre-transform position data)
        private readonly List<SkiaFillSegment>[] channelFillSegments = new List<SkiaFillSegment>[4];
        /// <summary>
        /// Per-channel stroke segments, filled by BuildLineGeometry and disposed by
        /// ClearAllChannelSegments before each rebuild.
        /// </summary>
        private readonly List<SkiaStrokeSegment>[] channelStrokeSegments = new List<SkiaStrokeSegment>[4];
        private readonly List<SkiaStrokeSegment>[] templateStrokeSegments = new List<SkiaStrokeSegment>[2];
        private SkiaPathBuffer bgBuffer = new SkiaPathBuffer();     // background grid
        private SkiaPathBuffer stimOutlineBuffer = new SkiaPathBuffer();  // stimulation outlines
        private SkiaPathBuffer fillBuffer = new SkiaPathBuffer();   // fill area under peaks
        private SkiaPathBuffer emgBuffer = new SkiaPathBuffer();    // continuous line
        private SkiaPathBuffer thresholdBuffer = new SkiaPathBuffer(); // threshold lines
        private SkiaPathBuffer workRestBuffer = new SkiaPathBuffer(); // work/rest lines
        private SkiaPathBuffer markersBuffer = new SkiaPathBuffer(); // marker lines
        private SkiaPathBuffer[] stimBuffers = new SkiaPathBuffer[4];


        // Paints
        SKPaint bgPaint = new SKPaint { Style = SKPaintStyle.Fill };
        SKPaint fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = SKColors.White };
        SKPaint emgPaint = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = SKColors.White };
        SKPaint thresholdPaint = new SKPaint { Style = SKPaintStyle.Fill };
        SKPaint workRestPaint = new SKPaint { Style = SKPaintStyle.Fill };
        SKPaint markersPaint = new SKPaint { Style = SKPaintStyle.Fill };
        SKPaint stimOutlinePaint = new SKPaint { Style = SKPaintStyle.Fill };
        SKPaint[] stimPaints = new SKPaint[4];
        SKPaint dotPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };

        public SkiaSharpGraph()
        {
            // Event handlers are attached only outside the designer, so no rendering or resource
            // handling happens at design time.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += SkiaSharpGraph_Loaded;
                Unloaded += SkiaSharpGraph_Unloaded;
                Render += SkiaSharpGraph_Render;
                ElementDestroyed += SkiaSharpGraph_ElementDestroyed;
            }
            SnapsToDevicePixels = true;
            this.EnableHoverDots = false;

            // Initialize arrays
            for (int i = 0; i < 4; i++)
            {
                stimBuffers[i] = new SkiaPathBuffer();
                stimPaints[i] = new SKPaint { Style = SKPaintStyle.Fill };
                channelFillSegments[i] = new List<SkiaFillSegment>();
                channelStrokeSegments[i] = new List<SkiaStrokeSegment>();
            }
            // Only two template slots exist, one for each of Template1 and Template2.
            for (int i = 0; i < templateStrokeSegments.Length; i++)
            {
                templateStrokeSegments[i] = new List<SkiaStrokeSegment>();
            }

            emgPaint.StrokeJoin = SKStrokeJoin.Round;
            emgPaint.StrokeCap = SKStrokeCap.Round;
            dotPaint.Color = SKColors.White;
        }

        // Subclass-specific properties
        public double LastRebuildTimeMs { get; private set; }
        public double LastStimBuildMs { get; private set; }
        public double LastEmgBuildMs { get; private set; }
        public double LastWorkRestBuildMs { get; private set; }
        public double LastMarkersBuildMs { get; private set; }
        public double LastThresholdBuildMs { get; private set; }
        public int LastTriangleCount { get; private set; }

        private void SkiaSharpGraph_Loaded(object sender, RoutedEventArgs e)
        {
            // Goes through Initialize on each load, which matters because unloading releases
            // shaders and segments.
            this.Initialize(true);
        }

        private void SkiaSharpGraph_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloading frees the shaders and segment paths. Setting changed makes the next render
            // after a reload rebuild everything instead of drawing emptied lists.
            this.ReleaseResources();
            changed = true;
        }

        private void SkiaSharpGraph_ElementDestroyed(object sender, EventArgs e)
        {
            this.ReleaseResources();
        }

        private void SkiaSharpGraph_Render(object sender, SKPaintSurfaceEventArgs e)
        {
            Stopwatch renderWatch = Stopwatch.StartNew();

            // The canvas is cleared and drawn only when the control is visible with a positive
            // size; otherwise only the timing is recorded.
            SKCanvas canvas = e.Surface.Canvas;
            double width = this.ActualWidth;
            double height = this.ActualHeight;
            if (Visibility == Visibility.Visible && width > 0 && height > 0)
            {
                lock (bufferLock)
                {
                    // A full rebuild also rebuilds the stimulation buffers, so the
                    // stimulation-only rebuild runs only when nothing else changed.
                    if (changed)
                    {
                        RecreateVertexBuffers();
                    }
                    else if (stimChanged)
                    {
                        RecreateStimBuffer();
                    }

                    // Clear background
                    using (var clearPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill })
                        canvas.DrawRect(0, 0, (float)width, (float)height, clearPaint);

                    // Apply world transformation matrix
                    double pixelsPerUnit = width / ScaleX;
                    // If the view has scrolled since the last build, the cached geometry is
                    // shifted left by the scrolled distance in pixels. For example, width 1000 and
                    // ScaleX 10 give 100 px per unit, so an Offset 0.5 ahead of currentOffset
                    // translates by -50 px. Differences below 1e-4 are ignored.
                    double offset = Offset;
                    var transform = this.worldMatrix;
                    if (Math.Abs(offset - currentOffset) > 1e-4)
                    {
                        var trans = SKMatrix.CreateTranslation((float)-((offset - currentOffset) * pixelsPerUnit), 0);
                        transform = transform.PostConcat(trans);
                    }

                    // Draw background grid
                    canvas.Save();
                    // Everything from the grid to the markers is drawn under the scroll transform.
                    // Paint order sets layering: grid, stimulation bands and outlines, fills,
                    // channel strokes, templates, dots, thresholds, work/rest lines, then markers
                    // on top.
                    canvas.SetMatrix(transform);
                    bgBuffer.Draw(canvas, bgPaint);

                    // Draw stimulation levels
                    for (int i = 0; i < 4; i++)
                    {
                        if (!stimBuffers[i].IsEmpty)
                        {
                            // Shaders are fetched from the per-slot cache each frame, so a colour
                            // change takes effect without rebuilding the stimulation paths.
                            stimPaints[i].Shader = GetStimShader(i);
                            stimBuffers[i].Draw(canvas, stimPaints[i]);
                        }
                    }

                    stimOutlineBuffer.Draw(canvas, stimOutlinePaint);

                    // Draw fills
                    for ( int j = 0; j < channelFillSegments.Length; j++ )
                    {
                        var segments = channelFillSegments[j];
                        if (segments == null)
                        {
                            continue;
                        }
                        foreach ( var seg in segments )
                        {
                            // The one shared fill paint is recoloured per segment, so each segment
                            // keeps its own work/rest colour.
                            fillPaint.Color = seg.Color;
                            canvas.DrawPath(seg.Path, fillPaint);
                        }
                    }

                    for ( int i = 0; i < channelStrokeSegments.Length; i++ )
                    {
                        var segments = channelStrokeSegments[i];
                        if (segments == null)
                        {
                            continue;
                        }
                        foreach ( var seg in segments )
                        {
                            // The channel strokes and the template strokes share emgPaint, so
                            // colour and width are set again for every segment.
                            emgPaint.Color = seg.Color;
                            emgPaint.StrokeWidth = seg.StrokeWidth;
                            canvas.DrawPath(seg.Path, emgPaint);
                        }
                    }

                    // Draw templates with stroke
                    foreach ( var segments in templateStrokeSegments )
                    {
                        if (segments == null)
                        {
                            continue;
                        }

                        foreach ( var seg in segments )
                        {
                            emgPaint.Color = seg.Color;
                            emgPaint.StrokeWidth = seg.StrokeWidth;
                            canvas.DrawPath(seg.Path, emgPaint);
                        }
                    }

                    // The dot buffer is drawn in Difference blend mode, so dots stay visible
                    // against both the fills and the white background.
                    dotPaint.BlendMode = SKBlendMode.Difference;
                    emgBuffer.Draw(canvas, dotPaint, SKBlendMode.Difference);

                    // Draw thresholds for fill mode
                    thresholdBuffer.Draw(canvas, thresholdPaint);

                    // Draw work/rest lines
                    workRestBuffer.Draw(canvas, workRestPaint);

                    // Draw markers
                    markersBuffer.Draw(canvas, markersPaint);

                    // Restoring before the overlays keeps headers, labels and indicators fixed on
                    // screen while the graph content scrolls.
                    canvas.Restore();

                    // Draw marker headers
                    bool markersPresent = ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0;
                    SkiaGraphHelper.DrawMarkerHeaders(canvas, this);

                    // Draw work/rest labels
                    float topY = (float)(markersPresent ? Constants.GraphsMarkerHeight : 0) + 2;
                    SkiaGraphHelper.DrawWorkRestLabels(canvas, this, WorkRestLines, topY);


                    // Draw stimulation parameters
                    float topY2 = (float)(markersPresent ? Constants.GraphsMarkerHeight : 0) + 20;
                    SkiaGraphHelper.DrawStimParams(canvas, this, StimParams, topY2);

                    // Draw stimulation values
                    SkiaGraphHelper.DrawStimValues(canvas, this);

                    // Draw tracking point
                    SkiaGraphHelper.DrawHoverPoint(canvas, this);

                    // Draw indicators
                    SkiaGraphHelper.DrawIndicators(canvas, this);
                }
            }
            renderWatch.Stop();
            // Recorded on every call, including those that skipped drawing because the control was
            // hidden or had no size.
            LastRenderTime = renderWatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Disposes and nulls every cached stimulation shader, so GetStimShader recreates them on
        /// demand. It also disposes all segment paths; the path buffers and paints are left for
        /// Dispose.
        /// </summary>
        private void ReleaseResources()
        {
            for (int i = 0; i < 4; i++)
            {
                stimShaders[i]?.Dispose();
                stimShaders[i] = null;
            }
            ClearAllChannelSegments();
        }

        /// <summary>
        /// Each segment's path is disposed before the list is emptied, so clearing frees the native
        /// path memory rather than just dropping references. A null list is ignored.
        /// </summary>
        private void ClearSegments(List<SkiaFillSegment> segments)
        {
            if (segments == null)
            {
                return;
            }
            foreach ( var seg in segments )
            {
                seg.Dispose();
            }
            segments.Clear();
        }

        private void ClearSegments(List<SkiaStrokeSegment> segments)
        {
            if (segments == null)
            {
                return;
            }
            foreach ( var seg in segments )
            {
                seg.Dispose();
            }
            segments.Clear();
        }

        /// <summary>
        /// Empties the fill, stroke and template lists. Both rebuild paths call it before
        /// BuildLineGeometry appends new segments, so old segments are not drawn twice.
        /// </summary>
        private void ClearAllChannelSegments()
        {
            for (int i = 0; i < channelFillSegments.Length; i++)
            {
                ClearSegments(channelFillSegments[i]);
            }
            for (int i = 0; i < channelStrokeSegments.Length; i++)
            {
                ClearSegments(channelStrokeSegments[i]);
            }
            for (int i = 0; i < templateStrokeSegments.Length; i++)
            {
                ClearSegments(templateStrokeSegments[i]);
            }
        }

        /// <summary>
        /// Colour comparison drives the cache: the shader is recreated only when it is missing or
        /// when GetStimColor returns a different colour than the one it was built with. The
        /// previous shader is disposed first.
        /// </summary>
        private SKShader GetStimShader(int index)
        {
            var color = GetStimColor(index).ToColor();
            if (stimShaders[index] == null || stimShaderColors[index] != color)
            {
                stimShaders[index]?.Dispose();
                stimShaders[index] = null;
                stimShaders[index] = new SKColor(color.R, color.G, color.B, color.A).StimPatternShader();
                stimShaderColors[index] = color;
            }
            return stimShaders[index];
        }

        /// <summary>
        /// Fully rebuilds all vertex buffers with fresh data.
        /// </summary>
        private void RecreateVertexBuffers()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // changed is read and then cleared at the start. A property change raised while this
            // rebuild runs therefore sets it again and is handled on a later render.
            bool wasChanged = changed;

            changed = false;
            // Starts true for each rebuild and is passed by reference to every builder below, so
            // any of them can update it. OnPropertyChanged then reads it to decide whether a
            // forward Offset change needs a rebuild.
            drawnToEnd = true; // Track if we're drawing to the end of the data
            SKColor template1Color = TemplateColor1.ToSKColor();
            SKColor template2Color = TemplateColor2.ToSKColor();
            SKColor regaColor = RegaColor.ToSKColor();
            bool fill = IsFilled;
            // Work/rest lines begin below the marker header band when headers are shown with at
            // least one marker, plus the fixed top padding.
            float markersTop = (float)((ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0 ? Constants.GraphsMarkerHeight : 0) + Constants.GraphsTopPadding);
            // --- REBUILD EVERYTHING ---

            if (wasChanged)
            {
                ClearAllChannelSegments();

                // Recreate stimulation buffer
                currentOffset = Offset;
                Stopwatch swStim = Stopwatch.StartNew();
                RecreateStimBuffer();
                swStim.Stop();
                LastStimBuildMs = swStim.Elapsed.TotalMilliseconds;

                // Recreate EMG buffer
                Stopwatch swEmg = Stopwatch.StartNew();
                using (emgBuffer.Open())
                {
                    fillBuffer.Reset();

                    // The dot buffer is passed to the builders only when ScaleX is exactly 5; at
                    // any other scale they receive null. The same flag is passed for channels as a
                    // builder argument.
                    bool useEmgBuffer = ScaleX == 5;
                    // Template line width scales with control height: TemplateThickness 2 gives 2
                    // px at a height of 500 and 1 px at 250.
                    float templateStrokeWidth = (float)(TemplateThickness * this.ActualHeight / 500);
                    float emgStrokeWidth = Constants.GraphLineThickness;

                    // One point list is shared by all six builder calls, so it is cleared once
                    // here rather than per call.
                    graphPoints.Clear(); // reuse graph points to allow bezier smoothing across arrays
                    // The two templates are built with a transparent third colour, no fill list
                    // and fill disabled, so they produce only stroke segments. The four channels
                    // use their work and rest colours, the shared colour from RegaColor, and the
                    // current fill mode.
                    SkiaGraphHelper.BuildLineGeometry(this, Template1, template1Color, template1Color, SKColors.Transparent, templateStrokeWidth, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[0], useEmgBuffer ? emgBuffer : null, currentOffset, true);
                    SkiaGraphHelper.BuildLineGeometry(this, Template2, template2Color, template2Color, SKColors.Transparent, templateStrokeWidth, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[1], useEmgBuffer ? emgBuffer : null, currentOffset, true);
                    SkiaGraphHelper.BuildLineGeometry(this, Channel1, WorkColor1.ToSKColor(), RestColor1.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[0], channelStrokeSegments[0], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                    SkiaGraphHelper.BuildLineGeometry(this, Channel2, WorkColor2.ToSKColor(), RestColor2.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[1], channelStrokeSegments[1], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                    SkiaGraphHelper.BuildLineGeometry(this, Channel3, WorkColor3.ToSKColor(), RestColor3.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[2], channelStrokeSegments[2], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                    SkiaGraphHelper.BuildLineGeometry(this, Channel4, WorkColor4.ToSKColor(), RestColor4.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[3], channelStrokeSegments[3], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                }
                swEmg.Stop();
                LastEmgBuildMs = swEmg.Elapsed.TotalMilliseconds;

                // Recreate work/rest lines
                Stopwatch swWR = Stopwatch.StartNew();
                using (workRestBuffer.Open())
                {
                    SkiaGraphHelper.DrawWorkRestLines(this, workRestBuffer, WorkRestLines, markersTop, ref drawnToEnd);
                }
                swWR.Stop();
                LastWorkRestBuildMs = swWR.Elapsed.TotalMilliseconds;

                // Recreate Markers buffer
                Stopwatch swMarkers = Stopwatch.StartNew();
                RecreateMarkersBuffer();
                swMarkers.Stop();
                LastMarkersBuildMs = swMarkers.Elapsed.TotalMilliseconds;

                // Recreate Threshold buffer
                Stopwatch swThreshold = Stopwatch.StartNew();
                RecreateThresholdBuffer();
                swThreshold.Stop();
                LastThresholdBuildMs = swThreshold.Elapsed.TotalMilliseconds;

                // Clear local flags so we don't double-rebuild fast
                markersChanged = false;
                colorsChanged = false;
                thresholdChanged = false;
            }
            else
            {
                // Partial updates based on dirty flags
                if (colorsChanged)
                {
                    ClearAllChannelSegments();
                    Stopwatch swEmg = Stopwatch.StartNew();
                    using (emgBuffer.Open())
                    {
                        fillBuffer.Reset();

                        bool useEmgBuffer = ScaleX == 5;
                        float templateStrokeWidth = (float)(TemplateThickness * this.ActualHeight / 500);
                        float emgStrokeWidth = Constants.GraphLineThickness;

                        graphPoints.Clear(); // reuse graph points to allow bezier smoothing across arrays
                        SkiaGraphHelper.BuildLineGeometry(this, Template1, template1Color, template1Color, SKColors.Transparent, templateStrokeWidth, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[0], useEmgBuffer ? emgBuffer : null, currentOffset, true);
                        SkiaGraphHelper.BuildLineGeometry(this, Template2, template2Color, template2Color, SKColors.Transparent, templateStrokeWidth, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[1], useEmgBuffer ? emgBuffer : null, currentOffset, true);
                        SkiaGraphHelper.BuildLineGeometry(this, Channel1, WorkColor1.ToSKColor(), RestColor1.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[0], channelStrokeSegments[0], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                        SkiaGraphHelper.BuildLineGeometry(this, Channel2, WorkColor2.ToSKColor(), RestColor2.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[1], channelStrokeSegments[1], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                        SkiaGraphHelper.BuildLineGeometry(this, Channel3, WorkColor3.ToSKColor(), RestColor3.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[2], channelStrokeSegments[2], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                        SkiaGraphHelper.BuildLineGeometry(this, Channel4, WorkColor4.ToSKColor(), RestColor4.ToSKColor(), regaColor, emgStrokeWidth, fill, useEmgBuffer, ref drawnToEnd, graphPoints, channelFillSegments[3], channelStrokeSegments[3], useEmgBuffer ? emgBuffer : null, currentOffset, false);
                    }
                    swEmg.Stop();
                    LastEmgBuildMs = swEmg.Elapsed.TotalMilliseconds;
                    colorsChanged = false;
                }

                if (markersChanged)
                {
                    Stopwatch swMarkers = Stopwatch.StartNew();
                    RecreateMarkersBuffer();
                    swMarkers.Stop();
                    LastMarkersBuildMs = swMarkers.Elapsed.TotalMilliseconds;
                    markersChanged = false;
                }

                if (thresholdChanged)
                {
                    Stopwatch swThreshold = Stopwatch.StartNew();
                    RecreateThresholdBuffer();
                    swThreshold.Stop();
                    LastThresholdBuildMs = swThreshold.Elapsed.TotalMilliseconds;
                    thresholdChanged = false;
                }
            }

            sw.Stop();
            LastRebuildTimeMs = sw.Elapsed.TotalMilliseconds;
            // Counts segment-list entries plus the TriangleCount of the outline, work/rest, marker
            // and threshold buffers. The grid, stimulation and dot buffers are not included.
            LastTriangleCount = channelFillSegments.Sum(list => list?.Count ?? 0) +
                                channelStrokeSegments.Sum(list => list?.Count ?? 0) +
                                templateStrokeSegments.Sum(list => list?.Count ?? 0) +
                                stimOutlineBuffer.TriangleCount +
                                workRestBuffer.TriangleCount +
                                markersBuffer.TriangleCount +
                                thresholdBuffer.TriangleCount;
        }

        private void RecreateStimBuffer()
        {
            // Cleared first, so a stimulation change raised during the rebuild schedules another
            // one.
            stimChanged = false;
            // The grid buffer is reopened together with the stimulation outlines, so the grid is
            // rebuilt whenever stimulation is rebuilt and at no other time.
            using (stimOutlineBuffer.Open())
            using (bgBuffer.Open())
            {
                int n = 4;
                double maximumX = MaximumX;
                int skip = StimSkip;

                while (n > 0 && GetStim(n - 1) == null) n--;

                // Clear all buffers first
                for (int k = 0; k < 4; k++) stimBuffers[k].Clear();

                for (int i = 0; i < n; i++)
                {
                    // Stimulation i is drawn into the buffer and colour shifted by StimSkip. The
                    // data index and the count n stay unshifted.
                    int mappedIndex = i + skip;
                    using (stimBuffers[mappedIndex].Open())
                    {
                        SkiaGraphHelper.DrawStim(this, bgBuffer, stimBuffers[mappedIndex], stimOutlineBuffer, GetStim(i), i, n, maximumX, i, GetStimColor(mappedIndex).ToSKColor(), currentOffset, ref drawnToEnd);
                    }
                }
            }
        }

        private void RecreateMarkersBuffer()
        {
            using (markersBuffer.Open())
            {
                // Marker geometry includes the marker currently being added (markerStart,
                // markerEnd, AddingMarkerType), so adding-mode changes must trigger this rebuild.
                SkiaGraphHelper.DrawMarkers(this, markersBuffer, Markers, markerStart, markerEnd, AddingMarkerType, currentOffset);
            }
        }

        private void RecreateThresholdBuffer()
        {
            using (thresholdBuffer.Open())
            {
                // Threshold lines are the first two work colours darkened by half, drawn 2 px
                // wide. Each line is built only when its enable flag is set.
                SKColor thresholdColor1 = WorkColor1.Darken(0.5f).ToSKColor();
                SKColor thresholdColor2 = WorkColor2.Darken(0.5f).ToSKColor();
                if (IsThreshold1Enabled) SkiaGraphHelper.DrawThreshold(this, thresholdBuffer, Threshold1, thresholdColor1, 2f, ref drawnToEnd, currentOffset);
                if (IsThreshold2Enabled) SkiaGraphHelper.DrawThreshold(this, thresholdBuffer, Threshold2, thresholdColor2, 2f, ref drawnToEnd, currentOffset);
            }
        }

        protected override void OnCollectionChanged()
        {
            changed = true;
            base.OnCollectionChanged();
        }

        protected override void OnPropertyChanged(string name)
        {
            // A MaximumX change rebuilds only the stimulation and grid buffers.
            if (name == nameof(MaximumX))
            {
                stimChanged = true;
                base.OnPropertyChanged(name);
                return;
            }
            // Scrolling forward while the data is drawn to the end forces a full rebuild. Other
            // offset changes reach the final else branch below, which also sets changed.
            if (name == nameof(Offset) && drawnToEnd && Offset >= currentOffset)
            {
                changed = true;
                base.OnPropertyChanged(name);
                return;
            }

            // Every name other than MaximumX sets changed, so the next render does a full rebuild.
            // The extra flags record which part changed and are reset by that rebuild. For
            // example, "WorkColor1" matches the Color suffix.
            if (name.EndsWith("Color")) { colorsChanged = true; changed = true; }
            else if (name == nameof(Markers) || name == nameof(ShowMarkers) || name == nameof(MarkerHeaders)) { markersChanged = true; changed = true; }
            else if (name.StartsWith("Threshold") || name.StartsWith("IsThreshold")) { thresholdChanged = true; changed = true; }
            else { changed = true; }

            base.OnPropertyChanged(name);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // A size change resets the scroll transform to identity and rebuilds, since all
            // geometry is in pixels and template width depends on ActualHeight.
            worldMatrix = SKMatrix.Identity;
            changed = true;
        }

        protected override void OnIsAddingMarkerChanged()
        {
            base.OnIsAddingMarkerChanged();
            // Needed because the marker buffer includes the marker being added.
            changed = true; // rebuild markers buffer
        }

        protected override void Dispose(bool disposing)
        {
            // Path buffers, shaders and paints are disposed only on an explicit dispose. Segment
            // paths are released through ReleaseResources on unload and element destruction.
            if (disposing)
            {
                bgBuffer?.Dispose();
                fillBuffer?.Dispose();
                emgBuffer?.Dispose();
                thresholdBuffer?.Dispose();
                workRestBuffer?.Dispose();
                markersBuffer?.Dispose();
                stimOutlineBuffer?.Dispose();
                for (int i = 0; i < 4; i++)
                {
                    stimBuffers[i]?.Dispose();
                    stimShaders[i]?.Dispose();
                }

                bgPaint?.Dispose();
                fillPaint?.Dispose();
                emgPaint?.Dispose();
                thresholdPaint?.Dispose();
                workRestPaint?.Dispose();
                markersPaint?.Dispose();
                stimOutlinePaint?.Dispose();
                dotPaint?.Dispose();
                for (int i = 0; i < 4; i++)
                    stimPaints[i]?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
