/*
 * Shows a fixed, modal popup over gameplay with Resume, Exit to Main Menu and Exit Game buttons.
 * Labels and rectangles are assigned in DrawContent, so clicks in HandlePopupInput are tested
 * against the latest drawn layout. Resume only closes the popup, and the main-menu button raises
 * OnExitToMainMenu and then closes it. Exit Game raises OnExitGame but does not close the popup
 * itself.
 */
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens
{
    /// <summary>
    /// Pause popup shown on top of gameplay. Non-draggable, non-closable via X.
    /// </summary>
    public sealed class PausePopup : Popup
    {
        public event System.Action? OnExitToMainMenu;
        public event System.Action? OnExitGame;

        private readonly UIButton _resumeButton = new UIButton();
        private readonly UIButton _mainMenuButton = new UIButton();
        private readonly UIButton _exitGameButton = new UIButton();

        public PausePopup()
        {
            Title = "Paused";
            IsModal = true;
            IsDraggable = false;
            ShowCloseButton = false;
            PopupWidth = 360;
            PopupHeight = 280;
        }

        public override string Id => "PausePopup";
        /// <summary>
        /// Reports true, unlike NewGamePopup, which reports false.
        /// </summary>
        public override bool AllowsGameUpdate => true;

        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            // The else-if chain handles at most one button per pass, and buttons after a matched
            // one are not updated that pass.
            if (_resumeButton.Update(input))
            {
                ScreenManager?.ClosePopup(Id);
            }
            else if (_mainMenuButton.Update(input))
            {
                OnExitToMainMenu?.Invoke();
                ScreenManager?.ClosePopup(Id);
            }
            else if (_exitGameButton.Update(input))
            {
                OnExitGame?.Invoke();
            }
        }

        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
        {
            var btnWidth = 240;
            var btnHeight = 44;
            var btnSpacing = 16;
            // Buttons form a centred 240-wide column starting 30 pixels into the content, each 60
            // pixels below the last (44 height plus 16 spacing).
            var startX = contentBounds.X + (contentBounds.Width - btnWidth) / 2;
            var startY = contentBounds.Y + 30;

            _resumeButton.Bounds = new Rectangle(startX, startY, btnWidth, btnHeight);
            _resumeButton.Text = "Resume";
            _resumeButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _mainMenuButton.Bounds = new Rectangle(startX, startY + btnHeight + btnSpacing, btnWidth, btnHeight);
            _mainMenuButton.Text = "Exit to Main Menu";
            _mainMenuButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _exitGameButton.Bounds = new Rectangle(startX, startY + (btnHeight + btnSpacing) * 2, btnWidth, btnHeight);
            _exitGameButton.Text = "Exit Game";
            _exitGameButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        }
    }
}
