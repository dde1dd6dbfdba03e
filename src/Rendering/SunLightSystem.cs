using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Rendering;

/// <summary>
/// Directional sun light with shadow map support, the sibling of PointLightSystem. An orthographic
/// view from the sun covers the visible blocks, and the sun's direction follows the time of day.
/// </summary>
public class SunLightSystem
{
    private const int ShadowMapResolution = 1024;

    /// <summary>
    /// How far the sun's direction leans into the wall (-Z), so the front faces are always lit.
    /// </summary>
    private const float SunDepthTilt = 0.5f;

    /// <summary>
    /// Lowest sun elevation in radians (about 11°), so shadows never grow endless at the horizon.
    /// </summary>
    private const float MinElevation = 0.2f;

    private Matrix _lightViewProjection;

    /// <summary>Depth from the sun, written by the DepthPass technique.</summary>
    public RenderTarget2D? ShadowMap { get; private set; }

    /// <summary>The sun effect; null until LoadContent succeeds.</summary>
    public Effect? Effect { get; private set; }

    /// <summary>True once the effect has loaded.</summary>
    public bool IsLoaded => Effect != null;

    /// <summary>When true, UpdateFromDayNight leaves the sun where it is (F7).</summary>
    public bool Frozen { get; set; }

    /// <summary>
    /// The direction the sunlight travels, in world space (Y up, +Z toward the camera); it need not
    /// be normalised. Starts at noon.
    /// </summary>
    public Vector3 SunDirection { get; set; } = new Vector3(0f, -1f, -SunDepthTilt);

    /// <summary>Light that reaches faces turned away from the sun or in shadow.</summary>
    public Vector3 AmbientColor { get; set; } = new Vector3(0.4f);

    /// <summary>Depth offset that keeps surfaces from shadowing themselves.</summary>
    public float ShadowBias { get; set; } = 0.005f;

    /// <summary>Spread of the shadow-map samples in texels; larger gives softer shadow edges.</summary>
    public float ShadowSoftness { get; set; } = 1.5f;

    /// <summary>
    /// Creates the shadow map render target and loads the sun effect.
    /// </summary>
    public void LoadContent(GraphicsDevice device, ContentManager content)
    {
        // Single-channel float depth, as for the point light.
        ShadowMap = new RenderTarget2D(
            device,
            ShadowMapResolution,
            ShadowMapResolution,
            mipMap: false,
            SurfaceFormat.Single,
            DepthFormat.Depth24);

        Effect = content.Load<Effect>("Effects/SunLight");
    }

    /// <summary>
    /// Fits an orthographic view from the sun round the visible blocks: all three layers (z -2 to
    /// 1) of the rectangle's columns and rows.
    /// </summary>
    public void UpdateLightMatrices(Rectangle visibleBlocks)
    {
        Vector3 direction = Vector3.Normalize(SunDirection);
        // Block rows are negated into world Y, as in ChunkMesh.
        var min = new Vector3(visibleBlocks.Left, -visibleBlocks.Bottom, -2f);
        var max = new Vector3(visibleBlocks.Right, -visibleBlocks.Top, 1f);
        Vector3 center = (min + max) / 2f;

        // Backing off by the full diagonal puts every corner in front of the sun's eye.
        Matrix lightView = Matrix.CreateLookAt(center - direction * Vector3.Distance(min, max), center, Vector3.Up);

        // Bounds of the region's eight corners as the sun sees them.
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) == 0 ? min.X : max.X,
                (i & 2) == 0 ? min.Y : max.Y,
                (i & 4) == 0 ? min.Z : max.Z);
            Vector3 v = Vector3.Transform(corner, lightView);
            lo = Vector3.Min(lo, v);
            hi = Vector3.Max(hi, v);
        }

        // View space looks down -Z, so the nearest corner has the largest z.
        Matrix lightProjection = Matrix.CreateOrthographicOffCenter(lo.X, hi.X, lo.Y, hi.Y, -hi.Z, -lo.Z);
        // View first, then projection, as MonoGame uses row vectors.
        _lightViewProjection = lightView * lightProjection;
    }

    /// <summary>
    /// Begins the shadow map pass with the DepthPass technique: sets the shadow map as render
    /// target and applies the depth pass parameters.
    /// </summary>
    public void BeginShadowMapPass(GraphicsDevice device, Texture2D blockAtlas)
    {
        device.SetRenderTarget(ShadowMap);
        // White is the largest depth, so texels with no geometry read as unoccluded.
        device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);

        Effect!.Parameters["World"]?.SetValue(Matrix.Identity);
        Effect.Parameters["LightViewProjection"]?.SetValue(_lightViewProjection);
        Effect.Parameters["BlockTexture"]?.SetValue(blockAtlas);
        Effect.CurrentTechnique = Effect.Techniques["DepthPass"];
    }

    /// <summary>
    /// Finishes the shadow map pass and restores the back buffer.
    /// </summary>
    public void EndShadowMapPass(GraphicsDevice device)
    {
        device.SetRenderTarget(null);
    }

    /// <summary>
    /// Sets the MainPass technique and its parameters before the blocks are drawn.
    /// </summary>
    public void ApplyMainPass(Camera3D camera, Texture2D blockAtlas)
    {
        Effect!.CurrentTechnique = Effect.Techniques["MainPass"];
        Effect.Parameters["World"]?.SetValue(Matrix.Identity);
        Effect.Parameters["View"]?.SetValue(camera.ViewMatrix);
        Effect.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
        Effect.Parameters["LightViewProjection"]?.SetValue(_lightViewProjection);
        Effect.Parameters["BlockTexture"]?.SetValue(blockAtlas);
        Effect.Parameters["ShadowMapTexture"]?.SetValue(ShadowMap);
        Effect.Parameters["SunDirection"]?.SetValue(Vector3.Normalize(SunDirection));
        Effect.Parameters["AmbientColor"]?.SetValue(AmbientColor);
        Effect.Parameters["ShadowMapSize"]?.SetValue(new Vector2(ShadowMapResolution, ShadowMapResolution));
        Effect.Parameters["ShadowBias"]?.SetValue(ShadowBias);
        Effect.Parameters["PCFSpread"]?.SetValue(ShadowSoftness);
    }

    /// <summary>
    /// Moves the sun with the hour unless Frozen: it rises on the left at 6 AM, stands overhead at
    /// noon and sets on the right at 6 PM. The night hours repeat the arc as the moon, so the light
    /// always comes from above; the darkness itself comes from the sky light.
    /// </summary>
    public void UpdateFromDayNight(DayNightCycle dayNight)
    {
        if (Frozen)
            return;

        // 0 at 6 AM and 6 PM, 0.5 at noon and midnight.
        float t = ((dayNight.Hour + 18f) % 12f) / 12f;
        float elevation = MathHelper.Lerp(MinElevation, MathF.PI - MinElevation, t);
        // The light travels away from the sun: rightward in the morning, down at noon.
        SunDirection = new Vector3(MathF.Cos(elevation), -MathF.Sin(elevation), -SunDepthTilt);
    }
}
