/*
 * Tracks a vertical scroll position in pixels for content taller than its viewport. The position
 * is driven by the mouse wheel over the view and by dragging a thumb on a separate track. Callers
 * set ContentHeight and ViewportHeight, call Update once per frame with the view and track
 * rectangles, then call Draw with the same track and read ScrollOffset to shift their content.
 * ScrollOffset stays between 0 and ContentHeight minus ViewportHeight. GetThumbBounds maps that
 * offset to a thumb position, and the drag code maps a thumb position back to an offset.
 */
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Buildaria.UI.Controls;

public sealed class UIScrollBar
{
    /// <summary>
    /// Stays true from a left press on the thumb until the button is released, so dragging
    /// continues when the mouse leaves the thumb or track.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Distance from the thumb's top to the point that was grabbed, so the thumb keeps that point
    /// under the cursor instead of jumping its top to it.
    /// </summary>
    private int _dragOffsetY;

    public float ScrollOffset { get; private set; }
    public int ContentHeight { get; set; }
    public int ViewportHeight { get; set; }
    public float ScrollSpeed { get; set; } = 0.35f; // pixels per wheel unit

    public void Update(InputState input, Rectangle viewBounds, Rectangle trackBounds)
    {
        // When everything fits there is nothing to scroll. Resetting the offset and the drag keeps
        // a stale position from reappearing if the content later grows.
        if (ContentHeight <= ViewportHeight)
        {
            ScrollOffset = 0;
            _isDragging = false;
            return;
        }

        // Mouse wheel scrolling
        int wheelDelta = input.ScrollWheelDelta;
        if (wheelDelta != 0 && viewBounds.Contains(input.MousePosition))
        {
            // A positive wheel delta scrolls up. At the default speed, a delta of 120 moves 42
            // pixels.
            ScrollOffset -= wheelDelta * ScrollSpeed;
            Clamp();
        }

        // Thumb dragging
        Rectangle thumbBounds = GetThumbBounds(trackBounds);
        if (input.IsLeftMousePressed() && thumbBounds.Contains(input.MousePosition))
        {
            _isDragging = true;
            _dragOffsetY = input.MouseY - thumbBounds.Y;
        }

        if (_isDragging)
        {
            if (input.IsLeftMouseDown())
            {
                int trackTop = trackBounds.Y;
                int trackH = trackBounds.Height;
                int thumbH = thumbBounds.Height;
                // Kept at least 1 so the division below never divides by zero when the thumb fills
                // the track.
                int maxThumbTop = Math.Max(1, trackH - thumbH);

                float newThumbTop = Math.Clamp(input.MouseY - _dragOffsetY, trackTop, trackTop + maxThumbTop);
                // Maps the thumb top linearly back to an offset. With 150 pixels of travel and a
                // MaxScroll of 600, a thumb 75 pixels down gives 300.
                float normalized = (newThumbTop - trackTop) / maxThumbTop;
                ScrollOffset = normalized * MaxScroll;
            }
            else
            {
                _isDragging = false;
            }
        }

        Clamp();
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, Rectangle trackBounds, float alpha)
    {
        if (ContentHeight <= ViewportHeight)
            return;

        var trackColor = new Color(35, 35, 35) * alpha;
        var thumbColor = new Color(90, 90, 90) * alpha;
        var borderColor = new Color(80, 80, 80) * alpha;

        spriteBatch.Draw(pixel, trackBounds, trackColor);
        DrawBorder(spriteBatch, pixel, trackBounds, borderColor, 1);

        var thumbBounds = GetThumbBounds(trackBounds);
        spriteBatch.Draw(pixel, thumbBounds, thumbColor);
        DrawBorder(spriteBatch, pixel, thumbBounds, borderColor, 1);
    }

    /// <summary>
    /// Thumb height is the track height scaled by the visible fraction, with a minimum of 18
    /// pixels. For example, a viewport of 200 over content of 800 on a 200-pixel track gives a
    /// 50-pixel thumb and 150 pixels of travel, and an offset of 300 out of 600 puts its top 75
    /// pixels down. The thumb is inset 1 pixel on each side. Because this divides by ContentHeight,
    /// it is only reached after the content-fits check.
    /// </summary>
    private Rectangle GetThumbBounds(Rectangle trackBounds)
    {
        int trackHeight = trackBounds.Height;
        float ratio = (float)ViewportHeight / ContentHeight;
        int thumbHeight = Math.Max(18, (int)(trackHeight * ratio));
        int maxThumbTop = Math.Max(1, trackHeight - thumbHeight);

        float scrollRatio = MaxScroll <= 0 ? 0 : ScrollOffset / MaxScroll;
        int thumbTop = trackBounds.Y + (int)MathF.Round(scrollRatio * maxThumbTop);

        return new Rectangle(trackBounds.X + 1, thumbTop, trackBounds.Width - 2, thumbHeight);
    }

    private float MaxScroll => Math.Max(0, ContentHeight - ViewportHeight);

    private void Clamp()
    {
        if (ScrollOffset < 0) ScrollOffset = 0;
        if (ScrollOffset > MaxScroll) ScrollOffset = MaxScroll;
    }

    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, Rectangle bounds, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }
}
