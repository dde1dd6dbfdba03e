namespace Buildaria.World;

/// <summary>
/// Every block the world can hold. Saves store blocks by number, so values are only ever
/// appended; BlockTypeHelpers compares ranges, so tree blocks, leaves and wood products stay
/// grouped in their ranges. Every value needs a row in game.db.
/// </summary>
public enum BlockType : ushort
{
    /// <summary>
    /// Zero, so freshly allocated chunk arrays are empty.
    /// </summary>
    Air = 0,

    /// <summary>
    /// Same value as Air: the texture-less, passable type.
    /// </summary>
    None = Air,

    Dirt,
    Grass,
    Sand,
    Snow,
    Snowpile,
    Ice,
    Water,
    Lava,
    Magma,
    Glass,
    Cobblestone,
    Basalt,
    Granite,
    Limestone,
    Marble,
    Sandstone,
    Shale,
    Slate,
    Travertine,
    Tuff,
    Crystarate,

    CoalOre,
    CopperOre,
    IronOre,
    GoldOre,
    SilverOre,
    AluminumOre,
    NickelOre,
    PlatinumOre,
    TitaniumOre,
    InferniumOre,
    SparseOilShale,
    RichOilShale,
    DenseOilShale,

    AmethystGem,
    AuroriteGem,
    CitrineGem,
    DiamondGem,
    EmeraldGem,
    GarnetGem,
    JadeGem,
    LapisLazuliGem,
    OnyxGem,
    OpalGem,
    PeridotGem,
    QuartzGem,
    RoseQuartzGem,
    RubyGem,
    SapphireGem,
    SmokyQuartzGem,
    SoulstoneGem,
    SpinelGem,
    TopazGem,

    // Tree blocks: TreeTrunk through TreeLeavesToastAutumn, leaves from TreeLeavesOak.
    TreeTrunk,
    TreeLeavesOak,
    TreeLeavesToastAutumn,

    // Wood products: WoodOakPlank through WoodToastAutumnLeaf.
    WoodOakPlank,
    OakLog,
    AspenLog,
    BirchLog,
    CherryLog,
    DeadwoodLog,
    EbonyLog,
    FrostwoodLog,
    MahoganyLog,
    PalmLog,
    PineLog,
    RedwoodLog,
    SpruceLog,
    WillowLog,
    WoodToastAutumnLeaf,

    Chest,
    Beacon,
    CraftingTable,
    ToolBench,
    Forge,
    Anvil,
    GemCutter,
    StoneCutter,
    WoodCutter,
    ImbuingTable,
    OilRefinery,
    Stove,
    AlchemyTable,
    Kiln,

    SpawnerFoodAnimals,
    SpawnerBoarMob,
    SpawnerFlyingMob1,
    SpawnerFlyingMob2,
    SpawnerSkeleton1,
    SpawnerSkeleton2,
}
