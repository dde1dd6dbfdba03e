using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Rendering;

/// <summary>
/// Renders block faces with static point lights.
/// </summary>
public class StaticLightPass
{
    private const int MaxLights = 16;

    // GPU parameter arrays — reused across frames to avoid GC pressure.
    private readonly Vector3[] _positions = new Vector3[MaxLights];
    private readonly Vector3[] _colors    = new Vector3[MaxLights];
    private readonly float[]   _radii     = new float[MaxLights];

    // Scratch list for CPU-side distance sort — pre-allocated, cleared each UpdateLights call.
    private readonly List<(float DistSq, Vector3 Pos, Vector3 Color, float Radius)> _candidates = new();

    private Effect? _effect;
    private int _lightCount;

    public Vector3 LanternColor { get; set; } = new Vector3(1f, 0.65f, 0.25f);
    public float LanternRadius { get; set; } = 12f;
    public float LanternIntensity { get; set; } = 0.7f;

    public bool IsLoaded => _effect is not null;

    public void LoadContent(ContentManager content)
    {
        _effect = content.Load<Effect>("Effects/StaticPointLights");
    }

    /// <summary>
    /// Updates the GPU light parameters from a list of WorldLights,
    /// culling beyond the visible region.  Pure CPU work — no GPU interaction.
    /// </summary>
    public void UpdateLights(IReadOnlyList<WorldLight> lights, Vector2 cameraCenter, Rectangle visibleBounds)
    {
        _candidates.Clear();

        foreach (var light in lights)
        {
            float radius = light.Radius;
            int bx = (int)light.Position.X;
            int by = (int)light.Position.Y;

            // Quick AABB cull
            if (bx < visibleBounds.Left - radius || bx > visibleBounds.Right + radius ||
                by < visibleBounds.Top - radius || by > visibleBounds.Bottom + radius)
                continue;

            // Anchor lights at the centre of the sampled block.
            float cx = light.Position.X + 0.5f;
            // Y is negated to match the effect's world space, where Y points up.
            float cy = -(light.Position.Y + 0.5f);
            float cz = light.Z;

            // Distance from camera center using the effect's Y-flipped world space
            float dx = cx - cameraCenter.X;
            // The camera's Y is negated too, so both points sit in the same flipped space before
            // measuring distance.
            float dy = cy - (-cameraCenter.Y);
            float distSq = dx * dx + dy * dy;

            var color = new Vector3(light.R / 255f, light.G / 255f, light.B / 255f);
            _candidates.Add((distSq, new Vector3(cx, cy, cz), color, light.Radius));
        }

        // Sort by distance — nearest lights first
        _candidates.Sort((a, b) => a.DistSq.CompareTo(b.DistSq));

        // Only the 16 nearest lights are sent; farther ones are dropped. Array slots at or beyond
        // _lightCount keep old values, and LightCount tells the shader to ignore them.
        _lightCount = System.Math.Min(_candidates.Count, MaxLights);
        for (int i = 0; i < _lightCount; i++)
        {
            _positions[i] = _candidates[i].Pos;
            _colors[i]    = _candidates[i].Color;
            _radii[i]     = _candidates[i].Radius;
        }
    }

    /// <summary>
    /// Applies the effect parameters for the current frame.
    /// </summary>
    public void Apply(Camera3D camera, Texture2D blockAtlas)
    {
        // Throws if LoadContent hasn't run; check IsLoaded first.
        _effect!.CurrentTechnique = _effect.Techniques["StaticLights"];
        // The ?. skips any parameter the effect doesn't declare, so no exception is thrown for it.
        _effect.Parameters["World"]?.SetValue(Matrix.Identity);
        _effect.Parameters["View"]?.SetValue(camera.ViewMatrix);
        _effect.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
        _effect.Parameters["BlockTexture"]?.SetValue(blockAtlas);
        _effect.Parameters["LightPositions"]?.SetValue(_positions);
        _effect.Parameters["LightColors"]?.SetValue(_colors);
        _effect.Parameters["LightRadii"]?.SetValue(_radii);
        _effect.Parameters["LightCount"]?.SetValue(_lightCount);
    }

    public EffectTechnique? Technique => _effect?.CurrentTechnique;

    public IEnumerable<EffectPass> Passes => _effect?.CurrentTechnique?.Passes ?? Enumerable.Empty<EffectPass>();

    public bool HasLights => _lightCount > 0;

    public void Dispose()
    {
        _effect?.Dispose();
        _effect = null;
    }
}
