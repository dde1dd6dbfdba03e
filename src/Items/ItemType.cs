namespace Buildaria.Items;

/// <summary>
/// What kind of thing an item is; saved as a byte.
/// </summary>
public enum ItemType : byte
{
    Block,
    Tool,
    Weapon,
    Station,
    Consumable,
    Material,
    BackpackUpgrade,
}
