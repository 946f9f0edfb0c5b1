/*
 * Stand-in for SkiaSharp.Views.WPF's SKElement and SkiaSharp.Views.Desktop's
 * SKPaintSurfaceEventArgs, which NuGet does not serve for this framework: an element that lets
 * PaintSurface draw with SkiaSharp into a WPF bitmap of its size and shows that bitmap.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace ObnoTec.Controls.Skia
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKElement : FrameworkElement
    {
        private WriteableBitmap bitmap;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // One pixel per device-independent unit: the graphs draw in those units and set the
            // canvas matrix themselves.
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            if (Visibility != Visibility.Visible || width <= 0 || height <= 0)
                return;

            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            bitmap.Lock();
            try
            {
                using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
                {
                    PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                    surface.Canvas.Flush();
                }
                bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                bitmap.Unlock();
            }

            drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
        }
    }
}
