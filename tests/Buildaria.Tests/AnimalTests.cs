/*
 * Tests animals in a world: through an AnimalManager fed by a MobSpawnerManager, and as single
 * Animal instances driven by Update with a player position. The first test follows one spawner
 * from waiting, to spawning, to a killed animal and its drops. The theory checks fleeing, idling
 * and chasing by the player's distance, and the bite that lowers PlayerStats.Health. The last test
 * checks that a fleeing deer gets over a one-block wall.
 */
using Buildaria.Core;
using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.World;
using Microsoft.Xna.Framework;

namespace Buildaria.Tests;

/// <summary>
/// Joins the GameDataFixture, so game.db and the block and item registries are loaded before these
/// tests run.
/// </summary>
[Collection("GameData")]
public class AnimalTests
{
    [Fact]
    public void SpawnerNearThePlayer_SpawnsAnAnimal_ThatDropsItsItemsWhenKilled()
    {
        var world = new GameWorld(7, 4, 19);
        world.Generate();
        // The spawner sits one block above the surface Y at x = 32.
        var spawnerPos = new Vector2(32, world.GetSurfaceY(32) - 1);
        var animals = new AnimalManager(world);
        var spawners = new MobSpawnerManager(animals, world.Seed);
        spawners.AddSpawner(new MobSpawner((int)spawnerPos.X, (int)spawnerPos.Y, SpawnerType.FoodAnimals));
        var drops = new List<Item>();
        animals.OnDrops += (_, items) => drops.AddRange(items);

        spawners.Update(5f, spawnerPos + new Vector2(40, 0));  // out of range: the timer waits
        // Only time spent in range counts. After 5 s at 40 blocks and 5 s at 10 blocks no animal
        // is within 25 yet; a second 5 s in range brings one.
        spawners.Update(5f, spawnerPos + new Vector2(10, 0));
        Assert.Equal(0, animals.CountAnimalsNear(spawnerPos, 25f));
        spawners.Update(5f, spawnerPos + new Vector2(10, 0));
        var animal = animals.GetAnimalAt(spawnerPos, 7f)!;
        Assert.Equal(1, animals.CountAnimalsNear(spawnerPos, 25f));
        // The spawned animal must stand in a non-solid front block, not inside terrain.
        Assert.False(BlockProperties.IsSolid(world.GetBlock(BlockLayer.Front, (int)animal.Position.X, (int)animal.Position.Y)));

        // A 1000 hit at the animal's own position; death and the RawMeat drop are checked after
        // the manager's next 0.1 s Update.
        animals.AttackAt(animal.Position, 1f, 1000f);
        animals.Update(0.1f, spawnerPos);
        Assert.Equal(AnimalState.Dead, animal.State);
        Assert.Contains(drops, d => d.ItemId == "RawMeat");
    }

    /// <summary>
    /// Chicken: flees at 3 blocks, idles at 20. Boar: chases at both 6 and 1, but only at 1 block
    /// is the player bitten, so health drops from 100 to 97.
    /// </summary>
    [Theory]
    [InlineData(AnimalType.Chicken, 3f, AnimalState.Fleeing, 100f)]
    [InlineData(AnimalType.Chicken, 20f, AnimalState.Idle, 100f)]
    [InlineData(AnimalType.Boar, 6f, AnimalState.Chasing, 100f)]
    [InlineData(AnimalType.Boar, 1f, AnimalState.Chasing, 97f)]
    public void Animals_FleeOrChase_ByThePlayersDistance_AndBoarsBiteInReach(AnimalType type, float distance, AnimalState state, float health)
    {
        var world = new GameWorld(1, 4, 19);
        var stats = new PlayerStats(world);
        // stats.TakeDamage is the damage callback, so a bite shows up in stats.Health.
        var animal = new Animal(type, new Vector2(30, 20), world, null, stats.TakeDamage);
        // One 0.02 s step with the player `distance` blocks to the right, at the same height.
        animal.Update(0.02f, new Vector2(30 + distance, 20));
        Assert.Equal((state, health), (animal.State, stats.Health));
    }

    [Fact]
    public void A_fleeing_animal_jumps_a_one_block_wall()
    {
        var world = new GameWorld(1, 1, 19);
        world.SetChunk(new Chunk(0, 0));
        // A dirt floor across row 12 of the only chunk, plus a one-block wall at (9, 11).
        for (int x = 0; x < Chunk.Size; x++) world.SetBlock(BlockLayer.Front, x, 12, BlockType.Dirt);
        world.SetBlock(BlockLayer.Front, 9, 11, BlockType.Dirt);
        var deer = new Animal(AnimalType.Deer, new Vector2(6, 11), world);
        // The player at x = 3 drives the deer right, toward the wall. 90 steps of 1/60 s is 1.5 s,
        // and in that time it must pass x = 10, beyond the wall at 9.
        for (int i = 0; i < 90; i++) deer.Update(1 / 60f, new Vector2(3, 11));
        Assert.True(deer.Position.X > 10);
    }
}
