/*
 * Collects a name for a beacon at the given coordinates in a modal, draggable popup, reports it
 * through OnConfirm and then closes itself. OnEnter reads the window, coordinates and default name
 * from the transition arguments, then focuses a text box pre-filled with that default. Each frame
 * HandlePopupInput updates the text box, lays out the two buttons and tests them. DrawContent lays
 * out the same controls for drawing, and both put the buttons at content.Y + 88 so clicks land
 * where the buttons are shown. Confirm and Cancel both invoke OnConfirm and ask the ScreenManager
 * to close the popup by its Id.
 */
using System;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.UI.Screens
{
    /// <summary>
    /// Small centered modal popup for naming a newly placed beacon.
    /// Shows a text box pre-filled with the default name and Confirm/Cancel buttons.
    /// </summary>
    public sealed class BeaconNamePopup : Popup
    {
        /// <summary>
        /// One text box is reused for every opening, and OnEnter overwrites its Text each time.
        /// </summary>
        private readonly UITextBox _nameBox = new()
        {
            MaxLength = 32,
            Placeholder = "Enter beacon name...",
        };

        private readonly UIButton _confirmButton = new() { Text = "Confirm" };
        private readonly UIButton _cancelButton = new() { Text = "Cancel" };

        /// <summary>
        /// Handed to the text box in OnEnter; stays null when the arguments carry no window.
        /// </summary>
        private GameWindow? _gameWindow;
        /// <summary>
        /// The coordinates are only stored and passed back through OnConfirm; nothing else here
        /// reads them.
        /// </summary>
        private int _beaconX;
        private int _beaconY;
        /// <summary>
        /// Used when the typed text is blank, and always reported on Cancel.
        /// </summary>
        private string _defaultName = "";

        /// <summary>
        /// Fired when the player confirms a name. Arguments: (name, beaconX, beaconY).
        /// </summary>
        public event Action<string, int, int>? OnConfirm;

        /// <summary>
        /// Key passed to ScreenManager.ClosePopup when either button closes the popup.
        /// </summary>
        public override string Id => "BeaconNamePopup";

        /// <remarks>
        /// Returns true so <see cref="ScreenManager"/> still calls
        /// <see cref="Update"/> on this popup while the game screen is underneath.
        /// </remarks>
        public override bool AllowsGameUpdate => true;

        public BeaconNamePopup()
        {
            Title = "Name Beacon";
            IsModal = true;
            IsDraggable = true;
            ShowCloseButton = false;
            PopupWidth = 380;
            PopupHeight = 165;
        }

        public override void OnEnter(ScreenTransitionArgs? args)
        {
            base.OnEnter(args);
            // Each value has a fallback for a null args: no window, position (0, 0) and the name
            // "Beacon 1".
            _gameWindow = args?.Get<GameWindow?>("window");
            _beaconX = args?.Get<int>("x", 0) ?? 0;
            _beaconY = args?.Get<int>("y", 0) ?? 0;
            _defaultName = args?.Get<string>("defaultName", "Beacon 1") ?? "Beacon 1";
            _nameBox.SetWindow(_gameWindow);
            // Text is reset before focusing, so a reopened popup shows the new default rather than
            // the last entry.
            _nameBox.Text = _defaultName;
            _nameBox.SetFocus(_gameWindow);
        }

        public override void OnExit()
        {
            // Focus is released on every exit, whichever button closed the popup.
            _nameBox.ClearFocus();
            base.OnExit();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // The blink timer advances by the frame's elapsed seconds, about 0.0167 at 60 frames
            // per second.
            _nameBox.UpdateCursorBlink((float)gameTime.ElapsedGameTime.TotalSeconds);
        }

        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            // Text box input is processed before either button is tested.
            _nameBox.Update(input);

            var content = GetContentBounds();
            int btnY = content.Y + 88;
            int btnW = 110;
            int btnH = 34;
            int gap = 12;
            int totalW = btnW * 2 + gap;
            // Centers the 232px button pair; for content 380px wide, startX is content.X + 74.
            int startX = content.X + (content.Width - totalW) / 2;

            // Bounds are set here as well as in DrawContent, so hit-testing does not depend on a
            // draw having run since the popup was dragged.
            _confirmButton.Bounds = new Rectangle(startX, btnY, btnW, btnH);
            _cancelButton.Bounds = new Rectangle(startX + btnW + gap, btnY, btnW, btnH);

            // Enter confirms only while the text box is unfocused, whereas a click on Confirm
            // works either way; returning afterwards skips the Cancel test once the popup is
            // closing.
            if (_confirmButton.Update(input) || (!_nameBox.IsFocused && input.IsKeyPressed(Keys.Enter)))
            {
                Confirm();
                return;
            }

            if (_cancelButton.Update(input))
            {
                // Cancel still reports through OnConfirm, but with the default name, ignoring
                // whatever was typed.
                OnConfirm?.Invoke(_defaultName, _beaconX, _beaconY);
                ScreenManager?.ClosePopup(Id);
            }
        }

        private void Confirm()
        {
            // Empty or whitespace-only text falls back to the default; otherwise the surrounding
            // spaces are trimmed, so "  Home " becomes "Home".
            string name = string.IsNullOrWhiteSpace(_nameBox.Text)
                ? _defaultName
                : _nameBox.Text.Trim();
            OnConfirm?.Invoke(name, _beaconX, _beaconY);
            ScreenManager?.ClosePopup(Id);
        }

        protected override void DrawContent(
            SpriteBatch spriteBatch,
            GameTime gameTime,
            Rectangle contentBounds,
            float alpha)
        {
            int pad = 20;
            int cx = contentBounds.X + pad;
            int cw = contentBounds.Width - pad * 2;
            int y = contentBounds.Y + pad;

            // Label above the text box
            Font.DrawString(spriteBatch, "Beacon Name",
                new Vector2(cx, y), Color.LightGray * alpha);
            y += 20;

            // The box starts 40px below the content top (20 padding plus 20 for the label) and
            // leaves 20px on each side.
            _nameBox.Bounds = new Rectangle(cx, y, cw, 32);
            _nameBox.Draw(spriteBatch, PixelTexture, Font, alpha);
            // 20 + 20 + 48 puts the buttons at content.Y + 88, the same as HandlePopupInput.
            y += 48; // text box height (32) + 16 gap

            // Buttons
            int btnW = 110, btnH = 34, gap = 12;
            int totalW = btnW * 2 + gap;
            int startX = contentBounds.X + (contentBounds.Width - totalW) / 2;

            _confirmButton.Bounds = new Rectangle(startX, y, btnW, btnH);
            _confirmButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _cancelButton.Bounds = new Rectangle(startX + btnW + gap, y, btnW, btnH);
            _cancelButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        }

        /// <summary>
        /// Computes inner content bounds matching what <see cref="Popup"/>'s Draw()
        /// passes to <see cref="DrawContent"/> after the title bar is removed.
        /// </summary>
        private Rectangle GetContentBounds()
        {
            var popup = GetPopupBounds();
            return new Rectangle(
                popup.X,
                popup.Y + TitleBarHeight,
                popup.Width,
                popup.Height - TitleBarHeight);
        }
    }
}
