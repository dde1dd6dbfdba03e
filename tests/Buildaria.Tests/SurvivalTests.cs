/*
 * Tests the survival loop: eating food from the selected slot through GameplayScreen input, how
 * PlayerStats drain with activity, cold, water and shelter, and what happens on death. Stats are
 * advanced only by calling Update with a time step, player position and size, the way the game
 * loop feeds them. The death test then turns a whole inventory into a single backpack drop and
 * checks that pickup is refused while the picker's inventory is full or pickup is disabled, and
 * taken whole otherwise.
 */
using Buildaria.Core;
using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.UI.Screens;
using Buildaria.World;
using Microsoft.Xna.Framework;

namespace Buildaria.Tests;

[Collection("GameData")]
public class SurvivalTests
{
    /// <summary>
    /// Shared by the tests but never generated or changed here, so it serves only as the world
    /// reference that PlayerStats and the drop manager need.
    /// </summary>
    private static readonly GameWorld Sky = new(1, 4, 19);

    /// <summary>
    /// Worked cases: at 50 hunger one RawMeat is eaten, hunger rises to 60 and the stack drops from
    /// 3 to 2; at 100 nothing is eaten and all 3 remain.
    /// </summary>
    [Theory]
    [InlineData(50f, 60f, 2)]
    [InlineData(100f, 100f, 3)]
    public void HoldingTheLeftButtonWithFood_EatsOnePiece_UnlessFull(float hunger, float after, int left)
    {
        var inventory = new Inventory();
        inventory.SetSlot(0, ItemRegistry.CreateItem("RawMeat", 3));
        var stats = new PlayerStats(Sky) { Hunger = hunger };
        var gameplay = new GameplayScreen { World = Sky, Player = new Player(Sky), PlayerStats = stats, Inventory = inventory };

        // One frame with a press at (0, 0) stands for holding the left button.
        gameplay.HandleInput(UiInput.Press(0, 0), UiInput.Frame);
        Assert.Equal((after, left), (stats.Hunger, inventory.CountItem("RawMeat")));
    }

    /// <summary>Runs the stats for the given seconds in steps of 0.1 s, as GameplayScreen feeds them.</summary>
    private static PlayerStats Live(float seconds, float tempF = 70f, bool running = false, bool inWater = false, bool roofed = false)
    {
        // Each run builds its own generated world, so the roof placed for one run cannot leak into
        // another.
        var world = new GameWorld(1, 2, 19);
        world.Generate();
        // The player box starts at x 9.7 and is 0.6 wide, spanning 9.7 to 10.3, so this single
        // block in column 10 lies over the player.
        if (roofed) world.SetBlock(BlockLayer.Front, 10, 2, BlockType.Cobblestone);
        var stats = new PlayerStats(world) { AmbientTempF = tempF, IsRunning = running, IsMoving = running, IsInWater = inWater };
        // Twenty seconds gives about 200 steps of 0.1 s.
        for (float t = 0; t < seconds; t += 0.1f)
            stats.Update(0.1f, new Vector2(9.7f, 8f), 0.6f, 1.4f);
        return stats;
    }

    [Fact]
    public void Stats_DrainWithActivity_AndEnvironmentFallsWithColdAndWater_LessUnderARoof()
    {
        var idle = Live(20f);
        var running = Live(20f, running: true);
        // Running ends 5 hunger lower than idle over the same 20 s.
        Assert.Equal(95f, idle.Hunger, 1);
        Assert.Equal(90f, running.Hunger, 1);
        Assert.Equal(84f, running.Energy, 1);
        Assert.Equal(85f, idle.Environment, 1);

        float cold = Live(20f, tempF: 20f).Environment, roofedCold = Live(20f, tempF: 20f, roofed: true).Environment;
        // 20 °F pulls environment below 60, and a roof keeps it at least 10 higher, but never
        // above the idle 85.
        Assert.InRange(cold, 0f, 60f);
        Assert.InRange(roofedCold, cold + 10f, 85f);
        Assert.InRange(Live(20f, inWater: true).Environment, 0f, 60f);
        Assert.True(idle.Happiness > Live(20f, tempF: 20f).Happiness);
    }

    [Fact]
    public void Starving_DrainsHealthToDeath_ThenTheInventoryDropsAsOneBackpack_TakenWholeWhenItFits()
    {
        var stats = new PlayerStats(Sky) { Hunger = 0f };
        // Up to 120 one-second updates at zero hunger; the loop stops as soon as the player dies.
        for (int s = 0; s < 120 && !stats.IsDead; s++)
            stats.Update(1f, new Vector2(10, 20), 0.6f, 1.4f);
        Assert.True(stats.IsDead);

        // As Game1.HandlePlayerDeath: everything goes into one backpack at the death spot.
        var inventory = new Inventory();
        inventory.AddItem(ItemRegistry.CreateItem("WoodPickaxe"));
        inventory.AddItem(ItemRegistry.CreateItem("CoalChunk", 40));
        var drops = new ItemDropManager();
        drops.SpawnBackpack(inventory.GetAllItems(), new Vector2(10, 20));
        // Cleared so the later counts show only what pickup brought back.
        inventory.ClearAll();

        var full = new Inventory();
        for (int i = 0; i < full.TotalSlots; i++) full.SetSlot(i, ItemRegistry.CreateItem("Bones", 99));
        // The picker at (9.5, 19.5) overlaps the backpack at (10, 20), but every slot holds 99
        // Bones, so the backpack must stay on the ground for the final pickup to succeed.
        drops.Update(0.01f, new Vector2(9.5f, 19.5f), full, Sky);
        drops.Update(0.01f, new Vector2(9.5f, 19.5f), inventory, Sky, allowPickup: false);
        Assert.Equal(0, inventory.CountItem("CoalChunk"));
        // With room and pickup allowed, both stacks return together: 1 pickaxe and all 40 coal.
        drops.Update(0.01f, new Vector2(9.5f, 19.5f), inventory, Sky);
        Assert.Equal((1, 40), (inventory.CountItem("WoodPickaxe"), inventory.CountItem("CoalChunk")));
    }
}
