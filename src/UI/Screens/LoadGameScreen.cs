/*
 * Lists the save files found in a directory passed in on entry and lets the player load one,
 * delete one after a confirmation, or go back, reporting choices through the OnLoadGame and OnBack
 * events. HandleInput rebuilds the row and delete-button rectangles from the current scroll
 * offset, updates scrolling from the wheel or a dragged scrollbar thumb, then resolves hover and
 * clicks. DrawContent reuses those same rectangles, so hit-testing and drawing share one layout.
 * Rows are drawn under a scissor rectangle so they clip to the list panel, and deleting a file
 * re-reads the directory and re-clamps the scroll offset.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Buildaria.Core;

namespace Buildaria.UI.Screens;

public class LoadGameScreen : FullScreen
{
    public override string Id => "LoadGame";

    public event Action<string>? OnLoadGame;
    public event Action? OnBack;

    /// <summary>
    /// _saves, _itemBounds and _deleteBtnBounds are parallel lists: index i in each refers to the
    /// same save, and UpdateBounds rebuilds both rectangle lists to match the current count and
    /// offset.
    /// </summary>
    private readonly List<SaveInfo> _saves = new();
    private readonly List<Rectangle> _itemBounds = new();
    private readonly List<Rectangle> _deleteBtnBounds = new();
    /// <summary>
    /// Hover indices are -1 when nothing is hovered; _deleteConfirmIndex is -1 when no confirmation
    /// dialog is open and otherwise indexes _saves.
    /// </summary>
    private int _hoveredIndex = -1;
    private int _hoveredDeleteIndex = -1;
    private int _deleteConfirmIndex = -1;
    private string? _savesPath;
    /// <summary>
    /// Pixels the list content is shifted upward, kept between 0 and GetMaxScroll.
    /// </summary>
    private float _scrollOffset;
    private bool _scrollDragging;
    /// <summary>
    /// Mouse Y and offset captured when a thumb drag starts; each frame the offset is recomputed
    /// from these rather than accumulated, so rounding does not drift.
    /// </summary>
    private int _scrollDragStartMouseY;
    private float _scrollDragStartOffset;
    private const int DeleteBtnWidth = 60;
    private const int DeleteBtnHeight = 26;
    private const int ItemHeight = 44;
    private const int PanelPad = 10;
    private const int ScrollbarWidth = 14;

    /// <summary>
    /// Shared rasterizer with scissor testing on, used only for the batch that draws list rows so
    /// they are cut at the panel edge.
    /// </summary>
    private static readonly RasterizerState _scissorRasterizer = new RasterizerState { ScissorTestEnable = true };

    // Starfield pre-generated on construction
    private readonly (float X, float Y, float Brightness)[] _stars;

    public LoadGameScreen()
    {
        BackgroundColor = Color.Black;

        // Pre-generate 300 stars with a fixed seed
        var rng = new Random(42);
        _stars = new (float X, float Y, float Brightness)[300];
        // Positions are fractions of the screen in [0,1), scaled at draw time so the field fits
        // any resolution; brightness falls in [0.4,1.0).
        for (int i = 0; i < _stars.Length; i++)
        {
            _stars[i] = (
                (float)rng.NextDouble(),
                (float)rng.NextDouble(),
                (float)(0.4 + rng.NextDouble() * 0.6)
            );
        }
    }

    public override void OnEnter(ScreenTransitionArgs? args)
    {
        base.OnEnter(args);
        // With an empty or whitespace path the list stays empty and the "No saved games found."
        // message is shown; the confirmation and scroll are reset so re-entering starts fresh at
        // the top.
        _savesPath = args.Get<string>("savesPath", "");
        _deleteConfirmIndex = -1;
        _scrollOffset = 0f;
        RefreshList();
    }

    /// <summary>
    /// Re-reads the directory, then rebuilds the rectangles so their count matches the new list
    /// before the next hit-test or draw.
    /// </summary>
    private void RefreshList()
    {
        _saves.Clear();
        if (!string.IsNullOrWhiteSpace(_savesPath))
            _saves.AddRange(GameSaveManager.ListSaves(_savesPath));

        // Clamp scroll to valid range after list changes
        _scrollOffset = MathHelper.Clamp(_scrollOffset, 0f, GetMaxScroll());
        UpdateBounds();
    }

    /// <summary>
    /// Panel is 60% of screen width, centred, starting 27% down and 52% tall; at 1280x720 that is
    /// 768x374 at (256,194).
    /// </summary>
    private Rectangle GetListPanelBounds()
    {
        int panelWidth = (int)(ScreenWidth * 0.6f);
        int panelHeight = (int)(ScreenHeight * 0.52f);
        int x = (ScreenWidth - panelWidth) / 2;
        int y = (int)(ScreenHeight * 0.27f);
        return new Rectangle(x, y, panelWidth, panelHeight);
    }

    /// <summary>
    /// Content height is one ItemHeight per save plus padding above and below; its excess over the
    /// panel height is how far the list can scroll. For 10 saves at 720 high: 10*44+20 = 460
    /// against a 374 panel gives 86; with 8 saves, 372 fits and the maximum is 0.
    /// </summary>
    private float GetMaxScroll()
    {
        var panel = GetListPanelBounds();
        float totalHeight = _saves.Count * ItemHeight + PanelPad * 2;
        return Math.Max(0f, totalHeight - panel.Height);
    }

    /// <summary>
    /// Thumb length is the visible fraction of the content with a 24-pixel minimum, and its
    /// position in the remaining track follows offset/maxScroll. With 10 saves at 720 high: track
    /// 370, fraction 374/460, thumb 300 pixels, leaving 70 pixels of travel. Returns
    /// Rectangle.Empty when everything fits, which callers treat as no scrollbar.
    /// </summary>
    private Rectangle GetScrollThumbRect(Rectangle panel)
    {
        float totalHeight = _saves.Count * ItemHeight + PanelPad * 2;
        if (totalHeight <= panel.Height)
            return Rectangle.Empty;

        int trackX = panel.Right - ScrollbarWidth - 2;
        int trackY = panel.Y + 2;
        int trackH = panel.Height - 4;

        float thumbFraction = panel.Height / totalHeight;
        int thumbHeight = Math.Max(24, (int)(trackH * thumbFraction));

        float scrollFraction = GetMaxScroll() > 0 ? _scrollOffset / GetMaxScroll() : 0f;
        int thumbY = trackY + (int)((trackH - thumbHeight) * scrollFraction);
        // Thumb is inset 2 pixels on each side within the track column.
        return new Rectangle(trackX + 2, thumbY, ScrollbarWidth - 4, thumbHeight);
    }

    private void UpdateBounds()
    {
        _itemBounds.Clear();
        _deleteBtnBounds.Clear();
        var panel = GetListPanelBounds();
        // Row width always leaves room for side padding and the scrollbar column, whether or not a
        // scrollbar is shown.
        int itemW = panel.Width - ScrollbarWidth - PanelPad * 2;

        for (int i = 0; i < _saves.Count; i++)
        {
            // Rows are laid out from the panel top and shifted up by the truncated offset, so rows
            // scrolled out of view keep rectangles that lie outside the panel.
            int y = panel.Y + PanelPad + i * ItemHeight - (int)_scrollOffset;
            // Each row is 4 pixels shorter than ItemHeight, leaving a gap; its delete button is
            // right-aligned with a 4-pixel margin and centred vertically, (40-26)/2 = 7 pixels
            // below the row top.
            var itemRect = new Rectangle(panel.X + PanelPad, y, itemW, ItemHeight - 4);
            _itemBounds.Add(itemRect);

            int btnX = itemRect.Right - DeleteBtnWidth - 4;
            int btnY = itemRect.Y + (itemRect.Height - DeleteBtnHeight) / 2;
            _deleteBtnBounds.Add(new Rectangle(btnX, btnY, DeleteBtnWidth, DeleteBtnHeight));
        }
    }

    /// <summary>
    /// Always returns true, so the input counts as handled even when nothing was hit.
    /// </summary>
    public override bool HandleInput(Buildaria.UI.Input.InputState input, GameTime? gameTime)
    {
        // Rebuilding first keeps the rectangles in step with the offset left by the previous
        // frame; DrawContent reads these same rectangles.
        UpdateBounds();
        var panel = GetListPanelBounds();
        _hoveredIndex = -1;
        _hoveredDeleteIndex = -1;

        // --- Scroll wheel ---
        if (panel.Contains(input.MousePosition) && input.ScrollWheelDelta != 0)
        {
            // Offset moves opposite to the wheel delta at a quarter pixel per unit, so a delta of
            // 120 scrolls 30 pixels toward the top.
            _scrollOffset = MathHelper.Clamp(_scrollOffset - input.ScrollWheelDelta * 0.25f, 0f, GetMaxScroll());
        }

        // --- Scrollbar thumb drag ---
        var thumb = GetScrollThumbRect(panel);
        // A drag starts only on a fresh press inside an existing thumb.
        if (!_scrollDragging && input.IsLeftMousePressed() && thumb != Rectangle.Empty && thumb.Contains(input.MousePosition))
        {
            _scrollDragging = true;
            _scrollDragStartMouseY = input.MouseY;
            _scrollDragStartOffset = _scrollOffset;
        }
        // While dragging, the method returns before hover and click handling, so releasing over a
        // row does not load it; the drag ends on the first frame the left button is up.
        if (_scrollDragging)
        {
            if (input.CurrentMouse.LeftButton == ButtonState.Pressed)
            {
                float totalHeight = _saves.Count * ItemHeight + PanelPad * 2;
                int trackH = panel.Height - 4;
                // Repeats the thumb-size math of GetScrollThumbRect so mouse movement maps to
                // scroll in proportion: with 70 pixels of travel and a maximum of 86, each pixel
                // of mouse movement scrolls about 1.23 pixels.
                int thumbHeight = Math.Max(24, (int)(trackH * (panel.Height / totalHeight)));
                float scrollableTrack = trackH - thumbHeight;
                float maxScroll = GetMaxScroll();
                int dy = input.MouseY - _scrollDragStartMouseY;
                float scrollPerPixel = scrollableTrack > 0 ? maxScroll / scrollableTrack : 0f;
                _scrollOffset = MathHelper.Clamp(_scrollDragStartOffset + dy * scrollPerPixel, 0f, maxScroll);
            }
            else
            {
                _scrollDragging = false;
            }
            return true;
        }

        // A delete button lies inside its row, so it is tested first; hovering it leaves
        // _hoveredIndex at -1, which keeps a click on it from also loading that save.
        for (int i = 0; i < _itemBounds.Count; i++)
        {
            // Only rows overlapping the panel are hit-tested, and only inside it, so clipped rows
            // and clipped parts of rows cannot be clicked.
            if (_itemBounds[i].Bottom >= panel.Y && _itemBounds[i].Top <= panel.Bottom && panel.Contains(input.MousePosition))
            {
                if (_deleteBtnBounds[i].Contains(input.MousePosition))
                {
                    _hoveredDeleteIndex = i;
                    break;
                }
                if (_itemBounds[i].Contains(input.MousePosition))
                {
                    _hoveredIndex = i;
                    break;
                }
            }
        }

        // Click order is delete buttons, then the open dialog, then rows, then Back; each branch
        // returns on a hit.
        if (input.IsLeftMousePressed())
        {
            // Check delete button clicks first (only visible ones)
            for (int i = 0; i < _deleteBtnBounds.Count; i++)
            {
                if (_itemBounds[i].Bottom >= panel.Y && _itemBounds[i].Top <= panel.Bottom && panel.Contains(input.MousePosition) &&
                    _deleteBtnBounds[i].Contains(input.MousePosition))
                {
                    // Clicking any visible delete button, even while a dialog is open for another
                    // row, retargets the confirmation instead of deleting.
                    _deleteConfirmIndex = i;
                    return true;
                }
            }

            // Check confirm dialog
            if (_deleteConfirmIndex >= 0)
            {
                var (confirmBtn, cancelBtn) = GetConfirmBounds();
                if (confirmBtn.Contains(input.MousePosition))
                {
                    // DeleteSave refreshes the list, so the index is cleared afterward because
                    // later rows have shifted.
                    DeleteSave(_saves[_deleteConfirmIndex].Name);
                    _deleteConfirmIndex = -1;
                    return true;
                }
                if (cancelBtn.Contains(input.MousePosition))
                {
                    _deleteConfirmIndex = -1;
                    return true;
                }
                // While the dialog is open, any click outside its two buttons just closes it and
                // is consumed, so rows and Back cannot be clicked until it is gone.
                _deleteConfirmIndex = -1;
                return true;
            }

            if (_hoveredIndex >= 0 && _hoveredIndex < _saves.Count)
            {
                OnLoadGame?.Invoke(_saves[_hoveredIndex].Name);
                return true;
            }

            var backBounds = GetBackBounds();
            if (backBounds.Contains(input.MousePosition))
            {
                OnBack?.Invoke();
                return true;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the path as the saves directory plus the save name with a .bws extension, deletes the
    /// file if present, and writes any exception to the console instead of throwing; the list is
    /// re-read either way so the screen shows what remains on disk.
    /// </summary>
    private void DeleteSave(string saveName)
    {
        try
        {
            string filePath = System.IO.Path.Combine(_savesPath!, saveName + ".bws");
            if (System.IO.File.Exists(filePath))
                System.IO.File.Delete(filePath);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to delete save '{saveName}': {ex.Message}");
        }
        RefreshList();
    }

    protected override void DrawContent(SpriteBatch spriteBatch, GameTime? gameTime, float alpha)
    {
        // Starfield background
        foreach (var (sx, sy, brightness) in _stars)
        {
            // Shade scales with the screen's fade alpha and stars that would be fully black are
            // skipped; stars brighter than 0.8 are drawn 2x2 instead of 1x1.
            int shade = (int)(brightness * alpha * 255);
            if (shade <= 0) continue;
            DrawRectangle(spriteBatch, new Rectangle((int)(sx * ScreenWidth), (int)(sy * ScreenHeight), brightness > 0.8f ? 2 : 1, brightness > 0.8f ? 2 : 1), new Color(shade, shade, shade, shade));
        }

        string title = "Load Game";
        var titleSize = Font.MeasureString(title);
        // Title is drawn at scale 1.6, so the measured width is scaled the same way to centre it.
        Font.DrawString(spriteBatch, title,
            new Vector2((ScreenWidth - titleSize.X * 1.6f) / 2f, ScreenHeight * 0.15f),
            new Color(200, 220, 255) * alpha, 0f, Vector2.Zero, 1.6f, SpriteEffects.None, 0f);

        var panel = GetListPanelBounds();

        // Panel background and border
        DrawRectangle(spriteBatch, panel, new Color(18, 22, 32) * (alpha * 0.92f));
        DrawBorder(spriteBatch, panel, new Color(70, 90, 130) * alpha, 2);

        if (_saves.Count == 0)
        {
            string empty = "No saved games found.";
            var emptySize = Font.MeasureString(empty);
            Font.DrawString(spriteBatch, empty,
                new Vector2((ScreenWidth - emptySize.X) / 2, panel.Y + (panel.Height - emptySize.Y) / 2),
                new Color(150, 150, 150) * alpha);
        }
        else
        {
            // Clip area is inset 2 pixels from the panel border and excludes the scrollbar column,
            // so rows never paint over the border or the thumb.
            var clipRect = new Rectangle(panel.X + 2, panel.Y + 2, panel.Width - ScrollbarWidth - 2, panel.Height - 4);

            // Start clipped drawing
            spriteBatch.End();
            // The scissor rectangle only affects a batch begun with the scissor-enabled
            // rasterizer, so the open batch is ended first, flushing what was queued without
            // clipping.
            GraphicsDevice.ScissorRectangle = clipRect;
            spriteBatch.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp,
                rasterizerState: _scissorRasterizer);

            for (int i = 0; i < _saves.Count; i++)
            {
                // Rows wholly outside the panel are skipped; partly visible rows are drawn and
                // trimmed by the scissor.
                if (_itemBounds[i].Bottom < panel.Y || _itemBounds[i].Top > panel.Bottom)
                    continue;

                var item = _itemBounds[i];
                bool isHovered = (i == _hoveredIndex);

                if (isHovered)
                    DrawRectangle(spriteBatch, item, new Color(100, 150, 200) * (alpha * 0.35f));

                // Each row shows the save name and its last write time to the minute.
                string displayName = $"{_saves[i].Name}  ({_saves[i].LastWriteTime:yyyy-MM-dd HH:mm})";
                var color = isHovered ? Color.White : new Color(180, 180, 180);
                Font.DrawString(spriteBatch, displayName,
                    new Vector2(item.X + 6, item.Y + (item.Height - Font.MeasureString(displayName).Y) / 2),
                    color * alpha, 0f, Vector2.Zero, 1f, SpriteEffects.None, 0f);

                // Delete button
                var delBtn = _deleteBtnBounds[i];
                var delColor = (i == _hoveredDeleteIndex) ? new Color(180, 50, 50) : new Color(120, 40, 40);
                DrawRectangle(spriteBatch, delBtn, delColor * (alpha * 0.85f));
                DrawBorder(spriteBatch, delBtn, new Color(200, 80, 80) * alpha, 1);
                DrawCenteredText(spriteBatch, "Delete", new Vector2(delBtn.Center.X, delBtn.Center.Y), Color.White * alpha, 0.75f);
            }

            // End clipped drawing, restore unclipped
            spriteBatch.End();
            // Restarts the batch without the scissor rasterizer so the scrollbar, dialog and Back
            // button draw unclipped.
            spriteBatch.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);

            // --- Scrollbar (outside scissor, always visible when needed) ---
            DrawScrollbar(spriteBatch, panel, alpha);
        }

        // Confirm overlay
        if (_deleteConfirmIndex >= 0 && _deleteConfirmIndex < _saves.Count)
        {
            DrawConfirmOverlay(spriteBatch, alpha);
        }

        // Back button
        var backBounds = GetBackBounds();
        DrawRectangle(spriteBatch, backBounds, new Color(70, 70, 90) * (alpha * 0.7f));
        DrawBorder(spriteBatch, backBounds, new Color(120, 120, 140) * alpha, 2);
        string backLabel = "Back";
        var backSize = Font.MeasureString(backLabel);
        Font.DrawString(spriteBatch, backLabel,
            new Vector2(backBounds.X + (backBounds.Width - backSize.X) / 2, backBounds.Y + (backBounds.Height - backSize.Y) / 2),
            Color.White * alpha);
    }

    /// <summary>
    /// Uses the same content-height test as GetScrollThumbRect, so track and thumb appear and
    /// disappear together.
    /// </summary>
    private void DrawScrollbar(SpriteBatch spriteBatch, Rectangle panel, float alpha)
    {
        float totalHeight = _saves.Count * ItemHeight + PanelPad * 2;
        if (totalHeight <= panel.Height)
            return; // no scrollbar needed

        int trackX = panel.Right - ScrollbarWidth - 2;
        var trackRect = new Rectangle(trackX, panel.Y + 2, ScrollbarWidth, panel.Height - 4);
        DrawRectangle(spriteBatch, trackRect, new Color(30, 35, 50) * (alpha * 0.8f));
        DrawBorder(spriteBatch, trackRect, new Color(60, 70, 100) * alpha, 1);

        var thumbRect = GetScrollThumbRect(panel);
        var thumbColor = _scrollDragging ? new Color(150, 180, 255) : new Color(100, 130, 200);
        DrawRectangle(spriteBatch, thumbRect, thumbColor * (alpha * 0.9f));
        DrawBorder(spriteBatch, thumbRect, new Color(140, 170, 240) * alpha, 1);
    }

    /// <summary>
    /// Dialog is 380x90, centred horizontally with its top 180 pixels above the screen bottom,
    /// clear of the Back button at 80; these numbers are repeated in GetConfirmBounds, which click
    /// handling uses, so both must change together.
    /// </summary>
    private void DrawConfirmOverlay(SpriteBatch spriteBatch, float alpha)
    {
        string name = _saves[_deleteConfirmIndex].Name;
        var (confirmBtn, cancelBtn) = GetConfirmBounds();
        int dialogW = 380;
        int dialogH = 90;
        int dialogX = (ScreenWidth - dialogW) / 2;
        int dialogY = ScreenHeight - 180;
        var confirmRect = new Rectangle(dialogX, dialogY, dialogW, dialogH);
        DrawRectangle(spriteBatch, confirmRect, new Color(30, 20, 20) * (alpha * 0.95f));
        DrawBorder(spriteBatch, confirmRect, new Color(180, 60, 60) * alpha, 2);

        string msg = $"Delete \"{name}\"?";
        var msgSize = Font.MeasureString(msg);
        Font.DrawString(spriteBatch, msg,
            new Vector2(confirmRect.X + (confirmRect.Width - msgSize.X) / 2, confirmRect.Y + 14),
            new Color(255, 180, 180) * alpha);

        DrawRectangle(spriteBatch, confirmBtn, new Color(160, 40, 40) * (alpha * 0.9f));
        DrawBorder(spriteBatch, confirmBtn, new Color(220, 80, 80) * alpha, 1);
        DrawCenteredText(spriteBatch, "Delete", new Vector2(confirmBtn.Center.X, confirmBtn.Center.Y), Color.White * alpha);

        DrawRectangle(spriteBatch, cancelBtn, new Color(60, 60, 80) * (alpha * 0.9f));
        DrawBorder(spriteBatch, cancelBtn, new Color(100, 100, 130) * alpha, 1);
        DrawCenteredText(spriteBatch, "Cancel", new Vector2(cancelBtn.Center.X, cancelBtn.Center.Y), Color.White * alpha);
    }

    /// <summary>
    /// Two 110x34 buttons with a 16-pixel gap, 236 pixels in all, centred in the 380-wide dialog
    /// (72 pixels from its left) with their top 44 pixels below the dialog top, 12 above its
    /// bottom.
    /// </summary>
    private (Rectangle confirmBtn, Rectangle cancelBtn) GetConfirmBounds()
    {
        int dialogW = 380;
        int dialogH = 90;
        int dialogX = (ScreenWidth - dialogW) / 2;
        int dialogY = ScreenHeight - 180;
        int btnW = 110;
        int btnH = 34;
        int btnY = dialogY + dialogH - btnH - 12;
        int gap = 16;
        int totalBtnW = btnW * 2 + gap;
        int startX = dialogX + (dialogW - totalBtnW) / 2;
        return (new Rectangle(startX, btnY, btnW, btnH), new Rectangle(startX + btnW + gap, btnY, btnW, btnH));
    }

    /// <summary>
    /// Back button is 160x40, centred horizontally, 80 pixels above the screen bottom.
    /// </summary>
    private Rectangle GetBackBounds()
    {
        int width = 160;
        int height = 40;
        int x = (ScreenWidth - width) / 2;
        int y = ScreenHeight - 80;
        return new Rectangle(x, y, width, height);
    }
}
