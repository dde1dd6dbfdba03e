/*
 * Turns one block layer of a chunk into a single GPU triangle mesh and draws it. Build walks every
 * cell and adds a textured quad for each visible cube face. It culls side faces whose neighbor in
 * the same layer is opaque, reading neighbors through GameWorld so culling also works across chunk
 * borders. It then replaces the vertex and index buffers. Draw issues one indexed draw call with
 * whatever effect the caller has applied.
 */
using System.Collections.Generic;
using Buildaria.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.World
{
    /// <summary>
    /// Vertex/index buffers for a chunk mesh.
    /// </summary>
    public class ChunkMesh
    {
        private VertexBuffer _vertexBuffer;
        private IndexBuffer _indexBuffer;
        /// <summary>
        /// Number of triangles in the current index buffer; 0 when the last build produced no
        /// faces.
        /// </summary>
        private int _primitiveCount;
        private readonly GraphicsDevice _graphicsDevice;

        /// <summary>
        /// False for an empty layer or after Dispose, so Draw then does nothing.
        /// </summary>
        public bool IsBuilt => _vertexBuffer != null && _primitiveCount > 0;
        public int TriangleCount => _primitiveCount;

        public ChunkMesh(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
        }

        public void Build(Chunk chunk, GameWorld world, BlockLayer layer, float zOffset, Block3DRenderer renderer)
        {
            List<VertexPositionNormalColorTexture> vertices = new List<VertexPositionNormalColorTexture>();
            List<int> indices = new List<int>();

            for (int localX = 0; localX < Chunk.Size; localX++)
            {
                for (int localY = 0; localY < Chunk.Size; localY++)
                {
                    BlockType block = chunk.GetBlock(layer, localX, localY);
                    // Air cells emit no faces.
                    if (block == BlockType.Air)
                    {
                        continue;
                    }

                    // World coordinates are needed both for neighbor lookups across chunk borders
                    // and for vertex positions.
                    int worldX = chunk.WorldX + localX;
                    int worldY = chunk.WorldY + localY;

                    // Front
                    AddFace(vertices, indices, worldX, worldY, zOffset, FaceDirection.Front, renderer.GetAtlasUV(block, BlockFace.Front), 1f);

                    // Top
                    if (IsTransparent(world.GetBlock(layer, worldX, worldY - 1)))
                    {
                        // Block Y grows downward, so worldY - 1 is the cell above; the top face
                        // shows only when that cell is transparent.
                        AddFace(vertices, indices, worldX, worldY, zOffset, FaceDirection.Top, renderer.GetAtlasUV(block, BlockFace.Top), 1f);
                    }

                    // Bottom
                    if (IsTransparent(world.GetBlock(layer, worldX, worldY + 1)))
                    {
                        AddFace(vertices, indices, worldX, worldY, zOffset, FaceDirection.Bottom, renderer.GetAtlasUV(block, BlockFace.Bottom), 1f);
                    }

                    // Left
                    if (IsTransparent(world.GetBlock(layer, worldX - 1, worldY)))
                    {
                        AddFace(vertices, indices, worldX, worldY, zOffset, FaceDirection.Left, renderer.GetAtlasUV(block, BlockFace.Left), 1f);
                    }

                    // Right
                    if (IsTransparent(world.GetBlock(layer, worldX + 1, worldY)))
                    {
                        AddFace(vertices, indices, worldX, worldY, zOffset, FaceDirection.Right, renderer.GetAtlasUV(block, BlockFace.Right), 1f);
                    }

                    // Back
                    if (layer == BlockLayer.Front)
                    {
                        // Only the front layer gets a back face. An isolated front block
                        // surrounded by air gives 6 faces (24 vertices, 36 indices, 12 triangles),
                        // while a wall or back block gives at most 5.
                        AddFace(vertices, indices, worldX, worldY, zOffset, FaceDirection.Back, renderer.GetAtlasUV(block, BlockFace.Back), 1f);
                    }
                }
            }

            // Old buffers are released first, so an empty result leaves no stale geometry to draw.
            _vertexBuffer?.Dispose();
            _indexBuffer?.Dispose();
            _vertexBuffer = null;
            _indexBuffer = null;

            if (vertices.Count == 0)
            {
                _primitiveCount = 0;
                return;
            }

            _vertexBuffer = new VertexBuffer(
                _graphicsDevice,
                VertexPositionNormalColorTexture.VertexDeclaration,
                vertices.Count,
                BufferUsage.WriteOnly);
            _vertexBuffer.SetData(vertices.ToArray());

            // Uses 32-bit indices, so the vertex count is not capped at the 65,535 that a 16-bit
            // buffer can address.
            _indexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices.ToArray());

            // Each face adds 6 indices for 2 triangles, so dividing by 3 gives the triangle count.
            _primitiveCount = indices.Count / 3;
        }

        /// <summary>
        /// Decides whether a neighbor lets a face show: Air, Water and Glass count as see-through.
        /// </summary>
        private bool IsTransparent(BlockType block)
        {
            switch (block)
            {
                case BlockType.Air:
                case BlockType.Water:
                case BlockType.Glass:
                    return true;
                // Tree leaf canopy is treated as transparent so faces behind it are not culled.
                default:
                    return BlockTypeHelpers.IsLeafBlock(block);
            }
        }

        /// <summary>
        /// Which side of the unit cube a quad covers; Front faces +Z and Back faces -Z.
        /// </summary>
        private enum FaceDirection
        {
            Front,
            Back,
            Top,
            Bottom,
            Left,
            Right
        }

        /// <summary>
        /// Appends one quad of four vertices whose texture corners run bottom-left, bottom-right,
        /// top-right, top-left, plus two triangles over them. The cube spans x to x + 1, -worldY -
        /// 1 to -worldY, and zOffset to zOffset + 1.
        /// </summary>
        private void AddFace(
            List<VertexPositionNormalColorTexture> vertices,
            List<int> indices,
            int worldX,
            int worldY,
            float zOffset,
            FaceDirection face,
            Vector4 atlasUV,
            float layerBrightness)
        {
            int startIndex = vertices.Count;
            float x = worldX;
            // Block Y grows downward while world-space Y grows upward, so the row is negated; the
            // block spans from y - 1 up to y.
            float y = -worldY;
            float z = zOffset;

            // Fetch and inset atlasUV to prevent texture bleeding on shared boundaries
            float minU = atlasUV.X;
            float minV = atlasUV.Y;
            float maxU = atlasUV.X + atlasUV.Z;
            float maxV = atlasUV.Y + atlasUV.W;

            // Shrinks the atlas rectangle by 0.001 on each side: a tile at (0.25, 0.5) with size
            // 0.125 samples U from 0.251 to 0.374 and V from 0.501 to 0.624.
            float uvInset = 0.001f;
            minU += uvInset;
            minV += uvInset;
            maxU -= uvInset;
            maxV -= uvInset;

            // maxV is the bottom of the tile, so the lower vertices get maxV and the upper ones
            // get minV, which keeps the texture upright.
            Vector2 texBL = new Vector2(minU, maxV);
            Vector2 texBR = new Vector2(maxU, maxV);
            Vector2 texTR = new Vector2(maxU, minV);
            Vector2 texTL = new Vector2(minU, minV);

            Vector3 v0, v1, v2, v3;
            Vector3 normal;

            switch (face)
            {
                case FaceDirection.Front:
                    normal = Vector3.UnitZ;
                    v0 = new Vector3(x, y - 1, z + 1);
                    v1 = new Vector3(x + 1, y - 1, z + 1);
                    v2 = new Vector3(x + 1, y, z + 1);
                    v3 = new Vector3(x, y, z + 1);
                    break;

                case FaceDirection.Back:
                    normal = -Vector3.UnitZ;
                    v0 = new Vector3(x + 1, y - 1, z);
                    v1 = new Vector3(x, y - 1, z);
                    v2 = new Vector3(x, y, z);
                    v3 = new Vector3(x + 1, y, z);
                    break;

                case FaceDirection.Top:
                    normal = Vector3.UnitY;
                    v0 = new Vector3(x, y, z + 1);
                    v1 = new Vector3(x + 1, y, z + 1);
                    v2 = new Vector3(x + 1, y, z);
                    v3 = new Vector3(x, y, z);
                    break;

                case FaceDirection.Bottom:
                    normal = -Vector3.UnitY;
                    v0 = new Vector3(x, y - 1, z);
                    v1 = new Vector3(x + 1, y - 1, z);
                    v2 = new Vector3(x + 1, y - 1, z + 1);
                    v3 = new Vector3(x, y - 1, z + 1);
                    break;

                case FaceDirection.Right:
                    normal = Vector3.UnitX;
                    v0 = new Vector3(x + 1, y - 1, z + 1);
                    v1 = new Vector3(x + 1, y - 1, z);
                    v2 = new Vector3(x + 1, y, z);
                    v3 = new Vector3(x + 1, y, z + 1);
                    break;

                case FaceDirection.Left:
                default:
                    normal = -Vector3.UnitX;
                    v0 = new Vector3(x, y - 1, z);
                    v1 = new Vector3(x, y - 1, z + 1);
                    v2 = new Vector3(x, y, z + 1);
                    v3 = new Vector3(x, y, z);
                    break;
            }

            // layerBrightness scales a gray tint. Build always passes 1, giving full white (255,
            // 255, 255).
            Color brightness = new Color(
                (int)(255f * layerBrightness),
                (int)(255f * layerBrightness),
                (int)(255f * layerBrightness));

            vertices.Add(new VertexPositionNormalColorTexture(v0, normal, brightness, texBL));
            vertices.Add(new VertexPositionNormalColorTexture(v1, normal, brightness, texBR));
            vertices.Add(new VertexPositionNormalColorTexture(v2, normal, brightness, texTR));
            vertices.Add(new VertexPositionNormalColorTexture(v3, normal, brightness, texTL));

            // Triangles (0, 2, 1) and (0, 3, 2) split the quad along its v0 to v2 diagonal with
            // matching winding.
            indices.Add(startIndex);
            indices.Add(startIndex + 2);
            indices.Add(startIndex + 1);

            indices.Add(startIndex);
            indices.Add(startIndex + 3);
            indices.Add(startIndex + 2);
        }

        /// <summary>
        /// Draws the mesh. Caller must set world/view/projection on the effect.
        /// </summary>
        public void Draw()
        {
            if (!IsBuilt)
            {
                return;
            }

            // Binds this mesh's buffers and draws every triangle from vertex 0. Shader state comes
            // from whatever effect pass was applied last.
            _graphicsDevice.SetVertexBuffer(_vertexBuffer);
            _graphicsDevice.Indices = _indexBuffer;
            _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _primitiveCount);
        }

        /// <summary>
        /// _primitiveCount is left as it is, but IsBuilt turns false because the vertex buffer is
        /// null, so Draw skips until the next Build.
        /// </summary>
        public void Dispose()
        {
            _vertexBuffer?.Dispose();
            _indexBuffer?.Dispose();
            _vertexBuffer = null;
            _indexBuffer = null;
        }
    }
}
