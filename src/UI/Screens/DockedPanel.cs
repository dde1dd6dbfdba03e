/*
 * Base for non-blocking panels that slide in from a chosen screen edge as the transition alpha
 * rises. Each panel spans the screen's other dimension and draws a bordered background, and the
 * game keeps updating underneath. Derived classes draw the content and handle input that lands
 * over the panel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.UI.Input;

namespace Buildaria.UI.Screens;

public enum DockEdge
{
    Left,
    Right,
    Top,
    Bottom
}

public abstract class DockedPanel : Screen
{
    protected DockEdge DockEdge { get; set; } = DockEdge.Right;
    protected int PanelWidth { get; set; } = 300;
    protected int PanelHeight { get; set; } = 200;
    protected Color PanelBackground { get; set; } = new(40, 40, 40, 230);
    protected Color PanelBorder { get; set; } = new(80, 80, 80);

    public override ScreenType Type => ScreenType.DockedPanel;
    public override bool BlocksInput => false;
    public override bool AllowsGameUpdate => true;

    /// <summary>
    /// Slides the panel along the dock axis: at alpha 0 it sits fully off-screen, and at alpha 1 it
    /// is flush with the edge. For example, a Right dock with width 300 on a 1280-wide screen at
    /// alpha 0.5 gives X = 1280 - 150 = 1130.
    /// </summary>
    protected Rectangle GetPanelBounds()
    {
        float alpha = GetTransitionAlpha();
        return DockEdge switch
        {
            DockEdge.Left => new Rectangle((int)(-PanelWidth * (1 - alpha)), 0, PanelWidth, ScreenHeight),
            DockEdge.Right => new Rectangle((int)(ScreenWidth - PanelWidth * alpha), 0, PanelWidth, ScreenHeight),
            DockEdge.Top => new Rectangle(0, (int)(-PanelHeight * (1 - alpha)), ScreenWidth, PanelHeight),
            DockEdge.Bottom => new Rectangle(0, (int)(ScreenHeight - PanelHeight * alpha), ScreenWidth, PanelHeight),
            _ => Rectangle.Empty
        };
    }

    public override bool HandleInput(InputState input, GameTime gameTime)
    {
        var panelBounds = GetPanelBounds();
        // When the mouse is outside the panel, the method returns false, so the input is reported
        // as not handled by this screen.
        if (panelBounds.Contains(input.MousePosition))
        {
            return HandlePanelInput(input, gameTime);
        }
        return false;
    }

    /// <summary>
    /// The default returns true for any input over the panel.
    /// </summary>
    protected virtual bool HandlePanelInput(InputState input, GameTime gameTime)
    {
        return true;
    }

    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        var panelBounds = GetPanelBounds();
        DrawRectangle(spriteBatch, panelBounds, PanelBackground);
        DrawBorder(spriteBatch, panelBounds, PanelBorder, 2);
        DrawContent(spriteBatch, gameTime, panelBounds);
    }

    protected abstract void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle panelBounds);
}
