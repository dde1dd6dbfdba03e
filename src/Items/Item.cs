/*
 * Carries one stack's identity, kind, count and tool, block and food stats. Only StackSize can
 * change after construction. Outside the assembly, an Item can only be built through the static
 * factories, ItemRegistry or Clone.
 */
using Buildaria.World;

namespace Buildaria.Items;

/// <summary>
/// Item instance with data and behavior.
/// Items are instantiated with specific types to carry unique properties.
/// </summary>
public class Item
{
    public string ItemId { get; }
    public ItemType Type { get; }
    public string Name { get; }
    public int StackSize { get; set; }
    public int MaxStackSize { get; }
    
    // Tool/Weapon properties
    public float HitDamage { get; }
    public float AttackDamage { get; }
    public float SwingCooldown { get; }
    /// <summary>
    /// MiningDamage is just HitDamage under another name.
    /// </summary>
    public float MiningDamage => HitDamage;
    
    // Block properties
    public BlockType? BlockType { get; }
    
    // Food properties
    public float FoodValue { get; }

    internal Item(string itemId, ItemType type, string name, int maxStack, float hitDamage = 0, float attackDamage = 0, float swingCooldown = 0.6f, BlockType? blockType = null, float foodValue = 0)
    {
        ItemId = itemId;
        Type = type;
        Name = name;
        // Every new item starts as a stack of 1; factories that need a larger stack set StackSize
        // afterwards.
        StackSize = 1;
        MaxStackSize = maxStack;
        HitDamage = hitDamage;
        AttackDamage = attackDamage;
        SwingCooldown = swingCooldown;
        BlockType = blockType;
        FoodValue = foodValue;
    }

    public static Item CreatePickaxe(string name, float damage)
    {
        // Derives the other stats from one value: damage 10 gives attack 8 and a 0.4 second
        // cooldown.
        return CreatePickaxe(name, damage, damage * 0.8f, 0.4f);
    }

    public static Item CreatePickaxe(string name, float hitDamage, float attackDamage, float swingCooldown)
    {
        // The name doubles as the ItemId and the max stack is 1, so pickaxes never merge.
        return new Item(name, ItemType.Tool, name, 1, hitDamage, attackDamage, swingCooldown);
    }

    public static Item CreateBlockItem(BlockType blockType, int count = 1)
    {
        return ItemRegistry.CreateBlockItem(blockType, count);
    }

    public static Item CreateBackpackUpgrade(int tier)
    {
        string name = tier switch
        {
            1 => "Small Backpack",
            2 => "Medium Backpack",
            3 => "Large Backpack",
            _ => "Backpack Upgrade"
        };
        // All tiers share the ItemId "BackpackUpgrade" and a max stack of 1, and tiers other than
        // 1 to 3 get the generic name.
        return new Item("BackpackUpgrade", ItemType.BackpackUpgrade, name, 1);
    }

    public static Item CreateMaterial(string name, int count = 1)
    {
        // count is stored as given, with no clamp to the 99 limit, unlike ItemRegistry.CreateItem.
        return new Item(name, ItemType.Material, name, 99) { StackSize = count };
    }

    public Item Clone()
    {
        // Copies every value, including the current StackSize, into a separate object.
        return new Item(ItemId, Type, Name, MaxStackSize, HitDamage, AttackDamage, SwingCooldown, BlockType, FoodValue) { StackSize = StackSize };
    }
}
