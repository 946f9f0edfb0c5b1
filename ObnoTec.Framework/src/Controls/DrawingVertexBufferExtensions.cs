/*
 * Turns shapes and strings into triangle-list vertices: triangles, axis-aligned and four-corner
 * rectangles, square points, and bitmap-font text built from textured, coloured quads. Each quad
 * is split into two triangles that share its first and third corners, so it adds six vertices. The
 * overloads on DrawingVertexBuffer and on IVertexBuffer produce the same vertex order. The text
 * helpers read glyph pixel sizes and atlas coordinates from a SpriteFont.
 */
using SlimDX;

namespace ObnoTec.Controls
{
    public static class DrawingVertexBufferExtensions
    {
        public static void AddTriangle(this DrawingVertexBuffer<ColoredVertex> buffer, Vector2 a, Vector2 b, Vector2 c, int color)
        {
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(b, color));
            buffer.Add(new ColoredVertex(c, color));
        }

        /// <summary>
        /// Corners go a, b, c, d clockwise on screen from (x, y) with y growing downward, and the
        /// triangles are a-b-c and a-c-d. For example, x=10, y=20, w=5, h=4 covers 10..15 by
        /// 20..24.
        /// </summary>
        public static void AddRectangle(this DrawingVertexBuffer<ColoredVertex> buffer, float x, float y, float w, float h, int color)
        {
            Vector2 a = new Vector2(x + 0, y + 0);
            Vector2 b = new Vector2(x + w, y + 0);
            Vector2 c = new Vector2(x + w, y + h);
            Vector2 d = new Vector2(x + 0, y + h);

            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(b, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(d, color));
        }

        /// <summary>
        /// The corners are used in the order given and split along the a-c diagonal, so they must
        /// go round the quad in sequence; a crossed order gives two overlapping triangles instead
        /// of a quad.
        /// </summary>
        public static void AddRectangle(this DrawingVertexBuffer<ColoredVertex> buffer, Vector2 a, Vector2 b, Vector2 c, Vector2 d, int color)
        {
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(b, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(d, color));
        }
        
        /// <summary>
        /// A point is a square of side size centred on position, e.g. position (10, 10) with size 4
        /// spans 8..12 on both axes.
        /// </summary>
        public static void AddPoint(this DrawingVertexBuffer<ColoredVertex> buffer, Vector2 position, int color, float size)
        {
            float x1 = position.X - size / 2;
            float x2 = position.X + size / 2;
            float y1 = position.Y - size / 2;
            float y2 = position.Y + size / 2;
            buffer.Add(new ColoredVertex(new Vector2(x1, y1), color)); // tl
            buffer.Add(new ColoredVertex(new Vector2(x2, y1), color)); // tr
            buffer.Add(new ColoredVertex(new Vector2(x2, y2), color)); // br
            buffer.Add(new ColoredVertex(new Vector2(x1, y1), color)); // tl
            buffer.Add(new ColoredVertex(new Vector2(x2, y2), color)); // br
            buffer.Add(new ColoredVertex(new Vector2(x1, y2), color)); // bl
        }

        /// <summary>
        /// Texture rows run opposite to screen rows: the top edge at y takes v = ty + th and the
        /// bottom edge at y + h takes v = ty.
        /// </summary>
        public static void AddRectangle(this IVertexBuffer<TexturedVertex> buffer, float x, float y, float w, float h, float tx, float ty, float tw, float th)
        {
            buffer.Add(new TexturedVertex(new Vector2(x + 0, y + 0), new Vector2(tx + 0, ty + th)));
            buffer.Add(new TexturedVertex(new Vector2(x + w, y + 0), new Vector2(tx + tw, ty + th)));
            buffer.Add(new TexturedVertex(new Vector2(x + w, y + h), new Vector2(tx + tw, ty + 0)));
            buffer.Add(new TexturedVertex(new Vector2(x + 0, y + 0), new Vector2(tx + 0, ty + th)));
            buffer.Add(new TexturedVertex(new Vector2(x + w, y + h), new Vector2(tx + tw, ty + 0)));
            buffer.Add(new TexturedVertex(new Vector2(x + 0, y + h), new Vector2(tx + 0, ty + 0)));
        }

        /// <summary>
        /// Uses the same quad and the same flipped texture rows as the TexturedVertex overload,
        /// with one colour on every vertex.
        /// </summary>
        public static void AddRectangle(this DrawingVertexBuffer<TexturedColoredVertex> buffer, float x, float y, float w, float h, float tx, float ty, float tw, float th, int color)
        {
            buffer.Add(new TexturedColoredVertex(new Vector2(x + 0, y + 0), new Vector2(tx + 0, ty + th), color));
            buffer.Add(new TexturedColoredVertex(new Vector2(x + w, y + 0), new Vector2(tx + tw, ty + th), color));
            buffer.Add(new TexturedColoredVertex(new Vector2(x + w, y + h), new Vector2(tx + tw, ty + 0), color));
            buffer.Add(new TexturedColoredVertex(new Vector2(x + 0, y + 0), new Vector2(tx + 0, ty + th), color));
            buffer.Add(new TexturedColoredVertex(new Vector2(x + w, y + h), new Vector2(tx + tw, ty + 0), color));
            buffer.Add(new TexturedColoredVertex(new Vector2(x + 0, y + h), new Vector2(tx + 0, ty + 0), color));
        }

        /// <summary>
        /// Glyphs are laid out left to right from (x, y), each advancing by its pixel width, and
        /// every quad is shifted by half a unit on both axes. A character missing from the font's
        /// table makes the dictionary lookup throw KeyNotFoundException, after the earlier glyphs
        /// have already been added.
        /// </summary>
        public static void AddText(this DrawingVertexBuffer<TexturedColoredVertex> buffer, string text, int x, int y, SlimDX.Direct3D9.Texture fontTexture, SpriteFont font, int color)
        {
            for (int i = 0, tx = 0; i < text.Length; i++)
            {
                System.Drawing.Rectangle rect = font.GetRectangle(text[i]);
                System.Drawing.RectangleF tex = font.GetTextureRectangle(text[i]);
                buffer.AddRectangle(
                    tx + x + 0.5f, y + 0.5f, rect.Width, rect.Height,
                    tex.X, tex.Y,
                    tex.Width, tex.Height, color);
                tx += rect.Width;
            }
        }
        /// <summary>
        /// The text is drawn eight times in the outline colour at each one-unit offset around (x,
        /// y), then once in the fill colour. The fill comes last so it lies on top in the triangle
        /// list. Each character therefore adds 54 vertices.
        /// </summary>
        public static void AddTextWithOutline(this DrawingVertexBuffer<TexturedColoredVertex> buffer, string text, int x, int y, SlimDX.Direct3D9.Texture fontTexture, SpriteFont font, int fill, int outline)
        {
            buffer.AddText(text, x - 1, y - 1, fontTexture, font, outline);
            buffer.AddText(text, x - 1, y + 1, fontTexture, font, outline);
            buffer.AddText(text, x + 1, y - 1, fontTexture, font, outline);
            buffer.AddText(text, x + 1, y + 1, fontTexture, font, outline);
            buffer.AddText(text, x - 1, y, fontTexture, font, outline);
            buffer.AddText(text, x + 1, y, fontTexture, font, outline);
            buffer.AddText(text, x, y - 1, fontTexture, font, outline);
            buffer.AddText(text, x, y + 1, fontTexture, font, outline);
            buffer.AddText(text, x, y, fontTexture, font, fill);
        }

        /// <summary>
        /// These are the IVertexBuffer counterparts of the DrawingVertexBuffer overloads above,
        /// with the same vertex order.
        /// </summary>
        public static void AddTriangle(this IVertexBuffer<ColoredVertex> buffer, Vector2 a, Vector2 b, Vector2 c, int color)
        {
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(b, color));
            buffer.Add(new ColoredVertex(c, color));
        }

        public static void AddRectangle(this IVertexBuffer<ColoredVertex> buffer, Vector2 a, Vector2 b, Vector2 c, Vector2 d, int color)
        {
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(b, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(d, color));
        }

        public static void AddRectangle(this IVertexBuffer<ColoredVertex> buffer, float x, float y, float w, float h, int color)
        {
            Vector2 a = new Vector2(x + 0, y + 0);
            Vector2 b = new Vector2(x + w, y + 0);
            Vector2 c = new Vector2(x + w, y + h);
            Vector2 d = new Vector2(x + 0, y + h);

            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(b, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(a, color));
            buffer.Add(new ColoredVertex(c, color));
            buffer.Add(new ColoredVertex(d, color));
        }

        /// <summary>
        /// A square centred on position, split like AddRectangle into tl-tr-br and tl-br-bl.
        /// </summary>
        public static void AddPoint(this IVertexBuffer<ColoredVertex> buffer, Vector2 position, int color, float size)
        {
            float x1 = position.X - size / 2;
            float x2 = position.X + size / 2;
            float y1 = position.Y - size / 2;
            float y2 = position.Y + size / 2;
            buffer.Add(new ColoredVertex(new Vector2(x1, y1), color)); // tl
            buffer.Add(new ColoredVertex(new Vector2(x2, y1), color)); // tr
            buffer.Add(new ColoredVertex(new Vector2(x2, y2), color)); // br
            buffer.Add(new ColoredVertex(new Vector2(x1, y1), color)); // tl
            buffer.Add(new ColoredVertex(new Vector2(x2, y2), color)); // br
            buffer.Add(new ColoredVertex(new Vector2(x1, y2), color)); // bl
        }
    }
}
