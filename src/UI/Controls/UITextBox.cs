/*
 * Single-line text entry. A click inside Bounds focuses it and subscribes OnTextInput to the
 * window's TextInput event; a click outside or Escape unfocuses it and unsubscribes. Typed
 * characters are appended to Text once the length limit and the optional CharFilter accept them.
 * Callers set the window with SetWindow and call Update, UpdateCursorBlink and Draw each frame.
 * The cursor is drawn at the end of Text, since editing only happens there.
 */
using Buildaria.Core;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Buildaria.UI.Controls;

public sealed class UITextBox
{
    private GameWindow _window;
    private float _cursorBlinkTimer;
    private bool _cursorVisible = true;

    public Rectangle Bounds { get; set; }
    public string Text { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public int MaxLength { get; set; } = 32;
    public bool IsFocused { get; private set; }
    /// <summary>
    /// Optional predicate applied to each typed character: returning false drops the character, and
    /// null accepts every character. Backspace is handled before the filter, so it always deletes.
    /// </summary>
    public Func<char, bool> CharFilter { get; set; }

    /// <summary>
    /// Returns true while focused, and on the frame Escape unfocuses, marking keyboard input as
    /// taken by this box.
    /// </summary>
    public bool Update(InputState input)
    {
        // Mouse click to focus/unfocus
        if (input.IsLeftMousePressed())
        {
            bool clickedInside = input.IsMouseOver(Bounds);
            if (clickedInside)
                SetFocus(_window);
            else if (IsFocused)
                ClearFocus();
        }

        // ESC to unfocus
        if (IsFocused && input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Escape))
        {
            ClearFocus();
            return true;
        }

        return IsFocused;
    }

    public void SetWindow(GameWindow window)
    {
        _window = window;
    }

    public void SetFocus(GameWindow window)
    {
        // This guard prevents a second subscription, which would append each typed character
        // twice. ClearFocus has the matching guard.
        if (IsFocused) return;

        _window = window;
        IsFocused = true;
        _cursorBlinkTimer = 0f;
        _cursorVisible = true;

        if (_window != null)
            _window.TextInput += OnTextInput;
    }

    public void ClearFocus()
    {
        if (!IsFocused) return;

        IsFocused = false;

        if (_window != null)
            _window.TextInput -= OnTextInput;
    }

    private void OnTextInput(object sender, TextInputEventArgs e)
    {
        char c = e.Character;

        // Backspace
        if (c == '\b')
        {
            if (Text.Length > 0)
                Text = Text.Substring(0, Text.Length - 1);
            return;
        }

        // Ignore newlines/tabs
        if (c == '\r' || c == '\n' || c == '\t')
            return;

        // Check max length
        if (Text.Length >= MaxLength)
            return;

        // Check filter
        if (CharFilter != null && !CharFilter(c))
            return;

        Text += c;
    }

    /// <summary>
    /// Flips cursor visibility every 0.5 seconds, carrying leftover time into the next period.
    /// </summary>
    public void UpdateCursorBlink(float deltaSeconds)
    {
        if (!IsFocused) return;

        _cursorBlinkTimer += deltaSeconds;
        if (_cursorBlinkTimer >= 0.5f)
        {
            _cursorBlinkTimer -= 0.5f;
            _cursorVisible = !_cursorVisible;
        }
    }

    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, GameFont font, float alpha)
    {
        Color backgroundColor = IsFocused 
            ? new Color(30, 30, 30)
            : new Color(20, 20, 20);

        var borderColor = IsFocused
            ? new Color(120, 160, 200)
            : new Color(80, 80, 80);

        spriteBatch.Draw(pixel, Bounds, backgroundColor * alpha);
        DrawBorder(spriteBatch, pixel, Bounds, borderColor * alpha, thickness: 2);

        int padding = 8;
        Rectangle textRect = new(Bounds.X + padding, Bounds.Y, Bounds.Width - (padding * 2), Bounds.Height);
        
        // When Text is empty, the placeholder is drawn in gray in its place. Either string is
        // vertically centered and starts 8 pixels from the left edge.
        string displayText = string.IsNullOrEmpty(Text) ? Placeholder : Text;
        Color textColor = string.IsNullOrEmpty(Text) 
            ? new Color(120, 120, 120) 
            : Color.White;

        if (!string.IsNullOrEmpty(displayText))
        {
            var size = font.MeasureString(displayText);
            Vector2 position = new(textRect.X, textRect.Y + (textRect.Height - size.Y) / 2);
            font.DrawString(spriteBatch, displayText, position, textColor * alpha);
        }

        if (IsFocused && _cursorVisible)
        {
            string currentText = Text ?? "";
            // The cursor follows the measured width of Text, so with empty Text it sits at the
            // left padding, over the start of any placeholder. It spans the box height minus 4
            // pixels at the top and bottom.
            float cursorX = textRect.X + (currentText.Length > 0 ? font.MeasureString(currentText).X : 0);
            float cursorY = textRect.Y + 4;
            float cursorHeight = textRect.Height - 8;
            spriteBatch.Draw(pixel, new Rectangle((int)cursorX, (int)cursorY, 2, (int)cursorHeight), Color.White * alpha);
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
