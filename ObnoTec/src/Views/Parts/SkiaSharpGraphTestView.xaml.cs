/*
 * Simulates up to four noisy signal channels, work/rest markers and stimulation pulses, and feeds
 * them to a SkiaSharpGraph hosted in GraphContainer. On every WPF rendering frame,
 * OnCompositionTargetRendering may skip the frame to throttle, creates the samples that are due on
 * a wall-clock schedule through GenerateSample, and calls UpdateGraph. UpdateGraph cuts each
 * channel list down to the visible time window, optionally downsamples it, and assigns it to the
 * graph. The sample lists, currentTime and the graph's Offset and ScaleX are shared by these
 * paths, and Clear resets them. Timing figures from the graph are averaged and written to the FPS
 * line once per second.
 */
using ObnoTec.Controls;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTec.Views.Parts
{
    public partial class SkiaSharpGraphTestView : UserControl
    {
        private SkiaSharpGraph graph;
        /// <summary>
        /// Simulated time in seconds of the next sample, advanced by TimeStep in GenerateSample
        /// rather than by the clock; it drives wave phase, the work/rest cycle and auto-scroll.
        /// </summary>
        private double currentTime;
        private bool isRunning;
        private int frameCount;
        /// <summary>
        /// Running mean of graph.LastRenderTime, weighted by renderCount.
        /// </summary>
        private double avgRenderTime;
        private int renderCount;
        /// <summary>
        /// Figures from the last UpdateGraph, taken from channel 1 only, and read when the FPS line
        /// is built.
        /// </summary>
        private int lastDownsampleOriginal;
        private int lastDownsampleResult;
        private int lastDynamicThreshold;
        private int lastVisibleSamples;

        /// <summary>
        /// At the default rate of 16 this is 0.0625 s per sample; UpdateSampleRate keeps the rate
        /// at 1 or more, so this never divides by zero.
        /// </summary>
        private double TimeStep => 1.0 / targetSampleRate;
        private Random random = new Random();
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// RenderingTime of the last frame that was not skipped; Start resets it to zero so the
        /// first throttled frame always passes.
        /// </summary>
        private TimeSpan lastRenderTime = TimeSpan.Zero;

        /// <summary>
        /// Each list is only appended to, in ascending time order, which ExtractVisibleRange relies
        /// on to stop scanning early.
        /// </summary>
        private List<Sample> channel1Data = new List<Sample>();
        private List<Sample> channel2Data = new List<Sample>();
        private List<Sample> channel3Data = new List<Sample>();
        private List<Sample> channel4Data = new List<Sample>();
        private List<Sample> stimData = new List<Sample>();
        private List<Sample> workRestData = new List<Sample>();

        private double targetSampleRate = 16.0;
        /// <summary>
        /// MinValue is the "not scheduled" sentinel; the render loop replaces it with the current
        /// time.
        /// </summary>
        private DateTime nextSampleTimestamp = DateTime.MinValue;

        // FPS tracking
        private Stopwatch fpsStopwatch = new Stopwatch();

        /// <summary>
        /// Order matters: named elements must exist before InitializeGraph fills GraphContainer,
        /// and graph must exist before the handlers that touch it are attached and before rendering
        /// starts.
        /// </summary>
        public SkiaSharpGraphTestView()
        {
            InitializeComponent();
            InitializeGraph();
            SetupEventHandlers();
            SetupRendering();

            // Update status after GPU is ready
            graph.Loaded += Graph_Loaded;

            // Unhook rendering when view is unloaded
            Unloaded += (s, e) => System.Windows.Media.CompositionTarget.Rendering -= OnCompositionTargetRendering;
            Loaded += (s, e) => { System.Windows.Media.CompositionTarget.Rendering -= OnCompositionTargetRendering; System.Windows.Media.CompositionTarget.Rendering += OnCompositionTargetRendering; };
        }

        /// <summary>
        /// Runs once the graph is in the visual tree; it sets the channel colours and refreshes the
        /// GPU line now that load state is known.
        /// </summary>
        private void Graph_Loaded(object sender, RoutedEventArgs e)
        {
            graph.WorkColor1 = Colors.Blue;
            graph.RestColor1 = Colors.LightBlue;
            graph.WorkColor2 = Colors.Green;
            graph.RestColor2 = Colors.LightGreen;
            graph.WorkColor3 = Colors.Orange;
            graph.RestColor3 = Colors.LightYellow;
            graph.WorkColor4 = Colors.Purple;
            graph.RestColor4 = Colors.Lavender;
            graph.RegaColor = Colors.Red;
            graph.StimColor1 = Colors.Yellow;

            StatusText.Text = "Graph loaded and ready";
            UpdateGpuStatus();
        }

        private void InitializeGraph()
        {
            // Built in code, not XAML; ScaleX 10 and IsFilled true match the defaults of
            // ZoomSlider and FilledCheck.
            graph = new SkiaSharpGraph
            {
                Name = "GpuGraph",
                EnableHoverDots = false
            };

            // Track GPU status changes
            graph.ElementCreated += Graph_ElementCreated;
            graph.ElementDestroyed += Graph_ElementDestroyed;

            // Configure graph properties
            graph.ScaleX = 10;
            graph.ScaleY = 200;
            graph.Offset = 0;
            graph.IsFilled = true;
            graph.ShowMarkers = false;
            graph.Template1 = null;
            graph.Template2 = null;

            GraphContainer.Child = graph;

            // Register with XAML name scope
            var scope = System.Windows.NameScope.GetNameScope(this);
            if (scope != null)
            {
                // UnregisterName throws when the name is not registered, so the error is swallowed
                // and RegisterName never meets a duplicate.
                try { scope.UnregisterName("GpuGraph"); } catch { }
                scope.RegisterName("GpuGraph", graph);
            }

            // Shows the initial state; Graph_Loaded and the created/destroyed events refresh it
            // later.
            UpdateGpuStatus();
        }

        private void SetupEventHandlers()
        {
            StartButton.Click += StartButton_Click;
            StopButton.Click += StopButton_Click;
            ClearButton.Click += ClearButton_Click;
            Channel1Check.Checked += (s, e) => UpdateChannelVisibility();
            Channel1Check.Unchecked += (s, e) => UpdateChannelVisibility();
            Channel2Check.Checked += (s, e) => UpdateChannelVisibility();
            Channel2Check.Unchecked += (s, e) => UpdateChannelVisibility();
            Channel3Check.Checked += (s, e) => UpdateChannelVisibility();
            Channel3Check.Unchecked += (s, e) => UpdateChannelVisibility();
            Channel4Check.Checked += (s, e) => UpdateChannelVisibility();
            Channel4Check.Unchecked += (s, e) => UpdateChannelVisibility();
            FilledCheck.Checked += (s, e) => graph.IsFilled = true;
            FilledCheck.Unchecked += (s, e) => graph.IsFilled = false;
            DownsamplingCheck.Checked += (s, e) => UpdateGraph();
            DownsamplingCheck.Unchecked += (s, e) => UpdateGraph();
            // The multiplier only affects the picture when downsampling is on, so other changes
            // cause no redraw.
            DownsamplingMultiplierSlider.ValueChanged += (s, e) =>
            {
                if (DownsamplingCheck.IsChecked == true)
                    UpdateGraph();
            };
            ZoomSlider.ValueChanged += (s, e) =>
            {
                // Guards against a null graph.
                if (graph != null)
                {
                    // ScaleX is the width of the visible window in seconds, so the slider spans 1
                    // to 60 s.
                    graph.ScaleX = ZoomSlider.Value;
                    UpdateGraph();
                }
            };

            FpsSlider.ValueChanged += (s, e) => UpdateTargetFps();
            VsyncCheck.Checked += (s, e) => UpdateTargetFps();
            VsyncCheck.Unchecked += (s, e) => UpdateTargetFps();

            SpeedSlider.ValueChanged += (s, e) => UpdateSampleRate();
        }

        // Target frame interval in ms for throttled mode (0 = VSync unlimited)
        private double targetFrameIntervalMs = 0;

        private void UpdateTargetFps()
        {
            // VSync ON = unlimited frames (0ms interval)
            // VSync OFF = throttled at FPS slider value
            if (VsyncCheck?.IsChecked == true)
            {
                targetFrameIntervalMs = 0; // VSync mode: render every possible frame
                StatusText.Text = "Mode: VSync (unlimited)";
            }
            else
            {
                // The slider minimum of 10 keeps the division finite; for example, 60 FPS gives a
                // 16.7 ms interval.
                double fps = FpsSlider?.Value ?? 60;
                targetFrameIntervalMs = 1000.0 / fps;
                StatusText.Text = $"Mode: Throttled ({fps:F0} FPS, {targetFrameIntervalMs:F1}ms)";
            }
        }

        private void SetupRendering()
        {
            // Rendering is a static event, so the Unloaded handler must detach it or the view
            // stays alive; the handler fires every frame even while stopped.
            System.Windows.Media.CompositionTarget.Rendering += OnCompositionTargetRendering;
            UpdateSampleRate();
            UpdateTargetFps();
        }

        private void UpdateSampleRate()
        {
            targetSampleRate = Math.Max(1.0, SpeedSlider.Value);
            // Restarting the schedule at now means a rate change does not trigger catch-up against
            // the old spacing.
            if (isRunning)
                nextSampleTimestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Neither data nor currentTime is reset, so Start after Stop resumes the same trace.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isRunning)
            {
                UpdateSampleRate();

                isRunning = true;
                nextSampleTimestamp = DateTime.UtcNow;

                // Reset timing
                lastRenderTime = TimeSpan.Zero;
                stopwatch.Start();
                fpsStopwatch.Start();

                UpdateTargetFps();
            }
        }

        /// <summary>
        /// Invoke runs UpdateGpuStatus on the view's thread, so the TextBlock is touched from its
        /// own thread whichever thread raises the event.
        /// </summary>
        private void Graph_ElementCreated(object sender, EventArgs e)
            => Dispatcher.Invoke(UpdateGpuStatus);

        private void Graph_ElementDestroyed(object sender, EventArgs e)
            => Dispatcher.Invoke(UpdateGpuStatus);

        private void UpdateGpuStatus()
        {
            if (GpuStatusText == null || graph == null)
                return;

            // Checked in order: active GPU, then a reported failure, then loaded without GPU,
            // otherwise still pending.
            if (graph.IsGpuRendering)
            {
                GpuStatusText.Text = "GPU: active";
            }
            else if (!string.IsNullOrEmpty(graph.GpuFailureMessage))
            {
                GpuStatusText.Text = "GPU: fallback (" + graph.GpuFailureMessage + ")";
            }
            else if (graph.IsLoaded)
            {
                GpuStatusText.Text = "GPU: CPU fallback";
            }
            else
            {
                GpuStatusText.Text = "GPU: pending…";
            }
        }

        /// <summary>
        /// Data is kept; the render handler still runs but returns before sampling.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (isRunning)
            {
                isRunning = false;
                nextSampleTimestamp = DateTime.MinValue;
                stopwatch.Stop();
                fpsStopwatch.Stop();
                StatusText.Text = "Stopped";
            }
        }

        /// <summary>
        /// Can run while sampling continues; currentTime and Offset go back to 0, so new samples
        /// start at the left edge.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            channel1Data.Clear();
            channel2Data.Clear();
            channel3Data.Clear();
            channel4Data.Clear();
            stimData.Clear();
            workRestData.Clear();

            currentTime = 0;
            frameCount = 0;
            graph.Offset = 0;

            UpdateGraph();
            StatusText.Text = "Cleared";
        }

        private void OnCompositionTargetRendering(object sender, EventArgs e)
        {
            // RenderingEventArgs gives the actual VSync timing
            var args = e as RenderingEventArgs;
            if (args == null) return;

            // In throttled mode, skip frames if not enough time has passed
            if (targetFrameIntervalMs > 0)
            {
                // Example: with a 16.7 ms interval and frames every 6.9 ms, the frames at 6.9 and
                // 13.9 ms are skipped and the one at 20.8 ms is drawn.
                double elapsed = (args.RenderingTime - lastRenderTime).TotalMilliseconds;
                if (elapsed < targetFrameIntervalMs)
                    return; // Skip this frame, too soon
            }

            // Recorded even while stopped, so the throttle spacing stays even across Start.
            lastRenderTime = args.RenderingTime;

            if (!isRunning) return;

            // Timestamp-driven sampling: catch up if UI thread stalled (backpressure guard)
            DateTime now = DateTime.UtcNow;
            if (nextSampleTimestamp == DateTime.MinValue)
                nextSampleTimestamp = now;

            int samplesPushed = 0;
            const int maxSamplesPerTick = 64;
            // One sample is made for each TimeStep of clock time that has passed, at most 64 per
            // frame; at rate 2000 (0.5 ms steps) a 16.7 ms frame needs about 33.
            while (now >= nextSampleTimestamp && samplesPushed < maxSamplesPerTick)
            {
                GenerateSample();
                samplesPushed++;
                nextSampleTimestamp = nextSampleTimestamp.AddSeconds(TimeStep);
            }

            // Drop the backlog if a hitch flooded us past the guard
            if (samplesPushed >= maxSamplesPerTick)
                nextSampleTimestamp = now.AddSeconds(TimeStep);

            // Redraws every running frame, even when no sample was due.
            UpdateGraph();

            // Track rendering performance
            double renderTime = graph.LastRenderTime;
            if (renderTime > 0)
            {
                // Incremental mean, new = (old × n + x) / (n + 1); dropping n back to 50 keeps
                // later frames weighted at no less than about 1/101.
                avgRenderTime = (avgRenderTime * renderCount + renderTime) / (renderCount + 1);
                renderCount++;
                if (renderCount > 100) renderCount = 50; // Prevent overflow
            }

            frameCount++;

            // Update FPS display every second
            if (fpsStopwatch.ElapsedMilliseconds >= 1000)
            {
                // Example: 58 frames in 1004 ms gives 57.8; only frames that passed the throttle
                // and the running check are counted.
                double fps = frameCount / (fpsStopwatch.ElapsedMilliseconds / 1000.0);
                string mode = targetFrameIntervalMs > 0
                    ? $"THROTTLE({1000.0 / targetFrameIntervalMs:F0})"
                    : "VSYNC";

                int totalSamples = channel1Data.Count + channel2Data.Count + channel3Data.Count + channel4Data.Count;

                // Show downsampling stats if enabled
                bool dsCheck = DownsamplingCheck.IsChecked == true;
                string downsampling = "";
                if (dsCheck)
                {
                    // Example: 800 visible points reduced to 320 shows 60% reduction; 0 when
                    // nothing was visible.
                    double dsPercent = lastDownsampleOriginal > 0 ?
                        100.0 * (1.0 - (double)lastDownsampleResult / lastDownsampleOriginal) : 0;
                    downsampling = $" | DS: {lastDownsampleOriginal}→{lastDownsampleResult} ({dsPercent:F0}% red) | " +
                                   $"Vis: {lastVisibleSamples} | Thr: {lastDynamicThreshold}";
                }

                FpsText.Text = $"FPS: {fps:F1} | Render: {avgRenderTime:F1}ms | Rebuild: {graph.LastRebuildTimeMs:F1}ms " +
                    $"| EMG build: {graph.LastEmgBuildMs:F1}ms | Stim: {graph.LastStimBuildMs:F1}ms | {mode} | " +
                    $"{totalSamples} samples | Tris: {graph.LastTriangleCount}{downsampling}";

                frameCount = 0;
                fpsStopwatch.Restart();
            }

            // Auto-scroll: once the newest sample passes the right edge, the window moves so that
            // it sits at the edge; ScaleX 10 and currentTime 12.3 give Offset 2.3. This takes
            // effect at the next UpdateGraph.
            if (currentTime > graph.Offset + graph.ScaleX)
            {
                graph.Offset = currentTime - graph.ScaleX;
            }

            // Update status
            StatusText.Text = $"Time: {currentTime:F2}s | Samples: {channel1Data.Count}";
        }

        private void GenerateSample()
        {
            // A 5 s cycle: 0–3 s is work (amplitude 50, 60 Hz) and 3–5 s is rest (amplitude 10, 20
            // Hz).
            double cycleTime = currentTime % 5.0;
            bool inWorkPhase = cycleTime < 3.0;
            SampleType sampleType = inWorkPhase ? SampleType.Work : SampleType.Rest;
            double amplitude = inWorkPhase ? 50 : 10;
            double frequency = inWorkPhase ? 60 : 20;

            // Unchecked channels get no samples, so they show a gap for that time if turned on
            // again.
            if (Channel1Check.IsChecked == true)
            {
                double value = amplitude * Math.Sin(2 * Math.PI * frequency * currentTime);
                // Adds uniform noise in ±7.5; the other channels use smaller spreads.
                value += (random.NextDouble() - 0.5) * 15;
                channel1Data.Add(new Sample(currentTime, value, sampleType));
            }

            if (Channel2Check.IsChecked == true)
            {
                double value = amplitude * 0.8 * Math.Sin(2 * Math.PI * frequency * currentTime + Math.PI / 4);
                value += (random.NextDouble() - 0.5) * 12;
                channel2Data.Add(new Sample(currentTime, value, sampleType));
            }

            if (Channel3Check.IsChecked == true)
            {
                double value = amplitude * 0.6 * Math.Sin(2 * Math.PI * frequency * 1.5 * currentTime);
                value += (random.NextDouble() - 0.5) * 10;
                channel3Data.Add(new Sample(currentTime, value, sampleType));
            }

            if (Channel4Check.IsChecked == true)
            {
                double value = amplitude * 0.7 * (Math.Sin(2 * Math.PI * frequency * currentTime) +
                               0.3 * Math.Sin(2 * Math.PI * frequency * 2 * currentTime));
                value += (random.NextDouble() - 0.5) * 8;
                channel4Data.Add(new Sample(currentTime, value, sampleType));
            }

            // Marks the start of each work phase and the switch near 3.0 s; the one-TimeStep
            // tolerance still catches a boundary that no sample hits exactly.
            if (cycleTime < TimeStep || Math.Abs(cycleTime - 3.0) < TimeStep)
            {
                workRestData.Add(new Sample(currentTime, 0, sampleType));
            }

            if (ShowStimCheck.IsChecked == true)
            {
                // During work, adds a pulse of 100 in the first 0.1 s of every 0.5 s; at 0.0625 s
                // steps each window catches one or two samples.
                double sinePosition = currentTime % 0.5;
                if (inWorkPhase && sinePosition < 0.1)
                {
                    stimData.Add(new Sample(currentTime, 100, SampleType.Work));
                }
            }

            // Advanced even with every channel off, so time and the work/rest cycle keep running.
            currentTime += TimeStep;
        }

        private void UpdateGraph()
        {
            bool downsamplingEnabled = DownsamplingCheck.IsChecked == true;
            double multiplier = DownsamplingMultiplierSlider.Value;
            // Example: rate 16 and ScaleX 10 give 160 points, and multiplier 2 gives a threshold
            // of 320; the floors of 10 and 20 apply at very low rate or zoom.
            int displayPointCount = Math.Max(10, (int)(graph.ScaleX * targetSampleRate));
            int dynamicThreshold = Math.Max(20, (int)(displayPointCount * multiplier));

            double startTime = graph.Offset;
            double endTime = startTime + graph.ScaleX;

            var ch1Visible = ExtractVisibleRange(channel1Data, startTime, endTime);
            var ch2Visible = ExtractVisibleRange(channel2Data, startTime, endTime);
            var ch3Visible = ExtractVisibleRange(channel3Data, startTime, endTime);
            var ch4Visible = ExtractVisibleRange(channel4Data, startTime, endTime);

            var ch1Down = ApplyDownsampling(ch1Visible, downsamplingEnabled, dynamicThreshold);
            var ch2Down = ApplyDownsampling(ch2Visible, downsamplingEnabled, dynamicThreshold);
            var ch3Down = ApplyDownsampling(ch3Visible, downsamplingEnabled, dynamicThreshold);
            var ch4Down = ApplyDownsampling(ch4Visible, downsamplingEnabled, dynamicThreshold);

            // Store stats for display
            lastVisibleSamples = displayPointCount;
            lastDynamicThreshold = dynamicThreshold;
            lastDownsampleOriginal = ch1Visible.Count;
            lastDownsampleResult = ch1Down.Count;

            // Assign data to graph
            graph.Channel1 = Channel1Check.IsChecked == true ? ch1Down : null;
            graph.Channel2 = Channel2Check.IsChecked == true ? ch2Down : null;
            graph.Channel3 = Channel3Check.IsChecked == true ? ch3Down : null;
            graph.Channel4 = Channel4Check.IsChecked == true ? ch4Down : null;
            // Stim and work/rest lists are passed whole, not cut to the window.
            graph.Stim1 = (ShowStimCheck.IsChecked == true ? stimData : null);
            graph.WorkRestLines = workRestData;
            graph.MaximumX = currentTime;

            UpdateDownsamplingStats(downsamplingEnabled, ch1Visible.Count, ch1Down.Count, multiplier);

            // Force GPU redraw
            graph.InvalidateVisual();
        }

        /// <summary>
        /// Scans from the start on every call, so its cost grows with the whole history. When the
        /// window holds no samples it returns an empty list.
        /// </summary>
        private IList<Sample> ExtractVisibleRange(IList<Sample> data, double startTime, double endTime)
        {
            if (data == null || data.Count == 0)
                return data;

            var visible = new List<Sample>();
            foreach (var sample in data)
            {
                if (sample.Time >= startTime && sample.Time <= endTime)
                    visible.Add(sample);
                else if (sample.Time > endTime)
                    break;
            }

            return visible;
        }

        /// <summary>
        /// Returns the input unchanged when downsampling is off or the list already fits the
        /// threshold; otherwise it reduces the list to dynamicThreshold points.
        /// </summary>
        private IList<Sample> ApplyDownsampling(IList<Sample> data, bool enabled, int dynamicThreshold)
        {
            if (!enabled || data == null || data.Count <= dynamicThreshold)
                return data;

            return Controls.Graphs.LttbDownsampler.Downsample(data, dynamicThreshold, true);
        }

        /// <summary>
        /// The label shows only the multiplier, or x1.0 when downsampling is off.
        /// </summary>
        private void UpdateDownsamplingStats(bool enabled, int originalCount, int downsampledCount, double multiplier)
        {
            if (!enabled)
            {
                DownsamplingStatsText.Text = "x1.0";
                return;
            }

            DownsamplingStatsText.Text = $"x{multiplier:F1}";
        }

        /// <summary>
        /// Only a redraw is needed, because GenerateSample reads the checkboxes itself.
        /// </summary>
        private void UpdateChannelVisibility()
        {
            UpdateGraph();
        }
    }
}
