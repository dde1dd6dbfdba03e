/*
 * Tests world timing: the day-night cycle's hour, sky colour, light and temperature over a 600 s
 * day, and scheduled ore and tree regrowth. Regrowth managers hold entries with wall-clock due
 * times, and ProcessExpired restores any that are due, unless the spot has been built over. One
 * test saves a world together with its schedules to a temporary directory and reloads it, then
 * processes expired entries in the same order as a loaded game.
 */
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.World;
using Microsoft.Xna.Framework;

namespace Buildaria.Tests;

[Collection("GameData")]
public class WorldTimeTests
{
    /// <summary>
    /// With 600 s per day each hour takes 25 s: 125 s from 8 AM is 5 h, giving 13:00; 450 s is 18
    /// h, giving 2 AM; 725 s is one full day plus 125 s, giving 13:00 again.
    /// </summary>
    [Theory]
    [InlineData(125f, 13f, 3, 35, 145, 1f, 70.7f)]   // early afternoon: noon sky, full light, warm
    [InlineData(450f, 2f, 0, 0, 5, 0.15f, 55f)]      // night: black sky, dim light, cool
    [InlineData(725f, 13f, 3, 35, 145, 1f, 70.7f)]   // the next day comes round after 600 s
    public void A600SecondDay_MovesTheSkyColourLightAndTemperature(float seconds, float hour, int r, int g, int b, float light, float tempF)
    {
        // As Game1 starts a game: a 600 s day at 8 AM.
        var cycle = new DayNightCycle { DayLengthSeconds = 600f };
        cycle.SetTime(8f);
        // Advances in half-second steps, for example 250 steps for 125 s.
        for (float t = 0; t < seconds - 0.01f; t += 0.5f)
            cycle.Update(0.5f);

        Assert.Equal(hour, cycle.Hour, 1);
        Assert.Equal(new Color(r, g, b), cycle.GetSkyColor());
        // Light is read at the hour snapped to quarter-hour steps, as the game samples it.
        Assert.Equal(light, cycle.GetSkyLightIntensityAt(cycle.GetSnappedHour(0.25f)), 2);
        Assert.Equal(tempF, cycle.GetTemperatureF(), 0);
    }

    private static (GameWorld World, int X, int Y) WorldWithOreSpot()
    {
        var world = new GameWorld(3, 4, 19);
        world.Generate();
        // A spot 12 blocks below the surface in column 20, emptied so regrown ore is visible.
        int x = 20, y = world.GetSurfaceY(x) + 12;
        world.SetBlock(BlockLayer.Front, x, y, BlockType.Air);  // mined out
        return (world, x, y);
    }

    [Fact]
    public void OresAndTreesDueWhileTheGameWasClosed_ComeBackWhenTheSaveLoads()
    {
        var (world, x, y) = WorldWithOreSpot();
        var trees = new TreeManager();
        trees.Initialize(world.WidthInBlocks, world.HeightInBlocks);
        var tree = new TreeInstance { X = 40, Y = world.GetSurfaceY(40) - 1, Type = TreeType.Oak };
        Assert.True(trees.CanPlant(tree.X, tree.Y, tree.Type, world));
        trees.PlantTree(tree, world);
        // Damage of 1e6 fells the tree outright; the non-null result shows it was hit.
        Assert.NotNull(trees.HitTree(tree, 1e6f, world));

        // The schedules as saved an hour ago: one due by now, one not yet.
        var ores = new OreRegrowthManager();
        ores.AddRaw(new RegrowthEntry(x, y, BlockType.CoalOre, DateTime.UtcNow.AddMinutes(-5)));
        ores.AddRaw(new RegrowthEntry(x, y + 1, BlockType.IronOre, DateTime.UtcNow.AddMinutes(5)));
        // Also emptied so that, if the not-yet-due iron were wrongly restored, it would show here.
        world.SetBlock(BlockLayer.Front, x, y + 1, BlockType.Air);
        var treeRegrowth = new TreeRegrowthManager();
        treeRegrowth.AddRaw(new TreeRegrowthEntry(tree.X, tree.Y, tree.Type, DateTime.UtcNow.AddMinutes(-1)));
        string dir = Directory.CreateTempSubdirectory().FullName;
        GameSaveManager.Save(dir, "w", world, new Inventory(), Vector2.Zero, null, null, ores, trees, treeRegrowth);

        // As Game1.InitializeGameSystems processes a loaded save.
        var save = GameSaveManager.Load(dir, "w");
        // Ore runs first, then trees, matching how a loaded save is processed.
        save.OreRegrowthManager.ProcessExpired(save.World);
        save.TreeRegrowthManager.ProcessExpired(save.TreeManager, save.World);

        Assert.Equal(BlockType.CoalOre, save.World.GetBlock(BlockLayer.Front, x, y));
        Assert.Equal(BlockType.Air, save.World.GetBlock(BlockLayer.Front, x, y + 1));
        // The iron entry, due in five minutes, stays scheduled.
        Assert.Equal(1, save.OreRegrowthManager.Count);
        Assert.Equal(TreeType.Oak, save.TreeManager.GetTreeAtBlock(tree.X, tree.Y)?.Type);
        Assert.True(BlockTypeHelpers.IsTreeBlock(save.World.GetBlock(BlockLayer.Back, tree.X, tree.Y)));
    }

    [Fact]
    public void Regrowth_IsDueAfterItsTime_AndASpotBuiltOverIsGivenUp()
    {
        var (world, x, y) = WorldWithOreSpot();
        var ores = new OreRegrowthManager();
        ores.ScheduleRegrowth(x, y, BlockType.CoalOre);
        // A new schedule falls due after the ore's regrow time from now, within 5 s; since it is
        // not due yet, processing leaves the entry and the air.
        Assert.Equal(DateTime.UtcNow.AddSeconds(BlockProperties.GetRegrowSeconds(BlockType.CoalOre)!.Value), ores.Entries[0].RegrowAt, TimeSpan.FromSeconds(5));
        ores.ProcessExpired(world);
        Assert.Equal((1, BlockType.Air), (ores.Count, world.GetBlock(BlockLayer.Front, x, y)));

        var trees = new TreeRegrowthManager();
        trees.ScheduleRegrowth(new TreeInstance { X = 5, Y = 5, Type = TreeType.Oak });
        var stat = TreeStats.Stats[TreeType.Oak];
        // Tree regrowth falls due somewhere between the type's minimum and maximum minutes, with
        // 0.1 min of slack on the lower bound.
        Assert.InRange(trees.Entries[0].RegrowAt, DateTime.UtcNow.AddMinutes(stat.RegrowMinMin - 0.1), DateTime.UtcNow.AddMinutes(stat.RegrowMinMax));

        var built = new OreRegrowthManager();
        built.AddRaw(new RegrowthEntry(x, y, BlockType.CoalOre, DateTime.UtcNow.AddMinutes(-1)));
        world.SetBlock(BlockLayer.Front, x, y, BlockType.Cobblestone);
        // The entry is due, but cobblestone now fills its spot, so it is dropped and the block is
        // left as built.
        built.ProcessExpired(world);
        Assert.Equal((0, BlockType.Cobblestone), (built.Count, world.GetBlock(BlockLayer.Front, x, y)));
    }
}
