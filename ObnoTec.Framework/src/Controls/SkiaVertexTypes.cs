/*
 * Plain value types that pair a SkiaSharp point with either a colour or texture coordinates;
 * SkiaPathBuffer.Add reads the colour pair as Position and Color. Unlike the SlimDX vertex
 * structs, they carry no layout attribute or vertex declaration. Each constructor only copies or
 * wraps its arguments.
 */
using SkiaSharp;

namespace ObnoTec.Controls
{
    public struct SkiaVertex
    {
        public SKPoint Position;
        public SKColor Color;

        public SkiaVertex(float x, float y, SKColor color)
        {
            Position = new SKPoint(x, y);
            Color = color;
        }

        public SkiaVertex(SKPoint position, SKColor color)
        {
            Position = position;
            Color = color;
        }
    }

    public struct SkiaTexturedVertex
    {
        public SKPoint Position;
        public SKPoint TexCoords;

        public SkiaTexturedVertex(SKPoint position, SKPoint texCoords)
        {
            Position = position;
            TexCoords = texCoords;
        }

        public SkiaTexturedVertex(float x, float y, float u, float v)
        {
            Position = new SKPoint(x, y);
            TexCoords = new SKPoint(u, v);
        }
    }
}
