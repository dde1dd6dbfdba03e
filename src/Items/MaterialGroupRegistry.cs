/*
 * Groups interchangeable item ids under group ids, loaded once from the database. It counts,
 * consumes or picks a representative item in an Inventory by walking each group's members in their
 * stored order.
 */
using Buildaria.Data;

namespace Buildaria.Items;

/// <summary>
/// Loads and queries fungible material groups from game.db.
/// </summary>
public static class MaterialGroupRegistry
{
    private static readonly Dictionary<string, List<string>> _groups =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool _isLoaded;

    public static void Initialize()
    {
        if (_isLoaded) return;
        foreach (var (groupId, members) in GameDatabase.QueryMaterialGroups())
            _groups[groupId] = new List<string>(members);
        _isLoaded = true;
    }

    public static IReadOnlyList<string> GetMembers(string groupId)
    {
        // An unknown group has no members, so its count is 0 and consuming a positive amount
        // fails.
        return _groups.TryGetValue(groupId, out var members) ? members : Array.Empty<string>();
    }

    public static int CountGroup(string groupId, Inventory inventory)
    {
        int total = 0;
        foreach (var itemId in GetMembers(groupId))
            total += inventory.CountItem(itemId);
        return total;
    }

    public static bool ConsumeGroup(string groupId, int amount, Inventory inventory)
    {
        // Checks the group total first, then takes from members in list order. Needing 5 with 3 of
        // the first member and 4 of the second takes 3 and then 2.
        if (CountGroup(groupId, inventory) < amount) return false;
        int remaining = amount;
        foreach (var itemId in GetMembers(groupId))
        {
            if (remaining <= 0) break;
            int avail = inventory.CountItem(itemId);
            if (avail <= 0) continue;
            int take = Math.Min(avail, remaining);
            inventory.ConsumeItem(itemId, take);
            remaining -= take;
        }
        return true;
    }

    public static string? GetRepresentativeItemId(string groupId, Inventory inventory)
    {
        string? fallback = null;
        foreach (var itemId in GetMembers(groupId))
        {
            // Returns the first member the inventory holds, otherwise the first listed member, or
            // null for an empty or unknown group.
            fallback ??= itemId;
            if (inventory.CountItem(itemId) > 0) return itemId;
        }
        return fallback;
    }
}
