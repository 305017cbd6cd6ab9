/*
 * Defines a skinned-mesh vertex of position, normal, texture coordinate, four bone indices and
 * four blend weights, with the matching declaration the graphics device uses to read it.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Cross_platform.Game.Assets;

/// <summary>
/// Pack = 1 with sequential layout keeps the fields at the byte offsets listed in Declaration (0,
/// 12, 24, 32 and 36), for a 52-byte stride.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexSkinned : IVertexType
{
    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 Uv;
    public Byte4 Indices;
    public Vector4 Weights;

    VertexDeclaration IVertexType.VertexDeclaration => Declaration;

    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
        new VertexElement(32, VertexElementFormat.Byte4,   VertexElementUsage.BlendIndices,    0),
        new VertexElement(36, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight,     0));
}
