/*
 * Collects a world name and seed in a modal popup. When Create is pressed and no save file with
 * that name exists in the saves folder, it raises OnCreateWorld and closes itself. OnEnter reads
 * the window and saves path from the transition arguments and resets both fields: the name to the
 * default and the seed to a fresh random string. It also clears focus, so each opening starts from
 * the same state. Text box and button rectangles are assigned only in DrawContent, so hit-testing
 * in HandlePopupInput uses the layout from the latest draw, while Update only advances cursor
 * blinking.
 */
using System;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;

namespace Buildaria.UI.Screens
{
    /// <summary>
    /// Composed popup for creating a new world.
    /// Includes world name and seed inputs plus action buttons.
    /// </summary>
    public sealed class NewGamePopup : Popup
    {
        /// <summary>
        /// Receives (name, seed), both trimmed and non-empty, raised just before the popup asks to
        /// be closed.
        /// </summary>
        public event Action<string, string>? OnCreateWorld;

        private readonly UITextBox _nameBox = new UITextBox { MaxLength = 32, Placeholder = "Enter world name...", Text = "New World" };
        /// <summary>
        /// Only letters, digits and spaces can be typed here; generated seeds are 8 alphanumeric
        /// characters, well within MaxLength.
        /// </summary>
        private readonly UITextBox _seedBox = new UITextBox { MaxLength = 32, Placeholder = "Enter seed...", CharFilter = c => char.IsLetterOrDigit(c) || c == ' ' };
        private readonly UIButton _randomButton = new UIButton { Text = "Random" };
        private readonly UIButton _createButton = new UIButton { Text = "Create World" };
        private readonly UIButton _cancelButton = new UIButton { Text = "Cancel" };

        /// <summary>
        /// Handed to both text boxes in OnEnter; stays null when the transition arguments lack a
        /// "window" entry.
        /// </summary>
        private GameWindow? _gameWindow;
        /// <summary>
        /// When null the duplicate-name check is skipped and any name is accepted.
        /// </summary>
        private string? _savesPath;
        /// <summary>
        /// Drawn in red between the seed row and the buttons; cleared on each entry and on a
        /// successful create.
        /// </summary>
        private string? _errorMessage;

        public NewGamePopup()
        {
            Title = "New World";
            IsModal = true;
            IsDraggable = true;
            ShowCloseButton = true;
            PopupWidth = 440;
            PopupHeight = 280;
        }

        public override string Id => "NewGamePopup";
        public override bool AllowsGameUpdate => false;

        public override void OnEnter(ScreenTransitionArgs? args)
        {
            base.OnEnter(args);
            // With null args both lookups are skipped and the fields become null.
            _gameWindow = args?.Get<GameWindow?>("window", null);
            _savesPath = args?.Get<string?>("savesPath", null);

            _nameBox.SetWindow(_gameWindow);
            _seedBox.SetWindow(_gameWindow);
            _nameBox.Text = "New World";
            _seedBox.Text = GenerateRandomSeed();
            _errorMessage = null;

            _nameBox.ClearFocus();
            _seedBox.ClearFocus();
        }

        public override void OnExit()
        {
            _nameBox.ClearFocus();
            _seedBox.ClearFocus();
            base.OnExit();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _nameBox.UpdateCursorBlink(dt);
            _seedBox.UpdateCursorBlink(dt);
        }

        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            // Text boxes take input before the buttons, so text typed this pass is already in
            // place when Create reads it.
            _nameBox.Update(input);
            _seedBox.Update(input);

            if (_randomButton.Update(input))
            {
                _seedBox.Text = GenerateRandomSeed();
            }

            if (_createButton.Update(input))
            {
                // Whitespace-only fields fall back to defaults; "  Forest  " becomes "Forest", and
                // an empty seed gets a new random one.
                var name = string.IsNullOrWhiteSpace(_nameBox.Text) ? "New World" : _nameBox.Text.Trim();
                var seed = string.IsNullOrWhiteSpace(_seedBox.Text) ? GenerateRandomSeed() : _seedBox.Text.Trim();

                // Duplicate check
                if (_savesPath != null && File.Exists(Path.Combine(_savesPath, name + ".bws")))
                {
                    // The popup stays open with this message so the user can pick another name;
                    // the check looks for <savesPath>/<name>.bws.
                    _errorMessage = "A world with that name already exists.";
                }
                else
                {
                    _errorMessage = null;
                    // Handlers run before ClosePopup, while this popup is still open.
                    OnCreateWorld?.Invoke(name, seed);
                    ScreenManager?.ClosePopup(Id);
                }
            }

            if (_cancelButton.Update(input))
            {
                ScreenManager?.ClosePopup(Id);
            }
        }

        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
        {
            // Traced from the content top: label at +20, name box at +40, seed label at +84, seed
            // box at +104, then buttons at +158, or +178 when an error line is shown.
            var pad = 20;
            var rowH = 32;
            var rowGap = 12;
            var x = contentBounds.X + pad;
            var w = contentBounds.Width - pad * 2;
            var y = contentBounds.Y + pad;

            Font.DrawString(spriteBatch, "World Name", new Vector2(x, y), Color.LightGray * alpha);
            // Label rows advance by rowGap + 8 = 20 pixels; after a text box the step is rowH +
            // rowGap = 44.
            y += rowGap + 8;
            _nameBox.Bounds = new Rectangle(x, y, w, rowH);
            _nameBox.Draw(spriteBatch, PixelTexture, Font, alpha);
            y += rowH + rowGap;

            Font.DrawString(spriteBatch, "Seed (alphanumeric)", new Vector2(x, y), Color.LightGray * alpha);
            y += rowGap + 8;

            var randomW = 80;
            var gap = 8;
            // The seed box gives up 88 pixels so the 80-wide Random button sits flush right with
            // an 8-pixel gap.
            _seedBox.Bounds = new Rectangle(x, y, w - randomW - gap, rowH);
            _seedBox.Draw(spriteBatch, PixelTexture, Font, alpha);
            _randomButton.Bounds = new Rectangle(x + w - randomW, y, randomW, rowH);
            _randomButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            y += rowH + rowGap + 10;

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                Font.DrawString(spriteBatch, _errorMessage!, new Vector2(x, y), new Color(220, 80, 80) * alpha);
                y += 20;
            }

            var buttonW = 140;
            var buttonH = 40;
            var spacing = 16;
            var totalW = buttonW * 2 + spacing;
            // Centres the two 140-wide buttons plus 16 spacing (296 total); in a 440-wide area
            // they start 72 pixels in.
            var startX = contentBounds.X + (contentBounds.Width - totalW) / 2;

            _createButton.Bounds = new Rectangle(startX, y, buttonW, buttonH);
            _createButton.Draw(spriteBatch, PixelTexture, Font, alpha);
            _cancelButton.Bounds = new Rectangle(startX + buttonW + spacing, y, buttonW, buttonH);
            _cancelButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        }

        private static string GenerateRandomSeed()
        {
            // Draws 8 characters from a 62-character alphanumeric alphabet, so every generated
            // seed passes the seed box filter.
            var rng = new Random();
            var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var arr = new char[8];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = chars[rng.Next(chars.Length)];
            }
            return new string(arr);
        }
    }
}
