/*
 * Shows a draggable, non-modal window with a ten-slot toolbar row, a scrollable backpack grid, and
 * a footer that holds crafting controls and a trash slot, all for one Inventory. Input handling
 * and drawing derive slot positions from the same constants and content bounds, so a mouse
 * position maps back to the slot drawn there: toolbar slots are indices 0–9 and backpack slot n is
 * index 10 + n. An item picked up with the mouse leaves its slot and stays in _heldItem until it
 * is placed, deleted, taken by the caller or returned on exit. Deleting takes two steps, and a
 * pending state blocks all other input until it is confirmed or cancelled. Crafting runs on a
 * timer that Update advances and completes.
 */
using System;
using System.Collections.Generic;
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.UI.Screens
{
    /// <summary>Inventory and crafting popup screen.</summary>
    public class InventoryPopup : Popup
    {
        public override string Id => "InventoryPopup";

        /// <summary>Logs in the order they are consumed when crafting.</summary>
        private static readonly BlockType[] LogsByValue = {
            BlockType.PalmLog, BlockType.DeadwoodLog, BlockType.BirchLog,
            BlockType.AspenLog, BlockType.CherryLog, BlockType.OakLog,
            BlockType.WillowLog, BlockType.PineLog, BlockType.SpruceLog,
            BlockType.FrostwoodLog, BlockType.MahoganyLog, BlockType.EbonyLog,
            BlockType.RedwoodLog
        };

        /// <summary>
        /// Each slot advances SlotSize plus SlotSpacing, a 54 px step. Ten in a row span 10 × 50 +
        /// 9 × 4 = 536 px, which fits the 538 px backpack view left by the default 580 px width
        /// after the 15 px margins and the scrollbar.
        /// </summary>
        private const int SlotSize = 50;
        private const int SlotPadding = 4;
        private const int SlotSpacing = 4;
        private const int SlotsPerRow = 10;
        /// <summary>
        /// Height reserved at the bottom of the content area. The backpack view ends above it, and
        /// the craft, trash and delete-confirmation controls are laid out inside it.
        /// </summary>
        private const int FooterHeight = 70;
        private const int ScrollbarWidth = 12;
        private const int CraftButtonHeight = 28;
        private const int CraftProgressHeight = 20;
        /// <summary>
        /// The cost is a total across all log types in any mix. CraftDurationSeconds also sets how
        /// long the "Need logs" message stays visible.
        /// </summary>
        private const int CraftWoodCost = 8;
        private const float CraftDurationSeconds = 2.5f;

        private Dictionary<BlockType, Texture2D> _blockIcons;
        private Dictionary<string, Texture2D> _itemIcons;
        private Texture2D _pickaxeIcon;
        private Texture2D _backpackIcon;
        /// <summary>
        /// While this is null, input handling and drawing both return at once.
        /// </summary>
        private Inventory _inventory;
        /// <summary>
        /// The slot the held item was picked up from, or -1 when nothing is held. OnExit returns
        /// the held item to this slot.
        /// </summary>
        private int _heldSlot = -1;
        private Item _heldItem;
        private readonly UIScrollBar _backpackScroll = new UIScrollBar();
        private readonly UIButton _craftButton = new UIButton();
        private readonly UIButton _cancelButton = new UIButton();
        private readonly UIProgressBar _craftProgress = new UIProgressBar();
        /// <summary>
        /// _craftTimer counts up in Update only while _isCrafting is set. _craftMessage is drawn
        /// while _craftMessageTimer is above zero.
        /// </summary>
        private bool _isCrafting;
        private float _craftTimer;
        private string _craftMessage;
        private float _craftMessageTimer;
        /// <summary>
        /// These rectangles are recomputed by UpdateFooterLayout on every input and draw pass,
        /// because dragging the popup moves them.
        /// </summary>
        private Rectangle _craftButtonBounds;
        private Rectangle _craftProgressBounds;
        private Rectangle _cancelButtonBounds;

        // Delete item state
        private Rectangle _trashSlotBounds;
        /// <summary>
        /// -1 means no delete is pending, -2 means the held item is the target, and any value of 0
        /// or more is the inventory slot to clear. _pendingDeleteItem supplies the name and count
        /// shown in the confirmation text.
        /// </summary>
        private int _pendingDeleteSlot = -1;
        private Item _pendingDeleteItem;
        private Rectangle _confirmDeleteBounds;
        private Rectangle _cancelDeleteBounds;
        private readonly UIButton _confirmDeleteButton = new UIButton();
        private readonly UIButton _cancelDeleteButton = new UIButton();

        /// <summary>Creates a new InventoryPopup.</summary>
        public InventoryPopup()
        {
            // With a 420 px height and a 25 px title bar, the content area is 395 px tall. That
            // leaves the backpack view 395 − 70 footer − 100 for the toolbar and labels = 225 px,
            // a little over four 54 px rows.
            Title = "Inventory";
            IsModal = false;
            IsDraggable = true;
            TitleBarHeight = 25;
            PopupWidth = 580;
            PopupHeight = 420;
        }

        /// <summary>Sets the inventory to display.</summary>
        public void SetInventory(Inventory inventory)
        {
            _inventory = inventory;
            UpdatePopupSize();
        }

        /// <summary>Updates popup size.</summary>
        private void UpdatePopupSize()
        {
            // The height is reset to the same 420 px whatever the backpack size, because extra
            // rows scroll instead of growing the window.
            if (_inventory == null) return;
            PopupHeight = 420;
        }

        /// <inheritdoc/>
        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
        {
            base.LoadContent(content, graphicsDevice);
            // The icon dictionaries are taken from IconCache rather than loaded here. DrawItem
            // reads from them by item id or block type.
            _blockIcons = IconCache.BlockIcons;
            _itemIcons = IconCache.ItemIcons;

            // Create placeholder icons
            _pickaxeIcon = CreatePickaxePlaceholder(graphicsDevice);
            // These two generated textures belong to this popup and are disposed in Unload.
            _backpackIcon = CreateBackpackPlaceholder(graphicsDevice);
        }

        private Texture2D CreatePickaxePlaceholder(GraphicsDevice graphicsDevice)
        {
            // Builds a 32×32 transparent texture with a diagonal handle from (6,6) to (25,25),
            // thickened one pixel right and down. The head is three rows tall at y 6–8 across x
            // 18–29, and the bounds checks keep every write inside the array.
            int size = 32;
            Texture2D texture = new Texture2D(graphicsDevice, size, size);
            Color[] data = new Color[size * size];
            Color handleColor = new Color(139, 90, 43);
            Color headColor = new Color(150, 150, 150);

            for (int i = 0; i < data.Length; i++) data[i] = Color.Transparent;

            for (int i = 0; i < 20; i++)
            {
                int x = 6 + i;
                int y = 6 + i;
                if (x < size && y < size)
                {
                    data[y * size + x] = handleColor;
                    if (x + 1 < size) data[y * size + (x + 1)] = handleColor;
                    if (y + 1 < size) data[(y + 1) * size + x] = handleColor;
                }
            }
            for (int i = 0; i < 12; i++)
            {
                int x = 18 + i;
                int y = 6;
                if (x < size)
                {
                    data[y * size + x] = headColor;
                    data[(y + 1) * size + x] = headColor;
                    data[(y + 2) * size + x] = headColor;
                }
            }

            texture.SetData(data);
            return texture;
        }

        private Texture2D CreateBackpackPlaceholder(GraphicsDevice graphicsDevice)
        {
            // The body fills x 8–23 and y 8–27. In the strap loop the variable x is used as the
            // row, so it draws two 2 px wide vertical straps in columns 10–11 and 20–21 over rows
            // 4–11.
            int size = 32;
            Texture2D texture = new Texture2D(graphicsDevice, size, size);
            Color[] data = new Color[size * size];
            Color bagColor = new Color(139, 90, 43);
            Color strapColor = new Color(100, 65, 30);

            for (int i = 0; i < data.Length; i++) data[i] = Color.Transparent;

            for (int y = 8; y < 28; y++)
                for (int x = 8; x < 24; x++)
                    data[y * size + x] = bagColor;

            for (int x = 4; x < 12; x++)
            {
                data[x * size + 10] = strapColor;
                data[x * size + 11] = strapColor;
                data[x * size + 20] = strapColor;
                data[x * size + 21] = strapColor;
            }

            texture.SetData(data);
            return texture;
        }

        /// <summary>Returns the item currently held on the cursor, or null.</summary>
        public Item HeldItem => _heldItem;

        /// <summary>Removes one unit from the held item. Clears the held reference when exhausted.</summary>
        public void ConsumeOneFromHeld()
        {
            // Decrements the held stack object in place. At zero, both the item and its origin
            // slot are cleared so OnExit has nothing to return.
            if (_heldItem == null) return;
            _heldItem.StackSize--;
            if (_heldItem.StackSize <= 0) { _heldItem = null; _heldSlot = -1; }
        }

        /// <summary>Clears the held item without returning it to a slot (placed directly into world).</summary>
        public void TakeHeldItem()
        {
            // Drops the reference without touching any slot, so this item is not returned to the
            // inventory when the popup closes.
            _heldItem = null;
            _heldSlot = -1;
        }

        /// <summary>Called when popup is shown.</summary>
        public override void OnEnter(ScreenTransitionArgs args)
        {
            base.OnEnter(args);
            // Held state is reset on every open. An "inventory" argument replaces the current
            // inventory only when one is passed, so reopening without it keeps the previous one.
            _heldSlot = -1;
            _heldItem = null;
            var inv = args.Get<Inventory>("inventory", null);
            if (inv != null) _inventory = inv;
            UpdatePopupSize();
        }

        /// <summary>Called when popup is hidden.</summary>
        public override void OnExit()
        {
            base.OnExit();
            // The held item goes back into the slot it came from if that is still empty, otherwise
            // into the inventory; without this step, closing the popup would lose it.
            if (_heldItem != null && _heldSlot >= 0 && _inventory != null)
            {
                if (_inventory.GetSlot(_heldSlot) == null)
                    _inventory.SetSlot(_heldSlot, _heldItem);
                else
                    _inventory.AddItem(_heldItem);
            }
            // Cleared after the return attempt, so a second OnExit cannot add the same item twice.
            _heldSlot = -1;
            _heldItem = null;
        }

        /// <inheritdoc/>
        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            if (_inventory == null) return;

            // Both rectangles are recomputed each frame because the popup is draggable.
            Rectangle contentBounds = GetContentBounds();
            Rectangle backpackView = GetBackpackViewBounds(contentBounds);
            // The footer layout is computed before any footer button's Update call, so clicks are
            // tested against the buttons' current positions.
            UpdateFooterLayout(contentBounds);

            // Delete confirmation takes priority over all other input
            if (_pendingDeleteSlot != -1)
            {
                // While a delete is pending, only Yes, No and Escape are handled. The method
                // returns before slot clicks, scrolling and crafting buttons are processed.
                if (_confirmDeleteButton.Update(input))
                {
                    ExecutePendingDelete();
                    return;
                }
                if (_cancelDeleteButton.Update(input) || input.IsKeyPressed(Keys.Escape))
                {
                    CancelPendingDelete();
                }
                return;
            }

            bool leftPressed = input.IsLeftMousePressed();
            bool rightPressed = input.IsRightMousePressed();

            int slotIndex = GetSlotAtPosition(input.MouseX, input.MouseY, contentBounds, backpackView);

            // Update backpack scroll
            _backpackScroll.Update(input, backpackView, GetBackpackScrollbarBounds(backpackView));

            // Left click: pick up or place items
            if (leftPressed)
            {
                // Pick-up moves the slot's own Item object into _heldItem and empties the slot, so
                // the item exists in exactly one place.
                if (_heldItem == null)
                {
                    if (slotIndex >= 0)
                    {
                        Item slotItem = _inventory.GetSlot(slotIndex);
                        if (slotItem != null)
                        {
                            _heldItem = slotItem;
                            _heldSlot = slotIndex;
                            _inventory.SetSlot(slotIndex, null);
                        }
                    }
                }
                else
                {
                    if (slotIndex >= 0)
                    {
                        Item target = _inventory.GetSlot(slotIndex);
                        if (target == null)
                        {
                            _inventory.SetSlot(slotIndex, _heldItem);
                            _heldItem = null;
                            _heldSlot = -1;
                        }
                        else
                        {
                            if (CanStack(target, _heldItem))
                            {
                                // Moves as much as fits. For example, a target at 95 of 99 and a
                                // held stack of 10 give canAdd = 4, leaving the target at 99 and 6
                                // still held.
                                int canAdd = Math.Min(target.MaxStackSize - target.StackSize, _heldItem.StackSize);
                                target.StackSize += canAdd;
                                _heldItem.StackSize -= canAdd;
                                if (_heldItem.StackSize <= 0)
                                {
                                    _heldItem = null;
                                    _heldSlot = -1;
                                }
                            }
                            else
                            {
                                // For items that cannot stack, the held item and the slot item
                                // trade places. The picked-up item keeps the slot the first pick
                                // left empty, so OnExit puts it back there.
                                _inventory.SetSlot(slotIndex, _heldItem);
                                _heldItem = target;
                            }
                        }
                    }
                }
            }

            // Right click: place 1 item
            if (rightPressed && _heldItem != null && slotIndex >= 0)
            {
                Item target = _inventory.GetSlot(slotIndex);
                if (target == null)
                {
                    // Place 1 item from held stack into empty slot
                    Item placed = _heldItem.Clone();
                    // An empty slot gets a clone with a count of 1 while the held stack drops by
                    // one. For example, holding 5 places 1 and keeps 4.
                    placed.StackSize = 1;
                    _inventory.SetSlot(slotIndex, placed);
                    _heldItem.StackSize--;
                    if (_heldItem.StackSize <= 0)
                    {
                        _heldItem = null;
                        _heldSlot = -1;
                    }
                }
                else if (CanStack(target, _heldItem))
                {
                    // Add 1 item to target stack (if it has room for 1 more)
                    target.StackSize++;
                    // CanStack already required the target to be below its maximum, so the one
                    // extra unit always fits.
                    _heldItem.StackSize--;
                    if (_heldItem.StackSize <= 0)
                    {
                        _heldItem = null;
                        _heldSlot = -1;
                    }
                }
            }

            // Left-click held item on trash icon: initiate deletion
            if (_heldItem != null && leftPressed && _trashSlotBounds.Contains(input.MousePosition))
            {
                // The item stays held and drawn at the cursor. Only pressing Yes in the
                // confirmation actually drops it.
                _pendingDeleteSlot = -2;
                _pendingDeleteItem = _heldItem;
            }

            // Delete key: delete held item, or the item under cursor
            if (input.IsKeyPressed(Keys.Delete))
            {
                // The held item takes priority over the hovered slot. A slot is marked only when
                // nothing is held and the slot is not empty.
                if (_heldItem != null)
                {
                    _pendingDeleteSlot = -2;
                    _pendingDeleteItem = _heldItem;
                }
                else if (slotIndex >= 0 && _inventory.GetSlot(slotIndex) != null)
                {
                    _pendingDeleteSlot = slotIndex;
                    _pendingDeleteItem = _inventory.GetSlot(slotIndex);
                }
            }

            // Crafting button
            if (_craftButton.Update(input))
                TryStartCrafting();

            // Cancel crafting button
            if (_isCrafting && _cancelButton.Update(input))
                CancelCrafting();
        }

        /// <summary>
        /// This is the popup area below the title bar. Every layout calculation in this popup
        /// starts from it.
        /// </summary>
        private Rectangle GetContentBounds()
        {
            Rectangle popupBounds = GetPopupBounds();
            return new Rectangle(popupBounds.X, popupBounds.Y + TitleBarHeight,
                popupBounds.Width, popupBounds.Height - TitleBarHeight);
        }

        /// <summary>Returns slot index for mouse position, or -1.</summary>
        private int GetSlotAtPosition(int mouseX, int mouseY, Rectangle contentBounds, Rectangle backpackView)
        {
            if (_inventory == null) return -1;

            // Mirrors the drawing geometry: toolbar slots sit 25 px below the content top at x =
            // startX + 15 + i × 54. For example, i = 3 covers startX + 177 up to startX + 226.
            int startX = contentBounds.X;
            int startY = contentBounds.Y + 25;

            // Check toolbar slots
            for (int i = 0; i < SlotsPerRow; i++)
            {
                int slotX = startX + 15 + i * (SlotSize + SlotSpacing);
                if (mouseX >= slotX && mouseX < slotX + SlotSize &&
                    mouseY >= startY && mouseY < startY + SlotSize)
                {
                    return i;
                }
            }

            // Check backpack slots (scrollable, clipped to view)
            int backpackY = startY + SlotSize + 25;
            // This is a ceiling division: 25 backpack slots give (25 + 9) / 10 = 3 rows, the last
            // one partial.
            int rows = (_inventory.BackpackSize + SlotsPerRow - 1) / SlotsPerRow;

            // Backpack hits count only inside the view rectangle, so slots scrolled above it or
            // under the footer cannot be clicked.
            if (!backpackView.Contains(mouseX, mouseY)) return -1;

            // Converts to an unscrolled position within the grid. For example, a mouse 30 px below
            // backpackY with a scroll offset of 108 gives localY = 138, which is row 2.
            int localY = mouseY - backpackY + (int)_backpackScroll.ScrollOffset;
            if (localY < 0) return -1;
            // The vertical gap between rows still maps to a row: localY = 52 gives row 0, but the
            // slot test below then fails because 52 ≥ 50, so the method returns -1.
            int visibleRow = localY / (SlotSize + SlotSpacing);
            if (visibleRow < 0 || visibleRow >= rows) return -1;

            for (int col = 0; col < SlotsPerRow; col++)
            {
                int backpackIndex = visibleRow * SlotsPerRow + col;
                // Stops at the end of a partial last row, so empty grid cells never produce an
                // index.
                if (backpackIndex >= _inventory.BackpackSize) break;

                int slotX = startX + 15 + col * (SlotSize + SlotSpacing);
                int slotY = backpackY + visibleRow * (SlotSize + SlotSpacing) - (int)_backpackScroll.ScrollOffset;

                if (mouseX >= slotX && mouseX < slotX + SlotSize &&
                    mouseY >= slotY && mouseY < slotY + SlotSize)
                {
                    return SlotsPerRow + backpackIndex;
                }
            }

            return -1;
        }

        /// <summary>Draws popup content.</summary>
        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
        {
            if (_inventory == null) return;

            // Hover is read from the raw mouse state here, while clicks come from InputState in
            // HandlePopupInput.
            MouseState mouse = Mouse.GetState();
            int startX = contentBounds.X;
            int startY = contentBounds.Y;
            Rectangle backpackView = GetBackpackViewBounds(contentBounds);

            // Toolbar label
            int toolbarY = startY + 25;
            Font.DrawString(spriteBatch, "Toolbar",
                new Vector2(startX + 15, toolbarY - 18),
                new Color(200, 200, 200) * alpha);

            // Draw toolbar slots
            for (int i = 0; i < SlotsPerRow; i++)
            {
                int slotX = startX + 15 + i * (SlotSize + SlotSpacing);
                // The toolbar slot matching the inventory's SelectedSlot gets the brighter
                // background and the thicker white border.
                DrawSlot(spriteBatch, slotX, toolbarY, i, _inventory.SelectedSlot == i, mouse, alpha);
            }

            // Backpack label
            int backpackY = toolbarY + SlotSize + 25;
            string backpackLabel = $"Backpack ({_inventory.BackpackSize} slots)";
            // Tiers are shown counting from 1. For example, tier 1 of a maximum of 3 reads "Tier
            // 2/4"; at the top tier the label reads "MAX".
            if (_inventory.BackpackTier < _inventory.MaxBackpackTier)
                backpackLabel += $" - Tier {_inventory.BackpackTier + 1}/{_inventory.MaxBackpackTier + 1}";
            else
                backpackLabel += " - MAX";
            Font.DrawString(spriteBatch, backpackLabel,
                new Vector2(startX + 15, backpackY - 18),
                new Color(200, 200, 200) * alpha);

            // Draw backpack slots (clipped, scrollable)
            int rows = (_inventory.BackpackSize + SlotsPerRow - 1) / SlotsPerRow;
            // The scrollbar's content and viewport heights are refreshed on every draw. The scroll
            // offset that input handling reads is bounded by these values.
            _backpackScroll.ContentHeight = rows * (SlotSize + SlotSpacing);
            _backpackScroll.ViewportHeight = backpackView.Height;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < SlotsPerRow; col++)
                {
                    int backpackIndex = row * SlotsPerRow + col;
                    if (backpackIndex >= _inventory.BackpackSize) break;

                    int slotX = startX + 15 + col * (SlotSize + SlotSpacing);
                    int slotY = backpackY + row * (SlotSize + SlotSpacing) - (int)_backpackScroll.ScrollOffset;
                    // Rows entirely above or below the view are skipped. A row that overlaps the
                    // view is drawn in full.
                    if (slotY + SlotSize < backpackView.Top || slotY > backpackView.Bottom) continue;
                    DrawSlot(spriteBatch, slotX, slotY, SlotsPerRow + backpackIndex, false, mouse, alpha);
                }
            }

            _backpackScroll.Draw(spriteBatch, PixelTexture,
                GetBackpackScrollbarBounds(backpackView), alpha);

            // The footer and tooltip are drawn after the slots, and the held item is drawn last so
            // it appears on top of everything.
            DrawFooter(spriteBatch, contentBounds, alpha);
            DrawHoveredTooltip(spriteBatch, mouse, contentBounds, backpackView, alpha);

            // Draw held item under cursor
            if (_heldItem != null)
            {
                // The held icon is 42 px and starts 25 px up and left of the cursor, so it sits
                // roughly centred on the pointer.
                DrawItem(spriteBatch, _heldItem, mouse.X - 25, mouse.Y - 25, SlotSize - 8, alpha);
            }
        }

        private Rectangle GetBackpackViewBounds(Rectangle contentBounds)
        {
            int startX = contentBounds.X;
            int startY = contentBounds.Y + 25;
            int backpackY = startY + SlotSize + 25;
            int viewX = startX + 15;
            int viewY = backpackY;
            // With the default 580 px width, this is 580 − 15 − 12 − 15 = 538 px. Math.Max keeps
            // both sides at least 1 px if the content area is very small.
            int viewWidth = contentBounds.Right - 15 - ScrollbarWidth - viewX;
            int viewHeight = contentBounds.Bottom - FooterHeight - viewY;
            return new Rectangle(viewX, viewY, Math.Max(1, viewWidth), Math.Max(1, viewHeight));
        }

        private Rectangle GetBackpackScrollbarBounds(Rectangle backpackView)
        {
            // The scrollbar sits 2 px to the right of the view and matches its height.
            return new Rectangle(backpackView.Right + 2, backpackView.Top, ScrollbarWidth, backpackView.Height);
        }

        private void DrawFooter(SpriteBatch spriteBatch, Rectangle contentBounds, float alpha)
        {
            // Layout is recomputed here as well, so the footer follows the popup's current
            // position even without a prior input pass.
            UpdateFooterLayout(contentBounds);
            MouseState mouse = Mouse.GetState();

            // --- Trash slot ---
            bool trashHovered = _trashSlotBounds.Contains(mouse.X, mouse.Y);
            bool hasHeldItem = _heldItem != null;
            // The trash slot turns red only when the mouse is over it while an item is held. The
            // same condition brightens its border and the X.
            Color trashBg = (trashHovered && hasHeldItem)
                ? new Color(120, 30, 30) * alpha
                : new Color(45, 45, 45) * alpha;
            Color trashBorder = (trashHovered && hasHeldItem)
                ? new Color(220, 80, 80) * alpha
                : new Color(100, 60, 60) * alpha;
            DrawRectangle(spriteBatch, _trashSlotBounds, trashBg);
            DrawBorder(spriteBatch, _trashSlotBounds, trashBorder, 2);
            // Draw "X" in center
            int trashCenterX = _trashSlotBounds.X + _trashSlotBounds.Width / 2;
            int trashCenterY = _trashSlotBounds.Y + _trashSlotBounds.Height / 2;
            Color xColor = (trashHovered && hasHeldItem)
                ? new Color(255, 100, 100) * alpha
                : new Color(160, 80, 80) * alpha;
            var xSize = Font.MeasureString("X");
            Font.DrawString(spriteBatch, "X", new Vector2(trashCenterX - xSize.X / 2, trashCenterY - xSize.Y / 2), xColor);

            // Hover tooltip for trash slot
            if (trashHovered && _pendingDeleteSlot == -1)
            {
                string hint = hasHeldItem
                    ? "Click to destroy item  |  Delete key also works"
                    : "Trash  (Delete key also works)";
                DrawTooltip(spriteBatch, hint, mouse.X + 14, mouse.Y + 14, alpha);
            }

            // --- Delete confirmation row ---
            if (_pendingDeleteSlot != -1 && _pendingDeleteItem != null)
            {
                string itemName = _pendingDeleteItem.Name;
                int stackSize = _pendingDeleteItem.StackSize;
                string confirmMsg = stackSize > 1
                    ? $"Destroy {itemName} x{stackSize}?"
                    : $"Destroy {itemName}?";
                var msgSize = Font.MeasureString(confirmMsg);
                // The message is vertically centred on the Yes button's row and drawn from the
                // left edge of the footer.
                int msgY = _confirmDeleteBounds.Y + (_confirmDeleteBounds.Height - (int)msgSize.Y) / 2;
                Font.DrawString(spriteBatch, confirmMsg,
                    new Vector2(contentBounds.X + 15, msgY),
                    new Color(255, 200, 80) * alpha);

                // Confirm button (red)
                Color yesBg = _confirmDeleteButton.IsHovered
                    ? new Color(160, 30, 30)
                    : new Color(110, 25, 25);
                DrawRectangle(spriteBatch, _confirmDeleteBounds, yesBg * alpha);
                DrawBorder(spriteBatch, _confirmDeleteBounds, new Color(220, 80, 80) * alpha, 2);
                var yesSz = Font.MeasureString("Yes");
                Font.DrawString(spriteBatch, "Yes",
                    new Vector2(_confirmDeleteBounds.X + (_confirmDeleteBounds.Width - yesSz.X) / 2f,
                                _confirmDeleteBounds.Y + (_confirmDeleteBounds.Height - yesSz.Y) / 2f),
                    Color.White * alpha);

                // Cancel button
                Color noBg = _cancelDeleteButton.IsHovered
                    ? new Color(70, 70, 70)
                    : new Color(50, 50, 50);
                DrawRectangle(spriteBatch, _cancelDeleteBounds, noBg * alpha);
                DrawBorder(spriteBatch, _cancelDeleteBounds, new Color(110, 110, 110) * alpha, 2);
                var noSz = Font.MeasureString("No");
                Font.DrawString(spriteBatch, "No",
                    new Vector2(_cancelDeleteBounds.X + (_cancelDeleteBounds.Width - noSz.X) / 2f,
                                _cancelDeleteBounds.Y + (_cancelDeleteBounds.Height - noSz.Y) / 2f),
                    Color.White * alpha);

                return; // Suppress normal footer buttons during delete confirmation
            }

            // --- Crafting button ---
            _craftButton.Bounds = _craftButtonBounds;
            _craftButton.Text = "Build Crafting Table";
            // The craft button is disabled while a craft is running.
            _craftButton.Enabled = !_isCrafting;
            _craftButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            // Crafting progress bar
            _craftProgress.Bounds = _craftProgressBounds;
            _craftProgress.Visible = _isCrafting;
            // Progress is elapsed time over the duration: for example, 1.25 s gives 0.5.
            _craftProgress.Value = _isCrafting ? _craftTimer / CraftDurationSeconds : 0f;
            _craftProgress.Label = _isCrafting ? "Crafting..." : "";
            _craftProgress.Draw(spriteBatch, PixelTexture, Font, alpha);

            // Cancel button (shown during crafting)
            if (_isCrafting)
            {
                _cancelButton.Bounds = _cancelButtonBounds;
                _cancelButton.Text = "Cancel";
                _cancelButton.Enabled = true;
                _cancelButton.Draw(spriteBatch, PixelTexture, Font, alpha);
            }

            // Craft message
            if (_craftMessageTimer > 0 && !string.IsNullOrWhiteSpace(_craftMessage))
            {
                Font.DrawString(spriteBatch, _craftMessage,
                    new Vector2(_craftProgressBounds.Right + 10, _craftProgressBounds.Y),
                    Color.Orange * alpha);
            }
        }

        private void UpdateFooterLayout(Rectangle contentBounds)
        {
            int footerX = contentBounds.X + 15;
            // Every footer position is measured up from the content bottom. The craft button
            // starts 8 px into the footer, the progress bar 40 px in, and the cancel button sits
            // 10 px to the right of the progress bar.
            int footerY = contentBounds.Bottom;

            _craftButtonBounds = new Rectangle(
                footerX,
                footerY - FooterHeight + 8,
                200,
                CraftButtonHeight);

            _craftProgressBounds = new Rectangle(
                footerX,
                footerY - FooterHeight + 40,
                260,
                CraftProgressHeight);

            _cancelButtonBounds = new Rectangle(
                _craftProgressBounds.Right + 10,
                _craftProgressBounds.Y,
                80,
                CraftProgressHeight);

            // Trash slot - right side of footer
            const int trashSlotSize = 40;
            // The 40 px trash square is vertically centred in the 70 px footer, 15 px from its
            // top, and inset 15 px from the right edge.
            _trashSlotBounds = new Rectangle(
                contentBounds.Right - 15 - trashSlotSize,
                footerY - FooterHeight + (FooterHeight - trashSlotSize) / 2,
                trashSlotSize, trashSlotSize);

            // Delete confirmation buttons
            const int confirmW = 55;
            const int confirmH = CraftButtonHeight;
            // The confirm buttons are also vertically centred: (70 − 28) / 2 = 21 px from the
            // footer top.
            int confirmY = footerY - FooterHeight + (FooterHeight - confirmH) / 2;
            // Yes starts 230 px in from the footer's left edge, leaving space for the confirmation
            // text drawn there. No follows 8 px to its right.
            _confirmDeleteBounds = new Rectangle(footerX + 230, confirmY, confirmW, confirmH);
            _cancelDeleteBounds = new Rectangle(_confirmDeleteBounds.Right + 8, confirmY, confirmW, confirmH);
            // The buttons receive their bounds here, so their Update calls in HandlePopupInput
            // hit-test the current layout.
            _confirmDeleteButton.Bounds = _confirmDeleteBounds;
            _cancelDeleteButton.Bounds = _cancelDeleteBounds;
        }

        /// <summary>Updates popup animation.</summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (_craftMessageTimer > 0)
            {
                // The message countdown is clamped at zero rather than going negative.
                _craftMessageTimer = Math.Max(0, _craftMessageTimer - (float)gameTime.ElapsedGameTime.TotalSeconds);
            }

            if (_isCrafting)
            {
                // Crafting completes on the first Update where the total reaches 2.5 s. Any
                // overshoot is discarded because CompleteCrafting resets the timer.
                _craftTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (_craftTimer >= CraftDurationSeconds)
                {
                    CompleteCrafting();
                }
            }
        }

        private void ExecutePendingDelete()
        {
            // For the held item, only the reference is dropped. Its slot was already emptied when
            // it was picked up.
            if (_pendingDeleteSlot == -2)
            {
                // Deleting held item
                _heldItem = null;
                _heldSlot = -1;
            }
            else if (_pendingDeleteSlot >= 0)
            {
                // For a slot, that slot is emptied. Other input is blocked while the confirmation
                // shows, so the slot still holds the item named in the prompt.
                _inventory.SetSlot(_pendingDeleteSlot, null);
            }
            _pendingDeleteSlot = -1;
            _pendingDeleteItem = null;
        }

        private void CancelPendingDelete()
        {
            _pendingDeleteSlot = -1;
            _pendingDeleteItem = null;
        }

        /// <summary>
        /// Plans log consumption without changing the inventory. It takes greedily in LogsByValue
        /// order and returns null if the total falls short. For example, with 3 palm and 10 oak
        /// logs and 8 needed, it returns [(palm, 3), (oak, 5)]; with only 6 logs in total it
        /// returns null.
        /// </summary>
        private List<(string ItemId, int Count)> BuildLogConsumption(int needed)
        {
            var result = new List<(string, int)>();
            int remaining = needed;
            foreach (BlockType type in LogsByValue)
            {
                if (remaining <= 0) break;
                string itemId = ItemRegistry.BlockItemId(type);
                int have = _inventory.CountItem(itemId);
                if (have > 0)
                {
                    int take = Math.Min(have, remaining);
                    result.Add((itemId, take));
                    remaining -= take;
                }
            }
            return remaining == 0 ? result : null;
        }

        private void TryStartCrafting()
        {
            if (_inventory == null || _isCrafting) return;

            // Availability is only checked here. The logs stay in the inventory while the timer
            // runs.
            var consumption = BuildLogConsumption(CraftWoodCost);
            if (consumption == null)
            {
                _craftMessage = $"Need {CraftWoodCost} logs total";
                // The message stays up for the crafting duration, 2.5 s.
                _craftMessageTimer = CraftDurationSeconds;
                return;
            }

            _isCrafting = true;
            _craftTimer = 0f;
        }

        private void CompleteCrafting()
        {
            _isCrafting = false;
            _craftTimer = 0f;

            // The plan is rebuilt because the inventory can change while the timer runs. If logs
            // now fall short, crafting ends with nothing consumed and no message.
            var consumption = BuildLogConsumption(CraftWoodCost);
            if (consumption == null) return;

            foreach (var (itemId, count) in consumption)
                _inventory.ConsumeItem(itemId, count);

            // One crafting table is added only after every planned log count has been consumed.
            Item table = ItemRegistry.CreateItem(ItemRegistry.BlockItemId(BlockType.CraftingTable), 1);
            _inventory.AddItem(table);
        }

        private void CancelCrafting()
        {
            // Cancelling only stops the timer. No logs were taken, so nothing needs to be
            // refunded.
            _isCrafting = false;
            _craftTimer = 0f;
        }

        private void DrawSlot(SpriteBatch spriteBatch, int x, int y, int slotIndex, bool isSelected, MouseState mouse, float alpha)
        {
            // Hover is computed against this slot's own rectangle. When a slot is both selected
            // and hovered, the selected styling wins.
            bool isHovered = mouse.X >= x && mouse.X < x + SlotSize &&
                             mouse.Y >= y && mouse.Y < y + SlotSize;

            Color slotBg;
            if (isSelected)
                slotBg = new Color(100, 100, 100) * (alpha * 0.86f);
            else if (isHovered)
                slotBg = new Color(80, 80, 80) * (alpha * 0.86f);
            else
                slotBg = new Color(40, 40, 40) * (alpha * 0.78f);

            DrawRectangle(spriteBatch, new Rectangle(x, y, SlotSize, SlotSize), slotBg);

            Color borderColor = isSelected
                ? Color.White * alpha
                : (isHovered ? new Color(150, 150, 150) * alpha : new Color(80, 80, 80) * alpha);
            DrawBorder(spriteBatch, new Rectangle(x, y, SlotSize, SlotSize), borderColor, isSelected ? 3 : 2);

            Item item = _inventory.GetSlot(slotIndex);
            if (item != null)
            {
                // The icon is inset by SlotPadding on each side: 42 = 50 − 2 × 4.
                DrawItem(spriteBatch, item, x + SlotPadding, y + SlotPadding, 42, alpha);
            }
        }

        private void DrawItem(SpriteBatch spriteBatch, Item item, int x, int y, int size, float alpha)
        {
            Texture2D icon = null;

            // Tools and weapons fall back to the generated pickaxe texture, and backpack upgrades
            // always use the generated backpack texture. Blocks are looked up by block type. Any
            // other item tries its item id first and then its block type.
            if (item.Type == ItemType.Tool || item.Type == ItemType.Weapon)
            {
                _itemIcons.TryGetValue(item.ItemId, out icon);
                if (icon == null) icon = _pickaxeIcon;
            }
            else if (item.Type == ItemType.BackpackUpgrade)
            {
                icon = _backpackIcon;
            }
            else if (item.Type == ItemType.Block && item.BlockType.HasValue)
            {
                _blockIcons.TryGetValue(item.BlockType.Value, out icon);
            }
            else
            {
                _itemIcons.TryGetValue(item.ItemId, out icon);
                if (icon == null && item.BlockType.HasValue)
                {
                    _blockIcons.TryGetValue(item.BlockType.Value, out icon);
                }
            }

            // With no icon, a gray square inset 4 px is drawn in its place.
            if (icon != null)
                spriteBatch.Draw(icon, new Rectangle(x, y, size, size), Color.White * alpha);
            else
                DrawRectangle(spriteBatch, new Rectangle(x + 4, y + 4, size - 8, size - 8), Color.Gray * alpha);

            // The stack count is drawn only above 1, bottom-right aligned. A black copy offset one
            // pixel right and down serves as a shadow under the white text.
            if (item.StackSize > 1)
            {
                string stackText = item.StackSize.ToString();
                Vector2 measured = Font.MeasureString(stackText);
                Font.DrawString(spriteBatch, stackText, new Vector2(x + size - measured.X - 1, y + size - measured.Y + 1), Color.Black * alpha);
                Font.DrawString(spriteBatch, stackText, new Vector2(x + size - measured.X - 2, y + size - measured.Y), Color.White * alpha);
            }
        }

        private void DrawHoveredTooltip(
            SpriteBatch spriteBatch,
            MouseState mouse,
            Rectangle contentBounds,
            Rectangle backpackView,
            float alpha)
        {
            // Reuses the same hit test as clicks, so a tooltip appears exactly where a slot can be
            // clicked.
            int hovered = GetSlotAtPosition(mouse.X, mouse.Y, contentBounds, backpackView);
            if (hovered < 0) return;

            Item hoveredItem = _inventory.GetSlot(hovered);
            if (hoveredItem == null) return;

            DrawTooltip(spriteBatch, hoveredItem.Name, mouse.X + 14, mouse.Y + 14, alpha);
        }

        private void DrawTooltip(SpriteBatch spriteBatch, string text, int x, int y, float alpha)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            const int padding = 6;
            Vector2 measured = Font.MeasureString(text);
            int tooltipWidth = (int)measured.X + padding * 2;
            int tooltipHeight = (int)measured.Y + padding * 2;
            // Keeps the tooltip 4 px inside the screen. For example, on a 1280 px wide screen a
            // 100 px tooltip requested at x = 1250 moves to 1176; the Math.Max calls then stop it
            // going past the left or top edge.
            int tooltipX = Math.Min(x, ScreenWidth - tooltipWidth - 4);
            int tooltipY = Math.Min(y, ScreenHeight - tooltipHeight - 4);
            tooltipX = Math.Max(4, tooltipX);
            tooltipY = Math.Max(4, tooltipY);

            Rectangle tooltipBounds = new Rectangle(tooltipX, tooltipY, tooltipWidth, tooltipHeight);
            DrawRectangle(spriteBatch, tooltipBounds, new Color(20, 20, 20, 220) * alpha);
            DrawBorder(spriteBatch, tooltipBounds, new Color(90, 90, 90) * alpha, 2);
            Font.DrawString(spriteBatch, text, new Vector2(tooltipX + padding, tooltipY + padding), Color.White * alpha);
        }

        /// <summary>Unloads content.</summary>
        public override void Unload()
        {
            base.Unload();
            // Only the two textures generated in LoadContent are disposed here.
            _pickaxeIcon?.Dispose();
            _backpackIcon?.Dispose();
            // The icon dictionaries came from IconCache and are shared with other screens, so they
            // and their textures are left to the cache.
        }

        private static bool CanStack(Item targetItem, Item heldItem)
        {
            // Stacking needs both items to allow stacks above 1, ids equal ignoring case, and the
            // target below its maximum. A full target therefore makes a left click swap the items
            // instead of merging them.
            if (targetItem == null || heldItem == null) return false;
            if (targetItem.MaxStackSize <= 1 || heldItem.MaxStackSize <= 1) return false;
            return string.Equals(targetItem.ItemId, heldItem.ItemId, StringComparison.OrdinalIgnoreCase)
                && targetItem.StackSize < targetItem.MaxStackSize;
        }
    }
}
