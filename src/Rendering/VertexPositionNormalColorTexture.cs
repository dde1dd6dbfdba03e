/*
 * Lays out a block vertex of position, normal, colour and texture coordinate packed in field order
 * with no padding, so its memory layout matches the byte offsets in its vertex declaration.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Rendering;

/// <summary>
/// Block vertex: position, face normal, brightness colour and atlas texture coordinate.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPositionNormalColorTexture : IVertexType
{
    public Vector3 Position;
    public Vector3 Normal;
    public Color Color;
    public Vector2 TextureCoordinate;

    /// <summary>
    /// Offsets follow the field order and sizes: two 12-byte vectors at 0 and 12, the 4-byte packed
    /// colour at 24, the coordinate at 28, making 36 bytes per vertex.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(28, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    /// <summary>
    /// Graphics calls read the layout through this interface member; it hands back the shared
    /// static declaration.
    /// </summary>
    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

    public VertexPositionNormalColorTexture(Vector3 position, Vector3 normal, Color color, Vector2 texCoord)
    {
        Position = position;
        Normal = normal;
        Color = color;
        TextureCoordinate = texCoord;
    }
}
