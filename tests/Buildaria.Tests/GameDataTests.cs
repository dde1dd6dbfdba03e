/*
 * Checks the shipped game.db through the registries the fixture loads. The tests cover block rows,
 * item names the code builds from strings, item values, the Logs group, station recipes, which
 * blocks regrow, group consumption, unknown names and stack clamping. Every test in the "GameData"
 * collection shares the one fixture, so the registries load once per run. Tests that change state
 * build their own Inventory or OreRegrowthManager.
 */
using Buildaria.Data;
using Buildaria.Items;
using Buildaria.World;

namespace Buildaria.Tests;

/// <summary>Loads the shipped Assets/game.db once, in the order of the game's load steps.</summary>
public sealed class GameDataFixture
{
    public static readonly string AssetsPath = FindAssets();

    private static string FindAssets()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Assets", "game.db"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "Assets");
    }

    public GameDataFixture()
    {
        // The database opens first; the registries after it take no path.
        GameDatabase.Initialize(AssetsPath);
        BlockRegistry.Initialize();
        ItemRegistry.Initialize();
        MaterialGroupRegistry.Initialize();
        RecipeRegistry.Initialize();
    }
}

/// <summary>
/// One GameDataFixture and one GraphicsFixture are shared by every class in this collection, and
/// xunit runs the collection's tests one at a time.
/// </summary>
[CollectionDefinition("GameData")]
public class GameDataCollection : ICollectionFixture<GameDataFixture>, ICollectionFixture<GraphicsFixture> { }

[Collection("GameData")]
public class GameDataTests
{
    /// <summary>
    /// The twelve crafting stations; Chest is added only for the placement check.
    /// </summary>
    private static readonly BlockType[] Stations =
    {
        BlockType.CraftingTable, BlockType.ToolBench, BlockType.Forge, BlockType.Anvil, BlockType.GemCutter,
        BlockType.StoneCutter, BlockType.WoodCutter, BlockType.ImbuingTable, BlockType.OilRefinery,
        BlockType.Stove, BlockType.AlchemyTable, BlockType.Kiln,
    };

    [Fact]
    public void EveryBlockTypeHasItsRow_AndOnlyAirAndLiquidsArePassable()
    {
        // Distinct is needed because None has Air's value, so GetValues yields zero twice.
        Assert.Equal(Enum.GetValues<BlockType>().Distinct().Count(), BlockRegistry.All.Count);
        Assert.False(BlockProperties.IsSolid(BlockType.Air));
        Assert.False(BlockProperties.IsSolid(BlockType.Water));
        Assert.True(BlockProperties.IsSolid(BlockType.Cobblestone));
    }

    [Fact]
    public void EveryItemTheCodeCreatesByName_Resolves()
    {
        string[] names =
        {
            "CoalChunk", "AluminumFragment", "CopperFragment", "IronFragment", "NickelFragment", "SilverFragment",
            "GoldFragment", "TitaniumFragment", "PlatinumFragment", "InferniumFragment", "RawQuartz", "RawRoseQuartz",
            "RawSmokyQuartz", "RawAmethyst", "RawCitrine", "RawOnyx", "RawGarnet", "RawTopaz", "RawLapisLazuli",
            "RawPeridot", "RawJade", "RawSpinel", "RawEmerald", "RawSapphire", "RawRuby", "RawDiamond", "RawOpal",
            "RawAurorite", "RawSoulstone", "OilShale", "Coin", "Backpack", "RawMeat", "Bones", "Hide", "Eggs",
            "Feathers", "Tusks", "Wool", "Antlers", "LuckyRabbitsFoot", "Milk", "Fish", "Scales", "Claws", "Ladder",
            "Lantern", "WoodPickaxe", "InferniumPickaxe", "PineLog", "Beacon", "CraftingTable",
        };
        // These 13 gems give the Lantern item names.
        var gems = new[] { "Amethyst", "Citrine", "Garnet", "Topaz", "LapisLazuli", "Jade", "Emerald", "Sapphire", "Ruby", "Diamond", "Opal", "Aurorite", "Soulstone" };
        // Log names come from GetLogType for every TreeType, including the ones only old saves
        // hold.
        var logs = Enum.GetValues<TreeType>().Select(t => TreeTemplates.GetLogType(t).ToString());
        foreach (var name in names.Concat(gems.Select(g => "Lantern" + g)).Concat(logs))
            Assert.Equal(name, ItemRegistry.CreateItem(name).ItemId);
    }

    [Fact]
    public void ToolsFoodFuelAndLanterns_CarryTheValuesTheirJobsUse()
    {
        var wood = ItemRegistry.CreateItem("WoodPickaxe");
        var infernium = ItemRegistry.CreateItem("InferniumPickaxe");
        Assert.Equal((ItemType.Tool, 1), (wood.Type, wood.MaxStackSize));
        // Wood damage must be at least 1 and at least 1 below Infernium's.
        Assert.InRange(wood.HitDamage, 1f, infernium.HitDamage - 1f);
        foreach (var food in new[] { "RawMeat", "Eggs", "Milk", "Fish" })
            Assert.True(ItemRegistry.CreateItem(food).FoodValue > 0);
        Assert.True(ItemRegistry.GetFuelValue("CoalChunk") > 0 && ItemRegistry.GetFuelValue("OilShale") > 0);
        // Every definition whose id starts with "Lantern" must give light.
        Assert.All(ItemRegistry.All.Values.Where(d => d.Id.StartsWith("Lantern")), d => Assert.True(d.LightRadius > 0));
    }

    [Fact]
    public void EveryTreesLog_IsALogsGroupMember_ThatBurns()
    {
        var members = MaterialGroupRegistry.GetMembers("Logs");
        foreach (var tree in Enum.GetValues<TreeType>())
            Assert.Contains(TreeTemplates.GetLogType(tree).ToString(), members);
        // Every Logs member must burn, including members no tree drops.
        Assert.All(members, log => Assert.True(ItemRegistry.GetFuelValue(log) > 0));
    }

    [Fact]
    public void EveryStation_PlacesAsAStation_AndHasRecipesThatResolveAndFitAFullTank()
    {
        foreach (var station in Stations.Append(BlockType.Chest))
        {
            var item = ItemRegistry.CreateItem(station.ToString());
            // A station item, and Chest too, has type Station and places its own BlockType.
            Assert.Equal((ItemType.Station, station), (item.Type, item.BlockType));
            Assert.True(BlockProperties.IsPlaceable(station));
        }
        Assert.All(Stations, s => Assert.NotEmpty(RecipeRegistry.GetRecipes(s)));
        var recipes = Stations.SelectMany(RecipeRegistry.GetRecipes).ToList();
        foreach (var recipe in recipes)
        {
            // A recipe must last at least 1 s and no longer than a full fuel tank,
            // StationQueueManager.MaxFuel.
            Assert.InRange(recipe.TimeSeconds, 1f, StationQueueManager.MaxFuel);
            // The result is unused; the lookup must not throw for the output.
            ItemRegistry.GetDefinition(recipe.OutputItemId);
            foreach (var input in recipe.Inputs)
            {
                if (input.IsGroup) Assert.NotEmpty(MaterialGroupRegistry.GetMembers(input.GroupId!));
                else ItemRegistry.GetDefinition(input.ItemId!);
            }
        }
        // At least one station recipe uses a material-group input.
        Assert.Contains(recipes.SelectMany(r => r.Inputs), i => i.IsGroup);
        // Station and block outputs are read as blocks, like station and block inputs.
        Assert.Contains(GameDatabase.QueryRecipes(), r => (r.OutputItem, r.OutputBlock) == (null, "ToolBench"));
    }

    [Fact]
    public void MinedOresAndGems_AreScheduledToRegrow_OtherBlocksAreNot()
    {
        var regrowth = new OreRegrowthManager();
        // The range is CoalOre (22) to TopazGem (53) and includes the oil shales. That is 32 calls
        // on one cell, each counted, while Dirt adds none.
        for (var block = BlockType.CoalOre; block <= BlockType.TopazGem; block++)
            regrowth.ScheduleRegrowth(0, 0, block);
        regrowth.ScheduleRegrowth(0, 0, BlockType.Dirt);
        Assert.Equal(BlockType.TopazGem - BlockType.CoalOre + 1, regrowth.Count);
    }

    [Fact]
    public void LogsGroup_CountsAllLogs_AndIsConsumedInListedOrder_OrNotAtAllWhenShort()
    {
        var inventory = new Inventory();
        inventory.AddItem(ItemRegistry.CreateItem("OakLog", 5));
        inventory.AddItem(ItemRegistry.CreateItem("PalmLog", 3));
        // Asks for 9 while 8 are held; false, and the count that follows shows nothing was taken.
        Assert.False(MaterialGroupRegistry.ConsumeGroup("logs", 9, inventory));
        Assert.Equal(8, MaterialGroupRegistry.CountGroup("Logs", inventory));
        Assert.True(MaterialGroupRegistry.ConsumeGroup("Logs", 4, inventory));
        // Consuming 4 takes all 3 PalmLog and then 1 OakLog: the group's order decides, not the
        // order the logs were added.
        Assert.Equal((0, 4), (inventory.CountItem("PalmLog"), inventory.CountItem("OakLog")));
    }

    [Fact]
    public void UnknownNames_AreRefusedOrFallBack()
    {
        Assert.Throws<ArgumentException>(() => ItemRegistry.GetDefinition(" "));
        Assert.Throws<InvalidOperationException>(() => ItemRegistry.CreateItem("NoSuchItem"));
        Assert.False(ItemRegistry.TryGetDefinition("NoSuchItem", out _));
        Assert.Equal(ItemType.Block, ItemRegistry.GetDefinition("Dirt").Type);
        Assert.Equal(0f, ItemRegistry.GetFuelValue("Dirt"));
        // An out-of-range value such as 60000 gets Air's entry.
        Assert.Same(BlockRegistry.Get(BlockType.Air), BlockRegistry.Get((BlockType)60000));
        Assert.Empty(RecipeRegistry.GetRecipes(BlockType.Dirt));
        Assert.Empty(MaterialGroupRegistry.GetMembers("NoSuchGroup"));
        // An empty folder has no game.db.
        Assert.Throws<FileNotFoundException>(() => GameDatabase.Initialize(Directory.CreateTempSubdirectory().FullName));
    }

    /// <summary>
    /// A request of 0 makes 1, and 500 is cut to CoalChunk's maximum stack of 99.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(500, 99)]
    public void CreatedStacks_AreClampedToOneUpToMaxStack(int asked, int made)
    {
        Assert.Equal(made, ItemRegistry.CreateItem("CoalChunk", asked).StackSize);
    }
}
