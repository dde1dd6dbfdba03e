using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.World;

namespace Buildaria.Rendering;

public class SkyRenderer
{
    private readonly record struct StarPoint(float X, float Y, float Brightness)
    {
        public float X { get; init; } = X;
        public float Y { get; init; } = Y;
        public float Brightness { get; init; } = Brightness;
    }

    private const int StarCount = 300;
    private const float StarParallax = 0.015f;

    private Texture2D _pixel = null!;
    private DayNightCycle _dayNight = null!;

    private StarPoint[] _stars = null!;

    // ── Cloud layer data ──
    private readonly record struct CloudLayerDef(
        float Parallax,
        int CloudCount,
        float YBand,
        int BlockSize,
        int MinWidth,
        int MaxWidth,
        int MaxHeight,
        int YVarianceBlocks,
        Color Color)
    {
        public float Parallax { get; init; } = Parallax;
        public int CloudCount { get; init; } = CloudCount;
        public float YBand { get; init; } = YBand;
        public int BlockSize { get; init; } = BlockSize;
        public int MinWidth { get; init; } = MinWidth;
        public int MaxWidth { get; init; } = MaxWidth;
        public int MaxHeight { get; init; } = MaxHeight;
        public int YVarianceBlocks { get; init; } = YVarianceBlocks;
        public Color Color { get; init; } = Color;
    }

    private class CloudLayer(CloudLayerDef def, List<Cloud> clouds)
    {
        public CloudLayerDef Def { get; } = def;
        public List<Cloud> Clouds { get; } = clouds;
    }

    private class Cloud(float worldX, int cols, int[] heights, int yOffset = 0)
    {
        public float WorldX { get; set; } = worldX;
        public int Cols { get; } = cols;
        public int[] Heights { get; } = heights;
        public int YOffset { get; } = yOffset;
    }

    private static readonly CloudLayerDef[] LayerDefs =
    [
        new(Parallax: 0.30f, CloudCount: 4,  YBand: 0.10f, BlockSize: 17, MinWidth: 20, MaxWidth:  60, MaxHeight: 8, YVarianceBlocks: 2,
            new Color(245, 246, 255, 220)),
        new(Parallax: 0.18f, CloudCount: 6,  YBand: 0.25f, BlockSize: 11, MinWidth: 18, MaxWidth:  65, MaxHeight: 6, YVarianceBlocks: 4,
            new Color(232, 236, 248, 200)),
        new(Parallax: 0.08f, CloudCount: 9,  YBand: 0.40f, BlockSize:  6, MinWidth: 15, MaxWidth:  70, MaxHeight: 6, YVarianceBlocks: 7,
            new Color(218, 224, 242, 180)),
        new(Parallax: 0.03f, CloudCount: 13, YBand: 0.55f, BlockSize:  3, MinWidth: 12, MaxWidth:  80, MaxHeight: 4, YVarianceBlocks: 12,
            new Color(205, 212, 232, 155)),
        new(Parallax: 0.01f, CloudCount: 18, YBand: 0.75f, BlockSize:  2, MinWidth: 10, MaxWidth:  90, MaxHeight: 4, YVarianceBlocks: 20,
            new Color(190, 200, 220, 120)),
    ];

    private CloudLayer[] _cloudLayers = null!;

    public void Initialize(GraphicsDevice gd, DayNightCycle dayNight)
    {
        _dayNight = dayNight;

        _pixel = new Texture2D(gd, 1, 1);
        _pixel.SetData([Color.White]);

        GenerateStars();
        GenerateClouds();
    }

    private void GenerateStars()
    {
        // A fixed seed gives the same starfield on every run.
        var rng = new Random(42);
        _stars = new StarPoint[StarCount];
        for (int i = 0; i < StarCount; i++)
        {
            _stars[i] = new StarPoint(
                (float)rng.NextDouble(),
                (float)rng.NextDouble(),
                (float)(0.4 + rng.NextDouble() * 0.6));
        }
    }

    private void GenerateClouds()
    {
        _cloudLayers = new CloudLayer[LayerDefs.Length];
        // A fixed seed keeps the cloud shapes and positions the same on every run.
        var rng = new Random(99);

        for (int l = 0; l < LayerDefs.Length; l++)
        {
            var def = LayerDefs[l];
            var clouds = new List<Cloud>(def.CloudCount);

            for (int i = 0; i < def.CloudCount; i++)
                clouds.Add(GenerateCloud(rng, def, i, def.CloudCount));

            _cloudLayers[l] = new CloudLayer(def, clouds);
        }
    }

    /// <summary>
    /// Builds a cumulus cloud with a cotton-ball profile:
    /// a baseline of puffs and tapered edges that fade towards zero.
    /// </summary>
    private static Cloud GenerateCloud(Random rng, CloudLayerDef def, int index, int total)
    {
        // The upper bound of Random.Next is exclusive, so the + 1 makes MaxWidth reachable.
        int width  = rng.Next(def.MinWidth, def.MaxWidth + 1);
        float maxH = def.MaxHeight;

        var heights = new float[width];

        // ── 1. Base puffs ────────────────────────────────────────
        // Several gaussian blobs that create the cloud's wide, lumpy
        // foundation. There is no guarantee the outermost puffs sit
        // near the edges — the tapering envelope below is what keeps
        // the endpoints thin.
        int puffCount = rng.Next(4, 8);
        // Splits the width into equal slots with one puff centred in each, moved by up to ±20% of
        // a slot.
        float segW = (float)width / puffCount;
        for (int p = 0; p < puffCount; p++)
        {
            float cx       = segW * (p + 0.5f)
                           + (float)(rng.NextDouble() - 0.5) * segW * 0.4f;
            float baseSig  = width * (float)(0.05 + rng.NextDouble() * 0.07);
            float peakH    = maxH  * (float)(0.55 + rng.NextDouble() * 0.45);

            for (int x = 0; x < width; x++)
            {
                float dx    = x - cx;
                float gauss = (float)Math.Exp(-(dx * dx) / (2f * baseSig * baseSig));
                // Adding puffs together is capped at MaxHeight so overlapping puffs can't stack
                // above the layer's limit.
                heights[x]  = MathF.Min(maxH, heights[x] + gauss * peakH);
            }
        }

        // ── 2. Tapering envelope ─────────────────────────────────
        // Scale all heights by a Gaussian centred on the midpoint.
        // Radius ≈ 0.38 × width so both ends fall well below full height.
        float cn       = (width - 1) * 0.5f;
        // Layer widths of 10 or more put the ends about 1.3 sigma from the centre, which scales
        // them to about 0.4 of their height.
        float envSig   = width * 0.38f;
        for (int x = 0; x < width; x++)
        {
            float env    = (float)Math.Exp(-(x - cn) * (x - cn) / (2f * envSig * envSig));
            heights[x]  *= env;
        }

        // ── 3. Light 3-tap smooth ────────────────────────────────
        // Converts hard per-column step edges into a gentle ramp.
        // Done last so endpoints remain fully tapered after blending.
        for (int x = 1; x < width - 1; x++)
            heights[x] = (heights[x - 1] + heights[x] * 2f + heights[x + 1]) / 4f;

        // ── 4. Round to ints ─────────────────────────────────────
        var hInts = new int[width];
        for (int x = 0; x < width; x++)
            hInts[x] = (int)Math.Max(0f, Math.Round(heights[x]));

        // Clouds are spread evenly over 8000 units with up to 600 of jitter; with 4 clouds that
        // gives starts near 0, 2000, 4000 and 6000.
        float worldX   = index * (8000f / total) + (float)rng.NextDouble() * 600f;
        // The offset is always at least one block below the layer's band: between 1 and
        // YVarianceBlocks blocks down.
        int   yOffset  = rng.Next(1, def.YVarianceBlocks + 1) * def.BlockSize;
        return new Cloud(worldX, width, hInts, yOffset);
    }

    // ──────────────────────────────────────────────
    // Update
    // ──────────────────────────────────────────────

    public void Update(float dt)
    {
        // Stars & clouds are static
    }

    // ──────────────────────────────────────────────
    // Draw
    // ──────────────────────────────────────────────

    /// <summary>Rendering pixels per world block(zoom). Default matches historical constant.</summary>
    private const float DefaultPixelsPerBlock = 86.91453f;

    public void Draw(SpriteBatch sb, int screenW, int screenH,
                      float cameraWorldX, float cameraWorldY,
                      float pixelsPerBlock = DefaultPixelsPerBlock)
    {
        float skyLight  = _dayNight.GetSkyLightIntensity();
        // Night fades in as sky light drops below 0.6: light 0.3 gives nightFactor 0.5, and any
        // light of 0.6 or more gives 0, which hides the stars.
        float nightFactor = 1f - MathHelper.Clamp(skyLight / 0.6f, 0f, 1f);
        // Slightly more aggressive sky compression than surface lighting.
        float zoomScale = 1f + (pixelsPerBlock / DefaultPixelsPerBlock - 1f) * 0.5f;

        // Solid black base fill
        sb.Draw(_pixel, new Rectangle(0, 0, screenW, screenH), Color.Black);

        // Order matters: the stars sit under the gradient, whose alpha drops to 35 at night so
        // they show through, and the clouds are drawn last on top.
        DrawStars(sb, screenW, screenH, cameraWorldX, nightFactor);
        DrawGradient(sb, screenW, screenH, skyLight);
        DrawClouds(sb, screenW, screenH, cameraWorldX, cameraWorldY, nightFactor, zoomScale);
    }

    private void DrawGradient(SpriteBatch sb, int screenW, int screenH, float skyLight)
    {
        // Sky alpha follows the sky light so the background dims
        // together with the outdoor lighting.
        byte skyAlpha = (byte)MathHelper.Lerp(35f, 255f, MathHelper.Clamp(skyLight, 0f, 1f));

        // 4-stop vertical gradient: zenith → upper → horizon → ground glow
        var (zenith, upper, horizon, ground) = _dayNight.GetSkyGradient();

        float[] stops  = [0.00f, 0.28f, 0.62f, 1.00f];
        Color[] colors = [zenith, upper, horizon, ground];

        for (int py = 0; py < screenH; py++)
        {
            // Divides by screenH - 1 so the last row lands exactly on t = 1; a screen one pixel
            // tall would divide by zero.
            float t = (float)py / (screenH - 1);
            Color c = SampleGradient(colors, stops, t);
            c.A = skyAlpha; // modulate alpha by sky light
            sb.Draw(_pixel, new Rectangle(0, py, screenW, 1), c);
        }
    }

    private static Color SampleGradient(Color[] colors, float[] stops, float t)
    {
        for (int i = 0; i < stops.Length - 1; i++)
        {
            // A t of exactly 0 falls in the first segment, giving local 0 and the zenith colour.
            if (t <= stops[i + 1])
            {
                float local = (t - stops[i]) / (stops[i + 1] - stops[i]);
                return Color.Lerp(colors[i], colors[i + 1], local);
            }
        }
        return colors[^1];
    }

    private void DrawStars(SpriteBatch sb, int screenW, int screenH,
                            float cameraWorldX, float nightFactor)
    {
        if (nightFactor <= 0f) return;

        // Stars pan at near-zero parallax — distant sky
        float starOffset = cameraWorldX * StarParallax;

        foreach (var star in _stars)
        {
            int alpha = (int)(star.Brightness * nightFactor * 255);
            // Skips stars whose alpha truncates to zero, which avoids draw calls that would show
            // nothing.
            if (alpha <= 0) continue;

            // Adding screenW before the second modulo keeps the result non-negative, because C# %
            // keeps the sign of the dividend when the camera moves left.
            int sx = (int)(((star.X * screenW - starOffset) % screenW + screenW) % screenW);
            int sy = (int)(star.Y * screenH);

            // Dot size: 1 or 2px depending on brightness
            int dotSize = star.Brightness > 0.8f ? 2 : 1;
            sb.Draw(_pixel, new Rectangle(sx, sy, dotSize, dotSize),
                    new Color(255, 255, 255, alpha));
        }
    }

    private void DrawClouds(SpriteBatch sb, int screenW, int screenH,
                             float cameraWorldX, float cameraWorldY,
                             float nightFactor, float zoomScale)
    {
        // Clouds wrap over a span of 2.5 screen widths, then shift left by half a screen so they
        // can enter from off-screen.
        float spacing = screenW * 2.5f;

        foreach (var layer in _cloudLayers)
        {
            var def = layer.Def;

            // Tint factor: fully bright during day, dim at night
            float bright = MathHelper.Lerp(1f, 0.25f, nightFactor);
            // Only RGB is dimmed; alpha keeps the layer's own transparency.
            var layerColor = new Color(
                (int)(def.Color.R * bright),
                (int)(def.Color.G * bright),
                (int)(def.Color.B * bright),
                (int)def.Color.A);

            int yBase = (int)(def.YBand * screenH);

            foreach (var cloud in layer.Clouds)
            {
                // Parallax: subtract a fraction of camera world movement
                float rawX = cloud.WorldX - cameraWorldX * def.Parallax * 40f;

                // Wrap into a torus of width `spacing`
                rawX = ((rawX % spacing) + spacing) % spacing - screenW * 0.5f;

                // Scale the block footprint by the zoom, never below one pixel.
                float step = Math.Max(1f, def.BlockSize * zoomScale);
                DrawCloud(sb, cloud, (int)rawX, yBase + cloud.YOffset, step, layerColor);
            }
        }
    }

    /// <summary>
    /// Renders a cloud as a series of vertical (or flat) column sprites.
    /// The silhouette follows the precomputed height profile, with fully
    /// transparent columns left as gaps so edges are irregular.
    /// </summary>
    private void DrawCloud(SpriteBatch sb, Cloud cloud, int x, int baseY,
                            float blockSize, Color color)
    {
        // Darker shadow color for the flat underside of each column
        var shadowColor = new Color(
            (int)(color.R * 0.76f),
            (int)(color.G * 0.78f),
            (int)(color.B * 0.82f),
            (int)color.A);

        for (int c = 0; c < cloud.Cols; c++)
        {
            int h = cloud.Heights[c];
            if (h <= 0) continue; // gap

            float cx = x + c * blockSize;
            // Columns grow upward from baseY, so every cloud shares a flat bottom.
            float cy = baseY - h * blockSize;

            // Columns at either end or beside a gap are drawn in one colour with no shadow block;
            // the c == Cols - 1 test must come before Heights[c + 1] to stay in bounds.
            bool isEdge       = c == 0 || c == cloud.Cols - 1
                                || cloud.Heights[c + 1] == 0
                                || (c > 0 && cloud.Heights[c - 1] == 0);

            // Tall columns draw h - 1 blocks in the main colour and one shadow block, which
            // together fill the full height h.
            if (h > 1 && !isEdge)
            {
                // Tall column: main body + shadow at base
                sb.Draw(_pixel, new Vector2(cx, cy), null, color,
                        0f, Vector2.Zero, new Vector2(blockSize, (h - 1) * blockSize),
                        SpriteEffects.None, 0f);

                // Shadow at the bottom block
                sb.Draw(_pixel, new Vector2(cx, baseY - blockSize), null, shadowColor,
                        0f, Vector2.Zero, new Vector2(blockSize, blockSize),
                        SpriteEffects.None, 0f);
            }
            else
            {
                // Single-height or edge column — just use main color
                sb.Draw(_pixel, new Vector2(cx, cy), null, color,
                        0f, Vector2.Zero, new Vector2(blockSize, h * blockSize),
                        SpriteEffects.None, 0f);
            }
        }
    }
}
