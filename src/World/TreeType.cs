namespace Buildaria.World;

/// <summary>
/// Tree species, saved as a byte. The first 13 are the ones world generation plants; the rest
/// only come from migrated old saves.
/// </summary>
public enum TreeType : byte
{
    Oak,
    Dogwood,
    Cherry,
    Ash,
    Akebia,
    Doropiice,
    Snowberry,
    Abode,
    Soot,
    Nettle,
    Peyote,
    Gila,
    Bean,
    Pine,
    Birch,
    Willow,
    Aspen,
    Deadwood,
}
