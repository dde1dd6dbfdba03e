using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Buildaria.World
{
    /// <summary>
    /// A GPU-uploaded sky-light map built from the Front layer over a world block region.
    ///
    /// Per-column pixel layout (j-index = world_y − region_start_y, s = first solid Front block):
    ///   j ≤ s+1    WHITE
    ///   j = s+2    HALFLIT (127,127,127)
    ///   j ≥ s+3    BLACK   (dark)
    ///
    ///   Columns without a solid Front block in the region are WHITE throughout.
    /// </summary>
    public class SkyLightMap
    {
        // ── Constants ────────────────────────────────────────────────────────────
        private const int PenetrationBlocks = 2;     // lit rows below the first solid block

        private const float LastBlockFalloff = 0.5f; // half brightness for the last lit row

        private Texture2D _texture;    // Width × Height, RGBA8888

        private int _startBlockX;   // world X of texture pixel 0
        private int _startBlockY;   // world Y of texture pixel j=0
        private int _width;         // region width  in blocks
        private int _height;        // region height in blocks

        // ── Public properties ────────────────────────────────────────────────────
        public bool IsBuilt => _texture != null;

        /// <summary>Raw sky-light map texture (WHITE=bright, BLACK=dark). Null until Build() is called.</summary>
        public Texture2D Texture => _texture;

        public int StartBlockX => _startBlockX;
        public int StartBlockY => _startBlockY;
        public int Width => _width;
        public int Height => _height;

        // ── Build ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Scan Front-layer blocks in the given world region and generate the sky map.
        /// startBlockY is always 0 (sky decay starts at world surface y=0).
        /// Call whenever the Front layer changes significantly (world load, block edit).
        /// </summary>
        public void Build(GameWorld world, GraphicsDevice device,
                          int startBlockX, int startBlockY,
                          int endBlockX, int endBlockY)
        {
            int worldW = world.WidthInBlocks;
            int worldH = world.HeightInBlocks;

            startBlockX = Math.Max(0, startBlockX);
            // Any caller value is overridden, so row 0 of the texture is always world y=0.
            startBlockY = 0;         // always start from the top row
            // The end bounds are exclusive, so the width is end minus start. A region left empty
            // after clamping returns early and keeps the previous texture and bounds.
            endBlockX = Math.Min(worldW, endBlockX);
            endBlockY = Math.Min(worldH, endBlockY);

            int w = endBlockX - startBlockX;
            int h = endBlockY - startBlockY;
            if (w <= 0 || h <= 0) return;

            _startBlockX = startBlockX;
            _startBlockY = startBlockY;
            _width = w;
            _height = h;

            var pixels = new Color[w * h];
            // Always start black; we'll explicitly set white/half where appropriate per column.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.Black;

            for (int lx = 0; lx < w; lx++)
            {
                int worldX = startBlockX + lx;

                // Find the TOP-MOST solid block in this column (lowest Y value in world coords).
                // Only blocks with IsSolid=true count as roof.
                int firstSolidJ = -1;  // -1 = column starts air
                for (int lj = 0; lj < h; lj++)
                {
                    int worldY = startBlockY + lj;
                    var bt = world.GetBlock(BlockLayer.Front, worldX, worldY);
                    if (bt == BlockType.Air) continue;
                    // Non-solid, non-air blocks let light pass, so the scan carries on below them.
                    if (BlockRegistry.Get(bt).IsSolid)
                    {
                        firstSolidJ = lj;
                        break;
                    }
                }

                int endIndex;
                if (firstSolidJ < 0)
                {
                    endIndex = h;
                }
                else
                {
                    // firstSolidJ .. +1 are white; +2 is half-brightness
                    endIndex = Math.Min(h, firstSolidJ + 1 + PenetrationBlocks);
                }

                for (int lj = 0; lj < endIndex; lj++)
                {
                    int idx = lj * w + lx;

                    // This test hard-codes +2 instead of using PenetrationBlocks, so the two must
                    // be changed together.
                    if (firstSolidJ >= 0 && lj == firstSolidJ + 2)
                    {
                        // 255 * 0.5 = 127.5 truncates to 127.
                        int c = (int)(255f * LastBlockFalloff);
                        pixels[idx] = new Color(c, c, c);
                    }
                    else
                    {
                        pixels[idx] = Color.White;
                    }
                }
            }

            // The texture is recreated only when its size changes; otherwise it is reused and
            // overwritten.
            if (_texture == null || _texture.Width != w || _texture.Height != h)
            {
                _texture?.Dispose();
                _texture = new Texture2D(device, w, h);
            }

            _texture.SetData(pixels);
        }

        // ── Cleanup ──────────────────────────────────────────────────────────────
        public void Dispose()
        {
            _texture?.Dispose();
            _texture = null;
        }
    }
}
