/*
 * Presents game settings as clickable text rows over a starfield, writing changes straight into
 * GameSettings and raising a matching event with the new value. BuildMenu regenerates the labels
 * from the current settings and then calls UpdateBounds to recompute hit rectangles. Every setting
 * change calls BuildMenu again, so labels and row widths follow the new value. Toggles and texture
 * quality change on a row click, while the interval and three volumes change only through small
 * -/+ buttons right of their rows. DrawContent repeats the row geometry used by UpdateBounds so
 * the hover bar lines up with the text.
 */
using Buildaria.Core;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Buildaria.UI.Screens
{
    /// <summary>
    /// Options screen with vertical cursor menu.
    /// 8 menu items: Fullscreen toggle, Autosave toggle, Interval, Texture quality,
    /// Music, Ambient and SFX volume, Back.
    /// Starfield background for consistent experience.
    /// </summary>
    public class OptionsScreen : FullScreen
    {
        /// <summary>
        /// Parallel to _bounds: entry i of each list describes the same row.
        /// </summary>
        private readonly List<string> _items = new();
        private readonly List<Rectangle> _bounds = new();
        /// <summary>
        /// -1 means no row under the mouse; set in HandleInput and read by DrawContent to highlight
        /// a row.
        /// </summary>
        private int _hoveredIndex = -1;

        /// <summary>
        /// X and Y are fractions of the screen size, so stars scale with resolution; Size (0.4 to
        /// 1.0) sets brightness and, above 0.8, a 2-pixel star.
        /// </summary>
        private readonly (float X, float Y, float Size)[] _stars;

        /// <summary>
        /// These indices must match the order of the Add calls in BuildMenu; the switch and button
        /// placement both rely on it.
        /// </summary>
        private const int IdxFullscreen = 0;
        private const int IdxAutosave = 1;
        private const int IdxInterval = 2;
        private const int IdxTexture = 3;
        private const int IdxMusicVol = 4;
        private const int IdxAmbientVol = 5;
        private const int IdxSfxVol = 6;
        private const int IdxBack = 7;

        // Interval adjust button bounds
        private Rectangle _intervalMinusBounds;
        private Rectangle _intervalPlusBounds;

        // Music volume adjust button bounds
        private Rectangle _musicMinusBounds;
        private Rectangle _musicPlusBounds;

        // Ambient volume adjust button bounds
        private Rectangle _ambientMinusBounds;
        private Rectangle _ambientPlusBounds;

        // SFX volume adjust button bounds
        private Rectangle _sfxMinusBounds;
        private Rectangle _sfxPlusBounds;

        public OptionsScreen()
        {
            BackgroundColor = Color.Black;

            // The fixed seed gives the same star pattern every time the screen is constructed.
            var rng = new Random(42);
            _stars = new (float, float, float)[300];
            for (int i = 0; i < _stars.Length; i++)
            {
                _stars[i] = ((float)rng.NextDouble(), (float)rng.NextDouble(), (float)(0.4 + rng.NextDouble() * 0.6));
            }
        }

        public override string Id => "Options";

        public event Action<bool>? OnToggleFullscreen;
        public event Action<bool>? OnToggleAutoSave;
        public event Action<int>? OnAutoSaveIntervalChanged;
        public event Action<int>? OnTextureQualityChanged;
        public event Action<float>? OnMusicVolumeChanged;
        public event Action<float>? OnAmbientVolumeChanged;
        public event Action<float>? OnSfxVolumeChanged;
        public event Action? OnBack;

        public override void OnEnter(ScreenTransitionArgs? args)
        {
            base.OnEnter(args);
            // Rebuilt on every entry so labels reflect settings changed while the screen was
            // hidden.
            BuildMenu();
        }

        private void BuildMenu()
        {
            _items.Clear();
            _items.Add("Fullscreen: " + (GameSettings.Fullscreen ? "On" : "Off"));
            _items.Add("Autosave: " + (GameSettings.AutoSaveEnabled ? "On" : "Off"));
            _items.Add($"Autosave Interval: {GameSettings.AutoSaveIntervalSeconds}s");
            _items.Add("Texture Quality: " + GameSettings.TextureQualityName + " (restart)");
            // Volumes are stored as 0 to 1 and shown as a truncated percent, so 0.5 is displayed
            // as "50%".
            _items.Add($"Music Volume: {(int)(GameSettings.MusicVolume * 100)}%");
            _items.Add($"Ambient Volume: {(int)(GameSettings.AmbientVolume * 100)}%");
            _items.Add($"SFX Volume: {(int)(GameSettings.SfxVolume * 100)}%");
            _items.Add("Back");

            UpdateBounds();
        }

        private void UpdateBounds()
        {
            _bounds.Clear();
            // This geometry (centre, 25% start, 46-pixel rows, 1.4 scale) is duplicated in
            // DrawContent; a change here must be mirrored there.
            var centerX = ScreenWidth * 0.5f;
            var startY = ScreenHeight * 0.25f;
            var lineHeight = 46f;

            for (int i = 0; i < _items.Count; i++)
            {
                var size = Font.MeasureString(_items[i]);
                // Text is drawn at scale 1.4, so the unscaled measurement is enlarged; a 100x20
                // label gives w 140 and a 180x38 hit rectangle padded 20 sideways and 5
                // vertically.
                var w = size.X * 1.4f;
                var x = centerX - w / 2;
                var y = startY + i * lineHeight;
                _bounds.Add(new Rectangle((int)x - 20, (int)y - 5, (int)w + 40, (int)(size.Y * 1.4f) + 10));
            }

            // Compute -/+ button bounds for the interval row (index 2)
            if (_bounds.Count > IdxInterval)
            {
                var intervalRow = _bounds[IdxInterval];
                var btnW = 28;
                var btnH = 28;
                var btnGap = 6;
                // Buttons start 8 pixels past the row's right edge, minus at rightEdge and plus 34
                // further, so they shift when the label's value text changes width.
                var rightEdge = intervalRow.Right + 8;
                var btnY = intervalRow.Y + 2;

                _intervalMinusBounds = new Rectangle(rightEdge, btnY, btnW, btnH);
                _intervalPlusBounds = new Rectangle(rightEdge + btnW + btnGap, btnY, btnW, btnH);
            }

            // Music volume adjust buttons (index 4)
            if (_bounds.Count > IdxMusicVol)
            {
                // Same placement as the interval buttons, attached to the music row.
                var row = _bounds[IdxMusicVol];
                var btnW = 28;
                var btnH = 28;
                var btnGap = 6;
                var rightEdge = row.Right + 8;
                var btnY = row.Y + 2;

                _musicMinusBounds = new Rectangle(rightEdge, btnY, btnW, btnH);
                _musicPlusBounds = new Rectangle(rightEdge + btnW + btnGap, btnY, btnW, btnH);
            }

            // Ambient volume adjust buttons (index 5)
            if (_bounds.Count > IdxAmbientVol)
            {
                // Same placement, attached to the ambient row.
                var row = _bounds[IdxAmbientVol];
                var btnW = 28;
                var btnH = 28;
                var btnGap = 6;
                var rightEdge = row.Right + 8;
                var btnY = row.Y + 2;

                _ambientMinusBounds = new Rectangle(rightEdge, btnY, btnW, btnH);
                _ambientPlusBounds = new Rectangle(rightEdge + btnW + btnGap, btnY, btnW, btnH);
            }

            // SFX volume adjust buttons (index 6)
            if (_bounds.Count > IdxSfxVol)
            {
                // Same placement, attached to the SFX row.
                var row = _bounds[IdxSfxVol];
                var btnW = 28;
                var btnH = 28;
                var btnGap = 6;
                var rightEdge = row.Right + 8;
                var btnY = row.Y + 2;

                _sfxMinusBounds = new Rectangle(rightEdge, btnY, btnW, btnH);
                _sfxPlusBounds = new Rectangle(rightEdge + btnW + btnGap, btnY, btnW, btnH);
            }
        }

        public override bool HandleInput(InputState input, GameTime gameTime)
        {
            // Recomputed every call so hit areas track the current screen size and label widths
            // before testing the mouse.
            UpdateBounds();

            _hoveredIndex = -1;
            // The first row containing the mouse wins; later rows are not tested.
            for (int i = 0; i < _bounds.Count; i++)
            {
                if (_bounds[i].Contains(input.MousePosition))
                {
                    _hoveredIndex = i;
                    break;
                }
            }

            if (input.IsLeftMousePressed() && _hoveredIndex >= 0)
            {
                // Interval and volume rows have no case here, so clicking their labels does
                // nothing; only their -/+ buttons adjust them.
                switch (_hoveredIndex)
                {
                    case IdxFullscreen:
                        GameSettings.Fullscreen = !GameSettings.Fullscreen;
                        OnToggleFullscreen?.Invoke(GameSettings.Fullscreen);
                        BuildMenu();
                        break;
                    case IdxAutosave:
                        GameSettings.AutoSaveEnabled = !GameSettings.AutoSaveEnabled;
                        OnToggleAutoSave?.Invoke(GameSettings.AutoSaveEnabled);
                        BuildMenu();
                        break;
                    case IdxTexture:
                        // Cycles through 0 to 4, wrapping from 4 back to 0.
                        GameSettings.TextureQuality = (GameSettings.TextureQuality + 1) % 5;
                        OnTextureQualityChanged?.Invoke(GameSettings.TextureQuality);
                        BuildMenu();
                        break;
                    case IdxBack:
                        OnBack?.Invoke();
                        break;
                }
            }

            // Handle +/- button clicks for all adjustable sliders
            if (input.IsLeftMousePressed())
            {
                var mousePos = input.MousePosition;

                if (_intervalMinusBounds.Contains(mousePos))
                {
                    // Clamped to 1..99 seconds; pressing minus at 1 leaves it at 1 but still
                    // raises the event.
                    GameSettings.AutoSaveIntervalSeconds = Math.Clamp(GameSettings.AutoSaveIntervalSeconds - 1, 1, 99);
                    OnAutoSaveIntervalChanged?.Invoke(GameSettings.AutoSaveIntervalSeconds);
                    BuildMenu();
                }
                else if (_intervalPlusBounds.Contains(mousePos))
                {
                    GameSettings.AutoSaveIntervalSeconds = Math.Clamp(GameSettings.AutoSaveIntervalSeconds + 1, 1, 99);
                    OnAutoSaveIntervalChanged?.Invoke(GameSettings.AutoSaveIntervalSeconds);
                    BuildMenu();
                }
                else if (_musicMinusBounds.Contains(mousePos))
                {
                    // Steps by 0.05 within 0..1, then rounds to two decimals so repeated float
                    // steps do not accumulate drift.
                    GameSettings.MusicVolume = MathF.Round(Math.Clamp(GameSettings.MusicVolume - 0.05f, 0f, 1f), 2);
                    OnMusicVolumeChanged?.Invoke(GameSettings.MusicVolume);
                    BuildMenu();
                }
                else if (_musicPlusBounds.Contains(mousePos))
                {
                    GameSettings.MusicVolume = MathF.Round(Math.Clamp(GameSettings.MusicVolume + 0.05f, 0f, 1f), 2);
                    OnMusicVolumeChanged?.Invoke(GameSettings.MusicVolume);
                    BuildMenu();
                }
                else if (_ambientMinusBounds.Contains(mousePos))
                {
                    GameSettings.AmbientVolume = MathF.Round(Math.Clamp(GameSettings.AmbientVolume - 0.05f, 0f, 1f), 2);
                    OnAmbientVolumeChanged?.Invoke(GameSettings.AmbientVolume);
                    BuildMenu();
                }
                else if (_ambientPlusBounds.Contains(mousePos))
                {
                    GameSettings.AmbientVolume = MathF.Round(Math.Clamp(GameSettings.AmbientVolume + 0.05f, 0f, 1f), 2);
                    OnAmbientVolumeChanged?.Invoke(GameSettings.AmbientVolume);
                    BuildMenu();
                }
                else if (_sfxMinusBounds.Contains(mousePos))
                {
                    GameSettings.SfxVolume = MathF.Round(Math.Clamp(GameSettings.SfxVolume - 0.05f, 0f, 1f), 2);
                    OnSfxVolumeChanged?.Invoke(GameSettings.SfxVolume);
                    BuildMenu();
                }
                else if (_sfxPlusBounds.Contains(mousePos))
                {
                    GameSettings.SfxVolume = MathF.Round(Math.Clamp(GameSettings.SfxVolume + 0.05f, 0f, 1f), 2);
                    OnSfxVolumeChanged?.Invoke(GameSettings.SfxVolume);
                    BuildMenu();
                }
            }

            // Always reports input as handled, so nothing beneath this screen receives it.
            return true;
        }

        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, float alpha)
        {
            foreach (var (x, y, size) in _stars)
            {
                // Brightness follows the fade alpha; stars that would be fully dark are skipped.
                var brightness = (int)(size * alpha * 255);
                if (brightness <= 0) continue;
                var starRect = new Rectangle(
                    (int)(x * ScreenWidth),
                    (int)(y * ScreenHeight),
                    size > 0.8f ? 2 : 1,
                    size > 0.8f ? 2 : 1
                );
                DrawRectangle(spriteBatch, starRect, new Color(brightness, brightness, brightness, brightness));
            }

            var title = "Options";
            var titleSize = Font.MeasureString(title);
            Font.DrawString(spriteBatch, title,
                new Vector2((ScreenWidth - titleSize.X * 1.6f) / 2, ScreenHeight * 0.12f),
                new Color(200, 220, 255) * alpha, 0, Vector2.Zero, 1.6f, default, 0);

            var centerX = ScreenWidth * 0.5f;
            var startY = ScreenHeight * 0.25f;
            var lineHeight = 46f;

            for (int i = 0; i < _items.Count; i++)
            {
                var label = _items[i];
                var size = Font.MeasureString(label);
                var w = size.X * 1.4f;
                var x = centerX - w / 2;
                var y = startY + i * lineHeight;

                var isHovered = i == _hoveredIndex;
                if (isHovered)
                {
                    var barRect = _bounds[i];
                    DrawRectangle(spriteBatch, barRect, new Color(100, 150, 200) * (alpha * 0.35f));
                    // The ">" marker sits 30 pixels left of the label text, drawn only on the
                    // hovered row.
                    Font.DrawString(spriteBatch, ">", new Vector2(x - 30, y),
                        Color.White * alpha, 0, Vector2.Zero, 1.2f, default, 0);
                }

                var labelColor = isHovered ? Color.White : new Color(180, 180, 180);
                Font.DrawString(spriteBatch, label, new Vector2(x, y),
                    labelColor * alpha, 0, Vector2.Zero, 1.4f, default, 0);
            }

            // Draw -/+ buttons for all adjustable sliders
            DrawButton(spriteBatch, _intervalMinusBounds, "-", alpha);
            DrawButton(spriteBatch, _intervalPlusBounds, "+", alpha);
            DrawButton(spriteBatch, _musicMinusBounds, "-", alpha);
            DrawButton(spriteBatch, _musicPlusBounds, "+", alpha);
            DrawButton(spriteBatch, _ambientMinusBounds, "-", alpha);
            DrawButton(spriteBatch, _ambientPlusBounds, "+", alpha);
            DrawButton(spriteBatch, _sfxMinusBounds, "-", alpha);
            DrawButton(spriteBatch, _sfxPlusBounds, "+", alpha);
        }

        private void DrawButton(SpriteBatch spriteBatch, Rectangle bounds, string text, float alpha)
        {
            // Reads the live cursor directly instead of the InputState passed to HandleInput, so
            // button hover shading follows the current mouse position at draw time.
            var mouse = Microsoft.Xna.Framework.Input.Mouse.GetState().Position;
            var bgColor = bounds.Contains(mouse)
                ? new Color(100, 150, 200) * (alpha * 0.6f)
                : new Color(70, 70, 90) * (alpha * 0.7f);

            DrawRectangle(spriteBatch, bounds, bgColor);
            DrawBorder(spriteBatch, bounds, new Color(120, 120, 140) * alpha, 2);

            var textSize = Font.MeasureString(text);
            Font.DrawString(spriteBatch, text,
                new Vector2(bounds.X + (bounds.Width - textSize.X) / 2,
                    bounds.Y + (bounds.Height - textSize.Y) / 2),
                Color.White * alpha);
        }
    }
}
