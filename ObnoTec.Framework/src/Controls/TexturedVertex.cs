/*
 * Defines the vertex layout for textured quads: a position and a texture coordinate, each two
 * floats. The layout is described both by the struct's field order and by a Direct3D9 element
 * table.
 */
using System.Runtime.InteropServices;
using SlimDX;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    [StructLayout(LayoutKind.Sequential)]
    public struct TexturedVertex : IVertexType
    {
        public Vector2 Position;
        public Vector2 TexCoords;

        public TexturedVertex(Vector2 position, Vector2 texCoords)
        {
            this.Position = position;
            this.TexCoords = texCoords;
        }

        VertexElement[] IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        /// <summary>
        /// The offsets must match the sequential fields: Position at byte 0 and TexCoords at byte
        /// 8. Together they give the 16-byte stride that DrawingVertexBuffer takes from
        /// Marshal.SizeOf.
        /// </summary>
        public static readonly VertexElement[] VertexDeclaration = new[]
        {
            new VertexElement(0,  0, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0,  8, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            VertexElement.VertexDeclarationEnd
        };
    }
}
