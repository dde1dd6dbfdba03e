/*
 * Holds a fixed ten-slot toolbar and a backpack that starts at 20 slots and grows in steps of 10
 * up to 390. Slots can be addressed per area or through one combined index, where 0-9 are the
 * toolbar and 10 onward the backpack. AddItem and CanFitItems place items in the same order: merge
 * into matching toolbar stacks, then backpack stacks, then take the first empty toolbar slot, then
 * the first empty backpack slot. Counting and consuming match block items by BlockType, or any
 * item by case-insensitive ItemId. Consuming checks the total first, so a request that is too
 * large removes nothing.
 */
using Buildaria.World;


namespace Buildaria.Items;

/// <summary>
/// Player inventory with toolbar (slots 0-9) and backpack (slots 10+).
/// </summary>
public class Inventory
{
    public const int ToolbarSize = 10;
    public const int BaseBackpackSize = 20;
    public const int MaxBackpackSize = 390; // 20 + (37 * 10 = 370) => 390 slots
    public const int BackpackUpgradeIncrement = 10;

    private readonly Item?[] _toolbarSlots;
    private Item?[] _backpackSlots;
    private int _selectedSlot;
    private int _backpackTier; // 0 = base, 1-37 = upgrades

    public int SelectedSlot
    {
        get => _selectedSlot;
        // Out-of-range values are clamped rather than rejected, so setting 15 selects slot 9 and
        // -2 selects slot 0.
        set => _selectedSlot = Math.Clamp(value, 0, ToolbarSize - 1);
    }

    public Item? SelectedItem => _toolbarSlots[_selectedSlot];

    public int BackpackSize => _backpackSlots.Length;
    public int BackpackTier => _backpackTier;
    public int MaxBackpackTier => (MaxBackpackSize - BaseBackpackSize) / BackpackUpgradeIncrement;
    public int TotalSlots => ToolbarSize + BackpackSize;

    public Inventory()
    {
        _toolbarSlots = new Item?[ToolbarSize];
        _backpackSlots = new Item?[BaseBackpackSize];
        _backpackTier = 0;
    }

    public Item? GetToolbarSlot(int index)
    {
        // Out-of-range indices read as empty rather than throwing, and the setters below ignore
        // them in the same way.
        if (index < 0 || index >= ToolbarSize) return null;
        return _toolbarSlots[index];
    }

    public Item? GetBackpackSlot(int index)
    {
        if (index < 0 || index >= _backpackSlots.Length) return null;
        return _backpackSlots[index];
    }

    public void SetToolbarSlot(int index, Item? item)
    {
        if (index >= 0 && index < ToolbarSize)
            _toolbarSlots[index] = item;
    }

    public void SetBackpackSlot(int index, Item? item)
    {
        if (index >= 0 && index < _backpackSlots.Length)
            _backpackSlots[index] = item;
    }

    /// <summary>
    /// Get item from either toolbar (0-9) or backpack (10+).
    /// </summary>
    public Item? GetSlot(int index)
    {
        // Combined indexing: index 12 maps to backpack slot 2. A negative index, or one past the
        // current backpack size, returns null.
        if (index < 0) return null;
        if (index < ToolbarSize) return _toolbarSlots[index];
        
        int backpackIndex = index - ToolbarSize;
        if (backpackIndex < _backpackSlots.Length)
            return _backpackSlots[backpackIndex];
        return null;
    }

    /// <summary>
    /// Set item in either toolbar (0-9) or backpack (10+).
    /// </summary>
    public void SetSlot(int index, Item? item)
    {
        if (index < 0) return;
        if (index < ToolbarSize)
        {
            _toolbarSlots[index] = item;
            return;
        }
        
        int backpackIndex = index - ToolbarSize;
        if (backpackIndex < _backpackSlots.Length)
            _backpackSlots[backpackIndex] = item;
    }

    public bool UpgradeBackpack()
    {
        // Refuses once the backpack holds 390 slots, and the tier counter only advances when an
        // upgrade actually happens.
        if (_backpackSlots.Length >= MaxBackpackSize)
            return false;
        
        _backpackTier++;
        
        int newSize = _backpackSlots.Length + BackpackUpgradeIncrement;
        if (newSize > MaxBackpackSize)
            newSize = MaxBackpackSize;
            
        var newSlots = new Item?[newSize];
        // Array.Copy keeps each existing item at the same backpack index, so combined indices
        // already in use stay valid, and the new slots start empty.
        Array.Copy(_backpackSlots, newSlots, _backpackSlots.Length);
        _backpackSlots = newSlots;
        
        return true;
    }

    /// <summary>
    /// When an empty slot is found, the passed item object itself goes there, not a copy. On false,
    /// part of its count may already have been merged into existing stacks, and its StackSize then
    /// holds only what did not fit.
    /// </summary>
    public bool AddItem(Item item)
    {
        // Try to stack with existing items in toolbar first
        if (TryStackItem(item, _toolbarSlots))
            return item.StackSize <= 0;

        // Try to stack with existing items in backpack
        if (TryStackItem(item, _backpackSlots))
            return item.StackSize <= 0;

        // Try empty toolbar slot
        for (int i = 0; i < ToolbarSize; i++)
        {
            // A remainder left by partial stacking lands here with its reduced count. For example,
            // 10 stone with 4 merged into a stack at 95/99 puts a stack of 6 in this slot.
            if (_toolbarSlots[i] == null)
            {
                _toolbarSlots[i] = item;
                return true;
            }
        }

        // Try empty backpack slot
        for (int i = 0; i < _backpackSlots.Length; i++)
        {
            if (_backpackSlots[i] == null)
            {
                _backpackSlots[i] = item;
                return true;
            }
        }

        return false; // Inventory full
    }

    public int CountBlock(BlockType type)
    {
        int count = 0;
        // Toolbar
        for (int i = 0; i < ToolbarSize; i++)
        {
            var item = _toolbarSlots[i];
            // Block items are matched by Type and BlockType, not by ItemId, so a non-block item is
            // never counted here.
            if (item != null && item.Type == ItemType.Block && item.BlockType == type)
                count += item.StackSize;
        }
        // Backpack
        for (int i = 0; i < _backpackSlots.Length; i++)
        {
            var item = _backpackSlots[i];
            if (item != null && item.Type == ItemType.Block && item.BlockType == type)
                count += item.StackSize;
        }
        return count;
    }

    public int CountItem(string itemId)
    {
        // Blank or null ids count as zero. The comparison ignores case, so "Wood" and "wood" count
        // as the same item.
        if (string.IsNullOrWhiteSpace(itemId))
            return 0;

        int count = 0;
        for (int i = 0; i < ToolbarSize; i++)
        {
            var item = _toolbarSlots[i];
            if (item != null && string.Equals(item.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
                count += item.StackSize;
        }
        for (int i = 0; i < _backpackSlots.Length; i++)
        {
            var item = _backpackSlots[i];
            if (item != null && string.Equals(item.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
                count += item.StackSize;
        }
        return count;
    }

    public bool ConsumeBlock(BlockType type, int amount)
    {
        // A non-positive amount succeeds without touching any slot.
        if (amount <= 0) return true;
        // Checking the full count before consuming leaves the inventory unchanged when the request
        // can't be met.
        if (CountBlock(type) < amount) return false;

        int remaining = amount;
        // The toolbar is drained before the backpack, each in index order. Consuming 15 from a
        // toolbar stack of 10 and a backpack stack of 8 empties the toolbar slot and leaves 3 in
        // the backpack.
        remaining = ConsumeFromSlots(_toolbarSlots, type, remaining);
        remaining = ConsumeFromSlots(_backpackSlots, type, remaining);
        return remaining <= 0;
    }

    public bool ConsumeItem(string itemId, int amount)
    {
        if (amount <= 0)
            return true;
        // Same all-or-nothing check as ConsumeBlock. Because CountItem returns 0 for a blank id, a
        // blank id with a positive amount fails here.
        if (CountItem(itemId) < amount)
            return false;

        int remaining = amount;
        remaining = ConsumeFromSlots(_toolbarSlots, itemId, remaining);
        remaining = ConsumeFromSlots(_backpackSlots, itemId, remaining);
        return remaining <= 0;
    }

    private static int ConsumeFromSlots(Item?[] slots, BlockType type, int remaining)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            var item = slots[i];
            if (item == null || item.Type != ItemType.Block || item.BlockType != type)
                continue;

            // Takes at most the whole stack. A stack reduced to zero is set to null so the emptied
            // slot counts as free again.
            int consume = Math.Min(item.StackSize, remaining);
            item.StackSize -= consume;
            remaining -= consume;

            if (item.StackSize <= 0)
                slots[i] = null;

            if (remaining <= 0)
                break;
        }
        return remaining;
    }

    private static int ConsumeFromSlots(Item?[] slots, string itemId, int remaining)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            var item = slots[i];
            if (item == null || !string.Equals(item.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
                continue;

            int consume = Math.Min(item.StackSize, remaining);
            item.StackSize -= consume;
            remaining -= consume;

            if (item.StackSize <= 0)
                slots[i] = null;

            if (remaining <= 0)
                break;
        }
        return remaining;
    }

    private bool TryStackItem(Item item, Item?[] slots)
    {
        // Items with a MaxStackSize of 1 or less never merge, so single items such as pickaxes
        // always need an empty slot.
        if (item == null || item.MaxStackSize <= 1)
            return false;

        for (int i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            if (slot == null || !string.Equals(slot.ItemId, item.ItemId, StringComparison.OrdinalIgnoreCase))
                continue;

            // Full stacks are skipped, and the capacity used is the slot's own MaxStackSize, not
            // the incoming item's.
            if (slot.StackSize >= slot.MaxStackSize)
                continue;

            // A slot at 95/99 receiving a stack of 10 has space 4, so the slot ends at 99, the
            // item at 6, and the scan moves on.
            int space = slot.MaxStackSize - slot.StackSize;
            int toAdd = Math.Min(space, item.StackSize);
            slot.StackSize += toAdd;
            item.StackSize -= toAdd;

            if (item.StackSize <= 0)
                return true; // fully stacked
        }

        // Returns false whenever any count is left, even if part of it merged, so AddItem
        // continues to the empty-slot search with the reduced item.
        return false;
    }

    public void RemoveFromSelected(int count = 1)
    {
        var current = _toolbarSlots[_selectedSlot];
        if (current == null) return;

        // Only the selected toolbar slot is affected. A count larger than the stack clears the
        // slot.
        current.StackSize -= count;
        if (current.StackSize <= 0)
            _toolbarSlots[_selectedSlot] = null;
    }

    public void SwapSlots(int indexA, int indexB)
    {
        var a = GetSlot(indexA);
        var b = GetSlot(indexB);

        // Merging needs both items present, both stackable and sharing an id, ignoring case. Any
        // other pair is simply swapped.
        bool stackable = a != null && b != null
            && a.MaxStackSize > 1
            && b.MaxStackSize > 1
            && string.Equals(a.ItemId, b.ItemId, StringComparison.OrdinalIgnoreCase);

        if (stackable)
        {
            // Try stacking a into b
            int space = b!.MaxStackSize - b.StackSize;
            // With a at 50 and b at 80 and a max of 99, 19 move into b, leaving b at 99 and 31 of
            // a in its own slot.
            int toAdd = Math.Min(space, a!.StackSize);
            b.StackSize += toAdd;
            a.StackSize -= toAdd;

            if (a.StackSize <= 0)
                SetSlot(indexA, null);
            // If a has remaining items, a stays in its slot (overflow back)
            return;
        }

        // Both writes go through the combined index, so a toolbar slot can swap with a backpack
        // slot.
        SetSlot(indexA, b);
        SetSlot(indexB, a);
    }

    public void SelectNext()
    {
        // Wraps around, so the slot after 9 is 0.
        _selectedSlot = (_selectedSlot + 1) % ToolbarSize;
    }

    public void SelectPrevious()
    {
        // Adding ToolbarSize before the modulo keeps the result non-negative, so the slot before 0
        // is 9.
        _selectedSlot = (_selectedSlot - 1 + ToolbarSize) % ToolbarSize;
    }

    /// <summary>
    /// Partial stacks count as occupied, so a full inventory may still accept an item that can
    /// merge into an existing stack.
    /// </summary>
    public bool IsFull()
    {
        for (int i = 0; i < ToolbarSize; i++)
            if (_toolbarSlots[i] == null) return false;
        for (int i = 0; i < _backpackSlots.Length; i++)
            if (_backpackSlots[i] == null) return false;
        return true;
    }

    public int CountEmptySlots()
    {
        int count = 0;
        for (int i = 0; i < ToolbarSize; i++)
            if (_toolbarSlots[i] == null) count++;
        for (int i = 0; i < _backpackSlots.Length; i++)
            if (_backpackSlots[i] == null) count++;
        return count;
    }

    public System.Collections.Generic.List<Item> GetAllItems()
    {
        var items = new System.Collections.Generic.List<Item>();
        for (int i = 0; i < ToolbarSize; i++)
        {
            // Each entry is a Clone, so changing the returned items does not change the inventory.
            if (_toolbarSlots[i] != null) items.Add(_toolbarSlots[i]!.Clone());
        }
        for (int i = 0; i < _backpackSlots.Length; i++)
        {
            if (_backpackSlots[i] != null) items.Add(_backpackSlots[i]!.Clone());
        }
        return items;
    }

    public void ClearAll()
    {
        for (int i = 0; i < ToolbarSize; i++)
            _toolbarSlots[i] = null;
        for (int i = 0; i < _backpackSlots.Length; i++)
            _backpackSlots[i] = null;
        // The backpack keeps its upgraded size and tier; only the contents and the selection are
        // reset.
        _selectedSlot = 0;
    }

    public bool CanFitItems(System.Collections.Generic.IEnumerable<Item>? items)
    {
        if (items == null)
            return true;

        // The simulation runs on cloned slots and cloned items, so neither the inventory nor the
        // passed items change.
        var tempToolbar = CloneSlots(_toolbarSlots);
        var tempBackpack = CloneSlots(_backpackSlots);

        foreach (var item in items)
        {
            if (item == null)
                continue;

            // Items are placed one after another into the same temporary slots, so each later item
            // sees the space taken by earlier ones. Any item that can't fully fit makes the whole
            // set fail.
            if (!TryAddItemToSlots(item.Clone(), tempToolbar, tempBackpack))
                return false;
        }

        return true;
    }

    private static Item?[] CloneSlots(Item?[] slots)
    {
        var clones = new Item?[slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            if (slot != null)
                clones[i] = slot.Clone();
        }
        return clones;
    }

    /// <summary>
    /// Static form of AddItem's placement, working on whichever arrays are passed, so CanFitItems
    /// can run it against the clones.
    /// </summary>
    private static bool TryAddItemToSlots(Item item, Item?[] toolbarSlots, Item?[] backpackSlots)
    {
        if (item == null)
            return false;

        if (TryStackItemStatic(item, toolbarSlots))
            return item.StackSize <= 0;

        if (TryStackItemStatic(item, backpackSlots))
            return item.StackSize <= 0;

        for (int i = 0; i < toolbarSlots.Length; i++)
        {
            if (toolbarSlots[i] == null)
            {
                toolbarSlots[i] = item;
                return true;
            }
        }

        for (int i = 0; i < backpackSlots.Length; i++)
        {
            if (backpackSlots[i] == null)
            {
                backpackSlots[i] = item;
                return true;
            }
        }

        return false;
    }

    private static bool TryStackItemStatic(Item item, Item?[] slots)
    {
        if (item == null || item.MaxStackSize <= 1)
            return false;

        for (int i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            if (slot == null || !string.Equals(slot.ItemId, item.ItemId, StringComparison.OrdinalIgnoreCase))
                continue;

            if (slot.StackSize >= slot.MaxStackSize)
                continue;

            int space = slot.MaxStackSize - slot.StackSize;
            int toAdd = Math.Min(space, item.StackSize);
            slot.StackSize += toAdd;
            item.StackSize -= toAdd;

            if (item.StackSize <= 0)
                return true;
        }

        return false;
    }
}
