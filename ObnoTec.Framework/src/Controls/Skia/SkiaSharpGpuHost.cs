/*
 * Stand-in for a GPU (GL or Direct3D) surface host for SkiaSharp in WPF, which no served package
 * provides. There is no GPU surface here: the constructor throws, and SkiaSharpGraphBase then keeps
 * its CPU path through SKElement. The members are the ones SkiaSharpGraphBase hooks up.
 */
using System;
using System.Windows;

namespace ObnoTec.Controls.Skia
{
    public class SkiaSharpGpuHost : FrameworkElement, IDisposable
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler SurfaceReady;
        public event EventHandler SurfaceLost;
        public event Action<double, double> MyMouseDown;
        public event Action<double, double> MyMouseUp;
        public event Action<double, double> MyMouseMove;
        public event Action MyMouseLeave;

        public SkiaSharpGpuHost()
        {
            throw new NotSupportedException("No GPU surface is available for SkiaSharp.");
        }

        public void RequestRender()
        {
        }

        public void Dispose()
        {
        }
    }
}
