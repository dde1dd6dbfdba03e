namespace Buildaria.Data;

/// <summary>
/// A non-block item row with its tool or weapon, consumable and light values.
/// </summary>
public class ItemRecord
{
    /// <summary>
    /// Item name, used as its id throughout the game.
    /// </summary>
    public string Id;

    /// <summary>
    /// The items.type string, mapped onto ItemType by ItemRegistry.
    /// </summary>
    public string Type;
    public string? Name;
    public string? Icon;
    public int? MaxStack;
    public float? HitDamage;
    public float? AttackDamage;
    public float? SwingCooldown;

    /// <summary>
    /// Name of the block the item places, if any.
    /// </summary>
    public string? PlaceBlock;
    public float? FoodValue;
    public int LightR;
    public int LightG;
    public int LightB;
    public float LightRadius;
    public float LightIntensity;
}
