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

    public GraphicsDevice GraphicsDevice { get; }

    public SpriteBatchRenderer(GraphicsDevice graphicsDevice)
    {
        GraphicsDevice = graphicsDevice;
    }

    /// <summary>
    /// The origin is always zero, so rotation turns the glyph around its top-left corner.
    /// </summary>
    public void Draw(Texture2D texture, Vector2 pos, Rectangle? src, Color color, float rotation,
        Vector2 scale, float depth)
    {
        SpriteBatch.Draw(texture, pos, src, color, rotation, Vector2.Zero, scale, SpriteEffects.None, depth);
    }
}
