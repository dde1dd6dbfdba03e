/*
 * Models a clickable rectangle that reports a click from Update and paints itself in Draw. The
 * caller owns Bounds and calls Update once per frame before Draw, so the hover state Draw reads is
 * current. Update sets IsHovered every frame and sets or clears IsPressed from the left mouse
 * button. Draw picks its fill and border shades from Enabled and IsHovered.
 */
using Buildaria.Core;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Controls;

public sealed class UIButton
{
    public Rectangle Bounds { get; set; }
    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool IsHovered { get; private set; }
    public bool IsPressed { get; private set; }

    /// <summary>
    /// Returns true only on the frame the left button goes down while the mouse is over Bounds and
    /// the button is enabled. IsPressed then stays true until the button is released, even if the
    /// mouse leaves. A disabled button still tracks hover but never reports a click.
    /// </summary>
    public bool Update(InputState input)
    {
        IsHovered = input.IsMouseOver(Bounds);

        if (!Enabled)
        {
            IsPressed = false;
            return false;
        }

        if (input.IsLeftMousePressed() && IsHovered)
        {
            IsPressed = true;
            return true;
        }

        if (!input.IsLeftMouseDown())
            IsPressed = false;

        return false;
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, GameFont font, float alpha, Color? bgOverride = null)
    {
        // A caller-supplied background replaces the gray shades whatever Enabled is. It is scaled
        // by 1.2 when hovered, which lightens it.
        Color bgColor = bgOverride.HasValue
            ? (IsHovered ? bgOverride.Value * 1.2f : bgOverride.Value)
            : Enabled
                ? (IsHovered ? new Color(70, 70, 70) : new Color(55, 55, 55))
                : new Color(40, 40, 40);

        Color borderColor = Enabled
            ? (IsHovered ? new Color(140, 140, 140) : new Color(100, 100, 100))
            : new Color(80, 80, 80);

        spriteBatch.Draw(pixel, Bounds, bgColor * alpha);
        DrawBorder(spriteBatch, pixel, Bounds, borderColor * alpha, 2);

        // Draw text centered
        if (!string.IsNullOrWhiteSpace(Text))
        {
            var size = font.MeasureString(Text);
            var pos = new Vector2(
                Bounds.X + (Bounds.Width - size.X) / 2f,
                Bounds.Y + (Bounds.Height - size.Y) / 2f);
            font.DrawString(spriteBatch, Text, pos, Color.White * alpha);
        }
    }

    /// <summary>
    /// Draws four strips of the given thickness along the inside of bounds: top, bottom, left, then
    /// right. They overlap at the corners, so the outline never extends past bounds.
    /// </summary>
    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, Rectangle bounds, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }
}
