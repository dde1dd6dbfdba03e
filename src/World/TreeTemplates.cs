namespace Buildaria.World;

/// <summary>
/// Block shapes of the tree species. A template is rows x columns with the bottom row at the
/// root and the columns centred on it; 0 is empty, 1 a trunk cell and 2 a leaf cell.
/// </summary>
public static class TreeTemplates
{
    private const byte Trunk = 1;

    private static readonly byte[,] Round =
    {
        { 0, 2, 2, 2, 0 },
        { 2, 2, 2, 2, 2 },
        { 2, 2, 1, 2, 2 },
        { 0, 2, 1, 2, 0 },
        { 0, 0, 1, 0, 0 },
        { 0, 0, 1, 0, 0 },
    };

    private static readonly byte[,] Tall =
    {
        { 0, 0, 2, 2, 2, 0, 0 },
        { 0, 2, 2, 2, 2, 2, 0 },
        { 2, 2, 2, 1, 2, 2, 2 },
        { 2, 2, 2, 1, 2, 2, 2 },
        { 0, 2, 2, 1, 2, 2, 0 },
        { 0, 0, 0, 1, 0, 0, 0 },
        { 0, 0, 0, 1, 0, 0, 0 },
        { 0, 0, 0, 1, 0, 0, 0 },
        { 0, 0, 0, 1, 0, 0, 0 },
    };

    private static readonly byte[,] Conifer =
    {
        { 0, 0, 2, 0, 0 },
        { 0, 2, 2, 2, 0 },
        { 0, 2, 1, 2, 0 },
        { 2, 2, 1, 2, 2 },
        { 0, 2, 1, 2, 0 },
        { 2, 2, 1, 2, 2 },
        { 0, 0, 1, 0, 0 },
    };

    private static readonly byte[,] Cactus =
    {
        { 0, 0, 1, 0, 0 },
        { 1, 0, 1, 0, 0 },
        { 1, 1, 1, 0, 1 },
        { 0, 0, 1, 1, 1 },
        { 0, 0, 1, 0, 0 },
    };

    private static readonly byte[,] Stalk =
    {
        { 2, 2, 2 },
        { 2, 1, 0 },
        { 0, 1, 2 },
        { 2, 1, 0 },
        { 0, 1, 0 },
    };

    public static byte[,] Get(TreeType type) => type switch
    {
        TreeType.Akebia or TreeType.Abode or TreeType.Nettle or TreeType.Ash => Tall,
        TreeType.Doropiice or TreeType.Snowberry or TreeType.Pine => Conifer,
        TreeType.Peyote or TreeType.Gila => Cactus,
        TreeType.Bean => Stalk,
        _ => Round,
    };

    /// <summary>
    /// The Back-layer block for a template cell: trunk cells are TreeTrunk, leaf cells an oak or
    /// autumn canopy by species.
    /// </summary>
    public static BlockType GetBlockType(TreeType type, byte cell)
    {
        if (cell == Trunk)
            return BlockType.TreeTrunk;

        return type is TreeType.Cherry or TreeType.Dogwood or TreeType.Ash or TreeType.Soot
            ? BlockType.TreeLeavesToastAutumn
            : BlockType.TreeLeavesOak;
    }

    /// <summary>
    /// The log a felled tree drops; its name is the log item's name.
    /// </summary>
    public static BlockType GetLogType(TreeType type) => type switch
    {
        TreeType.Oak => BlockType.OakLog,
        TreeType.Dogwood or TreeType.Birch => BlockType.BirchLog,
        TreeType.Cherry => BlockType.CherryLog,
        TreeType.Ash or TreeType.Aspen => BlockType.AspenLog,
        TreeType.Akebia => BlockType.RedwoodLog,
        TreeType.Doropiice => BlockType.SpruceLog,
        TreeType.Snowberry => BlockType.FrostwoodLog,
        TreeType.Abode or TreeType.Pine => BlockType.PineLog,
        TreeType.Soot => BlockType.EbonyLog,
        TreeType.Nettle => BlockType.MahoganyLog,
        TreeType.Peyote => BlockType.PalmLog,
        TreeType.Gila or TreeType.Deadwood => BlockType.DeadwoodLog,
        _ => BlockType.WillowLog,
    };
}
