/*
 * Builds one FontStashSharp FontSystem per FontRole from TTF files in a Fonts folder and hands out
 * GameFont wrappers at any requested size. Load must run before any Get or draw call, since it
 * creates the shared renderer and fills the role table; a missing font file makes
 * File.ReadAllBytes throw during Load. GameFont converts MonoGame vectors to System.Numerics ones
 * and draws through that one shared renderer.
 */
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Core;

public enum FontRole { UI, Title, Mono, Tooltip, Pixel }

/// <summary>
/// Thin wrapper around FontStashSharp.SpriteFontBase that exposes draw methods
/// using MonoGame types, so callers don't need any FontStashSharp references.
/// </summary>
public sealed class GameFont
{
    private readonly SpriteFontBase _font;

    /// <summary>
    /// Internal, so code outside the assembly gets instances only through FontManager.
    /// </summary>
    internal GameFont(SpriteFontBase font) => _font = font;

    public float LineHeight => _font.LineHeight;

    public Vector2 MeasureString(string text)
    {
        var s = _font.MeasureString(text); // returns numerics Vector2
        return new Vector2(s.X, s.Y);
    }

    public void DrawString(SpriteBatch spriteBatch, string text, Vector2 position, Color color)
    {
        // The renderer is shared by all GameFont instances, so it is pointed at the caller's batch
        // on every call.
        FontManager.Renderer.SpriteBatch = spriteBatch;
        _font.DrawText(FontManager.Renderer, text,
            new System.Numerics.Vector2(position.X, position.Y),
            color);
    }

    public void DrawString(SpriteBatch spriteBatch, string text, Vector2 position,
        Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
    {
        FontManager.Renderer.SpriteBatch = spriteBatch;
        // The single scale value is applied to both axes.
        _font.DrawText(FontManager.Renderer, text,
            new System.Numerics.Vector2(position.X, position.Y),
            color,
            rotation,
            new System.Numerics.Vector2(origin.X, origin.Y),
            new System.Numerics.Vector2(scale, scale),
            layerDepth);
    }
}

/// <summary>
/// Loads TTF fonts from the assets folder and provides sized GameFont instances
/// for use anywhere in the codebase.
/// </summary>
public static class FontManager
{
    /// <summary>
    /// Null until Load runs.
    /// </summary>
    internal static SpriteBatchRenderer Renderer { get; private set; } = null!;

    /// <summary>
    /// Get throws KeyNotFoundException for any role while Load has not yet filled this table.
    /// </summary>
    private static readonly Dictionary<FontRole, FontSystem> _systems = new();

    public static void Load(GraphicsDevice graphicsDevice, string assetsPath)
    {
        Renderer = new SpriteBatchRenderer(graphicsDevice);

        var fontsPath = Path.Combine(assetsPath, "Fonts");

        _systems[FontRole.UI]      = CreateSystem(fontsPath, "Roboto-Regular.ttf", "Roboto-Bold.ttf");
        _systems[FontRole.Title]   = CreateSystem(fontsPath, "Cinzel-Regular.ttf", "Cinzel-Bold.ttf");
        _systems[FontRole.Mono]    = CreateSystem(fontsPath, "RobotoMono-Regular.ttf");
        _systems[FontRole.Tooltip] = CreateSystem(fontsPath, "Nunito-Regular.ttf", "Nunito-Bold.ttf");
        _systems[FontRole.Pixel]   = CreateSystem(fontsPath, "PressStart2P-Regular.ttf");
    }

    /// <summary>
    /// Fonts are added in the order given, so glyphs come from the first listed font that has them
    /// and later fonts only fill gaps.
    /// </summary>
    private static FontSystem CreateSystem(string fontsPath, params string[] fonts)
    {
        var fs = new FontSystem();
        foreach (var f in fonts)
            fs.AddFont(File.ReadAllBytes(Path.Combine(fontsPath, f)));
        // Always add NotoSans last as a glyph fallback for characters not in the primary font
        fs.AddFont(File.ReadAllBytes(Path.Combine(fontsPath, "NotoSans-Regular.ttf")));
        return fs;
    }

    /// <summary>
    /// Each call builds a new wrapper around the size-specific font from the role's system.
    /// </summary>
    public static GameFont Get(FontRole role, float size)
        => new GameFont(_systems[role].GetFont(size));

    public static GameFont UI(float size)      => Get(FontRole.UI, size);
    public static GameFont Title(float size)   => Get(FontRole.Title, size);
    public static GameFont Mono(float size)    => Get(FontRole.Mono, size);
    public static GameFont Tooltip(float size) => Get(FontRole.Tooltip, size);
    public static GameFont Pixel(float size)   => Get(FontRole.Pixel, size);
}
