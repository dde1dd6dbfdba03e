/*
 * Shows one chest's ten slots (two rows of five) above the player's toolbar and backpack in a
 * draggable, non-modal popup, and moves items between them with the mouse. Every slot is addressed
 * by one combined index: chest slots are 0 to 9, and inventory slot n is 100 + n. GetItemFromSlot
 * and SetItemInSlot route each index to the ChestManager or the Inventory. HandlePopupInput and
 * DrawContent repeat the same layout arithmetic, and GetSlotAtPosition turns a mouse point back
 * into a combined index. Picked-up items live in _heldItem together with their source index until
 * they are dropped, or until OnExit puts them back through ReturnHeldItem.
 */
using System;
using System.Collections.Generic;
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.UI.Input;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.UI.Screens
{
    public class ChestPopup : Popup
    {
        /// <summary>
        /// These dictionaries are borrowed from IconCache in LoadContent, so this popup does not
        /// dispose them.
        /// </summary>
        private Dictionary<BlockType, Texture2D>? _blockIcons;
        private Dictionary<string, Texture2D>? _itemIcons;
        private Texture2D? _pickaxeIcon;
        private Texture2D? _backpackIcon;
        
        private Inventory? _inventory;
        private ChestManager? _chestManager;
        private int _chestX;
        private int _chestY;
        /// <summary>
        /// The stack currently attached to the cursor; it belongs to no slot while held.
        /// </summary>
        private Item? _heldItem;
        /// <summary>
        /// Combined index the held stack was last taken from, or -1 when nothing is held.
        /// </summary>
        private int _heldSource = -1;
        
        public override string Id => "ChestPopup";
        
        /// <summary>
        /// SlotSize + SlotPadding gives the 54px step between slot origins used throughout the
        /// layout.
        /// </summary>
        private const int SlotSize = 50;
        private const int SlotPadding = 4;
        private const int SlotSpacing = 4;
        /// <summary>
        /// Five per row times two rows gives the ten chest slots, combined indices 0 to 9.
        /// </summary>
        private const int ChestSlotsPerRow = 5;
        private const int ChestRows = 2;
        /// <summary>
        /// Backpack rows are nine wide; the toolbar row uses Inventory.ToolbarSize instead.
        /// </summary>
        private const int InventorySlotsPerRow = 9;

        public ChestPopup()
        {
            Title = "Chest";
            IsModal = false;
            IsDraggable = true;
            TitleBarHeight = 25;
            
            // 566 leaves room for ten 50px hotbar slots at a 54px step after the 15px left margin:
            // 15 + 9 * 54 + 50 = 551, plus the same 15px margin on the right.
            PopupWidth = 566;
            PopupHeight = 380;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
        {
            base.LoadContent(content, graphicsDevice);
            
            _blockIcons = IconCache.BlockIcons;
            _itemIcons = IconCache.ItemIcons;
            // Grey stands in for tools and weapons that have no icon, and brown for backpack
            // upgrades.
            _pickaxeIcon = CreatePlaceholderIcon(graphicsDevice, new Color(150, 150, 150));
            _backpackIcon = CreatePlaceholderIcon(graphicsDevice, new Color(139, 90, 43));
        }
        
        private Texture2D CreatePlaceholderIcon(GraphicsDevice gd, Color color)
        {
            // A 16x16 single-colour texture that DrawItem scales up to the icon size.
            var tex = new Texture2D(gd, 16, 16);
            var pixels = new Color[16 * 16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            tex.SetData(pixels);
            return tex;
        }

        public override void OnEnter(ScreenTransitionArgs? args)
        {
            base.OnEnter(args);
            // The null-forgiving operator means args must be present and must carry the inventory,
            // the chest manager and both chest coordinates.
            _inventory = args!.Get<Inventory>("inventory");
            _chestManager = args.Get<ChestManager>("chestManager");
            _chestX = args.Get<int>("chestX");
            _chestY = args.Get<int>("chestY");
            // Held state is cleared on entry so nothing carries over from a previous chest.
            _heldItem = null;
            _heldSource = -1;
        }

        public override void OnExit()
        {
            base.OnExit();
            // Anything still on the cursor is put back so that closing the popup does not drop it.
            if (_heldItem != null)
            {
                ReturnHeldItem();
            }
            _heldItem = null;
            _heldSource = -1;
        }

        private void ReturnHeldItem()
        {
            if (_heldItem == null) return;
            
            // Inventory sources go back to their own slot if it is still empty; otherwise AddItem
            // places the stack wherever the inventory chooses.
            if (_heldSource >= InventorySlotBase && _inventory != null)
            {
                int slotIndex = _heldSource - InventorySlotBase;
                var existing = _inventory.GetSlot(slotIndex);
                if (existing == null)
                {
                    _inventory.SetSlot(slotIndex, _heldItem);
                }
                else
                {
                    _inventory.AddItem(_heldItem);
                }
            }
            else if (_heldSource >= 0 && _heldSource < InventorySlotBase && _chestManager != null)
            {
                int slot = _heldSource;
                var chestSlots = _chestManager.GetSlots(_chestX, _chestY);
                if (chestSlots != null && slot < chestSlots.Length && chestSlots[slot] == null)
                {
                    chestSlots[slot] = _heldItem;
                }
                else
                {
                    _inventory?.AddItem(_heldItem);
                }
            }
        }

        private const int ChestSlotBase = 0;
        /// <summary>
        /// Gap between the two ranges: combined 103 maps to inventory slot 3, and 7 maps to chest
        /// slot 7.
        /// </summary>
        private const int InventorySlotBase = 100;

        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            // Nothing is handled until OnEnter has supplied both stores, which lets the slot
            // helpers below use the null-forgiving operator.
            if (_inventory == null || _chestManager == null) return;

            var bounds = GetContentBounds();
            
            bool leftPressed = input.IsLeftMousePressed();
            bool rightPressed = input.IsRightMousePressed();
            
            // -1 means the pointer is over no slot, including the gaps between slots.
            int slotIndex = GetSlotAtPosition(input.MouseX, input.MouseY, bounds);
            
            if (leftPressed)
            {
                // An empty-handed left click lifts the whole stack and empties its slot; clicking
                // an empty slot does nothing.
                if (_heldItem == null)
                {
                    if (slotIndex >= 0)
                    {
                        var item = GetItemFromSlot(slotIndex);
                        if (item != null)
                        {
                            _heldItem = item;
                            _heldSource = slotIndex;
                            SetItemInSlot(slotIndex, null);
                        }
                    }
                }
                else
                {
                    // With a stack held, a left click outside any slot does nothing and the stack
                    // stays held.
                    if (slotIndex >= 0)
                    {
                        var slotItem = GetItemFromSlot(slotIndex);
                        
                        if (slotItem == null)
                        {
                            SetItemInSlot(slotIndex, _heldItem);
                            _heldItem = null;
                            _heldSource = -1;
                        }
                        else if (CanStack(slotItem, _heldItem))
                        {
                            // CanStack guarantees room, so space is at least 1; with 60 of 64 in
                            // the slot and 10 held, 4 move and 6 stay held.
                            int space = slotItem.MaxStackSize - slotItem.StackSize;
                            int toMove = Math.Min(space, _heldItem.StackSize);
                            slotItem.StackSize += toMove;
                            _heldItem.StackSize -= toMove;
                            
                            if (_heldItem.StackSize <= 0)
                            {
                                _heldItem = null;
                                _heldSource = -1;
                            }
                        }
                        else
                        {
                            // Both slotted: swap held and slotted
                            SetItemInSlot(slotIndex, _heldItem);
                            // After a swap the source becomes the clicked slot, which now holds
                            // the other stack, so ReturnHeldItem would find it occupied and fall
                            // back to AddItem.
                            _heldItem = slotItem;
                            _heldSource = slotIndex;
                        }
                    }
                }
            }
            
            // Right clicks are checked after left clicks, so both run when both are pressed in one
            // frame.
            if (rightPressed && _heldItem != null)
            {
                if (slotIndex >= 0)
                {
                    var slotItem = GetItemFromSlot(slotIndex);
                    
                    if (slotItem == null)
                    {
                        // Clone keeps the held stack intact while one copy of it is placed into
                        // the empty slot.
                        var toPlace = _heldItem.Clone();
                        toPlace.StackSize = 1;
                        SetItemInSlot(slotIndex, toPlace);
                        _heldItem.StackSize--;
                        
                        if (_heldItem.StackSize <= 0)
                        {
                            _heldItem = null;
                            _heldSource = -1;
                        }
                    }
                    else if (CanStack(slotItem, _heldItem))
                    {
                        // Move 1 from held into slotted item
                        slotItem.StackSize++;
                        _heldItem.StackSize--;
                        
                        if (_heldItem.StackSize <= 0)
                        {
                            _heldItem = null;
                            _heldSource = -1;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Both helpers require the stores that OnEnter set, which the callers have already checked
        /// for null.
        /// </summary>
        private Item? GetItemFromSlot(int slot)
        {
            if (slot >= InventorySlotBase)
                return _inventory!.GetSlot(slot - InventorySlotBase);
            else
                return _chestManager!.GetSlot(_chestX, _chestY, slot);
        }
        
        private void SetItemInSlot(int slot, Item? item)
        {
            if (slot >= InventorySlotBase)
                _inventory!.SetSlot(slot - InventorySlotBase, item);
            else
                _chestManager!.SetSlot(_chestX, _chestY, slot, item);
        }

        /// <summary>
        /// Drops the title bar from the popup rectangle; GetSlotAtPosition measures from this
        /// rectangle's top-left, as DrawContent measures from contentBounds.
        /// </summary>
        private Rectangle GetContentBounds()
        {
            var popupBounds = GetPopupBounds();
            return new Rectangle(
                popupBounds.X,
                popupBounds.Y + TitleBarHeight,
                popupBounds.Width,
                popupBounds.Height - TitleBarHeight
            );
        }

        private int GetSlotAtPosition(int mouseX, int mouseY, Rectangle contentBounds)
        {
            int x = contentBounds.X;
            int y = contentBounds.Y;
            
            // The chest grid is 5 * 54 = 270px wide, so in the 566px popup startX is content.X +
            // 148.
            int startX = x + (contentBounds.Width - ChestSlotsPerRow * (SlotSize + SlotPadding)) / 2;
            // 25px leaves room for the "Chest" label that DrawContent places 18px above the grid.
            int startY = y + 25;
            
            for (int row = 0; row < ChestRows; row++)
            {
                for (int col = 0; col < ChestSlotsPerRow; col++)
                {
                    int slotX = startX + col * (SlotSize + SlotPadding);
                    int slotY = startY + row * (SlotSize + SlotPadding);
                    
                    // The test uses SlotSize rather than the 54px step, so the 4px gaps between
                    // slots return no slot.
                    if (mouseX >= slotX && mouseX < slotX + SlotSize && 
                        mouseY >= slotY && mouseY < slotY + SlotSize)
                    {
                        // Row-major: row 1, column 2 gives chest index 7.
                        return row * ChestSlotsPerRow + col;
                    }
                }
            }
            
            // Two rows of 54px plus 4 puts the separator 112px below the grid top, and the toolbar
            // row 20px below that.
            int invSeparatorY = startY + ChestRows * (SlotSize + SlotPadding) + 4;
            int invStartY = invSeparatorY + 20;
            
            for (int col = 0; col < Inventory.ToolbarSize; col++)
            {
                int slotX = x + 15 + col * (SlotSize + SlotPadding);
                
                if (mouseX >= slotX && mouseX < slotX + SlotSize && 
                    mouseY >= invStartY && mouseY < invStartY + SlotSize)
                {
                    return InventorySlotBase + col;
                }
            }
            
            int bpStartY = invStartY + SlotSize + 10;
            // Ceiling division: a backpack of 20 gives (20 + 8) / 9 = 3 rows, the last holding 2
            // slots.
            int bpRows = (_inventory!.BackpackSize + InventorySlotsPerRow - 1) / InventorySlotsPerRow;
            for (int row = 0; row < bpRows; row++)
            {
                for (int col = 0; col < InventorySlotsPerRow; col++)
                {
                    int slotIndex = row * InventorySlotsPerRow + col;
                    // Stops the partial last row at BackpackSize, matching the loop in
                    // DrawContent.
                    if (slotIndex >= _inventory.BackpackSize) break;
                    
                    int slotX = x + 15 + col * (SlotSize + SlotPadding);
                    int slotY = bpStartY + row * (SlotSize + SlotPadding);
                    
                    if (mouseX >= slotX && mouseX < slotX + SlotSize && 
                        mouseY >= slotY && mouseY < slotY + SlotSize)
                    {
                        // Backpack slots follow the toolbar slots in the inventory, hence the
                        // offset by ToolbarSize.
                        return InventorySlotBase + Inventory.ToolbarSize + slotIndex;
                    }
                }
            }
            
            return -1;
        }

        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
        {
            if (_inventory == null || _chestManager == null) return;
            
            // Hover highlighting, the tooltip and the held stack read the mouse directly rather
            // than through the InputState that HandlePopupInput receives.
            var mouse = Mouse.GetState();
            int x = contentBounds.X;
            int y = contentBounds.Y;

            int startX = x + (contentBounds.Width - ChestSlotsPerRow * (SlotSize + SlotPadding)) / 2;
            int startY = y + 25;

            Font.DrawString(spriteBatch, "Chest", 
                new Vector2(startX, startY - 18), new Color(200, 200, 200) * alpha);

            var chestSlots = _chestManager.GetSlots(_chestX, _chestY);
            for (int row = 0; row < ChestRows; row++)
            {
                for (int col = 0; col < ChestSlotsPerRow; col++)
                {
                    int slotX = startX + col * (SlotSize + SlotPadding);
                    int slotY = startY + row * (SlotSize + SlotPadding);
                    int slotIndex = row * ChestSlotsPerRow + col;
                    
                    // A null slot array draws all ten chest slots empty.
                    var item = chestSlots?[slotIndex];
                    DrawSlot(spriteBatch, slotX, slotY, item, false, mouse, alpha);
                }
            }

            int separatorY = startY + ChestRows * (SlotSize + SlotPadding) + 4;
            DrawRectangle(spriteBatch, 
                new Rectangle(x + 15, separatorY, contentBounds.Width - 30, 2), 
                new Color(80, 80, 80) * alpha);

            int invStartY = separatorY + 20;
            Font.DrawString(spriteBatch, "Inventory", 
                new Vector2(x + 15, invStartY - 18), new Color(200, 200, 200) * alpha);

            for (int col = 0; col < Inventory.ToolbarSize; col++)
            {
                int slotX = x + 15 + col * (SlotSize + SlotPadding);
                
                // The inventory's selected toolbar slot is drawn highlighted here too.
                DrawSlot(spriteBatch, slotX, invStartY, _inventory.GetSlot(col), 
                    _inventory.SelectedSlot == col, mouse, alpha);
            }
            
            int bpStartY = invStartY + SlotSize + 10;
            int bpRows = (_inventory.BackpackSize + InventorySlotsPerRow - 1) / InventorySlotsPerRow;
            for (int row = 0; row < bpRows; row++)
            {
                for (int col = 0; col < InventorySlotsPerRow; col++)
                {
                    int slotIndex = row * InventorySlotsPerRow + col;
                    if (slotIndex >= _inventory.BackpackSize) break;
                    
                    int slotX = x + 15 + col * (SlotSize + SlotPadding);
                    int slotY = bpStartY + row * (SlotSize + SlotPadding);
                    
                    DrawSlot(spriteBatch, slotX, slotY, _inventory.GetSlot(Inventory.ToolbarSize + slotIndex), false, mouse, alpha);
                }
            }

            // The tooltip is drawn after every slot, so it appears on top of them.
            int hoverSlot = GetSlotAtPosition(mouse.X, mouse.Y, contentBounds);
            if (hoverSlot >= 0)
            {
                var item = GetItemFromSlot(hoverSlot);
                if (item != null)
                {
                    DrawTooltip(spriteBatch, item.Name, mouse.X + 14, mouse.Y + 14, alpha);
                }
            }

            if (_heldItem != null)
            {
                // Drawn last so it sits above everything; its 42px icon starts 25px up and left of
                // the pointer, which puts its centre 4px up and left of the tip.
                DrawItem(spriteBatch, _heldItem, mouse.X - 25, mouse.Y - 25, 42, alpha);
            }
        }

        private void DrawSlot(SpriteBatch spriteBatch, int x, int y, Item? item, bool isSelected, MouseState mouse, float alpha)
        {
            bool isHovered = mouse.X >= x && mouse.X < x + SlotSize && 
                           mouse.Y >= y && mouse.Y < y + SlotSize;

            Color bgColor;
            // Selection takes priority over hover for both the fill and the border.
            if (isSelected)
                bgColor = new Color(100, 100, 100) * (alpha * 0.86f);
            else if (isHovered)
                bgColor = new Color(80, 80, 80) * (alpha * 0.86f);
            else
                bgColor = new Color(40, 40, 40) * (alpha * 0.78f);

            DrawRectangle(spriteBatch, new Rectangle(x, y, SlotSize, SlotSize), bgColor);

            Color borderColor;
            if (isSelected)
                borderColor = Color.White * alpha;
            else if (isHovered)
                borderColor = new Color(150, 150, 150) * alpha;
            else
                borderColor = new Color(80, 80, 80) * alpha;

            // Selected slots get a 3px white border, the others a 2px one.
            DrawBorder(spriteBatch, new Rectangle(x, y, SlotSize, SlotSize), borderColor, isSelected ? 3 : 2);

            if (item != null)
            {
                // A 4px inset on each side gives a 42px icon, the same size as the held stack.
                DrawItem(spriteBatch, item, x + SlotPadding, y + SlotPadding, SlotSize - SlotPadding * 2, alpha);
            }
        }

        private void DrawItem(SpriteBatch spriteBatch, Item item, int x, int y, int size, float alpha)
        {
            Texture2D? texture = null;

            // Tools and weapons use their item icon, or the grey placeholder when none is cached.
            if (item.Type == ItemType.Tool || item.Type == ItemType.Weapon)
            {
                _itemIcons!.TryGetValue(item.ItemId, out texture);
                if (texture == null)
                    texture = _pickaxeIcon;
            }
            else if (item.Type == ItemType.BackpackUpgrade)
            {
                texture = _backpackIcon;
            }
            else if (item.Type == ItemType.Block && item.BlockType.HasValue)
            {
                // Blocks are looked up by BlockType only, so a block without a cached icon falls
                // through to the grey square.
                _blockIcons!.TryGetValue(item.BlockType.Value, out texture);
            }
            else
            {
                // Other items try their item icon first, then a block icon if they carry a
                // BlockType.
                _itemIcons!.TryGetValue(item.ItemId, out texture);
                if (texture == null)
                {
                    if (item.BlockType.HasValue)
                        _blockIcons!.TryGetValue(item.BlockType.Value, out texture);
                }
            }

            if (texture != null)
            {
                spriteBatch.Draw(texture, new Rectangle(x, y, size, size), Color.White * alpha);
            }
            else
            {
                // With no texture, a grey square inset 4px marks the item.
                DrawRectangle(spriteBatch, 
                    new Rectangle(x + 4, y + 4, size - 8, size - 8), 
                    Color.Gray * alpha);
            }

            // Counts appear only for stacks of two or more, drawn in black 1px down and right of
            // the white text as a shadow.
            if (item.StackSize > 1)
            {
                string countText = item.StackSize.ToString();
                var countSize = Font.MeasureString(countText);
                
                Font.DrawString(spriteBatch, countText, 
                    new Vector2(x + size - countSize.X - 1, y + size - countSize.Y + 1), 
                    Color.Black * alpha);
                Font.DrawString(spriteBatch, countText, 
                    new Vector2(x + size - countSize.X - 2, y + size - countSize.Y), 
                    Color.White * alpha);
            }
        }

        private void DrawTooltip(SpriteBatch spriteBatch, string text, int x, int y, float alpha)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            
            var size = Font.MeasureString(text);
            int padding = 6;
            int width = (int)size.X + padding * 2;
            int height = (int)size.Y + padding * 2;
            
            // The tooltip is kept 4px inside the screen; Max runs after Min, so when the tooltip
            // is wider than the screen, the left edge wins.
            int clampedX = Math.Min(x, ScreenWidth - width - 4);
            int clampedY = Math.Min(y, ScreenHeight - height - 4);
            clampedX = Math.Max(4, clampedX);
            clampedY = Math.Max(4, clampedY);
            
            var bounds = new Rectangle(clampedX, clampedY, width, height);
            DrawRectangle(spriteBatch, bounds, new Color(20, 20, 20, 220) * alpha);
            DrawBorder(spriteBatch, bounds, new Color(90, 90, 90) * alpha, 2);
            Font.DrawString(spriteBatch, text, new Vector2(clampedX + padding, clampedY + padding), Color.White * alpha);
        }

        private static bool CanStack(Item? targetItem, Item? heldItem)
        {
            if (targetItem == null || heldItem == null) return false;
            // Items with a maximum of 1 never merge, even when their ids match.
            if (targetItem.MaxStackSize <= 1 || heldItem.MaxStackSize <= 1) return false;
            if (!string.Equals(targetItem.ItemId, heldItem.ItemId, StringComparison.OrdinalIgnoreCase)) return false;
            // A full target returns false, so a left click on a full matching stack falls through
            // to a swap.
            return targetItem.StackSize < targetItem.MaxStackSize;
        }

        /// <summary>
        /// The icon dictionaries come from IconCache and are shared with other screens, so only
        /// this popup's own placeholder textures are disposed.
        /// </summary>
        public override void Unload()
        {
            base.Unload();
            _pickaxeIcon?.Dispose();
            _backpackIcon?.Dispose();
        }
    }
}
