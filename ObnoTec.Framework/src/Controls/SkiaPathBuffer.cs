/*
 * Accumulates coloured triangles in two parallel lists, positions and colours, and fills them on a
 * SkiaSharp canvas. When every triangle has one colour, Draw groups them into one SKPath per
 * colour and keeps those paths cached until the geometry changes. Once any triangle has per-vertex
 * colours, every triangle is drawn as its own path. The extension class adds rectangle and point
 * helpers built on AddTriangle, plus conversions between WPF, System.Drawing, SlimDX and SkiaSharp
 * colours and points.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace ObnoTec.Controls
{
    /// <summary>
    /// SkiaPathBuffer equivalent to DrawingVertexBuffer using SkiaSharp paths.
    ///
    /// KEY SEMANTICS:
    /// - Add(SkiaVertex) accumulates vertices - requires 3 Add() calls per triangle
    /// - Draw() executes ONLY when called - Add() alone never draws
    /// - Draw() constructs SKPath objects from accumulated vertices
    ///
    /// CACHING STRATEGY:
    /// - Triangles are grouped by color for batched rendering
    /// - SKPath objects cached per color group
    /// - Cache invalidated only when geometry changes (Reset/AddTriangle)
    ///
    /// HIGH-PERFORMANCE RENDERING:
    /// Instead of drawing individual triangles with separate Paint calls,
    /// we group triangles by color and draw each group as a single path.
    /// </summary>
    public sealed class SkiaPathBuffer : IDisposable
    {
        /// <summary>
        /// Read only by IsEmpty when useVertices is false; the triangle data lives in vertices and
        /// colors.
        /// </summary>
        private SKPath path;
        private bool useVertices = true;
        /// <summary>
        /// vertices and colors always grow together, so index i of one matches index i of the
        /// other, and a triangle is three consecutive entries.
        /// </summary>
        private List<SKPoint> vertices;
        private List<SKColor> colors;
        private bool isDisposed;
        /// <summary>
        /// Set by the three-colour AddTriangle and cleared only by Reset; while it is true, Draw
        /// bypasses the colour cache.
        /// </summary>
        private bool hasPerVertexColors;

        // Cache for batched rendering: Color → SKPath
        private readonly Dictionary<SKColor, SKPath> cachedPaths = new Dictionary<SKColor, SKPath>();
        /// <summary>
        /// True when cachedPaths may no longer match the lists; BuildCacheIfNeeded clears it after
        /// a rebuild.
        /// </summary>
        private bool cacheDirty = true;

        /// <summary>
        /// Test if the buffer is empty (no triangles)
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (!useVertices)
                    return path == null || path.IsEmpty;
                // Counts vertices, not triangles, so one or two stray vertices make the buffer
                // non-empty even though Draw finds no complete triangle.
                return vertices.Count == 0;
            }
        }

        /// <summary>
        /// Number of triangles in the buffer
        /// </summary>
        public int TriangleCount { get; private set; }

        /// <summary>
        /// Alias for TriangleCount to match DrawingVertexBuffer API
        /// </summary>
        public int Faces => TriangleCount;

        public SkiaPathBuffer()
        {
            path = new SKPath();
            vertices = new List<SKPoint>();
            colors = new List<SKColor>();
        }

        /// <summary>
        /// Resets the buffer to empty state
        /// </summary>
        public void Reset()
        {
            if (isDisposed)
                throw new ObjectDisposedException(nameof(SkiaPathBuffer));

            path.Reset();
            vertices.Clear();
            colors.Clear();
            TriangleCount = 0;
            // Clearing the flag lets the next fill use colour batching again.
            hasPerVertexColors = false;
            // Disposes the cached paths so that none keep geometry from the previous fill.
            InvalidateCache();
        }

        /// <summary>
        /// Clears the buffer (alias for Reset)
        /// </summary>
        public void Clear()
        {
            Reset();
        }

        /// <summary>
        /// Opens the buffer for adding vertices, returns a disposer that will close it
        /// </summary>
        public IDisposable Open()
        {
            // The buffer is emptied immediately, and the action handed to the Disposer is empty.
            Reset();
            return new Disposer(() =>
            {
                // No additional work needed on close
            });
        }

        /// <summary>
        /// Adds a vertex to the buffer.
        /// Vertices are accumulated into triangles - every 3 vertices forms a triangle.
        /// NOTE: This method only STORES the vertex. Drawing happens in Draw() only.
        /// </summary>
        public void Add(SkiaVertex vertex)
        {
            if (isDisposed)
                throw new ObjectDisposedException(nameof(SkiaPathBuffer));

            // Stores one vertex without grouping it; each run of three Adds forms a triangle that
            // Draw fills in the colour of its first vertex.
            vertices.Add(vertex.Position);
            colors.Add(vertex.Color);
            if (vertices.Count % 3 == 0)
                TriangleCount++;
            cacheDirty = true;
        }

        /// <summary>
        /// Adds a triangle using SKPoint coordinates directly
        /// NOTE: This method only REGISTERS the triangle in buffer.
        /// Drawing happens in Draw() only - this never draws immediately.
        /// </summary>
        public void AddTriangle(SKPoint a, SKPoint b, SKPoint c, SKColor color)
        {
            if (isDisposed)
                throw new ObjectDisposedException(nameof(SkiaPathBuffer));

            // Add three vertices of the triangle with the same color
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            TriangleCount++;
            // Marking the cache dirty makes BuildCacheIfNeeded regroup on the next Draw.
            cacheDirty = true;
        }

        /// <summary>
        /// Adds a triangle with separate vertex colors
        /// </summary>
        public void AddTriangle(SKPoint a, SKPoint b, SKPoint c, SKColor colorA, SKColor colorB, SKColor colorC)
        {
            if (isDisposed)
                throw new ObjectDisposedException(nameof(SkiaPathBuffer));

            // Add three vertices of the triangle with their respective colors
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            colors.Add(colorA);
            colors.Add(colorB);
            colors.Add(colorC);
            TriangleCount++;
            // From here on, Draw renders every triangle separately, including single-colour ones
            // added before or after this call.
            hasPerVertexColors = true;
            cacheDirty = true;
        }

        /// <summary>
        /// Draws the accumulated path on the canvas with color batching optimization.
        /// Triangles are grouped by color and drawn together for better performance.
        /// Path caching prevents rebuilding paths every frame.
        /// </summary>
        public void Draw(SKCanvas canvas, SKPaint paint, SKBlendMode blendMode)
        {
            if (isDisposed)
                throw new ObjectDisposedException(nameof(SkiaPathBuffer));
            if (canvas == null)
                throw new ArgumentNullException(nameof(canvas));
            if (paint == null)
                throw new ArgumentNullException(nameof(paint));

            // An empty buffer draws nothing. A buffer with fewer than three vertices passes this
            // check, but EnumerateTriangles then yields nothing.
            if (IsEmpty || vertices.Count == 0)
                return;

            SKBlendMode effectiveBlendMode = blendMode;
            // Dst is treated as no choice: the paint's own mode is used instead, or SrcOver if
            // that is Dst too. For example, blendMode Dst with a Multiply paint gives Multiply.
            if (effectiveBlendMode == SKBlendMode.Dst)
                effectiveBlendMode = paint.BlendMode == SKBlendMode.Dst ? SKBlendMode.SrcOver : paint.BlendMode;

            // For per-vertex colors we CANNOT batch by color
            if (!hasPerVertexColors)
            {
                // Batched rendering: group triangles by color for single-color cases
                BuildCacheIfNeeded();
                // One paint is reused for all groups, and only its colour changes per group. Group
                // order follows dictionary enumeration, not insertion order, so where different
                // colours overlap, the later-added triangle is not guaranteed to end up on top.
                using (SKPaint groupPaint = new SKPaint())
                {
                    groupPaint.Style = SKPaintStyle.Fill;
                    // The caller's paint supplies only antialiasing and, through the Dst fallback,
                    // the blend mode; its colour and style are not used.
                    groupPaint.IsAntialias = paint?.IsAntialias ?? true;
                    foreach (var group in cachedPaths)
                    {
                        groupPaint.Color = group.Key;
                        groupPaint.BlendMode = effectiveBlendMode;
                        canvas.DrawPath(group.Value, groupPaint);
                    }
                }
            }
            else
            {
                // Per-vertex color mode: render each triangle with the color of its first vertex
                foreach (var i in EnumerateTriangles())
                {
                    // A new path and paint are created and disposed for each triangle, so the cost
                    // grows with the triangle count rather than the colour count.
                    using (SKPath singlePath = new SKPath())
                    using (SKPaint singlePaint = new SKPaint())
                    {
                        singlePath.FillType = SKPathFillType.Winding;
                        singlePath.MoveTo(vertices[i]);
                        singlePath.LineTo(vertices[i + 1]);
                        singlePath.LineTo(vertices[i + 2]);
                        singlePath.Close();

                        singlePaint.Style = SKPaintStyle.Fill;
                        singlePaint.Color = colors[i];
                        singlePaint.BlendMode = effectiveBlendMode;
                        singlePaint.IsAntialias = paint?.IsAntialias ?? true;

                        canvas.DrawPath(singlePath, singlePaint);
                    }
                }
            }
        }

        /// <summary>
        /// Overload with default BlendMode.SrcOver (to match DrawingVertexBuffer.Draw() signature)
        /// </summary>
        public void Draw(SKCanvas canvas, SKPaint paint)
        {
            // Uses the paint's mode unless it is Dst or the paint is null, in which case SrcOver
            // is used. A null paint still reaches the other overload, which throws
            // ArgumentNullException.
            SKBlendMode effectiveBlendMode = paint != null && paint.BlendMode != SKBlendMode.Dst
                ? paint.BlendMode
                : SKBlendMode.SrcOver;
            Draw(canvas, paint, effectiveBlendMode);
        }

        /// <summary>
        /// Optional method to enable/disable vertex mode (kept for compatibility)
        /// </summary>
        public void UseVertexMode(bool enable)
        {
            // This method is kept for API compatibility
        }

        /// <summary>
        /// Disposes resources
        /// </summary>
        public void Dispose()
        {
            // Calls after the first do nothing; afterwards every method that checks isDisposed
            // throws ObjectDisposedException.
            if (!isDisposed)
            {
                path?.Dispose();
                path = null;
                vertices?.Clear();
                vertices = null;
                colors?.Clear();
                colors = null;
                // Disposes the grouped paths, which are reachable only through the cache.
                InvalidateCache();
                isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Builds cached SKPath objects grouped by color (only rebuilds if geometry changed).
        /// This enables batched rendering where all vertices with the same color are drawn together.
        /// </summary>
        private void BuildCacheIfNeeded()
        {
            // The rebuild is skipped when nothing has marked the cache dirty since the last build,
            // so drawing the same buffer on repeated frames reuses the grouped paths.
            if (!cacheDirty)
                return;

            // Dispose old cached paths
            InvalidateCache();

            // Group all triangle vertices by color
            foreach (var i in EnumerateTriangles())
            {
                // Grouping uses the first vertex's colour, which equals the other two vertices'
                // colours for the single-colour AddTriangle.
                var color = colors[i];

                // Get or create an SKPath for this color
                if (!cachedPaths.TryGetValue(color, out var groupedPath))
                {
                    // With winding fill, overlapping same-colour triangles of the same orientation
                    // are filled once, so a translucent colour is not applied twice where they
                    // overlap.
                    groupedPath = new SKPath { FillType = SKPathFillType.Winding };
                    cachedPaths[color] = groupedPath;
                }

                // Add this triangle to the group's path buffer
                groupedPath.MoveTo(vertices[i]);
                groupedPath.LineTo(vertices[i + 1]);
                groupedPath.LineTo(vertices[i + 2]);
                groupedPath.Close();
            }

            cacheDirty = false;
        }

        /// <summary>
        /// Enumerates triangle starting indices (0, 3, 6, ...)
        /// </summary>
        private IEnumerable<int> EnumerateTriangles()
        {
            // Yields 0, 3, 6 and so on, stopping before an incomplete triangle; for example, 7
            // vertices give only 0 and 3.
            for (int i = 0; i < vertices.Count; i += 3)
            {
                // Ensure we have a complete triangle
                if (i + 2 >= vertices.Count)
                    yield break;
                yield return i;
            }
        }

        /// <summary>
        /// Invalidates the cache when geometry changes.
        /// </summary>
        private void InvalidateCache()
        {
            foreach (var cachedPath in cachedPaths.Values)
            {
                cachedPath.Dispose();
            }
            cachedPaths.Clear();
            // The flag is set here as well, so the next Draw rebuilds from the current lists.
            cacheDirty = true;
        }
    }

    /// <summary>
    /// Extension methods for SkiaPathBuffer (matching DrawingVertexBufferExtensions)
    /// </summary>
    public static class SkiaPathExtensions
    {
        /// <summary>
        /// Splits the rectangle along the a-c diagonal into two triangles of one colour, the same
        /// layout as the SlimDX helpers. For example, x=0, y=0, w=10, h=5 gives (0,0)-(10,0)-(10,5)
        /// and (0,0)-(10,5)-(0,5).
        /// </summary>
        public static void AddRectangle(this SkiaPathBuffer buffer, float x, float y, float w, float h, SKColor color)
        {
            SKPoint a = new SKPoint(x + 0, y + 0);
            SKPoint b = new SKPoint(x + w, y + 0);
            SKPoint c = new SKPoint(x + w, y + h);
            SKPoint d = new SKPoint(x + 0, y + h);

            buffer.AddTriangle(a, b, c, color);
            buffer.AddTriangle(a, c, d, color);
        }

        /// <summary>
        /// The corners must go round the quad in order, because the split is along a-c.
        /// </summary>
        public static void AddRectangle(this SkiaPathBuffer buffer, SKPoint a, SKPoint b, SKPoint c, SKPoint d, SKColor color)
        {
            buffer.AddTriangle(a, b, c, color);
            buffer.AddTriangle(a, c, d, color);
        }

        /// <summary>
        /// A square of side size centred on position, e.g. size 6 at (20, 20) spans 17..23 on both
        /// axes.
        /// </summary>
        public static void AddPoint(this SkiaPathBuffer buffer, SKPoint position, SKColor color, float size)
        {
            float x1 = position.X - size / 2;
            float x2 = position.X + size / 2;
            float y1 = position.Y - size / 2;
            float y2 = position.Y + size / 2;

            SKPoint tl = new SKPoint(x1, y1);
            SKPoint tr = new SKPoint(x2, y1);
            SKPoint br = new SKPoint(x2, y2);
            SKPoint bl = new SKPoint(x1, y2);

            buffer.AddTriangle(tl, tr, br, color);
            buffer.AddTriangle(tl, br, bl, color);
        }

        /// <summary>
        /// Converts a WPF Color to SkiaSharp SKColor
        /// </summary>
        public static SKColor ToSKColor(this System.Windows.Media.Color color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Converts a System.Drawing.Color to SkiaSharp SKColor
        /// </summary>
        public static SKColor ToSKColor(this System.Drawing.Color color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Converts an integer ARGB value to SkiaSharp SKColor
        /// </summary>
        public static SKColor ToSKColor(this int argb)
        {
            // Unpacks ARGB from the high byte to the low, e.g. 0x80FF8000 gives alpha 0x80, red
            // 0xFF, green 0x80 and blue 0x00. The masks keep the sign extension of a negative int
            // out of each byte.
            return new SKColor(
                (byte)((argb >> 16) & 0xFF),
                (byte)((argb >> 8) & 0xFF),
                (byte)(argb & 0xFF),
                (byte)((argb >> 24) & 0xFF));
        }

        /// <summary>
        /// Converts an SKColor to an integer ARGB value
        /// </summary>
        public static int ToArgb(this SKColor color)
        {
            // Packs the channels back in the same ARGB order. An alpha of 128 or more sets the top
            // bit, so the result is negative, and it round-trips with ToSKColor(int).
            return (color.Alpha << 24) | (color.Red << 16) | (color.Green << 8) | color.Blue;
        }

        /// <summary>
        /// Converts a SlimDX Vector2 to SkiaSharp SKPoint
        /// </summary>
        public static SKPoint ToSKPoint(this SlimDX.Vector2 vector)
        {
            return new SKPoint(vector.X, vector.Y);
        }

        /// <summary>
        /// Converts a SkiaSharp SKPoint to SlimDX Vector2
        /// </summary>
        public static SlimDX.Vector2 ToVector2(this SKPoint point)
        {
            return new SlimDX.Vector2(point.X, point.Y);
        }

        /// <summary>
        /// Creates an SKColor from R, G, B values
        /// </summary>
        public static SKColor FromRgb(byte r, byte g, byte b)
        {
            // Alpha comes from the default of SKColor's three-argument constructor.
            return new SKColor(r, g, b);
        }

        /// <summary>
        /// Creates an SKColor from A, R, G, B values
        /// </summary>
        public static SKColor FromArgb(byte a, byte r, byte g, byte b)
        {
            // Alpha is taken first but passed last, the order SKColor's constructor expects.
            return new SKColor(r, g, b, a);
        }

        /// <summary>
        /// Returns a new SKColor with the specified alpha
        /// </summary>
        public static SKColor WithAlpha(this SKColor color, byte alpha)
        {
            return new SKColor(color.Red, color.Green, color.Blue, alpha);
        }

        /// <summary>
        /// Interpolates between two colors (0.0 to 1.0)
        /// </summary>
        public static SKColor Lerp(SKColor a, SKColor b, float t)
        {
            // t is clamped to 0..1 first, so t = 2 behaves as 1 and results stay within byte
            // range.
            t = Math.Max(0f, Math.Min(1f, t));
            // Each channel is truncated, not rounded: red going from 10 to 20 at t = 0.55 gives
            // 15.5, which is stored as 15.
            return new SKColor(
                (byte)(a.Red + (b.Red - a.Red) * t),
                (byte)(a.Green + (b.Green - a.Green) * t),
                (byte)(a.Blue + (b.Blue - a.Blue) * t),
                (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
        }
    }
}
