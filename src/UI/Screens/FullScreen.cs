/*
 * Base for opaque full-screen screens that block input and pause game updates. Each one fills the
 * whole screen with a background faded by the transition alpha, then derived classes draw their
 * content with that same alpha.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens;

public abstract class FullScreen : Screen
{
    protected Color BackgroundColor { get; set; } = new(30, 30, 50);

    public override ScreenType Type => ScreenType.FullScreen;
    public override bool BlocksInput => true;
    public override bool AllowsGameUpdate => false;

    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        float alpha = GetTransitionAlpha();
        var bgColor = BackgroundColor * alpha;

        DrawRectangle(spriteBatch, new Rectangle(0, 0, ScreenWidth, ScreenHeight), bgColor);
        DrawContent(spriteBatch, gameTime, alpha);
    }

    protected abstract void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, float alpha);
}
