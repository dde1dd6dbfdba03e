/*
 * Multi-line text entry that appends typed characters to Text while focused and draws the wrapped
 * text, keeping the newest lines in view. Focus comes from a left click inside Bounds and ends on
 * a click outside or on Escape. SetFocus subscribes OnTextInput to the window's TextInput event
 * and ClearFocus unsubscribes it, so characters arrive only between those calls. Callers supply
 * the window through SetWindow, then call Update, UpdateCursorBlink and Draw each frame. Editing
 * only appends or removes at the end, so the cursor is always drawn after the last character.
 */
using Buildaria.Core;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Text;

namespace Buildaria.UI.Controls;

public sealed class UITextArea
{
    /// <summary>
    /// Held so a click can focus without a window argument, and so ClearFocus unsubscribes from the
    /// same window it subscribed to.
    /// </summary>
    private GameWindow _window;
    private float _cursorBlinkTimer;
    private bool _cursorVisible = true;
    private const int Padding = 8;
    private const int LineHeight = 20;

    public Rectangle Bounds { get; set; }
    public string Text { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public int MaxLength { get; set; } = 500;
    public bool IsFocused { get; private set; }

    /// <summary>
    /// Returns true while focused, and also on the frame Escape removes focus, so the caller can
    /// treat keyboard input as taken by this control on those frames. If no window was set, a click
    /// still focuses but no text arrives.
    /// </summary>
    public bool Update(InputState input)
    {
        if (input.IsLeftMousePressed())
        {
            bool clickedInside = input.IsMouseOver(Bounds);
            if (clickedInside)
                SetFocus(_window);
            else if (IsFocused)
                ClearFocus();
        }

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
        // This guard keeps OnTextInput from being subscribed twice, which would insert every
        // character twice.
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

        // Backspace removes the last character. It is handled before the length check, so it still
        // works at MaxLength.
        if (c == '\b')
        {
            if (Text.Length > 0)
                Text = Text.Substring(0, Text.Length - 1);
            return;
        }

        // Enter arrives as a carriage return and is stored as a line feed, which WordWrap splits
        // on. Tabs are dropped.
        if (c == '\r') c = '\n';
        if (c == '\t') return;

        if (Text.Length >= MaxLength)
            return;

        Text += c;
    }

    /// <summary>
    /// Toggles cursor visibility for every 0.5 seconds of accumulated time. Subtracting instead of
    /// resetting keeps the leftover time, so a 0.6-second step leaves 0.1 toward the next toggle.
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

        int textWidth = Bounds.Width - (Padding * 2);
        // For example, a Height of 100 leaves 84 pixels inside the padding, which fits 84 / 20 = 4
        // whole lines.
        int visibleLines = (Bounds.Height - (Padding * 2)) / LineHeight;

        if (string.IsNullOrEmpty(Text))
        {
            font.DrawString(spriteBatch, Placeholder, 
                new Vector2(Bounds.X + Padding, Bounds.Y + Padding), 
                new Color(100, 100, 100) * alpha);
            return;
        }

        var lines = WordWrap(Text, font, textWidth);
        
        int startLine = Math.Max(0, lines.Count - visibleLines);
        int y = Bounds.Y + Padding;
        
        for (int i = startLine; i < lines.Count; i++)
        {
            if (y + LineHeight > Bounds.Y + Bounds.Height - Padding)
                break;

            font.DrawString(spriteBatch, lines[i], 
                new Vector2(Bounds.X + Padding, y), 
                Color.White * alpha);
            
            y += LineHeight;
        }

        // The cursor goes after the last wrapped line's measured width. For "abc\n" the lines are
        // "abc" and "", so the cursor sits at the start of the empty second row.
        if (IsFocused && _cursorVisible && lines.Count > 0)
        {
            int lastLineIndex = lines.Count - 1;
            string lastLine = lines[lastLineIndex];
            int visibleLineIndex = lastLineIndex - startLine;
            
            if (visibleLineIndex >= 0 && visibleLineIndex < visibleLines)
            {
                float cursorX = Bounds.X + Padding + font.MeasureString(lastLine).X;
                float cursorY = Bounds.Y + Padding + (visibleLineIndex * LineHeight) + 2;
                spriteBatch.Draw(pixel, new Rectangle((int)cursorX, (int)cursorY, 2, 16), Color.White * alpha);
            }
        }
    }

    /// <summary>
    /// Greedy wrap. It splits the text into paragraphs on line feeds, then each paragraph on single
    /// spaces, and keeps adding words to the current line while the measured width stays within
    /// maxWidth. A word wider than maxWidth on its own is placed unbroken on a line by itself. Each
    /// empty paragraph yields an empty line, so blank lines keep their height.
    /// </summary>
    private static List<string> WordWrap(string text, GameFont font, int maxWidth)
    {
        var lines = new List<string>();
        var paragraphs = text.Split('\n');

        foreach (var paragraph in paragraphs)
        {
            if (paragraph.Length == 0)
            {
                lines.Add("");
                continue;
            }

            var words = paragraph.Split(' ');
            var currentLine = new StringBuilder();

            foreach (var word in words)
            {
                string testLine = currentLine.Length == 0 ? word : currentLine + " " + word;
                var size = font.MeasureString(testLine);

                if (size.X > maxWidth && currentLine.Length > 0)
                {
                    lines.Add(currentLine.ToString());
                    currentLine.Clear();
                    currentLine.Append(word);
                }
                else
                {
                    if (currentLine.Length > 0)
                        currentLine.Append(' ');
                    currentLine.Append(word);
                }
            }

            // Added even when empty, so a paragraph of only spaces still keeps its row.
            lines.Add(currentLine.ToString());
        }

        return lines;
    }

    private static void DrawBorder(SpriteBatch spriteBatch, Texture2D pixel, Rectangle bounds, Color color, int thickness)
    {
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        spriteBatch.Draw(pixel, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }
}
