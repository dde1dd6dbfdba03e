/*
 * Draws a horizontal bar whose fill width tracks Value as a fraction from 0 to 1, with an optional
 * centered label. It holds no input state and is only drawn. Layers go background, fill, border,
 * then label, so the 2-pixel border covers the fill's edges and the text lands on top.
 */
using Buildaria.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Controls;

public sealed class UIProgressBar
{
    public Rectangle Bounds { get; set; }
    public float Value { get; set; } // 0-1
    public string Label { get; set; } = "";
    public bool Visible { get; set; } = true;

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, GameFont font, float alpha)
    {
        if (!Visible)
            return;

        // Background
        var bgColor = new Color(40, 40, 40) * alpha;
        spriteBatch.Draw(pixel, Bounds, bgColor);

        // Progress bar fill
        float clampedValue = MathHelper.Clamp(Value, 0f, 1f);
        var fillColor = new Color(100, 180, 100) * alpha;
        // The fill sits 2 pixels inside each edge. For a 204-wide bar at 0.5 this gives (204 - 4)
        // * 0.5 = 100 pixels.
        var progressWidth = (int)((Bounds.Width - 4) * clampedValue);
        // Max(0, ...) keeps the fill width from going negative when Bounds is narrower than 4
        // pixels.
        var progressRect = new Rectangle(
            Bounds.X + 2,
            Bounds.Y + 2,
            System.Math.Max(0, progressWidth),
            Bounds.Height - 4);
        spriteBatch.Draw(pixel, progressRect, fillColor);

        // Border
        var borderColor = new Color(120, 120, 120) * alpha;
        DrawBorder(spriteBatch, pixel, Bounds, borderColor, thickness: 2);

        // Label text centered
        if (!string.IsNullOrWhiteSpace(Label))
        {
            var size = font.MeasureString(Label);
            var pos = new Vector2(
                Bounds.X + (Bounds.Width - size.X) / 2f,
                Bounds.Y + (Bounds.Height - size.Y) / 2f);
            font.DrawString(spriteBatch, Label, pos, Color.White * alpha);
        }
    }

    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, Rectangle bounds, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }
}
