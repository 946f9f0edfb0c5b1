/*
 * Describes a bitmap font as a table mapping each character to its pixel rectangle in an atlas
 * image, plus that image's width, which the constructor reads once. The vertex helpers ask it for
 * a glyph's pixel size and for its rectangle scaled into texture coordinates.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    public class SpriteFont
    {
        /// <summary>
        /// Gets the path to an image.
        /// </summary>
        private string imagePath;

        /// <summary>
        /// Gets the size of this font, in points.
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Gets / sets the rectangles.
        /// </summary>
        private Dictionary<char, Rectangle> rectangles = new Dictionary<char, Rectangle>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SpriteFont"/> class.
        /// </summary>
        /// <param name="imagePath">Path to the image.</param>
        /// <param name="rectangles">Rectangles.</param>
        public SpriteFont(string imagePath, Dictionary<char, Rectangle> rectangles)
        {
            this.imagePath = imagePath;
            this.rectangles = rectangles;
            // The image is opened only to read its width into Size; the stream comes from
            // ResourceHelper through GetStream.
            using (Stream stream = GetStream())
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
            {
                Size = image.Width;
            }
        }

        public float MeasureWidth(string text)
        {
            float w = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Glyph widths are summed with no extra spacing. A character absent from the table
                // throws KeyNotFoundException.
                w += rectangles[text[i]].Width;
            }
            return w;
        }
        public Rectangle GetRectangle(char c)
        {
            return rectangles[c];
        }
        public RectangleF GetTextureRectangle(char c)
        {
            Rectangle rect = rectangles[c];
            float d = Size;
            // X, Y, width and height are all divided by the image width. For example, a width of
            // 64 turns (9, 1, 8, 12) into (0.140625, 0.015625, 0.125, 0.1875).
            return new RectangleF(rect.X / d, rect.Y / d, rect.Width / d, rect.Height / d);
        }
        public Stream GetStream()
        {
            return ResourceHelper.GetStream(imagePath);
        }
    }
}
