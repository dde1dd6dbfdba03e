/*
 * Builds a full-screen page with two side-by-side panels: one lists the texture packs returned by
 * TexturePackManager, and the other lists the PNG skins in the assets Character folder next to a
 * preview image. OnEnter rediscovers both lists and selects the entries that match the current
 * GameSettings values. HandleInput rebuilds every layout rectangle on each call, then turns clicks
 * and wheel movement into selection, scrolling and apply actions. DrawContent paints from those
 * same rectangles. Applying writes GameSettings before raising the matching event, and the pack
 * apply also raises a restart event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Buildaria.Core;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.UI.Screens
{
    /// <summary>
    /// Combined Customize screen: texture pack selection + character skin selection.
    /// Left panel = texture packs, right panel = skins with preview.
    /// </summary>
    public class CustomizeScreen : FullScreen
    {
        public override string Id => "Customize";

        /// <summary>
        /// Raised with the new pack folder name after GameSettings.ActiveTexturePack has been
        /// updated, and followed immediately by OnApplyAndRestart.
        /// </summary>
        public event Action<string> OnTexturePackChanged;
        public event Action OnApplyAndRestart;
        /// <summary>
        /// Raised with the skin file name, .png extension included, after GameSettings.ActiveSkin
        /// is set; no restart event accompanies it.
        /// </summary>
        public event Action<string> OnSkinChanged;
        /// <summary>
        /// Raised on a left press while the pointer is over the back button; the screen does not
        /// close itself.
        /// </summary>
        public event Action OnBack;

        // ─── Background stars ────────────────────────────────────────────
        private readonly (float x, float y, float bright)[] _stars;

        // ─── Texture Pack panel ──────────────────────────────────────────
        private List<TexturePackInfo> _availablePacks = new List<TexturePackInfo>();
        /// <summary>
        /// Index into _availablePacks; it falls back to 0 when the active pack is not found or the
        /// list is empty, so code must check Count before indexing with it.
        /// </summary>
        private int _packSelectedIndex;
        private Rectangle _packPanelBounds;
        private Rectangle _packApplyBounds;
        /// <summary>
        /// One rectangle per discovered pack, rebuilt in UpdateBounds at a 39-pixel pitch (a
        /// 36-pixel row plus a 3-pixel gap); indexes line up with _availablePacks.
        /// </summary>
        private readonly List<Rectangle> _packRowBounds = new List<Rectangle>();

        // ─── Skin panel ──────────────────────────────────────────────────
        private List<string> _availableSkins = new List<string>();
        /// <summary>
        /// Index into _availableSkins, defaulting to 0 in the same way as the pack index; scrolling
        /// does not change it.
        /// </summary>
        private int _skinSelectedIndex;
        private Rectangle     _skinPanelBounds;
        private Rectangle     _skinApplyBounds;
        /// <summary>
        /// Row rectangles already shifted up by _skinScrollOffset, so some of them can lie above or
        /// below the clip area.
        /// </summary>
        private readonly List<Rectangle> _skinRowBounds = new List<Rectangle>();
        /// <summary>
        /// Pixels scrolled from the top of the skin list, kept between 0 and _skinListTotalH minus
        /// _skinListVisibleH.
        /// </summary>
        private int           _skinScrollOffset;
        /// <summary>
        /// Height of the visible list window, from just below the header line down to 4 pixels
        /// above the apply button.
        /// </summary>
        private int           _skinListVisibleH;
        /// <summary>
        /// Full height of all skin rows: the count times 39, less the last row's 3-pixel gap, so 5
        /// skins give 5*39-3 = 192.
        /// </summary>
        private int           _skinListTotalH;
        private Rectangle     _skinListClipBounds;
        /// <summary>
        /// Scissoring only takes effect through a rasterizer state that has ScissorTestEnable set;
        /// this static instance is shared by every instance of the screen.
        /// </summary>
        private static readonly RasterizerState _scissorRasterizer = new RasterizerState { ScissorTestEnable = true };

        // Preview cache
        private Texture2D _skinPreviewTexture;
        /// <summary>
        /// File name the cached preview was loaded for. It is set even when loading fails, so a
        /// missing or unreadable file is not retried on every frame.
        /// </summary>
        private string    _skinPreviewName;
        /// <summary>
        /// Square area to the right of the skin list; its side is the smaller of the free width and
        /// the panel height minus the header, the button and the margins.
        /// </summary>
        private Rectangle _skinPreviewBounds;

        // ─── Back button ─────────────────────────────────────────────────
        private Rectangle _backBounds;
        /// <summary>
        /// Computed in HandleInput and reused by DrawBackButton for the highlight.
        /// </summary>
        private bool _backHovered;

        public CustomizeScreen()
        {
            BackgroundColor = Color.Black;

            // The fixed seed gives the same star field on every construction; each star stores a
            // normalized x and y in [0,1) and a brightness in [0.4,1.0).
            var rng = new Random(42);
            _stars = new (float, float, float)[300];
            for (int i = 0; i < _stars.Length; i++)
                _stars[i] = ((float)rng.NextDouble(), (float)rng.NextDouble(), (float)(0.4 + rng.NextDouble() * 0.6));
        }

        public override void OnEnter(ScreenTransitionArgs args)
        {
            base.OnEnter(args);
            // FindIndex returns -1 when the active pack is not in the list, and Math.Max turns
            // that into the first entry.
            _availablePacks = TexturePackManager.DiscoverPacks();
            _packSelectedIndex = Math.Max(0,
                _availablePacks.FindIndex(p => string.Equals(p.FolderName,
                    GameSettings.ActiveTexturePack, StringComparison.OrdinalIgnoreCase)));

            // Rescanning on each entry picks up skins added while the screen was not shown; the
            // scroll position goes back to the top.
            DiscoverSkins();
            _skinScrollOffset = 0;
            // Dropping the cached preview makes LoadSkinPreview read the file again, because the
            // selection may differ or the file may have changed on disk.
            _skinPreviewTexture?.Dispose();
            _skinPreviewTexture = null;
            _skinPreviewName    = null;
        }

        public override void OnExit()
        {
            base.OnExit();
            // Releases the GPU texture while the screen is not shown; the name is cleared too, so
            // the next draw reloads it.
            _skinPreviewTexture?.Dispose();
            _skinPreviewTexture = null;
            _skinPreviewName    = null;
        }

        /// <summary>
        /// Fills _availableSkins with the file names, extension kept, of the PNGs directly inside
        /// the Character folder, leaves out the template file and sorts the rest
        /// case-insensitively. A missing folder leaves the list empty. The selection becomes the
        /// entry equal to GameSettings.ActiveSkin, or 0 if there is none.
        /// </summary>
        private void DiscoverSkins()
        {
            _availableSkins = new List<string>();
            string characterPath = Path.Combine(ScreenManager.AssetsPath, "Character");
            if (Directory.Exists(characterPath))
            {
                foreach (var f in Directory.GetFiles(characterPath, "*.png"))
                {
                    string name = Path.GetFileName(f);
                    if (!string.Equals(name, "skin_template.png", StringComparison.OrdinalIgnoreCase))
                        _availableSkins.Add(name);
                }
                // Sorting makes the order independent of the order in which the file system
                // returns files.
                _availableSkins.Sort(StringComparer.OrdinalIgnoreCase);
            }

            _skinSelectedIndex = Math.Max(0,
                _availableSkins.FindIndex(s => string.Equals(s, GameSettings.ActiveSkin, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Lays out every clickable and drawn rectangle from the current screen size, so a resize
        /// needs no cached layout. The pack panel starts at 5% of the width and is 38% wide; the
        /// skin panel starts at 48% and is 46% wide; both run from 22% to 84% of the height. On a
        /// 1280x720 screen the pack panel is (64,158,486,446) and the skin panel starts at x 614
        /// with width 588.
        /// </summary>
        private void UpdateBounds()
        {
            // ── Pack panel (left, 38% width) ──────────────────────────────
            int panelW = (int)(ScreenWidth  * 0.38f);
            int panelX = (int)(ScreenWidth  * 0.05f);
            int panelY = (int)(ScreenHeight * 0.22f);
            int panelH = (int)(ScreenHeight * 0.62f);
            _packPanelBounds = new Rectangle(panelX, panelY, panelW, panelH);

            _packRowBounds.Clear();
            // Rows start below the 32-pixel header line plus a 4-pixel gap; pack rows are neither
            // scrolled nor clipped.
            int rowY = panelY + 32 + 4;
            for (int i = 0; i < _availablePacks.Count; i++)
                _packRowBounds.Add(new Rectangle(panelX + 6, rowY + i * 39, panelW - 12, 36));

            // The apply button sits 4 pixels above the panel bottom and spans the full row width.
            _packApplyBounds = new Rectangle(panelX + 6, panelY + panelH - 36 - 4, panelW - 12, 36);

            // ── Skin panel (right, 46% width) ─────────────────────────────
            int skinX = (int)(ScreenWidth  * 0.48f);
            int skinW = (int)(ScreenWidth  * 0.46f);
            _skinPanelBounds = new Rectangle(skinX, panelY, skinW, panelH);

            // The left half of the skin panel holds the list and its apply button, both sized from
            // previewW, and listW bounds the preview square on the right. With skinW 588 this
            // gives previewW 294 and listW 282.
            int previewW = (int)(skinW * 0.50f);
            int listW    = skinW - previewW - 12;

            int listTopY = panelY + 32 + 4;

            // Apply button at bottom of skin panel
            _skinApplyBounds = new Rectangle(skinX + 6, panelY + panelH - 36 - 4, previewW - 12, 36);

            // Height available for the list (between header and apply button)
            _skinListVisibleH = _skinApplyBounds.Y - listTopY - 4;

            _skinListTotalH = (_availableSkins.Count * 39) - (_availableSkins.Count > 0 ? 3 : 0);
            _skinListClipBounds = new Rectangle(skinX + 6, listTopY, previewW - 12, _skinListVisibleH);

            int maxScroll = Math.Max(0, _skinListTotalH - _skinListVisibleH);
            // Clamping again here keeps the offset valid when the skin count or the screen height
            // changes between frames.
            _skinScrollOffset = Math.Clamp(_skinScrollOffset, 0, maxScroll);

            _skinRowBounds.Clear();
            for (int i = 0; i < _availableSkins.Count; i++)
                _skinRowBounds.Add(new Rectangle(skinX + 6, listTopY + i * 39 - _skinScrollOffset, previewW - 12, 36));

            int previewX = skinX + previewW + 6;
            // Takes the header (32), the apply button (36) and 24 pixels of spacing off the panel
            // height; in the 1280x720 case min(282, 354) gives a 282-pixel square.
            int rawSize = Math.Min(listW, panelH - 32 - 36 - 24);
            _skinPreviewBounds = new Rectangle(previewX, listTopY, rawSize, rawSize);

            // Back button
            string backText = "Back";
            Vector2 backSize = Font.MeasureString(backText);
            // The button is 1.4 times the text size plus padding, matching the 1.4 scale the label
            // is drawn at, and it is centred horizontally at 88% of the screen height.
            int backW = (int)(backSize.X * 1.4f) + 40;
            int backH = (int)(backSize.Y * 1.4f) + 10;
            _backBounds = new Rectangle((ScreenWidth - backW) / 2, (int)(ScreenHeight * 0.88f), backW, backH);
        }

        /// <summary>
        /// Layout is rebuilt first so every hit test uses the current screen size. A single left
        /// press is checked against the pack rows, pack apply, skin rows, skin apply and back
        /// button in turn.
        /// </summary>
        public override bool HandleInput(InputState input, GameTime gameTime)
        {
            UpdateBounds();
            var mousePos = input.MousePosition;

            _backHovered = _backBounds.Contains(mousePos);

            if (input.IsLeftMousePressed())
            {
                // Pack rows
                for (int i = 0; i < _packRowBounds.Count; i++)
                {
                    // Pack rows do not overlap, so at most one contains the point, and the break
                    // ends the scan there.
                    if (_packRowBounds[i].Contains(mousePos)) { _packSelectedIndex = i; break; }
                }
                // Applying writes the setting before raising the events, so handlers see the new
                // value. Like the drawn button, it does nothing while the selection is the active
                // pack.
                if (_packApplyBounds.Contains(mousePos) && _availablePacks.Count > 0
                    && !string.Equals(_availablePacks[_packSelectedIndex].FolderName, GameSettings.ActiveTexturePack, StringComparison.OrdinalIgnoreCase))
                {
                    var selected = _availablePacks[_packSelectedIndex];
                    GameSettings.ActiveTexturePack = selected.FolderName;
                    OnTexturePackChanged?.Invoke(selected.FolderName);
                    OnApplyAndRestart?.Invoke();
                }

                // Skin rows
                for (int i = 0; i < _skinRowBounds.Count; i++)
                {
                    var rb = _skinRowBounds[i];
                    if (rb.Contains(mousePos))
                    {
                        // Only select if row is within clipped visible area
                        if (rb.Y >= _skinListClipBounds.Y && rb.Bottom <= _skinListClipBounds.Bottom)
                        {
                            _skinSelectedIndex = i;
                            break;
                        }
                    }
                }
                // Writes the setting before raising OnSkinChanged, so handlers read the new skin.
                if (_skinApplyBounds.Contains(mousePos) && _availableSkins.Count > 0)
                {
                    var skin = _availableSkins[_skinSelectedIndex];
                    GameSettings.ActiveSkin = skin;
                    OnSkinChanged?.Invoke(skin);
                }

                // Uses the hover flag computed above from the same mouse position.
                if (_backHovered)
                    OnBack?.Invoke();
            }

            // The wheel scrolls the skin list only while the pointer is over the skin panel.
            // Dividing by 3 means a delta of 120 moves the list 40 pixels, and a positive delta
            // lowers the offset, bringing earlier rows into view.
            if (input.ScrollWheelDelta != 0 && _skinPanelBounds.Contains(mousePos))
            {
                int maxScroll = Math.Max(0, _skinListTotalH - _skinListVisibleH);
                _skinScrollOffset = Math.Clamp(_skinScrollOffset - input.ScrollWheelDelta / 3, 0, maxScroll);
            }

            // Always reports the input as handled.
            return true;
        }

        /// <summary>
        /// Draws the stars, the title and the three parts from back to front; the panels use the
        /// rectangles last computed by UpdateBounds.
        /// </summary>
        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, float alpha)
        {
            // Stars
            foreach (var (x, y, bright) in _stars)
            {
                // Star opacity scales with both the star's brightness and the screen's fade alpha:
                // a brightness of 0.5 with alpha 0.5 gives a = 63. All four channels equal a, the
                // premultiplied form that AlphaBlend expects.
                int a = (int)(bright * alpha * 255);
                if (a <= 0) continue;
                // Stars brighter than 0.8 are drawn as 2x2 squares and the rest as single pixels.
                int px = bright > 0.8f ? 2 : 1;
                DrawRectangle(spriteBatch, new Rectangle((int)(x * ScreenWidth), (int)(y * ScreenHeight), px, px), new Color(a, a, a, a));
            }

            // Title
            string title = "Customize";
            Vector2 tsz = Font.MeasureString(title);
            // The x position accounts for the 1.6 draw scale, so the scaled title is centred.
            Font.DrawString(spriteBatch, title, new Vector2((ScreenWidth - tsz.X * 1.6f) / 2f, ScreenHeight * 0.10f), new Color(200, 220, 255) * alpha, 0f, Vector2.Zero, 1.6f, SpriteEffects.None, 0f);

            DrawPackPanel(spriteBatch, alpha);
            DrawSkinPanel(spriteBatch, alpha);
            DrawBackButton(spriteBatch, alpha);
        }

        /// <summary>
        /// Draws the pack panel frame, one row per pack with selected, hover and active styling,
        /// and the apply button. Hover state comes straight from Mouse.GetState rather than from
        /// InputState.
        /// </summary>
        private void DrawPackPanel(SpriteBatch spriteBatch, float alpha)
        {
            var ms = Mouse.GetState();
            var p = _packPanelBounds;
            DrawRectangle(spriteBatch, p, new Color(22, 22, 36) * alpha);
            DrawBorder(spriteBatch, p, new Color(70, 90, 120) * alpha, 2);
            Font.DrawString(spriteBatch, "Texture Pack", new Vector2(p.X + 10, p.Y + 7), new Color(200, 220, 255) * alpha, 0f, Vector2.Zero, 1.2f, SpriteEffects.None, 0f);
            DrawRectangle(spriteBatch, new Rectangle(p.X + 4, p.Y + 32, p.Width - 8, 1), new Color(70, 90, 120) * alpha);

            // Returning early also stops the apply code below from indexing an empty list.
            if (_availablePacks.Count == 0)
            {
                Font.DrawString(spriteBatch, "No packs found", new Vector2(p.X + 12, p.Y + 44), Color.Gray * alpha);
                return;
            }

            // Both counts are checked because the rows come from the last UpdateBounds call, while
            // OnEnter may have replaced the pack list since then.
            for (int i = 0; i < _packRowBounds.Count && i < _availablePacks.Count; i++)
            {
                var rb = _packRowBounds[i];
                var pack = _availablePacks[i];
                bool selected = i == _packSelectedIndex;
                // Selected and active are independent: the highlighted row is the one last
                // clicked, while the [active] badge marks the pack stored in GameSettings.
                bool active = string.Equals(pack.FolderName, GameSettings.ActiveTexturePack, StringComparison.OrdinalIgnoreCase);
                bool hover = rb.Contains(ms.Position);

                // Selection styling wins over hover, and hover wins over the plain background.
                Color bg = selected ? new Color(60, 100, 160) * (alpha * 0.7f) : hover ? new Color(50, 60, 80) * (alpha * 0.6f) : new Color(30, 30, 50) * (alpha * 0.5f);
                DrawRectangle(spriteBatch, rb, bg);
                if (selected) DrawBorder(spriteBatch, rb, new Color(100, 160, 230) * alpha, 2);

                Color nameColor = selected ? Color.White : new Color(170, 170, 190);
                Font.DrawString(spriteBatch, pack.Name,
                    new Vector2(rb.X + 10, rb.Y + (rb.Height - Font.MeasureString(pack.Name).Y) / 2f),
                    nameColor * alpha);

                if (active)
                {
                    string badge = "[active]";
                    Vector2 bsz = Font.MeasureString(badge);
                    Font.DrawString(spriteBatch, badge,
                        new Vector2(rb.Right - bsz.X - 8, rb.Y + (rb.Height - bsz.Y) / 2f),
                        new Color(80, 200, 120) * alpha);
                }
            }

            // Apply button
            bool canApply = !string.Equals(_availablePacks[_packSelectedIndex].FolderName, GameSettings.ActiveTexturePack, StringComparison.OrdinalIgnoreCase);
            // While the selected pack is already active, the button is drawn greyed and never
            // shows hover, which matches the condition HandleInput checks.
            bool hoverA = _packApplyBounds.Contains(ms.Position) && canApply;
            Color applyBg = canApply ? (hoverA ? new Color(80, 160, 80) : new Color(50, 120, 50)) : new Color(40, 40, 50);
            Color applyTextColor = canApply ? Color.White : new Color(90, 90, 100);
            DrawRectangle(spriteBatch, _packApplyBounds, applyBg * alpha);
            DrawBorder(spriteBatch, _packApplyBounds, (canApply ? new Color(80, 200, 80) : new Color(60, 60, 80)) * alpha, 2);
            string applyText = "Apply & Restart";
            Vector2 atsz = Font.MeasureString(applyText);
            Font.DrawString(spriteBatch, applyText,
                new Vector2(_packApplyBounds.X + (_packApplyBounds.Width - atsz.X) / 2f, _packApplyBounds.Y + (_packApplyBounds.Height - atsz.Y) / 2f),
                applyTextColor * alpha);
        }

        /// <summary>
        /// Draws the skin panel: first the scrolled list inside a scissor rectangle, then the
        /// scrollbar, the preview image and the apply button with scissoring off. It ends and
        /// restarts the SpriteBatch several times, so the caller's batch must be begun on entry.
        /// When the list is not empty, the batch is left begun with AlphaBlend and PointClamp.
        /// </summary>
        private void DrawSkinPanel(SpriteBatch spriteBatch, float alpha)
        {
            var ms = Mouse.GetState();
            var p = _skinPanelBounds;

            DrawRectangle(spriteBatch, p, new Color(22, 22, 36) * alpha);
            DrawBorder(spriteBatch, p, new Color(70, 90, 120) * alpha, 2);
            Font.DrawString(spriteBatch, "Character Skin", new Vector2(p.X + 10, p.Y + 7), new Color(200, 220, 255) * alpha, 0f, Vector2.Zero, 1.2f, SpriteEffects.None, 0f);
            DrawRectangle(spriteBatch, new Rectangle(p.X + 4, p.Y + 32, p.Width - 8, 1), new Color(70, 90, 120) * alpha);

            if (_availableSkins.Count == 0)
            {
                Font.DrawString(spriteBatch, "No skins found", new Vector2(p.X + 12, p.Y + 44), Color.Gray * alpha);
                return;
            }

            // ── Skin name list (scissored) ────────────────────────────────
            // Must close and reopen SpriteBatch to change scissor rect
            spriteBatch.End();
            // Saving the device scissor rectangle and rasterizer state lets the batch after the
            // list return to the earlier state.
            var oldScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            var oldRast    = spriteBatch.GraphicsDevice.RasterizerState;
            // One scissor RasterizerState is kept for the screen rather than made every frame.
            spriteBatch.GraphicsDevice.ScissorRectangle = _skinListClipBounds;
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
                null, _scissorRasterizer);

            for (int i = 0; i < _skinRowBounds.Count && i < _availableSkins.Count; i++)
            {
                var rb = _skinRowBounds[i];
                // Rows wholly outside the clip area are skipped; rows that are partly visible are
                // drawn and trimmed by the scissor test.
                if (rb.Bottom < _skinListClipBounds.Y || rb.Y > _skinListClipBounds.Bottom) continue;

                string skin     = _availableSkins[i];
                bool selected   = i == _skinSelectedIndex;
                bool active     = string.Equals(skin, GameSettings.ActiveSkin, StringComparison.OrdinalIgnoreCase);
                // Hover is shown only on fully visible rows, which are the same rows a click can
                // select.
                bool hover      = rb.Contains(ms.Position) && rb.Y >= _skinListClipBounds.Y && rb.Bottom <= _skinListClipBounds.Bottom;

                Color bg = selected ? new Color(60, 100, 160) * (alpha * 0.7f) : hover ? new Color(50, 60, 80) * (alpha * 0.6f) : new Color(30, 30, 50) * (alpha * 0.5f);
                DrawRectangle(spriteBatch, rb, bg);
                if (selected) DrawBorder(spriteBatch, rb, new Color(100, 160, 230) * alpha, 2);

                // The list shows names without the .png extension, while selection and settings
                // use the full file name.
                string displayName = Path.GetFileNameWithoutExtension(skin);
                Color nameColor = selected ? Color.White : new Color(170, 170, 190);
                Font.DrawString(spriteBatch, displayName, new Vector2(rb.X + 10, rb.Y + (rb.Height - Font.MeasureString(displayName).Y) / 2f), nameColor * alpha);

                if (active)
                {
                    string badge = "[active]";
                    Vector2 bsz = Font.MeasureString(badge);
                    Font.DrawString(spriteBatch, badge, new Vector2(rb.Right - bsz.X - 8, rb.Y + (rb.Height - bsz.Y) / 2f), new Color(80, 200, 120) * alpha);
                }
            }

            spriteBatch.End();
            // Restore original scissor/raster state for preview drawing
            spriteBatch.GraphicsDevice.ScissorRectangle = oldScissor;
            // Reopening with the saved rasterizer state turns scissoring off again for the
            // preview, which lies outside the list clip.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
                null, oldRast);

            // Scrollbar (drawn outside clip region)
            if (_skinListTotalH > _skinListVisibleH)
            {
                // The bar is 4 pixels wide and sits just inside the right edge of the list column.
                int barX = _skinListClipBounds.Right - 6;
                int barY = _skinListClipBounds.Y;
                int barH = _skinListClipBounds.Height;
                int barW = 4;
                DrawRectangle(spriteBatch, new Rectangle(barX, barY, barW, barH), new Color(40, 40, 60) * alpha);
                // The thumb's length is the visible share of the list, at least 16 pixels, and its
                // position is the scroll fraction of the free track. For example, 300 visible of
                // 600 with an offset of 150 gives a thumb 150 pixels tall, placed 75 pixels down.
                float thumbFrac = (float)_skinListVisibleH / _skinListTotalH;
                int thumbH = Math.Max(16, (int)(barH * thumbFrac));
                int maxScroll = _skinListTotalH - _skinListVisibleH;
                float scrollFrac = maxScroll > 0 ? (float)_skinScrollOffset / maxScroll : 0f;
                int thumbY = barY + (int)((barH - thumbH) * scrollFrac);
                DrawRectangle(spriteBatch, new Rectangle(barX, thumbY, barW, thumbH), new Color(120, 140, 180) * alpha);
            }

            // ── Preview (no clip needed) ──────────────────────────────────
            if (_skinSelectedIndex >= 0 && _skinSelectedIndex < _availableSkins.Count)
            {
                string skin = _availableSkins[_skinSelectedIndex];
                // Reloads only when the selected file name differs from the cached one, so after
                // the first load the per-frame call returns at once.
                LoadSkinPreview(skin);
                if (_skinPreviewTexture != null)
                {
                    DrawRectangle(spriteBatch, _skinPreviewBounds, new Color(15, 15, 25) * alpha);
                    DrawBorder(spriteBatch, _skinPreviewBounds, new Color(70, 90, 120) * alpha, 1);

                    spriteBatch.End();
                    // The preview is drawn in its own batch with NonPremultiplied blending;
                    // afterwards the batch is reopened with AlphaBlend.
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, null, null);

                    float aspect = (float)_skinPreviewTexture.Width / _skinPreviewTexture.Height;
                    int drawW, drawH;
                    int padding = 8;
                    int availW  = _skinPreviewBounds.Width  - padding * 2;
                    int availH  = _skinPreviewBounds.Height - padding * 2;
                    // Fits the image inside the padded square while keeping its aspect ratio: a
                    // 64x32 skin (aspect 2) in a 266-pixel area draws at 266x133, centred
                    // vertically.
                    if (aspect >= 1f) { drawW = availW; drawH = (int)(availW / aspect); }
                    else              { drawH = availH; drawW = (int)(availH * aspect); }

                    int imgX = _skinPreviewBounds.X + (_skinPreviewBounds.Width  - drawW) / 2;
                    int imgY = _skinPreviewBounds.Y + (_skinPreviewBounds.Height - drawH) / 2;
                    spriteBatch.Draw(_skinPreviewTexture, new Rectangle(imgX, imgY, drawW, drawH), Color.White * alpha);

                    spriteBatch.End();
                    // Restores an AlphaBlend batch so the apply button and any later drawing use
                    // the usual blend state.
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null);
                }
            }

            // Apply button
            bool canApply = !string.Equals(_availableSkins[_skinSelectedIndex], GameSettings.ActiveSkin, StringComparison.OrdinalIgnoreCase);
            // Greyed while the selected skin is already active; the early return above guarantees
            // the list is not empty here.
            bool hoverA = _skinApplyBounds.Contains(ms.Position) && canApply;
            Color applyBg = canApply ? (hoverA ? new Color(80, 160, 80) : new Color(50, 120, 50)) : new Color(40, 40, 50);
            Color applyTextColor = canApply ? Color.White : new Color(90, 90, 100);
            DrawRectangle(spriteBatch, _skinApplyBounds, applyBg * alpha);
            DrawBorder(spriteBatch, _skinApplyBounds, (canApply ? new Color(80, 200, 80) : new Color(60, 60, 80)) * alpha, 2);
            string applyText = "Apply Skin";
            Vector2 atsz = Font.MeasureString(applyText);
            Font.DrawString(spriteBatch, applyText, new Vector2(_skinApplyBounds.X + (_skinApplyBounds.Width - atsz.X) / 2f, _skinApplyBounds.Y + (_skinApplyBounds.Height - atsz.Y) / 2f), applyTextColor * alpha);
        }

        /// <summary>
        /// Loads the named skin from the Character folder into _skinPreviewTexture, disposing the
        /// texture it replaces. The name is recorded before any file check, so a missing file or a
        /// decode failure leaves the texture null and is not retried until the selection changes or
        /// the screen is entered again.
        /// </summary>
        private void LoadSkinPreview(string skinFileName)
        {
            if (string.Equals(_skinPreviewName, skinFileName, StringComparison.OrdinalIgnoreCase)) return;
            _skinPreviewTexture?.Dispose();
            _skinPreviewTexture = null;
            _skinPreviewName    = skinFileName;

            string fullPath = Path.Combine(ScreenManager.AssetsPath, "Character", skinFileName);
            if (!File.Exists(fullPath)) return;
            try
            {
                // The stream is disposed when the block ends, after FromStream has read it.
                using var fs = File.OpenRead(fullPath);
                _skinPreviewTexture = Texture2D.FromStream(GraphicsDevice, fs);
            }
            catch { /* preview is decorative */ }
        }

        /// <summary>
        /// The label is drawn at 1.4 scale, so its measured size is scaled by the same factor when
        /// it is centred.
        /// </summary>
        private void DrawBackButton(SpriteBatch spriteBatch, float alpha)
        {
            Color bg = _backHovered ? new Color(100, 150, 200) * (alpha * 0.5f) : new Color(50, 50, 70) * (alpha * 0.5f);
            DrawRectangle(spriteBatch, _backBounds, bg);
            DrawBorder(spriteBatch, _backBounds, new Color(100, 120, 150) * alpha, 2);
            string text = "Back";
            Vector2 tsz = Font.MeasureString(text);
            Font.DrawString(spriteBatch, text,
                new Vector2(_backBounds.X + (_backBounds.Width - tsz.X * 1.4f) / 2f, _backBounds.Y + (_backBounds.Height - tsz.Y * 1.4f) / 2f),
                (_backHovered ? Color.White : new Color(180, 180, 180)) * alpha, 0f, Vector2.Zero, 1.4f, SpriteEffects.None, 0f);
        }
    }
}
