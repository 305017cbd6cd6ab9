using System.Runtime.InteropServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.Render;

/// <summary>
/// A lit, coloured, textured vertex: position, normal, colour and one UV set, for baked static
/// geometry (props, terrain, item icons). Pack = 1 keeps the offsets at 0, 12, 24, 28 for a
/// 36-byte stride.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPNCT : IVertexType
{
    public Vector3 Position;
    public Vector3 Normal;
    public Color Color;
    public Vector2 Uv;

    public VertexPNCT(Vector3 position, Vector3 normal, Color color, Vector2 uv)
    {
        Position = position; Normal = normal; Color = color; Uv = uv;
    }

    VertexDeclaration IVertexType.VertexDeclaration => Declaration;

    /// <summary>
    /// The declaration offsets must be updated whenever fields are reordered or resized.
    /// </summary>
    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));
}
