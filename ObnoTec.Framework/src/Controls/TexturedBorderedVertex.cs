/*
 * Describes two vertex formats for Direct3D 9 through SlimDX: one with position, texture
 * coordinates and color, and one with position and color. Each struct keeps a static element array
 * that matches its field layout, which can also be reached from an instance through IVertexType.
 */
using SlimDX.Direct3D9;
using SlimDX;

namespace ObnoTec.Controls {
    public struct TexturedColoredVertex : IVertexType {
        public Vector2 Position;
        public Vector2 TexCoords;
        /// <summary>
        /// Packed 32-bit color, which the declaration reads as a Color element.
        /// </summary>
        public int Color;

        public TexturedColoredVertex(Vector2 position, Vector2 texCoords, int color) {
            Position = position;
            TexCoords = texCoords;
            Color = color;
        }

        VertexElement[] IVertexType.VertexDeclaration {
            get { return TexturedColoredVertex.VertexDeclaration; }
        }

        /// <summary>
        /// Offsets follow field order: Position at 0, TexCoords at 8 and Color at 16, making a
        /// 20-byte vertex; any change to the fields needs matching offsets here.
        /// </summary>
        public static readonly VertexElement[] VertexDeclaration = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 8, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            new VertexElement(0, 16, DeclarationType.Color, DeclarationMethod.Default, DeclarationUsage.Color, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    public struct ColoredVertex : IVertexType {
        public Vector2 Position;
        public int Color;

        public ColoredVertex(Vector2 position, int color) {
            Position = position;
            Color = color;
        }

        VertexElement[] IVertexType.VertexDeclaration {
            get { return ColoredVertex.VertexDeclaration; }
        }

        /// <summary>
        /// Color follows the 8-byte Position at offset 8, giving 12 bytes per vertex.
        /// </summary>
        public static readonly VertexElement[] VertexDeclaration = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 8, DeclarationType.Color, DeclarationMethod.Default, DeclarationUsage.Color, 0),
            VertexElement.VertexDeclarationEnd
        };
    }
}
