/*
 * Converts WPF colors to packed ARGB integers and GDI+ colors, darkens them or replaces their
 * alpha, and paints a 512 by 512 tile: a solid color crossed by four translucent grey diagonal
 * bands. The same tile is drawn with SkiaSharp, where bitmaps and repeating shaders are cached per
 * color. It is also drawn with GDI+, and that bitmap can be turned into a Direct3D 9 texture by
 * way of an in-memory BMP. The band offsets let the tile repeat without visible seams.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;

using SkiaSharp;
using SlimDX.Direct3D9;

using Color = System.Windows.Media.Color;

namespace ObnoTec
{
    public static class ColorExtensions
    {

        public static int ToArgb(this Color color)
        {
            // Packs the channels as 0xAARRGGBB. Opaque red (255, 255, 0, 0) gives 0xFFFF0000,
            // which is negative as an int because alpha fills the sign bit;
            // System.Drawing.Color.FromArgb reads the value the same way.
            return color.A << 24 | color.R << 16 | color.G << 8 | color.B;
        }

        public static System.Drawing.Color ToColor(this Color color)
        {
            return System.Drawing.Color.FromArgb(color.ToArgb());
        }

        public static Color Darken(this Color color, float factor = 0.5f)
        {
            // Scales the linear scRGB channels rather than the sRGB bytes and keeps alpha, so the
            // default factor 0.5 turns a byte value of 255 into roughly 188, not 128.
            return Color.FromScRgb(color.ScA, color.ScR * factor, color.ScG * factor, color.ScB * factor);
        }

        public static Color WithAlpha(this Color color, byte alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }


    }

    public static class SkiaShaderExtensions
    {
        // Cache shaders and bitmaps for better performance
        private static Dictionary<SKColor, SKShader> shaderCache = new Dictionary<SKColor, SKShader>();
        /// <summary>
        /// Keyed by the full color including alpha, so colors that differ only in alpha get
        /// separate entries here and in the shader cache.
        /// </summary>
        private static Dictionary<SKColor, SKBitmap> bitmapCache = new Dictionary<SKColor, SKBitmap>();

        public static SKShader StimPatternShader(this SKColor color)
        {
            // A hit returns the shared instance, so callers must not dispose it; ClearShaderCache
            // does that.
            if (shaderCache.TryGetValue(color, out SKShader cachedShader))
            {
                return cachedShader;
            }

            var bitmap = StimPatternBitmap(color);
            // Repeat in both directions tiles the 512-pixel pattern across any area painted with
            // this shader.
            var shader = SKShader.CreateBitmap(bitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
            
            shaderCache[color] = shader;
            return shader;
        }

        public static SKBitmap StimPatternBitmap(SKColor color)
        {
            if (bitmapCache.TryGetValue(color, out SKBitmap cachedBitmap))
            {
                return cachedBitmap;
            }

            var bitmap = new SKBitmap(512, 512);
            using (var canvas = new SKCanvas(bitmap))
            {
                var barPaint = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
                var strokePaint = new SKPaint { Color = new SKColor(150, 150, 150, 180), Style = SKPaintStyle.Fill, IsAntialias = true };

                // The canvas is filled with the base color before the bands are laid over it.
                // Offsets 306 and -206 differ by 512, as do 56 and -456. So the part of a band
                // that leaves through the right edge is drawn again entering from the left, and
                // with the 45 degree slope the tile repeats seamlessly both across and down.
                canvas.Clear(color);

                // Draw diagonal stripes
                DrawStroke(canvas, strokePaint, 56);
                DrawStroke(canvas, strokePaint, 306);
                DrawStroke(canvas, strokePaint, -206);
                DrawStroke(canvas, strokePaint, -456);
            }

            // Cache with size limit to prevent memory leaks
            if (bitmapCache.Count > 10)
            {
                // Once more than 10 bitmaps are cached, all of them are disposed and the cache
                // restarts with just the new one, so it holds at most 11 entries.
                foreach (var kvp in bitmapCache)
                {
                    kvp.Value?.Dispose();
                }
                bitmapCache.Clear();
            }
            
            bitmapCache[color] = bitmap;
            return bitmap;
        }

        /// <summary>
        /// Fills a parallelogram 150 pixels wide. Its top edge starts near x, and its bottom edge
        /// is shifted 514 pixels right over 514 rows, giving a 45 degree band. The corners sit one
        /// pixel outside the tile, so the border rows and columns are fully covered rather than
        /// partly antialiased.
        /// </summary>
        private static void DrawStroke(SKCanvas canvas, SKPaint paint, int x)
        {
            var width = 150;
            var path = new SKPath();
            path.MoveTo(x - 1, -1);
            path.LineTo(x + width - 1, -1);
            path.LineTo(x + 512 + 1 + width, 513);
            path.LineTo(x + 512 + 1, 513);
            path.Close();
            canvas.DrawPath(path, paint);
        }

        // Clean up shaders and bitmaps
        public static void ClearShaderCache()
        {
            // Disposes every cached shader; the bitmaps stay in their own cache until
            // ClearBitmapCache runs.
            foreach (var shader in shaderCache.Values)
            {
                shader?.Dispose();
            }
            shaderCache.Clear();
        }

        public static void ClearBitmapCache()
        {
            foreach (var bitmap in bitmapCache.Values)
            {
                bitmap?.Dispose();
            }
            bitmapCache.Clear();
        }

        public static void ClearAllCaches()
        {
            ClearShaderCache();
            ClearBitmapCache();
        }
    }

    public static class TextureExtensions
    {

        /// <summary>
        /// Draws the same tile as the Skia version, but returns a new bitmap on each call, which
        /// the caller owns.
        /// </summary>
        public static Bitmap StimPattern(System.Drawing.Color color)
        {
            var bitmap = new Bitmap(512, 512);

            using (var g = Graphics.FromImage(bitmap))
            using (var bg = new SolidBrush(color))
            using (var fg = new SolidBrush(System.Drawing.Color.FromArgb(180, 150, 150, 150)))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Fills one pixel beyond each side so antialiasing leaves no partly covered
                // border.
                g.FillRectangle(bg, -1, -1, 512 + 2, 512 + 2);
                DrawStroke(g, fg, 56);
                DrawStroke(g, fg, 306);
                DrawStroke(g, fg, -206);
                DrawStroke(g, fg, -456);
            }

            return bitmap;
        }

        /// <summary>
        /// Encodes the GDI+ tile as a BMP in memory and lets Direct3D decode it into a texture for
        /// the given device; the intermediate bitmap is disposed once it has been saved.
        /// </summary>
        public static Texture StimPattern(Device device, System.Drawing.Color color)
        {
            var stream = new System.IO.MemoryStream();

            using (var bitmap = StimPattern(color))
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            }

            var buffer = stream.GetBuffer();

            System.Threading.Thread.Sleep(10);

            var texture = Texture.FromMemory(device, buffer);

            return texture;
        }
        
        /// <summary>
        /// Uses the same band geometry as the Skia DrawStroke, drawn as a filled polygon.
        /// </summary>
        private static void DrawStroke(System.Drawing.Graphics g, System.Drawing.Brush fg, int x)
        {
            var width = 150;
            g.FillPolygon(fg, new System.Drawing.Point[] {
                new System.Drawing.Point(x - 1, -1),
                new System.Drawing.Point(x + width - 1, -1),
                new System.Drawing.Point(x + 512 + 1 + width, 513),
                new System.Drawing.Point(x + 512 + 1, 513)
            });
        }

    }

}
