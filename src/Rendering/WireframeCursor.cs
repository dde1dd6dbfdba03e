using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Rendering;

/// <summary>
/// Draws a coloured wire cube round the targeted block on the layer it would act on.
/// </summary>
public class WireframeCursor
{
    /// <summary>
    /// How far the cube stands out from the block on every side, so its front edges are not hidden
    /// by the block's own faces.
    /// </summary>
    private const float Padding = 0.02f;

    /// <summary>Twelve edges, two vertices each, drawn as a line list.</summary>
    private readonly VertexPositionColor[] _vertices = new VertexPositionColor[24];
    private BasicEffect? _effect;

    /// <summary>
    /// Creates the untextured, unlit effect the lines are drawn with.
    /// </summary>
    public void LoadContent(GraphicsDevice graphicsDevice)
    {
        _effect = new BasicEffect(graphicsDevice)
        {
            VertexColorEnabled = true,
            TextureEnabled = false,
            LightingEnabled = false,
        };
    }

    /// <summary>
    /// Places the cube round block (x, y) of the given layer, in the given colour.
    /// </summary>
    public void SetTarget(int x, int y, BlockLayer layer, Color color)
    {
        // Same depths as Chunk.BuildMeshes: each layer is a unit deep from its offset.
        float z = layer switch
        {
            BlockLayer.Wall => -2f,
            BlockLayer.Back => -1f,
            _ => 0f,
        };

        // Block rows grow downward while world Y points up, so row y spans -y-1 to -y, as in
        // ChunkMesh.
        var min = new Vector3(x - Padding, -y - 1 - Padding, z - Padding);
        var max = new Vector3(x + 1 + Padding, -y + Padding, z + 1 + Padding);

        int i = 0;
        // Four edges along each axis: a and b pick the min or max of the other two coordinates.
        for (int a = 0; a < 2; a++)
        {
            for (int b = 0; b < 2; b++)
            {
                float xa = a == 0 ? min.X : max.X, ya = a == 0 ? min.Y : max.Y;
                float yb = b == 0 ? min.Y : max.Y, zb = b == 0 ? min.Z : max.Z;

                _vertices[i++] = new VertexPositionColor(new Vector3(min.X, ya, zb), color);
                _vertices[i++] = new VertexPositionColor(new Vector3(max.X, ya, zb), color);
                _vertices[i++] = new VertexPositionColor(new Vector3(xa, min.Y, zb), color);
                _vertices[i++] = new VertexPositionColor(new Vector3(xa, max.Y, zb), color);
                _vertices[i++] = new VertexPositionColor(new Vector3(xa, yb, min.Z), color);
                _vertices[i++] = new VertexPositionColor(new Vector3(xa, yb, max.Z), color);
            }
        }
    }

    /// <summary>
    /// Draws the cube with the camera's view and projection, tested against the depth already drawn
    /// without writing any, and restores the blend and depth states afterwards.
    /// </summary>
    public void Draw(GraphicsDevice graphicsDevice, Camera3D camera)
    {
        _effect!.World = Matrix.Identity;
        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;

        var prevBlend = graphicsDevice.BlendState;
        var prevDepth = graphicsDevice.DepthStencilState;
        // The cursor colours carry straight (not premultiplied) alpha.
        graphicsDevice.BlendState = BlendState.NonPremultiplied;
        graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

        foreach (var pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            graphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, _vertices, 0, _vertices.Length / 2);
        }

        graphicsDevice.BlendState = prevBlend;
        graphicsDevice.DepthStencilState = prevDepth;
    }
}
