/*
 * Loads item definitions once from the game database and answers lookups by case-insensitive id.
 * When an id names a BlockType but has no database row, it falls back to a definition built from
 * BlockRegistry. CreateItem and CreateBlockItem turn a definition into a new Item with a clamped
 * stack count. Fuel burn times are kept in a separate table loaded by the same Initialize call.
 */
using Buildaria.Data;
using Buildaria.World;


namespace Buildaria.Items;

/// <summary>
/// Central item registry. Single source of truth for all item definitions.
/// </summary>
public static class ItemRegistry
{
    private static readonly Dictionary<string, ItemDefinition> Definitions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Block definitions are built on first request and cached here, so later lookups of that
    /// BlockType skip BlockRegistry.
    /// </summary>
    private static readonly Dictionary<BlockType, ItemDefinition> BlockDefinitions = new();
    private static bool _isLoaded;

    public static bool IsLoaded => _isLoaded;
    public static IReadOnlyDictionary<string, ItemDefinition> All => Definitions;

    private static Dictionary<string, float> _fuelValues = new(StringComparer.OrdinalIgnoreCase);

    public static float GetFuelValue(string itemId)
    {
        // Unknown ids, and every id before Initialize, give a fuel value of 0.
        return _fuelValues.TryGetValue(itemId, out var duration) ? duration : 0f;
    }

    public static void Initialize()
    {
        // A second call does nothing, so the database is read only once.
        if (_isLoaded) return;
        LoadFromDatabase();
        _fuelValues = GameDatabase.QueryFuelValues();
        _isLoaded = true;
    }

    public static ItemDefinition GetDefinition(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Item id is required.", nameof(id));
        if (Definitions.TryGetValue(id, out var def)) return def;
        // Only ids missing from the table reach the enum parse, so a database row named like a
        // block takes the place of the derived block definition.
        if (Enum.TryParse<BlockType>(id, out var blockType)) return GetBlockDefinition(blockType);
        throw new InvalidOperationException($"Unknown item id '{id}'.");
    }

    public static bool TryGetDefinition(string id, out ItemDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            definition = null!;
            return false;
        }
        if (Definitions.TryGetValue(id, out definition!)) return true;
        if (Enum.TryParse<BlockType>(id, out var blockType)) { definition = GetBlockDefinition(blockType); return true; }
        return false;
    }

    public static Item CreateItem(string id, int count = 1)
    {
        var def = GetDefinition(id);
        var item = new Item(def.Id, def.Type, def.Name, def.MaxStack, def.HitDamage, def.AttackDamage, def.SwingCooldown, def.PlaceBlock, def.FoodValue);
        // Clamps the count into 1..MaxStack: a request of 0 gives 1, and 150 with a max of 99
        // gives 99.
        item.StackSize = Math.Clamp(count, 1, item.MaxStackSize);
        return item;
    }

    public static Item CreateBlockItem(BlockType blockType, int count = 1)
    {
        // Goes through GetDefinition under the enum name, so a database row of that name is used
        // when one exists.
        var def = GetDefinition(BlockItemId(blockType));
        var item = new Item(def.Id, def.Type, def.Name, def.MaxStack, def.HitDamage, def.AttackDamage, def.SwingCooldown, def.PlaceBlock, def.FoodValue);
        item.StackSize = Math.Clamp(count, 1, item.MaxStackSize);
        return item;
    }

    public static string BlockItemId(BlockType blockType) => blockType.ToString();

    private static ItemDefinition GetBlockDefinition(BlockType blockType)
    {
        if (BlockDefinitions.TryGetValue(blockType, out var cached)) return cached;
        var blockDef = BlockRegistry.Get(blockType);
        // Derived block items get a stack limit of 99, a 0.6 second cooldown and no damage. Their
        // name is the block's display name, or the enum name when that is missing.
        var def = new ItemDefinition(
            id: blockType.ToString(),
            name: blockDef.DisplayName ?? blockType.ToString(),
            type: ItemType.Block,
            maxStack: 99,
            icon: blockDef.IconFile,
            hitDamage: 0f,
            attackDamage: 0f,
            swingCooldown: 0.6f,
            placeBlock: blockType);
        BlockDefinitions[blockType] = def;
        return def;
    }

    private static void LoadFromDatabase()
    {
        var records = GameDatabase.QueryItems();
        // An empty result returns before Clear, so any definitions already loaded stay in place.
        if (records.Count == 0) return;
        Definitions.Clear();
        foreach (var record in records)
        {
            if (string.IsNullOrWhiteSpace(record.Id)) throw new InvalidOperationException("Item id is required in game.db.");
            var type = ParseType(record.Type);
            var name = record.Name ?? record.Id;
            // Missing columns fall back to defaults: the name to the id, the stack to 99, the icon
            // to the lowercase id plus ".png", the cooldown to 0.6, and damage and food to 0.
            var maxStack = record.MaxStack ?? 99;
            var icon = record.Icon ?? record.Id.ToLowerInvariant() + ".png";
            var hitDamage = record.HitDamage ?? 0f;
            var attackDamage = record.AttackDamage ?? 0f;
            var swingCooldown = record.SwingCooldown ?? 0.6f;
            BlockType? placeBlock = null;
            if (!string.IsNullOrWhiteSpace(record.PlaceBlock))
            {
                // An unparseable placeBlock stops the whole load with an exception rather than
                // skipping the row.
                if (!Enum.TryParse<BlockType>(record.PlaceBlock, out var bt)) throw new InvalidOperationException($"Unknown placeBlock '{record.PlaceBlock}' in item '{record.Id}'.");
                placeBlock = bt;
            }
            var foodValue = record.FoodValue ?? 0f;
            var definition = new ItemDefinition(record.Id, name, type, maxStack, icon, hitDamage, attackDamage, swingCooldown, placeBlock, foodValue, record.LightR, record.LightG, record.LightB, record.LightRadius, record.LightIntensity);
            // Ids that differ only in case share one key, so a later row replaces an earlier one.
            Definitions[record.Id] = definition;
        }
    }

    private static ItemType ParseType(string type)
    {
        // Blank or unrecognised types become Material. Matching trims and ignores case, and
        // "backpack" maps to BackpackUpgrade.
        if (string.IsNullOrWhiteSpace(type)) return ItemType.Material;
        return type.Trim().ToLowerInvariant() switch
        {
            "block" => ItemType.Block, "tool" => ItemType.Tool, "weapon" => ItemType.Weapon,
            "station" => ItemType.Station, "consumable" => ItemType.Consumable,
            "material" => ItemType.Material, "backpack" => ItemType.BackpackUpgrade,
            _ => ItemType.Material
        };
    }
}

public sealed class ItemDefinition
{
    public string Id { get; }
    public string Name { get; }
    public ItemType Type { get; }
    public int MaxStack { get; }
    public string? Icon { get; }
    public float HitDamage { get; }
    public float AttackDamage { get; }
    public float SwingCooldown { get; }
    public BlockType? PlaceBlock { get; }
    public float FoodValue { get; }
    public int LightR { get; }
    public int LightG { get; }
    public int LightB { get; }
    public float LightRadius { get; }
    public float LightIntensity { get; }

    public ItemDefinition(string id, string name, ItemType type, int maxStack, string? icon,
        float hitDamage, float attackDamage, float swingCooldown, BlockType? placeBlock,
        float foodValue = 0f, int lightR = 0, int lightG = 0, int lightB = 0,
        float lightRadius = 0f, float lightIntensity = 0.8f)
    {
        // MaxStack is raised to at least 1 and SwingCooldown to at least 0.05 seconds, so a value
        // of 0 for either still gives usable stats.
        Id = id; Name = name; Type = type; MaxStack = Math.Max(1, maxStack);
        Icon = icon; HitDamage = hitDamage; AttackDamage = attackDamage;
        SwingCooldown = Math.Max(0.05f, swingCooldown); PlaceBlock = placeBlock; FoodValue = foodValue;
        LightR = lightR; LightG = lightG; LightB = lightB;
        LightRadius = lightRadius; LightIntensity = lightIntensity;
    }
}
