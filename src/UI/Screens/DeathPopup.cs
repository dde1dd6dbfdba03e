/*
 * Shows a fixed modal popup with a death message, one Continue button and no close button; it
 * cannot be dragged. Each draw places the button centred near the bottom of the content area, and
 * input handling tests that button. A press raises OnContinue and then asks the screen manager to
 * close the popup.
 */
using System;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens
{
    /// <summary>
    /// Popup shown when the local player dies.
    /// Closing it triggers respawn.
    /// </summary>
    public sealed class DeathPopup : Popup
    {
        public override string Id => "DeathPopup";
        /// <summary>
        /// Returns true, reporting that game updates are allowed while this popup is open.
        /// </summary>
        public override bool AllowsGameUpdate => true;

        /// <summary>
        /// Raised once per Continue press, before the popup is closed.
        /// </summary>
        public event Action OnContinue;

        private readonly UIButton _continueButton = new UIButton();

        public DeathPopup()
        {
            Title = "YOU DIED";
            IsModal = true;
            IsDraggable = false;
            ShowCloseButton = false;

            PopupWidth = 520;
            PopupHeight = 260;
        }

        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            // The button's bounds are set in DrawContent, so this check uses the rectangle from
            // the latest draw.
            if (_continueButton.Update(input))
            {
                OnContinue?.Invoke();
                // The null-conditional skips closing when there is no screen manager; OnContinue
                // has been raised by then either way.
                ScreenManager?.ClosePopup(Id);
            }
        }

        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
        {
            string msg = "Click Continue to respawn.\nGo find your backpack to get your items back.";
            var msgSize = Font.MeasureString(msg);
            // The message block is centred horizontally by its measured width, which is that of
            // its wider line, and sits 40 pixels below the content top.
            var msgPos = new Vector2(
                contentBounds.X + (contentBounds.Width - msgSize.X) / 2f,
                contentBounds.Y + 40);

            Font.DrawString(spriteBatch, msg, msgPos, Color.White * alpha);

            int btnW = 180;
            int btnH = 44;
            int btnX = contentBounds.X + (contentBounds.Width - btnW) / 2;
            // The button is 180x44, centred, with its bottom 24 pixels above the content bottom.
            int btnY = contentBounds.Bottom - btnH - 24;

            _continueButton.Bounds = new Rectangle(btnX, btnY, btnW, btnH);
            _continueButton.Text = "Continue";
            _continueButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        }
    }
}
