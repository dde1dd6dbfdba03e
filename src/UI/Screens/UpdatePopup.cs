using System.Diagnostics;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens;

/// <summary>
/// Small popup shown on launch when a pending update has been detected.
/// Optional updates can be dismissed; forced updates hide the close button.
/// Opening the download page closes the game.
/// </summary>
public sealed class UpdatePopup : Popup
{
    public override string Id => "UpdatePopup";

    /// <summary>
    /// Missing arguments fall back to "?" and to an optional update, so the popup still lays out
    /// and stays dismissable when the caller passes nothing.
    /// </summary>
    private string _remoteVersion = "";
    private bool _isForced;
    private readonly UIButton _downloadButton = new();
    private readonly UIButton _dismissButton = new();

    public UpdatePopup()
    {
        // Keep the window compact - it's a single call-to-action
        PopupWidth  = 440;
        PopupHeight = 210;
        IsDraggable = false;   // no content that benefits from repositioning
    }

    public override void OnEnter(ScreenTransitionArgs args)
    {
        base.OnEnter(args);
        _remoteVersion = args.Get("remoteVersion", "?");
        _isForced      = args.Get("forced",        false);
        Title          = _isForced ? "Update Required" : "Update Available";

        // Prevent the user from closing the popup when an update is required
        ShowCloseButton = !_isForced;
    }

    protected override void HandlePopupInput(InputState input, GameTime gameTime)
    {
        // ---- Download button (always active) ---------------------------------
        if (_downloadButton.Update(input))
        {
            // UseShellExecute lets the operating system open the address in the default browser.
            // Without it, .NET tries to start the address as an executable and throws.
            Process.Start(new ProcessStartInfo("https://www.game-updates.example/")
            {
                UseShellExecute = true
            });

            // The exit request comes right after the browser launch. If the popup has no manager
            // attached, the browser still opens but the game keeps running.
            ScreenManager?.RequestExit();
        }

        // ---- Dismiss button (optional updates only) -------------------------
        if (!_isForced && _dismissButton.Update(input))
            ScreenManager?.ClosePopup(Id);
    }

    protected override void DrawContent(
        SpriteBatch spriteBatch,
        GameTime gameTime,
        Rectangle contentBounds,
        float alpha)
    {
        const int contentPadX = 18;
        const int btnWidth    = 190;
        const int btnHeight   = 38;

        // ---- Main label ---------------------------------------------------
        string line1 = _isForced
            ? $"Version {_remoteVersion} is required to play."
            : $"Version {_remoteVersion} is available!";

        string line2 = _isForced
            ? "You must update from 0.7.0 to continue."
            : "This is an optional update - no rush.";

        var l1Size = Font.MeasureString(line1);
        var l2Size = Font.MeasureString(line2);

        // The horizontal padding doubles as the top margin, so text and buttons sit the same
        // distance from the content edges.
        float contentTop = contentBounds.Y + contentPadX;
        Font.DrawString(spriteBatch, line1,
            new Vector2(contentBounds.X + (contentBounds.Width - l1Size.X) / 2f, contentTop),
            Color.White * alpha);
        Font.DrawString(spriteBatch, line2,
            new Vector2(contentBounds.X + (contentBounds.Width - l2Size.X) / 2f,
                        contentTop + l1Size.Y + 6),
            new Color(170, 170, 170) * alpha);

        // ---- Buttons -------------------------------------------------------
        int btnY = contentBounds.Bottom - btnHeight - contentPadX;

        // Button bounds are assigned only here, during drawing, and HandlePopupInput hit-tests
        // whatever bounds were drawn last. In forced mode the dismiss button is never laid out or
        // updated, so it cannot be clicked.
        if (_isForced)
        {
            // Single centred Download button
            _downloadButton.Bounds = new Rectangle(
                contentBounds.X + (contentBounds.Width - btnWidth) / 2,
                btnY, btnWidth, btnHeight);
            _downloadButton.Text = "Download Update";
            _downloadButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        }
        else
        {
            // Two side-by-side buttons with a gap
            const int gap   = 14;
            // The two buttons and the gap are centred as one block, e.g. 190 * 2 + 14 = 394 px
            // wide.
            int totalW      = btnWidth * 2 + gap;
            int leftX       = contentBounds.X + (contentBounds.Width - totalW) / 2;

            _downloadButton.Bounds = new Rectangle(leftX, btnY, btnWidth, btnHeight);
            _downloadButton.Text   = "Download";
            _downloadButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _dismissButton.Bounds = new Rectangle(leftX + btnWidth + gap, btnY, btnWidth, btnHeight);
            _dismissButton.Text   = "Dismiss";
            _dismissButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        }
    }
}
