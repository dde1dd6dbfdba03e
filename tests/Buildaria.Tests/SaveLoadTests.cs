/*
 * Checks GameSaveManager and the load screen. One round trip saves a generated world with blocks,
 * trees, ladders, a lantern, an upgraded inventory, a chest, a station queue and a beacon, then
 * compares each part after loading. Files with a foreign or newer header must be refused.
 * LoadGameScreen is opened with OnEnter, its private delete-button bounds and confirm bounds are
 * read by reflection, and Click sends it single presses without any drawing.
 */
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.UI;
using Buildaria.UI.Screens;
using Buildaria.World;
using Microsoft.Xna.Framework;

namespace Buildaria.Tests;

[Collection("GameData")]
public class SaveLoadTests
{
    /// <summary>Hands the screen one frame in which the left button goes down at the point.</summary>
    internal static void Click(IScreen screen, Point at) => screen.HandleInput(UiInput.Press(at.X, at.Y), new GameTime());

    [Fact]
    public void SavedWorld_LoadsBackWithPositionBlocksInventoryChestsStationsTreesLaddersLanternsAndBeacons()
    {
        var world = new GameWorld(31, 4, 19);
        world.Generate();
        var trees = new TreeManager();
        trees.Initialize(world.WidthInBlocks, world.HeightInBlocks);
        world.PlantTreesSurface(trees);
        world.SetBlock(BlockLayer.Wall, 10, 40, BlockType.Marble);
        world.AddLadder(11, 40);
        world.AddLantern(12, 40, BlockLayer.Wall, "LanternRuby");
        var inventory = new Inventory();
        // After the upgrade the backpack holds 30 slots; the asserts check that size and slot 25
        // survive the round trip.
        inventory.UpgradeBackpack();
        inventory.SelectedSlot = 3;
        inventory.SetSlot(3, ItemRegistry.CreateItem("WoodPickaxe"));
        inventory.SetSlot(25, ItemRegistry.CreateBlockItem(BlockType.Granite, 7));
        var chests = new ChestManager();
        chests.CreateChest(13, 40);
        chests.SetSlot(13, 40, 9, ItemRegistry.CreateItem("CoalChunk", 5));
        var stations = new StationQueueManager();
        stations.CreateQueue(14, 40, BlockType.CraftingTable);
        stations.TryEnqueue(14, 40, RecipeRegistry.GetRecipes(BlockType.CraftingTable)[0]);
        var beacons = new BeaconManager();
        beacons.AddBeacon("Home", 15, 40);
        string dir = Directory.CreateTempSubdirectory().FullName;

        // Arguments left null are parts this test does not save.
        GameSaveManager.Save(dir, "Rich", world, inventory, new Vector2(20.5f, 41f), chests, stations, null, trees, null, beacons);
        var data = GameSaveManager.Load(dir, "Rich");

        Assert.Equal(new Vector2(20.5f, 41f), data.PlayerPosition);
        // Compares every block of each layer, so generated terrain and the hand-placed marble must
        // both load back unchanged.
        foreach (var layer in new[] { BlockLayer.Front, BlockLayer.Back, BlockLayer.Wall })
            for (int x = 0; x < world.WidthInBlocks; x++)
                for (int y = 0; y < world.HeightInBlocks; y++)
                    Assert.Equal(world.GetBlock(layer, x, y), data.World.GetBlock(layer, x, y));
        Assert.Equal((3, 30), (data.Inventory.SelectedSlot, data.Inventory.BackpackSize));
        Assert.Equal("WoodPickaxe", data.Inventory.GetSlot(3)!.ItemId);
        Assert.Equal((BlockType.Granite, 7), (data.Inventory.GetSlot(25)!.BlockType, data.Inventory.GetSlot(25)!.StackSize));
        Assert.Equal(5, data.ChestManager!.GetSlot(13, 40, 9).StackSize);
        Assert.Single(data.StationQueueManager!.GetQueue(14, 40)!.Entries);
        Assert.Equal(trees.Trees.Select(t => (t.X, t.Y, t.Type)), data.TreeManager!.Trees.Select(t => (t.X, t.Y, t.Type)));
        var tree = data.TreeManager.Trees.First();
        // The tree lookup must return the same loaded instance, so loading also rebuilds the
        // lookup by cell.
        Assert.Same(tree, data.TreeManager.GetTreeAtBlock(tree.X, tree.Y));
        Assert.True(data.World.HasLadder(11, 40));
        Assert.Equal("LanternRuby", data.World.GetLanternItemId(12, 40, BlockLayer.Wall));
        Assert.Equal(("Home", 15, 40), data.BeaconManager!.Beacons.Select(b => (b.Name, b.X, b.Y)).Single());
    }

    [Fact]
    public void ForeignOrNewerFiles_AreRefused()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        void Write(string name, string magic, int version)
        {
            // BinaryWriter writes the string with a length prefix, then the int, giving a file
            // that holds only a header.
            using var w = new BinaryWriter(File.Create(Path.Combine(dir, name + ".bws")));
            w.Write(magic);
            w.Write(version);
        }
        // Two refusals: one file with a different magic string, and one with the expected-looking
        // magic but a higher version.
        Write("foreign", "ZIP1", 19);
        Write("newer", "BWS1", 20);
        Assert.Throws<InvalidOperationException>(() => GameSaveManager.Load(dir, "foreign"));
        Assert.Throws<InvalidOperationException>(() => GameSaveManager.Load(dir, "newer"));
    }

    [Fact]
    public void LoadGame_ListsNewestFirst_AndDeleteNeedsTheConfirmClick()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var (name, age) in new[] { ("old", 3), ("new", 1), ("mid", 2) })
        {
            // The files are empty: the list order comes only from the last-write times set next.
            File.WriteAllText(Path.Combine(dir, name + ".bws"), "");
            File.SetLastWriteTime(Path.Combine(dir, name + ".bws"), DateTime.Now.AddHours(-age));
        }
        Assert.Equal(["new", "mid", "old"], GameSaveManager.ListSaves(dir).Select(s => s.Name));

        var screen = new LoadGameScreen();
        // OnEnter alone lays out the rows, since the delete bounds are read without drawing.
        screen.OnEnter(new ScreenTransitionArgs().Set("savesPath", dir));
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // The list reference is taken once. Later clicks still hit the current rows because
        // deleting refills this same list.
        var deleteButtons = (List<Rectangle>)typeof(LoadGameScreen).GetField("_deleteBtnBounds", flags)!.GetValue(screen)!;
        var (confirm, cancel) = ((Rectangle, Rectangle))typeof(LoadGameScreen).GetMethod("GetConfirmBounds", flags)!.Invoke(screen, null)!;

        // Row 1 is "mid". Clicking its delete button only asks for confirmation, and cancel leaves
        // the file in place.
        Click(screen, deleteButtons[1].Center);
        Click(screen, cancel.Center);
        Assert.True(File.Exists(Path.Combine(dir, "mid.bws")));
        Click(screen, deleteButtons[1].Center);
        Click(screen, confirm.Center);
        Assert.False(File.Exists(Path.Combine(dir, "mid.bws")));

        string? loaded = null;
        screen.OnLoadGame += name => loaded = name;
        // After "mid" is deleted, row 1 is "old". A click 50 pixels left of its delete button
        // lands on the row and loads that save.
        Click(screen, new Point(deleteButtons[1].X - 50, deleteButtons[1].Center.Y));
        Assert.Equal("old", loaded);
    }
}
