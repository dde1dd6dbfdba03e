using Buildaria.Items;
using Buildaria.World;

namespace Buildaria.Tests;

/// <summary>
/// Drives StationQueueManager directly, with no screens. Stations are keyed by their cell, and each
/// test creates a queue, adds fuel, enqueues recipes and advances time, either live with UpdateLive
/// or from LastUpdated with ResolveQueue. Finished output is then taken with GrabCompleted.
/// </summary>
[Collection("GameData")]
public class StationCraftingTests
{
    [Fact]
    public void Forge_BurnsCoal_QueuesItsRecipe_AndHandsOverTheOutputOnceDone()
    {
        var stations = new StationQueueManager();
        // A negative cell coordinate is a valid station key.
        stations.CreateQueue(4, -2, BlockType.Forge);
        var queue = stations.GetQueue(4, -2)!;
        var recipe = RecipeRegistry.GetRecipes(BlockType.Forge)[0];
        float coal = ItemRegistry.GetFuelValue("CoalChunk");

        Assert.True(stations.AddFuel(4, -2, coal));
        Assert.True(stations.TryEnqueue(4, -2, recipe));
        // Enqueueing takes the recipe's full time from the fuel at once, not as the recipe runs.
        Assert.Equal(coal - recipe.TimeSeconds, queue.FuelLevel);
        stations.UpdateLive(queue, recipe.TimeSeconds / 2);
        // After half the recipe time nothing is finished, so GrabCompleted returns null.
        Assert.Null(stations.GrabCompleted(4, -2, 0));
        stations.UpdateLive(queue, recipe.TimeSeconds / 2);
        var made = stations.GrabCompleted(4, -2, 0)!;
        Assert.Equal((recipe.OutputItemId, recipe.OutputCount), (made.ItemId, made.StackSize));
        Assert.Empty(queue.Entries);
    }

    [Fact]
    public void Enqueue_IsRefused_WhenFuelIsShort_OrTheQueueIsFull_AndAFullTankRefusesFuel()
    {
        var stations = new StationQueueManager();
        stations.CreateQueue(0, 0, BlockType.Anvil);
        var anvil = stations.GetQueue(0, 0)!;
        float log = ItemRegistry.GetFuelValue("PineLog");
        stations.AddFuel(0, 0, log);
        // A single pine log's fuel is too little for the first anvil recipe. The refusal changes
        // neither the fuel nor the entries.
        Assert.False(stations.TryEnqueue(0, 0, RecipeRegistry.GetRecipes(BlockType.Anvil)[0]));
        Assert.Equal((log, 0), (anvil.FuelLevel, anvil.Entries.Count));
        // Adds oil shale until AddFuel refuses, and the tank ends exactly at MaxFuel.
        while (stations.AddFuel(0, 0, ItemRegistry.GetFuelValue("OilShale"))) { }
        Assert.Equal(StationQueueManager.MaxFuel, anvil.FuelLevel);

        // The crafting table burns nothing, so only its slots limit it.
        stations.CreateQueue(1, 0, BlockType.CraftingTable);
        var recipe = RecipeRegistry.GetRecipes(BlockType.CraftingTable)[0];
        for (int i = 0; i < stations.GetQueue(1, 0)!.MaxSlots; i++)
            Assert.True(stations.TryEnqueue(1, 0, recipe));
        Assert.False(stations.TryEnqueue(1, 0, recipe));
    }

    [Fact]
    public void TimeAway_FinishesEntriesInOrder_AndCarriesTheRestIntoTheNext()
    {
        var stations = new StationQueueManager();
        stations.CreateQueue(0, 0, BlockType.CraftingTable);
        var queue = stations.GetQueue(0, 0)!;
        var recipe = RecipeRegistry.GetRecipes(BlockType.CraftingTable)[0];
        stations.TryEnqueue(0, 0, recipe);
        stations.TryEnqueue(0, 0, recipe);
        // Backdates the last update by 1.5 recipe times. With a 10 s recipe that is 15 s: the
        // first entry finishes, and the second gets 5 s of progress.
        queue.LastUpdated = DateTime.UtcNow.AddSeconds(-1.5 * recipe.TimeSeconds);
        stations.ResolveQueue(queue);
        Assert.Equal(new[] { true, false }, queue.Entries.Select(e => e.Completed));
        // The range allows for the clock moving between setting LastUpdated and resolving.
        Assert.InRange(queue.ActiveProgressSeconds, recipe.TimeSeconds / 2, recipe.TimeSeconds);
    }
}
