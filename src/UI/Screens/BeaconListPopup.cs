/*
 * Shows a draggable, non-modal list of beacons from a BeaconManager passed in through the
 * transition args, along with the world, player and camera needed to move the player. Selection
 * changes by arrow keys or a click, and the list scrolls to keep the selection inside its seven
 * visible rows. Go or Enter checks that the front-layer cells at Y-1 and Y-2 of the beacon are
 * Air, then respawns the player there, loads chunks around the target, snaps the camera and closes
 * the popup; otherwise a red status line appears. The game keeps updating while it is open.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.Entities;
using Buildaria.Rendering;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Buildaria.World;

namespace Buildaria.UI.Screens;

public sealed class BeaconListPopup : Popup
{
    public override string Id => "BeaconListPopup";

    public override bool AllowsGameUpdate => true;

    /// <summary>
    /// Row pitch in pixels; each row is drawn 2 pixels shorter so neighbouring rows show a gap.
    /// </summary>
    private const int ItemHeight = 36;
    private const int Padding = 12;
    /// <summary>
    /// The list frame is always 7 × 36 = 252 pixels tall, however many beacons exist.
    /// </summary>
    private const int MaxVisibleItems = 7;

    private BeaconManager? _beaconManager;
    private GameWorld? _world;
    private Player? _player;
    private Camera3D? _camera;
    /// <summary>
    /// -1 means nothing is selected.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// Index of the beacon shown in the top visible row.
    /// </summary>
    private int _scrollOffset;

    private string _statusMessage = "";
    private Color _statusColor = Color.White;

    private readonly UIButton _goButton = new UIButton { Text = "Go" };
    private readonly UIButton _closeButton = new UIButton { Text = "Close" };

    public BeaconListPopup()
    {
        Title = "Beacons";
        IsModal = false;
        IsDraggable = true;
        ShowCloseButton = true;
        PopupWidth = 360;
        PopupHeight = 380;
    }

    /// <summary>
    /// Args may be null, leaving every dependency null; fields reset on each entry so a reopened
    /// popup starts at the top with no status.
    /// </summary>
    public override void OnEnter(ScreenTransitionArgs args)
    {
        base.OnEnter(args);
        _beaconManager = args?.Get<BeaconManager>("beaconManager");
        _world = args?.Get<GameWorld>("world");
        _player = args?.Get<Player>("player");
        _camera = args?.Get<Camera3D>("camera");
        // A null manager makes the comparison false, so the index becomes -1.
        _selectedIndex = _beaconManager?.Beacons.Count > 0 ? 0 : -1;
        _scrollOffset = 0;
        _statusMessage = "";
    }

    protected override void HandlePopupInput(InputState input, GameTime gameTime)
    {
        var beacons = _beaconManager?.Beacons;
        if (beacons == null) return;

        // These positions mirror DrawContent's layout so the hit rectangles match what is drawn.
        var cb = GetContentBounds();
        int lx = cb.X + Padding;
        int listY = cb.Y + Padding;
        int listW = cb.Width - Padding * 2;
        int buttonY = cb.Bottom - ItemHeight - 18;

        // Keyboard navigation
        if (input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Up) && _selectedIndex > 0)
        {
            _selectedIndex--;
            // The offset follows only when the selection passes the top row: with offset 3 and
            // selection 3, Up gives 2 and the offset becomes 2.
            if (_selectedIndex < _scrollOffset)
                _scrollOffset = _selectedIndex;
            _statusMessage = "";
        }
        if (input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Down) && _selectedIndex < beacons.Count - 1)
        {
            _selectedIndex++;
            // With offset 0 and selection 6, Down gives 7, which equals 0 + 7, so the offset
            // becomes 1 and rows 1 to 7 show.
            if (_selectedIndex >= _scrollOffset + MaxVisibleItems)
                _scrollOffset = _selectedIndex - MaxVisibleItems + 1;
            _statusMessage = "";
        }

        // Mouse click to select
        if (input.IsLeftMousePressed())
        {
            // Only rows that hold a beacon are hit-tested: 10 beacons at offset 5 give 5 rows.
            int visible = Math.Min(MaxVisibleItems, beacons.Count - _scrollOffset);
            for (int i = 0; i < visible; i++)
            {
                var itemRect = new Rectangle(lx, listY + i * ItemHeight, listW, ItemHeight - 2);
                if (input.IsMouseOver(itemRect))
                {
                    _selectedIndex = _scrollOffset + i;
                    _statusMessage = "";
                    break;
                }
            }
        }

        // Buttons
        _goButton.Bounds = new Rectangle(lx, buttonY, 100, ItemHeight);
        // Bounds come from the current content bounds each frame, so hit tests follow the popup
        // when it is dragged.
        _closeButton.Bounds = new Rectangle(lx + 112, buttonY, 100, ItemHeight);

        if (_goButton.Update(input) || (input.IsKeyPressed(Microsoft.Xna.Framework.Input.Keys.Enter)))
        {
            // Rejects the -1 no-selection value and an index past the end of the list.
            if (_selectedIndex >= 0 && _selectedIndex < beacons.Count)
                TryTeleport(beacons[_selectedIndex]);
        }
        if (_closeButton.Update(input))
            ScreenManager?.ClosePopup(Id);
    }

    private void TryTeleport(BeaconEntry beacon)
    {
        if (_world == null || _player == null) return;

        // Below 2 the cell at Y-2 would be negative, so it counts as blocked before any block
        // lookup.
        if (beacon.Y < 2)
        {
            _statusMessage = "Path blocked!";
            _statusColor = new Color(220, 80, 80);
            return;
        }

        var block1 = _world.GetBlock(BlockLayer.Front, beacon.X, beacon.Y - 1);
        var block2 = _world.GetBlock(BlockLayer.Front, beacon.X, beacon.Y - 2);
        bool block1Clear = block1 == BlockType.Air;
        bool block2Clear = block2 == BlockType.Air;

        if (!block1Clear || !block2Clear)
        {
            _statusMessage = "Path blocked!";
            _statusColor = new Color(220, 80, 80);
            return;
        }

        // Respawn moves the player to this point, and the same point drives chunk loading and the
        // camera snap.
        var target = new Vector2(beacon.X + 0.2f, beacon.Y - 1.4f);
        _player.Respawn(target);
        _world.UpdateLoadedChunks(target);
        _camera?.SnapTo(target.X, target.Y);
        ScreenManager?.ClosePopup(Id);
    }

    protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
    {
        var beacons = _beaconManager?.Beacons;
        int lx = contentBounds.X + Padding;
        int listY = contentBounds.Y + Padding;
        int listW = contentBounds.Width - Padding * 2;
        int listH = MaxVisibleItems * ItemHeight;
        int buttonY = contentBounds.Bottom - ItemHeight - 18;

        // List background
        DrawRectangle(spriteBatch, new Rectangle(lx, listY, listW, listH), new Color(20, 20, 20) * alpha);
        DrawBorder(spriteBatch, new Rectangle(lx, listY, listW, listH), new Color(60, 60, 60) * alpha);

        if (beacons == null || beacons.Count == 0)
        {
            var noBeacons = "No beacons placed.";
            var size = Font.MeasureString(noBeacons);
            Font.DrawString(spriteBatch, noBeacons,
                new Vector2(lx + (listW - size.X) / 2f, listY + (listH - size.Y) / 2f),
                new Color(120, 120, 120) * alpha);
        }
        else
        {
            int visible = Math.Min(MaxVisibleItems, beacons.Count - _scrollOffset);
            for (int i = 0; i < visible; i++)
            {
                int beaconIdx = _scrollOffset + i;
                var beacon = beacons[beaconIdx];
                var itemRect = new Rectangle(lx, listY + i * ItemHeight, listW, ItemHeight - 2);
                bool selected = beaconIdx == _selectedIndex;

                // Alternate row shading + selection highlight
                Color rowBg = selected
                    ? new Color(55, 85, 130) * alpha
                    : (i % 2 == 0 ? new Color(28, 28, 28) * alpha : new Color(34, 34, 34) * alpha);
                DrawRectangle(spriteBatch, itemRect, rowBg);

                // Draw beacon name (left-aligned)
                Color nameColor = selected ? Color.White * alpha : new Color(200, 200, 200) * alpha;
                Color coordColor = new Color(140, 140, 140) * alpha;
                var coordStr = $"({beacon.X}, {beacon.Y})";
                var coordSize = Font.MeasureString(coordStr);
                Font.DrawString(spriteBatch, beacon.Name,
                    new Vector2(lx + 8, listY + i * ItemHeight + 9), nameColor);
                // Right-aligned coords
                Font.DrawString(spriteBatch, coordStr,
                    new Vector2(lx + listW - coordSize.X - 8, listY + i * ItemHeight + 9), coordColor);
            }

            // Show scroll indicator if there are more items
            if (beacons.Count > MaxVisibleItems)
            {
                // With offset 2 and 10 beacons this reads "3-9 / 10"; Math.Min caps the upper end
                // at the count.
                var indicator = $"{_scrollOffset + 1}-{Math.Min(_scrollOffset + MaxVisibleItems, beacons.Count)} / {beacons.Count}";
                var indSize = Font.MeasureString(indicator);
                Font.DrawString(spriteBatch, indicator,
                    new Vector2(lx + listW - indSize.X, listY + listH + 2),
                    new Color(100, 100, 100) * alpha);
            }
        }

        // Buttons
        _goButton.Bounds = new Rectangle(lx, buttonY, 100, ItemHeight);
        // Same numbers as in HandlePopupInput, so drawn buttons match their hit areas.
        _closeButton.Bounds = new Rectangle(lx + 112, buttonY, 100, ItemHeight);
        _goButton.Draw(spriteBatch, PixelTexture, Font, alpha);
        _closeButton.Draw(spriteBatch, PixelTexture, Font, alpha);

        // Status message
        if (!string.IsNullOrEmpty(_statusMessage))
            Font.DrawString(spriteBatch, _statusMessage, new Vector2(lx + 224, buttonY + 10), _statusColor * alpha);
    }

    /// <summary>
    /// Popup bounds with the title bar strip cut from the top.
    /// </summary>
    private Rectangle GetContentBounds()
    {
        var bounds = GetPopupBounds();
        return new Rectangle(bounds.X, bounds.Y + TitleBarHeight, bounds.Width, bounds.Height - TitleBarHeight);
    }
}
