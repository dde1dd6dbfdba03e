using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens;

/// <summary>
/// Base class for screens that overlay on top of another screen.
/// Draws with a semi-transparent dark background overlay.
/// </summary>
public abstract class Overlay : Screen
{
    public override ScreenType Type => ScreenType.Overlay;
    public override bool BlocksInput => true;
    public override bool AllowsGameUpdate => true;

    protected byte BackgroundDarkness { get; set; } = 150;

    protected Overlay() { }

    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        var transitionAlpha = GetTransitionAlpha();
        // The dim follows the transition fade: the default 150 at full alpha darkens by about 59%.
        var darkness = (BackgroundDarkness / 255f) * transitionAlpha;

        // The dim layer is drawn first so the overlay content appears over it, not under it.
        DrawRectangle(spriteBatch, new Rectangle(0, 0, ScreenWidth, ScreenHeight), Color.Black * darkness);
        DrawContent(spriteBatch, gameTime, transitionAlpha);
    }

    protected abstract void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, float alpha);
}
