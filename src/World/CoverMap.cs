using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.World
{
    // draws a quad over a block region that darkens front-layer blocks
    // by their distance from open (air) tiles.
    public class CoverMap
    {
        // Distances (in blocks) where the cover starts fading in and becomes fully opaque
        private const float FadeStart = 1f;
        /// <summary>
        /// Distances at or below FadeStart are clear and at or above FadeEnd fully black; in
        /// between alpha is linear, e.g. distance 2 gives alpha 127.
        /// </summary>
        private const float FadeEnd = 3f;

        private Texture2D _texture;
        private VertexPositionTexture[] _quadVertices;

        /// <summary>
        /// Same winding pattern as the chunk faces.
        /// </summary>
        private static readonly short[] QuadIndices = { 0, 2, 1, 0, 3, 2 };

        // Z layer just in front of the front layer's faces
        private const float ZLayer = 1.01f;

        public bool IsBuilt => _texture != null;

        public void Build(GameWorld world, GraphicsDevice device, int startBlockX, int startBlockY, int endBlockX, int endBlockY)
        {
            int worldW = world.WidthInBlocks;
            int worldH = world.HeightInBlocks;

            // Clamped to the world bounds, so a region fully outside the world gives a zero size
            // and Build keeps the previous texture and quad.
            startBlockX = System.Math.Max(0, startBlockX);
            startBlockY = System.Math.Max(0, startBlockY);
            endBlockX = System.Math.Min(worldW, endBlockX);
            endBlockY = System.Math.Min(worldH, endBlockY);

            int texW = endBlockX - startBlockX;
            int texH = endBlockY - startBlockY;

            if (texW <= 0 || texH <= 0)
            {
                return;
            }

            // For each tile, compute the step distance to the nearest open (air) tile.
            // Tiles not reached by the search keep the sentinel value.
            float[,] distField = new float[texW, texH];
            var queue = new Queue<(int x, int y)>();

            // Initialize: open tiles get 0, others get sentinel
            for (int x = 0; x < texW; x++)
            {
                for (int y = 0; y < texH; y++)
                {
                    // Openness is judged on the front layer only; back and wall blocks do not
                    // count.
                    bool isOpen = world.GetBlock(BlockLayer.Front, startBlockX + x, startBlockY + y) == BlockType.Air;
                    if (isOpen)
                    {
                        distField[x, y] = 0f;
                        // Every open tile seeds the search at once, so a single BFS gives the
                        // distance to the nearest one.
                        queue.Enqueue((x, y));
                    }
                    else
                    {
                        distField[x, y] = float.MaxValue;
                    }
                }
            }

            // BFS outwards from open tiles, capped at a distance of 4
            while (queue.Count > 0)
            {
                var (cx, cy) = queue.Dequeue();
                float nd = distField[cx, cy] + 1f;
                // Expansion stops past 4 because values from FadeEnd (3) up are already fully
                // black; tiles farther away keep MaxValue and also render black.
                if (nd > 4f)
                {
                    continue;
                }

                for (int d = 0; d < 4; d++)
                {
                    int nx = cx + Ndx[d], ny = cy + Ndy[d];
                    // The search stays inside the region, so open tiles just outside it do not
                    // lower distances at the edge.
                    if (nx < 0 || nx >= texW || ny < 0 || ny >= texH)
                    {
                        continue;
                    }

                    // A tile is only re-queued when a shorter distance is found, so each tile is
                    // visited a bounded number of times.
                    if (nd >= distField[nx, ny])
                    {
                        continue;
                    }

                    distField[nx, ny] = nd;
                    queue.Enqueue((nx, ny));
                }
            }

            // Convert distance field to RGBA cover map
            Color[] pixelData = new Color[texW * texH];
            for (int y = 0; y < texH; y++)
            {
                for (int x = 0; x < texW; x++)
                {
                    float d = distField[x, y];

                    if (d <= FadeStart)
                    {
                        // Open or directly adjacent to open space - fully transparent
                        pixelData[y * texW + x] = new Color(0, 0, 0, 0);
                    }
                    else if (d >= FadeEnd)
                    {
                        pixelData[y * texW + x] = Color.Black;
                    }
                    else
                    {
                        // Alpha ramps from 0 at FadeStart up to 255 at FadeEnd
                        int alpha = (int)(255f * (d - FadeStart) / (FadeEnd - FadeStart));
                        pixelData[y * texW + x] = new Color(0, 0, 0, alpha);
                    }
                }
            }

            // The texture is reused when the region size is unchanged and recreated only when it
            // changes.
            if (_texture == null || _texture.Width != texW || _texture.Height != texH)
            {
                _texture?.Dispose();
                _texture = new Texture2D(device, texW, texH);
            }

            _texture.SetData(pixelData);

            // Y is negated in world space
            float minX = startBlockX;
            float maxX = endBlockX;
            float minY = -startBlockY;
            // Negated like the chunk meshes, so maxY lies below minY on screen.
            float maxY = -endBlockY;

            // V = 0 is the top row of the region, matching pixel row 0 at startBlockY.
            _quadVertices = new[]
            {
                new VertexPositionTexture(new Vector3(minX, maxY, ZLayer), new Vector2(0f, 1f)),
                new VertexPositionTexture(new Vector3(maxX, maxY, ZLayer), new Vector2(1f, 1f)),
                new VertexPositionTexture(new Vector3(maxX, minY, ZLayer), new Vector2(1f, 0f)),
                new VertexPositionTexture(new Vector3(minX, minY, ZLayer), new Vector2(0f, 0f))
            };
        }

        public void Draw(GraphicsDevice device, BasicEffect effect)
        {
            if (!IsBuilt || _quadVertices == null)
            {
                return;
            }

            // The caller must set the matrices and enable alpha blending, or the cover draws as
            // opaque black.
            effect.Texture = _texture;
            effect.CurrentTechnique.Passes[0].Apply();
            device.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                _quadVertices,
                0, 4,
                QuadIndices,
                0, 2);
        }

        public void Dispose()
        {
            _texture?.Dispose();
            _texture = null;
            _quadVertices = null;
        }

        // Cardinal direction offsets for BFS: up, down, left, right
        private static readonly int[] Ndx = { 0, 0, -1, 1 };
        private static readonly int[] Ndy = { -1, 1, 0, 0 };
    }
}
