/*
 * Hosts a SkiaSharp drawing surface inside a graph control. It prefers a GPU-backed host and keeps
 * a CPU SKElement as the fallback. Both hosts sit in one Grid and share OnPaintSurface, which
 * clears the canvas and raises Render. The GPU host's SurfaceReady and SurfaceLost events decide
 * which host is visible, on top and hit-testable. Redraws happen in two stages: InvalidateVisual
 * and the property and collection overrides only set a dirty flag, and a
 * CompositionTarget.Rendering handler, attached while the control is loaded, turns that flag into
 * at most one outstanding paint request. Nothing draws until Initialize has run, because every
 * render path checks isInitialized first.
 */
using ObnoTec.Controls.Graphs;
using SkiaSharp;
using ObnoTec.Controls.Skia;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Base class for SkiaSharp-based graph controls
    /// </summary>
    public class SkiaSharpGraphBase : GraphBaseControl
    {
        public event EventHandler<SKPaintSurfaceEventArgs> Render;
        public event EventHandler ElementCreated;
        public event EventHandler ElementDestroyed;



        /// <summary>
        /// CPU host. It is created before the GPU host and kept alive so SurfaceLost can switch
        /// back to it.
        /// </summary>
        protected SKElement skElement;
        private SkiaSharpGpuHost gpuHost;
        private Grid hostContainer;
        /// <summary>
        /// The host that Initialize makes visible. SurfaceReady points it at the GPU host and
        /// SurfaceLost points it back at skElement.
        /// </summary>
        private FrameworkElement renderHost;
        private bool useGpuRendering;
        private bool gpuReady;
        /// <summary>
        /// Set when Initialize asks to start rendering but the GPU surface is not ready yet.
        /// GpuHost_SurfaceReady consumes it.
        /// </summary>
        private bool pendingInitialRender;
        private string gpuFailureMessage;
        protected SKSize renderSize;
        protected bool isInitialized;
        /// <summary>
        /// True while a paint has been asked for but OnPaintSurface has not run yet. It stops a
        /// second request from being queued on top of the first.
        /// </summary>
        private bool renderRequested;
        /// <summary>
        /// Set by InvalidateVisual and consumed once by the next Rendering tick that passes the
        /// throttle.
        /// </summary>
        private bool isDirty;
        private bool isRenderLoopActive;
        /// <summary>
        /// When positive, the minimum number of milliseconds between two paint requests. Zero or
        /// less turns throttling off.
        /// </summary>
        private double targetFrameIntervalMs;
        private TimeSpan lastRenderTime = TimeSpan.Zero;

        protected virtual void OnRender(SKPaintSurfaceEventArgs e)
        {
            Render?.Invoke(this, e);
        }

        protected virtual void OnElementCreated(EventArgs e)
        {
            ElementCreated?.Invoke(this, e);
        }

        protected virtual void OnElementDestroyed(EventArgs e)
        {
            ElementDestroyed?.Invoke(this, e);
        }

        /// <summary>
        /// Throws before any visual tree is built if a 1x1 raster surface cannot be made. The CPU
        /// host is created first so that a failed GPU attempt still leaves a working host. Because
        /// hostContainer is assigned to Child here, any later attempt to set Child throws.
        /// </summary>
        public SkiaSharpGraphBase()
        {
            if (!IsSkiaSharpAvailable())
            {
                throw new Exception("SkiaSharp not available");
            }

            hostContainer = new Grid();
            base.Child = hostContainer;

            CreateCpuHost();
            TryCreateGpuHost();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// The flag keeps the static Rendering handler from being attached twice when Loaded fires
        /// more than once.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!isRenderLoopActive)
            {
                CompositionTarget.Rendering += OnCompositionTargetRendering;
                isRenderLoopActive = true;
            }
        }

        /// <summary>
        /// Detaching matters because the static CompositionTarget.Rendering event would otherwise
        /// keep this control referenced and ticking after it leaves the tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (isRenderLoopActive)
            {
                CompositionTarget.Rendering -= OnCompositionTargetRendering;
                isRenderLoopActive = false;
            }
        }

        /// <summary>
        /// True only between a SurfaceReady and the next SurfaceLost.
        /// </summary>
        public bool IsGpuRendering => useGpuRendering && gpuReady;
        public string GpuFailureMessage => gpuFailureMessage;

        /// <summary>
        /// The GPU host starts at z-index 0 behind the CPU host and is not hit-testable, so it
        /// stays inactive until SurfaceReady promotes it. Its mouse callbacks are forwarded to the
        /// base Invoke methods as points. If any step throws, the partly built host is disposed,
        /// the exception message is kept in GpuFailureMessage, and the CPU host remains the only
        /// renderer.
        /// </summary>
        private void TryCreateGpuHost()
        {
            try
            {
                gpuHost = new SkiaSharpGpuHost();
                gpuHost.Visibility = Visibility.Visible;
                gpuHost.Opacity = 1;
                gpuHost.IsHitTestVisible = false;
                gpuHost.PaintSurface += OnPaintSurface;
                gpuHost.SurfaceReady += GpuHost_SurfaceReady;
                gpuHost.SurfaceLost += GpuHost_SurfaceLost;
                gpuHost.MyMouseDown += (x, y) => InvokeMouseDown(new Point(x, y));
                gpuHost.MyMouseUp += (x, y) => InvokeMouseUp(new Point(x, y));
                gpuHost.MyMouseMove += (x, y) => InvokeMouseMove(new Point(x, y));
                gpuHost.MyMouseLeave += () => InvokeMouseLeave();

                hostContainer.Children.Add(gpuHost);
                Panel.SetZIndex(gpuHost, 0);
                if (skElement != null)
                {
                    Panel.SetZIndex(skElement, 1);
                }

                gpuFailureMessage = null;
            }
            catch (Exception ex)
            {
                gpuHost?.Dispose();
                gpuHost = null;
                useGpuRendering = false;
                gpuFailureMessage = ex.Message;
            }
        }

        /// <summary>
        /// The CPU host starts hidden. Initialize makes it visible through renderHost only if GPU
        /// rendering has not taken over by then.
        /// </summary>
        private void CreateCpuHost()
        {
            skElement = new SKElement
            {
                SnapsToDevicePixels = true,
                Visibility = Visibility.Hidden
            };
            skElement.PaintSurface += OnPaintSurface;
            hostContainer.Children.Add(skElement);
            Panel.SetZIndex(skElement, 1);

            renderHost = skElement;
            useGpuRendering = false;
            gpuReady = false;
        }

        /// <summary>
        /// Moves the GPU host on top and lets it receive input, and hides the CPU host behind it.
        /// ElementCreated is raised here only if Initialize has already run; otherwise Initialize
        /// raises it later. A render that Initialize deferred while waiting for the surface is
        /// requested here.
        /// </summary>
        private void GpuHost_SurfaceReady(object sender, EventArgs e)
        {
            gpuReady = true;
            useGpuRendering = true;
            renderHost = gpuHost;

            if (skElement != null)
            {
                skElement.Visibility = Visibility.Hidden;
                Panel.SetZIndex(skElement, 0);
            }

            gpuHost.IsHitTestVisible = true;
            Panel.SetZIndex(gpuHost, 1);
            gpuHost.Visibility = Visibility.Visible;

            if (isInitialized)
            {
                OnElementCreated(EventArgs.Empty);
                if (pendingInitialRender)
                {
                    pendingInitialRender = false;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Reverses SurfaceReady: the CPU host becomes visible and topmost, and the GPU host is
        /// hidden and no longer takes input. ElementDestroyed is raised whether or not the control
        /// was initialized.
        /// </summary>
        private void GpuHost_SurfaceLost(object sender, EventArgs e)
        {
            gpuReady = false;
            useGpuRendering = false;
            renderHost = skElement;

            if (gpuHost != null)
            {
                gpuHost.IsHitTestVisible = false;
                gpuHost.Visibility = Visibility.Hidden;
                Panel.SetZIndex(gpuHost, 0);
            }

            if (skElement != null)
            {
                skElement.Visibility = Visibility.Visible;
                Panel.SetZIndex(skElement, 1);
            }

            OnElementDestroyed(EventArgs.Empty);
        }

        /// <summary>
        /// Sealed so subclasses cannot replace the hosting Grid. Once the constructor has set it,
        /// any further assignment throws.
        /// </summary>
        public sealed override UIElement Child
        {
            get { return base.Child; }
            set
            {
                if (base.Child != null)
                {
                    throw new ApplicationException("Setting the Child property is not allowed.");
                }
                base.Child = value;
            }
        }

        /// <summary>
        /// Each dimension is clamped to at least 1 pixel; for example, an ActualWidth of 0.7
        /// truncates to 0 and becomes 1. ElementCreated is raised now, unless GPU rendering is
        /// selected but its surface is not ready, in which case SurfaceReady raises it. The method
        /// returns false if any step throws.
        /// </summary>
        public bool Initialize(bool startRendering)
        {
            try
            {
                var width = (int)ActualWidth;
                var height = (int)ActualHeight;

                renderSize = new SKSize(
                    width > 0 ? width : 1,
                    height > 0 ? height : 1);

                if (renderHost != null)
                {
                    renderHost.Visibility = Visibility.Visible;
                }

                isInitialized = true;

                if (useGpuRendering)
                {
                    if (gpuReady)
                    {
                        OnElementCreated(EventArgs.Empty);
                    }
                    else
                    {
                        pendingInitialRender = startRendering;
                    }
                }
                else
                {
                    OnElementCreated(EventArgs.Empty);
                    if (startRendering)
                    {
                        InvalidateVisual();
                    }
                }

                if (startRendering && (!useGpuRendering || gpuReady))
                {
                    InvalidateVisual();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hides UIElement.InvalidateVisual and does not invalidate WPF layout or rendering. It
        /// only marks the graph dirty for the next Rendering tick, and it does nothing before
        /// Initialize.
        /// </summary>
        public new void InvalidateVisual()
        {
            if (!isInitialized) return;

            isDirty = true;
        }

        /// <summary>
        ///  Draw on the next frame
        /// </summary>
        private void ForceRender()
        {
            if (!isInitialized) return;

            // Skips the dirty flag and the frame throttle and asks the active host directly, but
            // still respects an outstanding request.
            if (!renderRequested)
            {
                renderRequested = true;
                if (useGpuRendering)
                {
                    gpuHost?.RequestRender();
                }
                else
                {
                    skElement?.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// The base class's changed flag also counts as dirty. Throttle example: with a 33 ms
        /// interval, a last render at 1000 ms and a tick at 1020 ms, the elapsed time is 20 ms, so
        /// the method returns and isDirty stays set for the next tick.
        /// </summary>
        private void OnCompositionTargetRendering(object sender, EventArgs e)
        {
            if (changed)
            {
                isDirty = true;
            }

            if (!isInitialized || !isDirty)
            {
                return;
            }

            if (targetFrameIntervalMs > 0 && e is RenderingEventArgs renderingArgs)
            {
                var elapsed = renderingArgs.RenderingTime - lastRenderTime;
                if (elapsed.TotalMilliseconds < targetFrameIntervalMs)
                {
                    return;
                }

                lastRenderTime = renderingArgs.RenderingTime;
            }

            // The flag is cleared before the request is made, so changes that arrive during the
            // paint mark the graph dirty again.
            isDirty = false;

            if (!renderRequested)
            {
                renderRequested = true;
                if (useGpuRendering)
                {
                    gpuHost?.RequestRender();
                }
                else
                {
                    skElement?.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Sizes of zero or less are ignored, so renderSize keeps the last positive size. Before
        /// Initialize nothing is updated, because Initialize reads the size itself.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (isInitialized)
            {
                var width = (float)ActualWidth;
                var height = (float)ActualHeight;

                if (width > 0 && height > 0)
                {
                    renderSize = new SKSize(width, height);
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Both overrides set changed as well as the dirty flag, so the Rendering tick keeps
        /// treating the graph as dirty through the changed check.
        /// </summary>
        protected override void OnPropertyChanged(string name)
        {
            base.OnPropertyChanged(name);
            changed = true;
            InvalidateVisual();
        }

        protected override void OnCollectionChanged()
        {
            base.OnCollectionChanged();
            changed = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Entering marker mode only resets the range to -1 on both ends. Leaving it also marks the
        /// graph changed and redraws, which removes a half-drawn marker.
        /// </summary>
        protected override void OnIsAddingMarkerChanged()
        {
            base.OnIsAddingMarkerChanged();

            if (IsAddingMarker)
            {
                markerStart = -1;
                markerEnd = -1;
                return;
            }

            markerStart = -1;
            markerEnd = -1;
            changed = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Handles the SkiaSharp paint event and raises Render
        /// </summary>
        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Cleared first, even when not initialized, so that a paint arriving early does not
            // block every later request.
            renderRequested = false;
            if (!isInitialized)
                return;

            var canvas = e.Surface.Canvas;
            var info = e.Info;

            // The canvas is cleared to white before Render so that handlers draw onto a blank
            // frame every time.
            canvas.Clear(SKColors.White);

            OnRender(e);

            // Raise routed event
            RaiseEvent(new RoutedEventArgs(RenderBufferEvent));
        }

        /// <summary>
        /// Checks if SkiaSharp is available
        /// </summary>
        private bool IsSkiaSharpAvailable()
        {
            // Any exception while creating the 1x1 surface counts as unavailable. The probe
            // surface is disposed at once.
            try
            {
                using (var surface = SKSurface.Create(new SKImageInfo(1, 1)))
                {
                    return surface != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ElementDestroyed is raised at most once: by the GPU branch when GPU rendering was
        /// active, otherwise by the CPU branch. Handlers are removed before the GPU host is
        /// disposed, so its events no longer reach this control. Clearing isInitialized makes any
        /// later InvalidateVisual or paint return early.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (isRenderLoopActive)
                {
                    CompositionTarget.Rendering -= OnCompositionTargetRendering;
                    isRenderLoopActive = false;
                }

                Loaded -= OnLoaded;
                Unloaded -= OnUnloaded;

                var hasGpu = useGpuRendering && gpuHost != null;

                if (gpuHost != null)
                {
                    if (hasGpu)
                    {
                        OnElementDestroyed(EventArgs.Empty);
                    }
                    gpuHost.PaintSurface -= OnPaintSurface;
                    gpuHost.SurfaceReady -= GpuHost_SurfaceReady;
                    gpuHost.SurfaceLost -= GpuHost_SurfaceLost;
                    gpuHost.Dispose();
                    gpuHost = null;
                    useGpuRendering = false;
                }

                if (skElement != null)
                {
                    skElement.PaintSurface -= OnPaintSurface;
                    if (!hasGpu)
                    {
                        OnElementDestroyed(EventArgs.Empty);
                    }
                    skElement = null;
                }

                renderHost = null;

                isInitialized = false;
            }

            base.Dispose(disposing);
        }
    }
}
