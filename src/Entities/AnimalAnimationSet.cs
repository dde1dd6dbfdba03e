using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Buildaria.Entities;

/// <summary>
/// Container for one animal template's animations, keyed by animation name
/// (e.g. "Idle", "Walk", "Dying"). Each value is a list of frame textures.
/// </summary>
public sealed class AnimalAnimationSet
{
    public Dictionary<string, Texture2D[]> Animations { get; } =
        new Dictionary<string, Texture2D[]>();

    public Texture2D[]? Get(params string[] names)
    {
        foreach (var n in names)
        {
            // Null and empty entries are skipped, so the first name that has at least one frame
            // wins; if none do, the result is null and callers fall back to the box drawing.
            if (n == null) continue;
            if (Animations.TryGetValue(n, out var frames) && frames.Length > 0)
                return frames;
        }
        return null;
    }
}
