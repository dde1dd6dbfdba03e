/*
 * Draws the inventory's toolbar row centered along the bottom of the screen. Each toolbar index
 * gets a slot square, with the selected one highlighted, plus the item's icon and stack count and
 * a number key label; a tooltip shows the name of the item under the mouse. Icon dictionaries are
 * taken from IconCache in LoadContent, with a generated pickaxe texture as the fallback for tools
 * and weapons. LoadContent must therefore run before items are drawn, and SetInventory must be
 * called before anything is drawn. All displayed state is read from the inventory and the mouse at
 * draw time.
 */
using Buildaria.World;
using Buildaria.Items;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;

namespace Buildaria.UI.HUD;

public class ToolbarHUD : HUDElement
{
    private const int SlotSize = 50;
    private const int SlotPadding = 4;
    private const int SlotSpacing = 2;

    /// <summary>
    /// Block icons are keyed by block type and item icons by item id. Both dictionaries are taken
    /// from IconCache in LoadContent.
    /// </summary>
    private Dictionary<BlockType, Texture2D> _blockIcons;
    private Dictionary<string, Texture2D> _itemIcons;
    private Texture2D _pickaxeIcon;
    private Inventory _inventory;

    public override string Id => "Toolbar";

    public void SetInventory(Inventory inventory)
    {
        _inventory = inventory;
    }

    public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
    {
        base.LoadContent(content, graphicsDevice);

        _blockIcons = Core.IconCache.BlockIcons;
        _itemIcons = Core.IconCache.ItemIcons;

        _pickaxeIcon = CreatePickaxePlaceholder(graphicsDevice);
    }

    /// <summary>
    /// Builds a 32x32 texture that is fully transparent except for two parts. One is a diagonal
    /// handle, two to three pixels thick, running from (6,6) to about (26,26). The other is a head
    /// three rows tall, across x 18 to 29 on rows 6 to 8.
    /// </summary>
    private Texture2D CreatePickaxePlaceholder(GraphicsDevice graphicsDevice)
    {
        var texture = new Texture2D(graphicsDevice, 32, 32);
        var data = new Color[32 * 32];

        var handleColor = new Color(139, 90, 43);
        var headColor = new Color(150, 150, 150);

        for (int i = 0; i < data.Length; i++)
        {
            data[i] = Color.Transparent;
        }

        for (int i = 0; i < 20; i++)
        {
            int x = 6 + i;
            int y = 6 + i;
            // The bounds checks keep every write inside the 1024-element array.
            if (x < 32 && y < 32)
            {
                data[y * 32 + x] = handleColor;
                if (x + 1 < 32) data[y * 32 + x + 1] = handleColor;
                if (y + 1 < 32) data[(y + 1) * 32 + x] = handleColor;
            }
        }

        for (int i = 0; i < 12; i++)
        {
            int x = 18 + i;
            int y = 6;
            if (x < 32)
            {
                data[y * 32 + x] = headColor;
                data[(y + 1) * 32 + x] = headColor;
                data[(y + 2) * 32 + x] = headColor;
            }
        }

        texture.SetData(data);
        return texture;
    }

    /// <summary>
    /// Nothing advances per frame; Draw reads everything it needs directly.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
    }

    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        if (!IsVisible || _inventory == null) return;

        // The row's left edge is centered using this width, and its bottom sits 20 pixels above
        // the screen's bottom. Slots step by SlotSize + SlotSpacing, so each slot starts 52 pixels
        // after the previous one.
        int toolbarWidth = Inventory.ToolbarSize * SlotSize + 9 * SlotSpacing + SlotPadding * 2;
        int x = (ScreenWidth - toolbarWidth) / 2;
        int y = ScreenHeight - SlotSize - 20;

        // The mouse is polled from the Mouse state in window coordinates. The hover test below
        // uses half-open bounds, and the 2-pixel spacing keeps slots from touching, so at most one
        // slot matches.
        var mousePos = Mouse.GetState();
        Items.Item hoveredItem = null;

        for (int i = 0; i < Inventory.ToolbarSize; i++)
        {
            int slotX = x + i * (SlotSize + SlotSpacing);
            int slotY = y;

            Color slotColor = i == _inventory.SelectedSlot ? new Color(100, 100, 100, 220) : new Color(40, 40, 40, 200);
            DrawRectangle(spriteBatch, new Rectangle(slotX, slotY, SlotSize, SlotSize), slotColor);

            Color borderColor = i == _inventory.SelectedSlot ? Color.White : new Color(80, 80, 80);
            int borderThickness = i == _inventory.SelectedSlot ? 3 : 2;
            DrawBorder(spriteBatch, new Rectangle(slotX, slotY, SlotSize, SlotSize), borderColor, borderThickness);

            var item = _inventory.GetSlot(i);
            if (item != null)
            {
                DrawItem(spriteBatch, item, slotX + SlotPadding, slotY + SlotPadding, SlotSize - SlotPadding * 2);
            }

            if (item != null && mousePos.X >= slotX && mousePos.X < slotX + SlotSize && mousePos.Y >= slotY && mousePos.Y < slotY + SlotSize)
            {
                hoveredItem = item;
            }

            // (i + 1) % 10 gives 1 for slot 0 through 9 for slot 8, and 0 for slot 9.
            string keyLabel = ((i + 1) % 10).ToString();
            Vector2 keySize = Font.MeasureString(keyLabel);
            Font.DrawString(spriteBatch, keyLabel, 
                new Vector2(slotX + SlotPadding, slotY + SlotSize - keySize.Y - 2), 
                new Color(200, 200, 200, 150));
        }

        // Drawn after the loop so the tooltip sits on top of every slot. It is offset 14 pixels
        // right and down from the cursor.
        if (hoveredItem != null)
        {
            DrawTooltip(spriteBatch, hoveredItem.Name, mousePos.X + 14, mousePos.Y + 14);
        }
    }

    private void DrawTooltip(SpriteBatch spriteBatch, string text, int x, int y)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        var size = Font.MeasureString(text);
        int padding = 6;
        int width = (int)size.X + padding * 2;
        int height = (int)size.Y + padding * 2;

        // Clamping keeps the tooltip at least 4 pixels inside each screen edge, pulling it left or
        // up near the right or bottom edge.
        int drawX = System.Math.Clamp(x, 4, ScreenWidth - width - 4);
        int drawY = System.Math.Clamp(y, 4, ScreenHeight - height - 4);

        DrawRectangle(spriteBatch, new Rectangle(drawX, drawY, width, height), new Color(20, 20, 20, 220));
        DrawBorder(spriteBatch, new Rectangle(drawX, drawY, width, height), new Color(90, 90, 90), 2);

        Font.DrawString(spriteBatch, text, new Vector2(drawX + padding, drawY + padding), Color.White);
    }

    /// <summary>
    /// Tools and weapons without an item icon fall back to the pickaxe texture. Blocks with a
    /// BlockType are looked up by it, and every other item by item id with no fallback, so an item
    /// with no icon shows only its stack count. The count is drawn at the bottom right, and only
    /// when it is greater than one.
    /// </summary>
    private void DrawItem(SpriteBatch spriteBatch, Items.Item item, int x, int y, int size)
    {
        Texture2D icon = null;

        if (item.Type == ItemType.Tool || item.Type == ItemType.Weapon)
        {
            _itemIcons.TryGetValue(item.ItemId, out icon);
            if (icon == null)
            {
                icon = _pickaxeIcon;
            }
        }
        else if (item.Type == ItemType.Block && item.BlockType.HasValue)
        {
            _blockIcons.TryGetValue(item.BlockType.Value, out icon);
        }
        else
        {
            _itemIcons.TryGetValue(item.ItemId, out icon);
        }

        if (icon != null)
        {
            spriteBatch.Draw(icon, new Rectangle(x, y, size, size), Color.White);
        }

        if (item.StackSize > 1)
        {
            string stackText = item.StackSize.ToString();
            var textSize = Font.MeasureString(stackText);
            Font.DrawString(spriteBatch, stackText, 
                new Vector2(x + size - textSize.X - 2, y + size - textSize.Y), 
                Color.White);
        }
    }

    /// <summary>
    /// The icon dictionaries come from IconCache and are shared with other screens, so only the
    /// pickaxe placeholder is disposed.
    /// </summary>
    public override void Unload()
    {
        base.Unload();
        // The null-conditional covers the case where LoadContent never ran.
        _pickaxeIcon?.Dispose();
    }
}
