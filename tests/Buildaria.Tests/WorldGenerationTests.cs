/*
 * Tests world generation: the full new-game pipeline yields terrain, caves, ores, gems, trees and
 * spawners, and the same seed reproduces every layer block for block. Generate runs the steps in
 * one fixed order, and the tree manager is sized to the world before trees are planted into it. A
 * terrain-only world with the same seed gives the surface heights used to keep veins out of the
 * sky. A separate test checks each tree template's shape and block mapping without any world.
 */
using Buildaria.Entities;
using Buildaria.World;

namespace Buildaria.Tests;

[Collection("GameData")]
public class WorldGenerationTests
{
    /// <summary>
    /// Runs the generation steps in the order Game1 runs them for a new game.
    /// </summary>
    private static (GameWorld World, TreeManager Trees) Generate(int seed)
    {
        // The world is built here but filled only by the calls that follow.
        var world = new GameWorld(seed, null, 19);
        world.Generate();
        world.GenerateCaves();
        world.GenerateGems();
        world.GenerateOres();
        world.GenerateOilShale();
        world.GenerateLakes();
        var trees = new TreeManager();
        // Sized to the world's dimensions before planting, so later lookups by block position can
        // find each tree.
        trees.Initialize(world.WidthInBlocks, world.HeightInBlocks);
        world.PlantTreesSurface(trees);
        world.GenerateSpawners();
        world.GenerateCaveSpawners();
        world.GenerateDeepCaveSpawners();
        return (world, trees);
    }

    private static Dictionary<BlockType, int> CountFront(GameWorld world)
    {
        // GetValueOrDefault returns 0 the first time a block type is seen, so each cell adds
        // exactly one to its type's count.
        var counts = new Dictionary<BlockType, int>();
        for (int x = 0; x < world.WidthInBlocks; x++)
            for (int y = 0; y < world.HeightInBlocks; y++)
            {
                var block = world.GetBlock(BlockLayer.Front, x, y);
                counts[block] = counts.GetValueOrDefault(block) + 1;
            }
        return counts;
    }

    [Fact]
    public void NewWorldHasTerrainCavesOresTreesAndSpawners()
    {
        var (world, trees) = Generate(12345);
        var counts = CountFront(world);

        // Width must lie between 100 and 300 chunks.
        Assert.InRange(world.WidthInBlocks, 100 * Chunk.Size, 300 * Chunk.Size);
        Assert.True(counts[BlockType.Dirt] > 0 && counts[BlockType.Lava] > 0);
        // Caves open air below the surface.
        Assert.Contains(Enumerable.Range(0, world.WidthInBlocks),
            x => world.GetBlock(BlockLayer.Front, x, world.GetSurfaceY(x) + 20) == BlockType.Air);
        Assert.True(counts.GetValueOrDefault(BlockType.CoalOre) + counts.GetValueOrDefault(BlockType.IronOre) > 0);
        Assert.Contains(counts.Keys, b => b.ToString().EndsWith("Gem"));
        // Ore and gem veins stay below the terrain's surface, out of the sky.
        var terrain = new GameWorld(12345, null, 19);
        terrain.Generate();
        for (int x = 0; x < world.WidthInBlocks; x++)
            for (int y = 0; y < terrain.GetSurfaceY(x); y++)
                Assert.DoesNotMatch("(Ore|Gem)$", world.GetBlock(BlockLayer.Front, x, y).ToString());

        Assert.NotEmpty(trees.Trees);
        // Only the first 20 trees are checked: the back layer at each tree's origin must be a tree
        // block, and lookup by that block must return the same instance.
        foreach (var tree in trees.Trees.Take(20))
        {
            Assert.True(BlockTypeHelpers.IsTreeBlock(world.GetBlock(BlockLayer.Back, tree.X, tree.Y)));
            Assert.Same(tree, trees.GetTreeAtBlock(tree.X, tree.Y));
        }

        // A fresh spawner manager is filled only from blocks in the world, so finding FoodAnimals
        // here proves the generated spawners were written into the world.
        var spawners = new MobSpawnerManager(new AnimalManager(world), world.Seed);
        world.RebuildSpawnersFromWorld(spawners);
        Assert.Contains(spawners.Spawners, s => s.Type == SpawnerType.FoodAnimals);
    }

    [Fact]
    public void SameSeedGivesSameWorld()
    {
        // Two independent runs of the full pipeline are compared on all three layers and on the
        // tree list, element by element in order.
        var (a, treesA) = Generate(777);
        var (b, treesB) = Generate(777);
        Assert.Equal(a.WidthInBlocks, b.WidthInBlocks);
        foreach (BlockLayer layer in new[] { BlockLayer.Front, BlockLayer.Back, BlockLayer.Wall })
            for (int x = 0; x < a.WidthInBlocks; x++)
                for (int y = 0; y < a.HeightInBlocks; y++)
                    Assert.Equal(a.GetBlock(layer, x, y), b.GetBlock(layer, x, y));
        Assert.Equal(treesA.Trees.Select(t => (t.X, t.Y, t.Type)), treesB.Trees.Select(t => (t.X, t.Y, t.Type)));
    }

    [Fact]
    public void EveryTreeTemplate_StandsOnItsTrunk_WithBlocksInsideTheTreeRanges()
    {
        foreach (var type in Enum.GetValues<TreeType>())
        {
            byte[,] template = TreeTemplates.Get(type);
            int rows = template.GetLength(0), cols = template.GetLength(1);
            // The trunk sits in the bottom row at the middle column; for example, a template 5
            // columns wide puts it at column 2.
            Assert.Equal(BlockType.TreeTrunk, TreeTemplates.GetBlockType(type, template[rows - 1, cols / 2]));
            foreach (byte cell in template)
            {
                // Zero marks an empty cell and maps to no block.
                if (cell == 0) continue;
                BlockType block = TreeTemplates.GetBlockType(type, cell);
                Assert.True(BlockTypeHelpers.IsTreeBlock(block));
                // Any non-zero cell is either trunk or leaf: exactly the non-trunk blocks must
                // count as leaves.
                Assert.Equal(block != BlockType.TreeTrunk, BlockTypeHelpers.IsLeafBlock(block));
            }
            Assert.True(BlockTypeHelpers.IsWoodProduct(TreeTemplates.GetLogType(type)));
        }
    }
}
