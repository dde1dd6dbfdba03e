/*
 * Keeps each chest's slot array in a dictionary keyed by its tile position packed into one long.
 * CreateChest has to run before slots can be read or written, since GetSlot and SetSlot ignore
 * unknown positions and out-of-range indices.
 */
using System.Collections.Generic;

namespace Buildaria.Items;

/// <summary>
/// Manages chest data, including chest positions and their contents.
/// </summary>
public class ChestManager
{
    private readonly Dictionary<long, Item[]> _chests = new();
    public IReadOnlyDictionary<long, Item[]> AllChests => _chests;

    /// <summary>
    /// x fills the high 32 bits and y the low 32. The uint cast stops a negative y from
    /// sign-extending over x, so (3, -1) packs to 0x00000003_FFFFFFFF and UnpackKey returns (3,
    /// -1).
    /// </summary>
    private static long PackKey(int x, int y)
    {
        return ((long)x << 32) | (uint)y;
    }

    public void CreateChest(int x, int y, int slotCount = 10)
    {
        long key = PackKey(x, y);
        // A second call for the same position keeps the existing contents and ignores slotCount.
        if (!_chests.ContainsKey(key))
        {
            _chests[key] = new Item[slotCount];
        }
    }

    public List<Item> RemoveChest(int x, int y)
    {
        long key = PackKey(x, y);
        var items = new List<Item>();
        if (_chests.TryGetValue(key, out var slots))
        {
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null)
                {
                    items.Add(slots[i]);
                    // GetSlots returns this same array, so any reference obtained earlier also
                    // sees the slots emptied.
                    slots[i] = null;
                }
            }
            _chests.Remove(key);
        }
        return items;
    }

    public bool HasChest(int x, int y)
    {
        return _chests.ContainsKey(PackKey(x, y));
    }

    public Item[] GetSlots(int x, int y)
    {
        _chests.TryGetValue(PackKey(x, y), out var slots);
        return slots;
    }

    public Item GetSlot(int x, int y, int slotIndex)
    {
        var slots = GetSlots(x, y);
        if (slots == null || slotIndex < 0 || slotIndex >= slots.Length)
            return null;
        return slots[slotIndex];
    }

    public void SetSlot(int x, int y, int slotIndex, Item item)
    {
        var slots = GetSlots(x, y);
        if (slots != null && slotIndex >= 0 && slotIndex < slots.Length)
            slots[slotIndex] = item;
    }

    public static (int X, int Y) UnpackKey(long key)
    {
        int x = (int)(key >> 32);
        int y = (int)(key & 0xFFFFFFFF);
        return (x, y);
    }
}
