using FontStashSharp.Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Core;

/// <summary>
/// SpriteBatch-based font stash renderer.
/// </summary>
internal sealed class SpriteBatchRenderer : IFontStashRenderer
{
    /// <summary>
    /// Must be assigned before any text is drawn; it starts as null and Draw uses it without a
    /// check, so the caller sets it to the batch that is currently open.
    /// </summary>
    public SpriteBatch SpriteBatch { get; set; } = null!;

    public ITexture2DManager TextureManager { get; }

    public SpriteBatchRenderer(GraphicsDevice graphicsDevice)
    {
        TextureManager = new MonoGameTexture2DManager(graphicsDevice);
    }

    /// <summary>
    /// Turns FontStashSharp's System.Numerics and System.Drawing types into their MonoGame
    /// counterparts. The origin is always zero, so rotation turns the glyph around its top-left
    /// corner.
    /// </summary>
    public void Draw(object texture, System.Numerics.Vector2 pos, System.Drawing.Rectangle? src,
        FontStashSharp.FSColor color, float rotation, System.Numerics.Vector2 scale, float depth)
    {
        var tex = (Texture2D)texture;
        Microsoft.Xna.Framework.Rectangle? sourceRect = src.HasValue
            ? new Microsoft.Xna.Framework.Rectangle(src.Value.X, src.Value.Y, src.Value.Width, src.Value.Height)
            : null;
        var c = new Color(color.R, color.G, color.B, color.A);

        SpriteBatch.Draw(tex, new Vector2(pos.X, pos.Y), sourceRect, c, rotation,
            Vector2.Zero, new Vector2(scale.X, scale.Y), SpriteEffects.None, depth);
    }
}

internal sealed class MonoGameTexture2DManager : ITexture2DManager
{
    private readonly GraphicsDevice _graphicsDevice;

    public MonoGameTexture2DManager(GraphicsDevice graphicsDevice)
    {
        _graphicsDevice = graphicsDevice;
    }

    public object CreateTexture(int width, int height)
    {
        return new Texture2D(_graphicsDevice, width, height);
    }

    public System.Drawing.Point GetTextureSize(object texture)
    {
        var tex = (Texture2D)texture;
        return new System.Drawing.Point(tex.Width, tex.Height);
    }

    /// <summary>
    /// Writes only the sub-rectangle given by bounds. Data must hold at least Width*Height*4 bytes;
    /// an 8x10 glyph, for example, needs 320 bytes and becomes 80 colours.
    /// </summary>
    public void SetTextureData(object texture, System.Drawing.Rectangle bounds, byte[] data)
    {
        var tex = (Texture2D)texture;
        var pixelCount = bounds.Width * bounds.Height;
        var pixels = new Color[pixelCount];

        for (int i = 0; i < pixelCount; i++)
        {
            // FontStashSharp delivers RGBA data (4 bytes per pixel)
            pixels[i] = new Color(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        var bounds2 = new Microsoft.Xna.Framework.Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        tex.SetData(0, bounds2, pixels, 0, pixels.Length);
    }
}
