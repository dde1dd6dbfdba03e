/*
 * Builds a seeded, repeatable 2D block world in which Y grows downward, so smaller rows lie
 * higher. The constructor first computes per-column maps from hash-based value noise: surface row,
 * dirt thickness, lava top and the thickness of each rock stratum. GenerateChunk then turns those
 * maps into blocks, writing the same block to the front and back layers. The public passes edit a
 * GameWorld in place: caves clear only front cells, lakes carve basins and fill them with water,
 * veins of ores and gems go into chosen strata, oil shale goes next to shale, and spawners go on
 * the surface or into cave cells with front air and a non-air back. Each pass seeds its own Random
 * from the seed plus a fixed offset, so its random sequence is unaffected by other passes,
 * although its results still depend on what earlier passes left in the world. No pass writes to
 * the maps, so later passes still see the original surface even where lakes reshaped it.
 */
using System;
using System.Collections.Generic;

namespace Buildaria.World
{
    public class WorldGenerator
    {
        private readonly int _seed;
        private readonly int _worldWidth;
        private readonly int _worldHeight;
        private readonly Random _masterRandom;

        /// <summary>
        /// Reference surface row that noise elevation is added to. For a 512-row world it is
        /// (int)(512 * 0.25) + 14 = 142.
        /// </summary>
        private readonly int _baseSurfaceY;
        /// <summary>
        /// Used only as the ceiling for the surface clamp: the surface can never sink below this
        /// row minus 10. For 512 rows that is 435 - 10 = 425.
        /// </summary>
        private readonly int _magmaLayerStart;

        /// <summary>
        /// Per-stratum share of the stone column, indexed like StrataOrder and normalised to sum to
        /// 1. BuildColumnStrataThicknesses reads it, so it has to exist before the strata map is
        /// built.
        /// </summary>
        private readonly float[] _strataRatios;
        /// <summary>
        /// First lava row for each column. Every row from here to the bottom is lava, and its value
        /// is at most worldHeight - 3.
        /// </summary>
        private readonly int[] _lavaTopMap;
        /// <summary>
        /// Surface row for each column, already smoothed and clamped. Rows above it are sky, and
        /// the row itself is the first dirt row.
        /// </summary>
        private readonly int[] _surfaceHeightMap;
        /// <summary>
        /// Dirt rows for each column, counting the surface row, always between 2 and 6. Stone
        /// starts at surface + this value.
        /// </summary>
        private readonly int[] _topLayerThicknessMap;
        /// <summary>
        /// For each column, one thickness per StrataOrder entry. After normalisation each column
        /// sums exactly to lavaTop - stoneStart whenever that depth is positive, which keeps
        /// GetStrataBlock and GetStrataBoundsAtColumn in agreement.
        /// </summary>
        private readonly int[][] _strataThicknessMap;

        private static readonly BlockType[] VeinPriority = new[]
        {
            BlockType.InferniumOre,
            BlockType.DiamondGem,
            BlockType.RubyGem,
            BlockType.SapphireGem,
            BlockType.EmeraldGem,
            BlockType.AuroriteGem,
            BlockType.PlatinumOre,
            BlockType.TitaniumOre,
            BlockType.GoldOre,
            BlockType.SpinelGem,
            BlockType.TopazGem,
            BlockType.GarnetGem,
            BlockType.OnyxGem,
            BlockType.AmethystGem,
            BlockType.CitrineGem,
            BlockType.LapisLazuliGem,
            BlockType.PeridotGem,
            BlockType.JadeGem,
            BlockType.SmokyQuartzGem,
            BlockType.RoseQuartzGem,
            BlockType.QuartzGem,
            BlockType.SilverOre,
            BlockType.NickelOre,
            BlockType.IronOre,
            BlockType.CopperOre,
            BlockType.AluminumOre,
            BlockType.CoalOre
        };

        /// <summary>
        /// Strata listed from the top of the stone band down to the lava. The same index is used
        /// into StrataRarityWeights, _strataRatios and every thickness array, so all of them must
        /// keep the same length and order.
        /// </summary>
        private static readonly BlockType[] StrataOrder = new[]
        {
            BlockType.Sandstone,
            BlockType.Cobblestone,
            BlockType.Slate,
            BlockType.Limestone,
            BlockType.Marble,
            BlockType.Shale,
            BlockType.Granite,
            BlockType.Crystarate,
            BlockType.Travertine,
            BlockType.Tuff,
            BlockType.Basalt,
            BlockType.Magma
        };

        /// <summary>
        /// Relative shares before per-seed variance and normalisation. The twelve values sum to
        /// 8.95, so Sandstone alone would get about 1.2 / 8.95 ≈ 13% of a column.
        /// </summary>
        private static readonly float[] StrataRarityWeights = new[]
        {
            1.2f, // Sandstone common
            0.5f, // Cobblestone rare
            0.8f, // Slate uncommon
            1.3f, // Limestone common
            0.5f, // Marble rare
            1.4f, // Shale common (making slightly generous for higher tiers)
            0.9f, // Granite uncommon
            0.15f, // Crystarate rarest tier
            0.4f, // Travertine rare
            0.7f, // Tuff uncommon
            0.9f, // Basalt uncommon/common stone
            0.2f  // Magma rarest stone
        };


        /// <summary>
        /// The map builders must run in this order: BuildStrataThicknessMap reads the surface, dirt
        /// and lava maps, and both strata builders read _strataRatios.
        /// </summary>
        public WorldGenerator(int seed, int worldWidth, int worldHeight)
        {
            _seed = seed;
            _worldWidth = worldWidth;
            _worldHeight = worldHeight;
            _masterRandom = new Random(seed);

            // The int cast truncates before the 14 is added, for example 1000 rows gives 250 + 14
            // = 264.
            _baseSurfaceY = (int)(worldHeight * 0.25) + 14;
            _magmaLayerStart = (int)(worldHeight * 0.85);

            _strataRatios = GenerateStrataRatios();
            _lavaTopMap = BuildLavaTopMap();
            _surfaceHeightMap = BuildSurfaceHeightMap();
            _topLayerThicknessMap = BuildTopLayerThicknessMap();
            _strataThicknessMap = BuildStrataThicknessMap();
        }

        /// <summary>
        /// Scatters gem veins through the strata that each gem is allowed in. All calls share one
        /// Random, so adding, removing or reordering a call shifts every vein placed after it.
        /// </summary>
        public void GenerateGems(GameWorld world)
        {
            // A fixed offset from the world seed makes the gem layout repeatable for a given seed,
            // whatever other passes have drawn.
            Random gemRandom = new Random(_seed + 7770);

            var lowTierSand = new[] {
                (BlockType.Dirt, 0.25f),
                (BlockType.Sandstone, 0.50f),
                (BlockType.Cobblestone, 1.0f),
                (BlockType.Slate, 0.5f),
                (BlockType.Limestone, 0.25f)
            };

            var midTierRock = new[] {
                (BlockType.Marble, 0.5f),
                (BlockType.Shale, 1f),
                (BlockType.Granite, 0.5f)
            };

            // PlaceVein overwrites whatever block is there, so where veins overlap, the call made
            // later in this list wins.
            SpawnStrataVein(world, BlockType.QuartzGem, 85, 4, 10, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.RoseQuartzGem, 70, 4, 10, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.SmokyQuartzGem, 65, 4, 10, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.AmethystGem, 60, 4, 10, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.CitrineGem, 60, 4, 10, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.OnyxGem, 50, 3, 7, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.GarnetGem, 50, 3, 7, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.TopazGem, 48, 3, 7, lowTierSand, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.LapisLazuliGem, 45, 3, 7, midTierRock, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.PeridotGem, 42, 3, 7, midTierRock, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.JadeGem, 40, 3, 7, midTierRock, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.SpinelGem, 30, 2, 5, midTierRock, 15000, gemRandom);

            var gemStrataEmerald = new[] { (BlockType.Marble, 0.5f), (BlockType.Shale, 1f), (BlockType.Granite, 0.5f), (BlockType.Travertine, 0.25f) };
            var gemStrataSapphireRuby = new[] { (BlockType.Marble, 0.5f), (BlockType.Shale, 1f), (BlockType.Granite, 0.5f), (BlockType.Travertine, 0.25f) };
            SpawnStrataVein(world, BlockType.EmeraldGem, 25, 2, 5, gemStrataEmerald, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.SapphireGem, 22, 2, 5, gemStrataSapphireRuby, 15000, gemRandom);
            SpawnStrataVein(world, BlockType.RubyGem, 20, 2, 5, gemStrataSapphireRuby, 15000, gemRandom);

            var opalStrata = new[] { (BlockType.Crystarate, 1f), (BlockType.Travertine, 0.25f), (BlockType.Tuff, 0.5f), (BlockType.Basalt, 0.5f), (BlockType.Magma, 0.5f) };
            SpawnStrataVein(world, BlockType.OpalGem, 30, 2, 5, opalStrata, 15000, gemRandom);

            var diamondStrata = new[] { (BlockType.Tuff, 0.25f), (BlockType.Basalt, 0.5f), (BlockType.Magma, 1.0f) };
            SpawnStrataVein(world, BlockType.DiamondGem, 10, 1, 3, diamondStrata, 15000, gemRandom);

            var auroriteStrata = new[] { (BlockType.Crystarate, 1f) };
            SpawnStrataVein(world, BlockType.AuroriteGem, 12, 2, 4, auroriteStrata, 15000, gemRandom);
        }

        /// <summary>
        /// Runs one batch of random vein attempts per listed stratum. Each attempt picks a column,
        /// looks up that stratum's row range there, and drops a random-walk vein at a random row
        /// inside it. Columns where the stratum has no rows skip that attempt without retrying, so
        /// the number of veins actually placed depends on how thick the stratum is across the map.
        /// </summary>
        private void SpawnStrataVein(GameWorld world, BlockType type, int rarityIndex, int minVein, int maxVein, (BlockType, float)[] strataWeights, float rarityScale, Random rng)
        {
            // The product width * rarityIndex is an int and is then divided as a float. With 4000
            // columns and rarity 85: 340000 / 15000 = 22.67, truncated to 22 attempts.
            int baseAttempts = Math.Max(1, (int)(_worldWidth * rarityIndex / rarityScale));

            foreach (var weight in strataWeights)
            {
                BlockType currentStrata = weight.Item1;
                float magnitude = weight.Item2;

                // Scales the base count by the stratum's weight and keeps at least one attempt,
                // for example 22 * 0.5 = 11, while 1 * 0.25 still gives 1.
                int currentAttempts = Math.Max(1, (int)(baseAttempts * magnitude));
                for (int vein = 0; vein < currentAttempts; vein++)
                {
                    int x = rng.Next(_worldWidth);
                    var (minDepth, maxDepth) = GetStrataBoundsAtColumn(x, currentStrata);
                    // An empty range, including the (-1, -1) returned for missing or squeezed-out
                    // strata, makes this false and skips the attempt.
                    if (maxDepth > minDepth)
                    {
                        int veinY = rng.Next(minDepth, maxDepth);
                        // Next's upper bound is exclusive, so the +1 makes maxVein reachable: 4 to
                        // 10 gives 4 + Next(7), which is 4..10 steps.
                        int size = minVein + rng.Next(maxVein - minVein + 1);

                        // Special variance: 0.5% for x3, 2% for x2. 
                        // Checking the most rare condition first.
                        double specialRoll = rng.NextDouble();
                        if (specialRoll < 0.005)
                        {
                            size *= 3;
                        }
                        else if (specialRoll < 0.025)
                        {
                            size *= 2;
                        }

                        // The vein starts at a row inside the stratum but walks freely, so it can
                        // spill into neighbouring layers.
                        PlaceVein(world, type, x, veinY, size, rng);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the half-open row range [top, bottom) that a stratum occupies in one column, or
        /// (-1, -1) when it has no rows there. It stacks the column's thicknesses from the first
        /// stone row down in StrataOrder order, the same stacking GetStrataBlock uses from the
        /// bottom.
        /// </summary>
        private (int top, int bottom) GetStrataBoundsAtColumn(int worldX, BlockType strata)
        {
            // Dirt is not in StrataOrder, so it gets its own range: from the surface row through
            // the last dirt row.
            if (strata == BlockType.Dirt)
            {
                int top = _surfaceHeightMap[worldX];
                int bottom = top + _topLayerThicknessMap[worldX];
                return (top, bottom);
            }

            // Any block type that is neither Dirt nor a stratum gets the empty range.
            int index = Array.IndexOf(StrataOrder, strata);
            if (index < 0)
                return (-1, -1);

            int stoneStart =_surfaceHeightMap[worldX] + _topLayerThicknessMap[worldX];
            int maxDepth = _lavaTopMap[worldX];

            var thicknesses = _strataThicknessMap[worldX];
            int currentTop = stoneStart;

            // Adds up the thickness of every stratum above this one. For example stoneStart 150
            // with thicknesses 5 and 3 puts the top of Slate (index 2) at row 158.
            for (int i = 0; i < index; i++)
            {
                currentTop += thicknesses[i];
            }

            int actualTop = currentTop;
            // Clamps at the lava top, so a layer that would reach into lava is cut short or
            // disappears.
            int actualBottom = Math.Min(currentTop + thicknesses[index], maxDepth);

            if (actualBottom <= actualTop)
                return (-1, -1);

            return (actualTop, actualBottom);
        }


        /// <summary>
        /// Places ore veins in their strata through the same path as gems, with its own seed
        /// offset. Because it writes over earlier blocks, ore placed here replaces gem cells if
        /// this pass runs after GenerateGems.
        /// </summary>
        public void GenerateOres(GameWorld world)
        {
            Random oreRandom = new Random(_seed + 7771);

            // --- Common (C) ---
            var coalStrata = new[] { (BlockType.Sandstone, 1f), (BlockType.Cobblestone, 1f), (BlockType.Slate, 1f), (BlockType.Limestone, 1f), (BlockType.Marble, 0.75f), (BlockType.Shale, 0.75f), (BlockType.Granite, 0.75f), (BlockType.Travertine, 0.5f), (BlockType.Tuff, 0.5f), (BlockType.Basalt, 0.25f), (BlockType.Magma, 0.25f) };
            // With 4000 columns, coal gets (int)(4000 * 120 / 15000) = 32 base attempts, which
            // becomes 32 per stratum with weight 1, 24 with weight 0.75, and so on.
            SpawnStrataVein(world, BlockType.CoalOre, 120, 6, 18, coalStrata, 15000, oreRandom);
            SpawnStrataVein(world, BlockType.AluminumOre, 90, 8, 22, new[] { (BlockType.Dirt, 0.25f), (BlockType.Sandstone, 1f), (BlockType.Cobblestone, 1f), (BlockType.Slate, 0.5f) }, 15000, oreRandom);
            SpawnStrataVein(world, BlockType.CopperOre, 75, 6, 14, new[] { (BlockType.Sandstone, 0.5f), (BlockType.Cobblestone, 1f), (BlockType.Slate, 1f), (BlockType.Limestone, 0.5f) }, 15000, oreRandom);
            SpawnStrataVein(world, BlockType.IronOre, 70, 8, 22, new[] { (BlockType.Cobblestone, 0.5f), (BlockType.Slate, 1f), (BlockType.Limestone, 1f), (BlockType.Marble, 0.5f) }, 15000, oreRandom);
            SpawnStrataVein(world, BlockType.NickelOre, 55, 6, 14, new[] { (BlockType.Slate, 0.5f), (BlockType.Limestone, 1f), (BlockType.Marble, 1f), (BlockType.Shale, 0.5f) }, 15000, oreRandom);
            // --- Rare (R) ---
            SpawnStrataVein(world, BlockType.SilverOre, 45, 6, 14, new[] { (BlockType.Limestone, 0.5f), (BlockType.Marble, 1f), (BlockType.Shale, 1f), (BlockType.Granite, 0.5f) }, 15000, oreRandom);
            SpawnStrataVein(world, BlockType.GoldOre, 30, 4, 9, new[] { (BlockType.Marble, 0.5f), (BlockType.Shale, 1f), (BlockType.Granite, 1f), (BlockType.Travertine, 0.5f) }, 15000, oreRandom);
            SpawnStrataVein(world, BlockType.TitaniumOre, 28, 4, 9, new[] { (BlockType.Travertine, 0.5f), (BlockType.Tuff, 1f), (BlockType.Basalt, 1f), (BlockType.Magma, 0.5f) }, 15000, oreRandom);

            // --- Ultra Rare (U) ---
            SpawnStrataVein(world, BlockType.PlatinumOre, 15, 3, 7, new[] { (BlockType.Tuff, 0.5f), (BlockType.Basalt, 1f), (BlockType.Magma, 1f) }, 15000, oreRandom);

            // --- Rarest (R) ---
            SpawnStrataVein(world, BlockType.InferniumOre, 2, 1, 3, new[] { (BlockType.Basalt, 0.5f), (BlockType.Magma, 1f) }, 15000, oreRandom);
        }

        /// <summary>
        /// Scatters three grades of oil shale, each with its own target count, and only onto
        /// non-air cells that lie near existing Shale. Since it needs Shale in the front layer, it
        /// depends on the strata that GenerateChunk wrote.
        /// </summary>
        public void GenerateOilShale(GameWorld world)
        {
            Random oilRandom = new Random(_seed + 9913);

            // The three counts are drawn one after another from oilRandom, before any placement,
            // so each count depends only on the seed.
            int sparseCount = ApplyOilRarityVariance(150, oilRandom);
            int denseCount = ApplyOilRarityVariance(60, oilRandom);
            int richCount = ApplyOilRarityVariance(20, oilRandom);

            PlaceOilShaleBlocks(world, BlockType.SparseOilShale, sparseCount, oilRandom);
            PlaceOilShaleBlocks(world, BlockType.DenseOilShale, denseCount, oilRandom);
            PlaceOilShaleBlocks(world, BlockType.RichOilShale, richCount, oilRandom);
        }

        /// <summary>
        /// Jitters a base count by ±10%, rounded, and with a 20% chance adds a further 20%.
        /// </summary>
        private static int ApplyOilRarityVariance(int baseCount, Random rng)
        {
            // For a base of 150 the jitter is 15, giving 135..165 (Next's upper bound is
            // exclusive, hence the +1). A bonus roll on 150 gives 150 + 30 = 180. For a base of 20
            // the range is 18..22.
            int variance = (int)Math.Round(baseCount * 0.10);
            int count = baseCount + rng.Next(-variance, variance + 1);

            if (rng.NextDouble() < 0.20)
            {
                count += (int)Math.Round(count * 0.20);
            }

            return count;
        }

        /// <summary>
        /// Rejection sampling: draws random cells until count blocks are placed or the attempt
        /// budget runs out, so fewer than count may be placed where shale is scarce.
        /// </summary>
        private void PlaceOilShaleBlocks(GameWorld world, BlockType type, int count, Random rng)
        {
            int placed = 0;
            // The budget is 100 tries per wanted block. A count of 0 gives no tries at all.
            int maxAttempts = count * 100;
            int attempts = 0;

            while (placed < count && attempts < maxAttempts)
            {
                attempts++;

                // Keeps a 2-column margin at each side, plus 5 rows at the top and 2 at the
                // bottom.
                int x = rng.Next(2, _worldWidth - 2);
                int y = rng.Next(5, _worldHeight - 2);

                BlockType currentFront = world.GetBlock(BlockLayer.Front, x, y);

                // Refuses air and existing oil shale, so no cell is counted twice. Any other
                // block, including Shale itself, can be replaced.
                if (currentFront != BlockType.Air &&
                    currentFront != BlockType.SparseOilShale &&
                    currentFront != BlockType.DenseOilShale &&
                    currentFront != BlockType.RichOilShale &&
                    IsWithinNOfShale(world, x, y, 3))
                {
                    // Writes both layers and the natural-wall flag, matching how veins are stored.
                    world.SetBlock(BlockLayer.Front, x, y, type);
                    world.SetBlock(BlockLayer.Back, x, y, type);
                    world.SetNaturalWall(x, y, true);
                    placed++;
                }
            }
        }

        /// <summary>
        /// Reports whether any front block in the (2r+1)×(2r+1) square around (x, y) is Shale; for
        /// r = 3 that is 49 cells. The centre cell counts, and cells outside the world are skipped
        /// rather than treated as a match.
        /// </summary>
        private bool IsWithinNOfShale(GameWorld world, int x, int y, int radius)
        {
            for (int offset_x = -radius; offset_x <= radius; offset_x++)
            {
                for (int offset_y = -radius; offset_y <= radius; offset_y++)
                {
                    int neighborX = x + offset_x;
                    int neighborY = y + offset_y;

                    if (neighborX >= 0 && neighborX < _worldWidth && neighborY >= 0 && neighborY < _worldHeight)
                    {
                        BlockType neighbor = world.GetBlock(BlockLayer.Front, neighborX, neighborY);
                        if (neighbor == BlockType.Shale)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Veins are random walks of size steps. Steps that leave the world or reach the sky above
        /// the surface place nothing, but the walk keeps moving and may come back in.
        /// </summary>
        private void PlaceVein(GameWorld world, BlockType type, int startX, int startY, int size, Random random)
        {
            // The walk position is allowed to leave the world; only writes are bounds-checked.
            int currentX = startX;
            int currentY = startY;
            // Size could represent max crawl steps
            for (int i = 0; i < size; i++)
            {
                // The surface row itself passes this test, so a vein can replace surface dirt.
                if (currentX >= 0 && currentX < _worldWidth && currentY >= 0 && currentY < _worldHeight && currentY >= GetSurfaceHeight(currentX))
                {
                    // Always place in Front layer for mining
                    world.SetBlock(BlockLayer.Front, currentX, currentY, type);

                    // Also set in back layer so it looks correct when mined
                    world.SetBlock(BlockLayer.Back, currentX, currentY, type);
                    world.SetNaturalWall(currentX, currentY, true);

                    // 33% chance to dual-place a block 1 block from it
                    if (random.Next(3) == 0)
                    {
                        // Each offset is -1, 0 or 1, so the extra block can land on the current
                        // cell or any of its eight neighbours.
                        int dualOffsetX = random.Next(-1, 2);
                        int dualOffsetY = random.Next(-1, 2);
                        int dualX = currentX + dualOffsetX;
                        int dualY = currentY + dualOffsetY;

                        if (dualX >= 0 && dualX < _worldWidth && dualY >= 0 && dualY < _worldHeight && dualY >= GetSurfaceHeight(dualX))
                        {
                            world.SetBlock(BlockLayer.Front, dualX, dualY, type);
                            world.SetBlock(BlockLayer.Back, dualX, dualY, type);
                            world.SetNaturalWall(dualX, dualY, true);
                        }
                    }
                }

                // Move one step each time, horizontally twice as often as vertically
                int direction = random.Next(6); // 0=Left, 1=Right, 2=Left, 3=Right, 4=Up, 5=Down
                // Four of the six outcomes move horizontally, so a 12-step vein takes about 8
                // horizontal steps and 4 vertical ones.
                switch (direction)
                {
                    case 0: currentX--; break;
                    case 1: currentX++; break;
                    case 2: currentX--; break;
                    case 3: currentX++; break;
                    case 4: currentY--; break;
                    case 5: currentY++; break;
                }
            }
        }

        /// <summary>
        /// Carves a random number of tunnels, all drawn from one Random. Tunnels read the surface
        /// and lava maps rather than the world, so a tunnel can cross an earlier one without
        /// stopping.
        /// </summary>
        public void GenerateCaves(GameWorld world)
        {
            Random caveRandom = new Random(_seed + 999);
            // Next excludes its upper bound, so 25 to 49 tunnels are carved.
            int lineCount = caveRandom.Next(25, 50); // 25-50 total lines

            for (int i = 0; i < lineCount; i++)
            {
                GenerateSingleCavePath(caveRandom, world);
            }
        }

        /// <summary>
        /// Carves one tunnel as a polyline. Each segment moves 2 blocks along a heading that is
        /// kept within ±40° of horizontal, so cos(angle) ≥ 0.77 and the tunnel always moves
        /// rightward by at least about 1.5 columns per segment. A positive angle moves it down.
        /// Both the heading and the thickness drift randomly. The tunnel ends early when it nears
        /// the world edge or when any row of its current span reaches sky or lava; a start point
        /// already in the sky carves nothing.
        /// </summary>
        private void GenerateSingleCavePath(Random rand, GameWorld world)
        {
            // path length between 80 and 900 times
            int segments = rand.Next(80, 900);
            double wanderAmount = 0.55;       // max angle wander per segment
            double maxTurnDegrees = 40.0;     // max bend angle in any direction
            int minThickness = 1;
            int maxThickness = 10;            // max tunnel thickness

            // Start with a thickness of 1
            int thickness = 1;

            // Start anywhere on the X axis (left to right of map)
            int xStart = 1;
            // Holds the start at least 500 columns from the right edge, leaving room for the
            // rightward drift. In worlds 501 columns wide or less, xEnd becomes 2 and every tunnel
            // starts at column 1.
            int xEnd = Math.Max(xStart + 1, _worldWidth - 500);

            int startPosX = rand.Next(xStart, xEnd);

            // Set height between 80 and 20 blocks above the world bottom
            int startPosY = rand.Next(80, _worldHeight - 20);

            // Initial random angle (-40 to +40 degrees) in radians
            double currentX = startPosX;
            // The start row is drawn from [80, worldHeight - 20). Random.Next throws when
            // worldHeight - 20 is below 80, so this path needs a world at least 100 rows tall.
            double currentY = startPosY;
            // Maps NextDouble's [0, 1) onto [-1, 1) and scales it to radians: about ±0.698.
            double angle = (rand.NextDouble() * 2.0 - 1.0) * (Math.PI / 180.0 * maxTurnDegrees);

            // How many segments pass before the heading may change again: 2 to 8. It is re-drawn
            // at every change.
            int dynamicTransitionSegments = rand.Next(2, 9);

            for (int seg = 0; seg < segments; seg++)
            {
                int x0 = (int)currentX;
                int y0 = (int)currentY;

                // The bounds test has to come first: IsInAirOrLava indexes the column maps with x0
                // and would throw for a column outside the world.
                if (!IsInCaveBounds(x0, y0, thickness))
                    break;

                // Returning here ends the tunnel for good, instead of skipping ahead past the open
                // area.
                if (IsInAirOrLava(x0, y0, thickness))
                    return;

                // Next point = current + step in direction of angle (2 blocks per segment)
                currentX += Math.Cos(angle) * 2;
                currentY += Math.Sin(angle) * 2;

                // The (int) cast truncates the new position, so a segment spans 0 to 2 cells on
                // each axis.
                int x1 = (int)currentX;
                int y1 = (int)currentY;

                // Carve segment using the acquired thickness
                CarveTunnelSegment(x0, y0, x1, y1, thickness, world);

                // Every dynamicTransitionSegments, wander angle by somewhere between 0.0 (straight) to max of 0.55
                if (seg % dynamicTransitionSegments == 0)
                {
                    // random in range [-wanderAmount, +wanderAmount]
                    double wanderOffset = (rand.NextDouble() * 2.0 - 1.0) * wanderAmount;
                    // seg 0 always satisfies the modulo test, so the heading shifts once before
                    // the second segment. Each shift is uniform within ±0.55 rad, about ±31.5°.
                    angle += wanderOffset;

                    // Limit to max 40 degrees off the straight angle
                    double maxRad = (Math.PI / 180.0) * maxTurnDegrees;
                    // The clamp is about horizontal, not about the starting heading, so a tunnel
                    // that starts at +40° can only level off or stay put.
                    angle = Math.Clamp(angle, -maxRad, maxRad);

                    // Pick new random max segment length until next transition (2 to 8 segments)
                    dynamicTransitionSegments = rand.Next(2, 9);
                }

                // 50% chance to change the tunnel thickness
                if (rand.Next(0, 2) == 0)
                {
                    // Grow or shrink the thickness by one block
                    thickness += rand.Next(0, 2) == 0 ? -1 : 1;

                    // Clamp thickness between minThickness (1) and maxThickness (10)
                    thickness = Math.Clamp(thickness, minThickness, maxThickness);
                }
            }
        }


        /// <summary>
        /// Steps along the straight line from (x0, y0) to (x1, y1), one cell per unit of the longer
        /// axis, and carves a vertical span at each rounded point. Both endpoints are included, so
        /// the shared point of two neighbouring segments is carved twice.
        /// </summary>
        private void CarveTunnelSegment(int x0, int y0, int x1, int y1, int thickness, GameWorld world)
        {
            int dx = x1 - x0;
            int dy = y1 - y0;
            // For a move from (100, 200) to (102, 201), dx = 2 and dy = 1 give 2 steps: t = 0,
            // 0.5, 1 carves at (100,200), (101,201) (200.5 rounds to even) and (102,201).
            int steps = Math.Max(Math.Abs(dx), Math.Abs(dy));

            // Without this case, t = i / steps would divide by zero when the truncated end point
            // equals the start.
            if (steps == 0)
            {
                CarveTunnelColumn(x0, y0, thickness, world);
                return;
            }

            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                int currentX = (int)MathF.Round(x0 + (dx * t));
                int currentY = (int)MathF.Round(y0 + (dy * t));

                if (!IsInCaveBounds(currentX, currentY, thickness))
                    break;

                // Stops carving only this segment; the caller's next segment runs its own checks.
                if (IsInAirOrLava(currentX, currentY, thickness))
                    return;

                CarveTunnelColumn(currentX, currentY, thickness, world);
            }
        }

        /// <summary>
        /// Clears a vertical span of 2 * (thickness / 2) + 1 rows, always odd: thickness 1 clears 1
        /// row, 2 or 3 clear 3, and 10 clears 11.
        /// </summary>
        private void CarveTunnelColumn(int x, int y, int thickness, GameWorld world)
        {
            int halfThickness = Math.Max(0, thickness / 2);
            for (int dy = -halfThickness; dy <= halfThickness; dy++)
            {
                int currentY = y + dy;
                if (currentY >= 0 && currentY < _worldHeight && x >= 0 && x < _worldWidth)
                {
                    // Only the front layer is cleared. The back layer keeps its stone, and the
                    // cave spawner passes look for exactly this front-air, back-solid pattern.
                    world.SetBlock(BlockLayer.Front, x, currentY, BlockType.Air);
                }
            }
        }

        /// <summary>
        /// Keeps the tunnel centre 10 columns from each side and its whole vertical span 10 rows
        /// from the top and bottom.
        /// </summary>
        private bool IsInCaveBounds(int x, int y, int thickness)
        {
            int halfThickness = Math.Max(0, thickness / 2);

            if (x < 10 || x >= _worldWidth - 10)
                return false;
            // Measured with the carved half-span, so thicker tunnels are pushed further from the
            // top and bottom.
            if (y - halfThickness < 10 || y + halfThickness >= _worldHeight - 10)
                return false;

            return true;
        }

        /// <summary>
        /// Checks every row of the span that CarveTunnelColumn would clear against the stored
        /// surface row (above it is sky) and lava top (at or below it is lava). It never reads the
        /// world, so blocks carved by caves or lakes do not count. Callers must pass an x inside
        /// the world.
        /// </summary>
        private bool IsInAirOrLava(int x, int y, int thickness)
        {
            int halfThickness = Math.Max(0, thickness / 2);
            int surfaceHeight = GetSurfaceHeight(x);
            // The map value is the lava top as generated, which includes the smoothing done when
            // the map was built.
            int lavaTop = _lavaTopMap[x];

            for (int dy = -halfThickness; dy <= halfThickness; dy++)
            {
                int currentY = y + dy;

                // Everything above the surface is sky
                if (currentY < surfaceHeight)
                {
                    return true;
                }

                // Everything at or below the lava top is lava
                if (currentY >= lavaTop)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills every cell of one chunk from the precomputed maps. The same block goes into both
        /// layers, and any non-air block is flagged as a natural wall, including snow and lava. The
        /// chunk's world coordinates must lie inside the map width, because the column maps are
        /// indexed without bounds checks.
        /// </summary>
        public void GenerateChunk(Chunk chunk)
        {
            // Unique seed per chunk for some per-chunk random events
            Random chunkRandom = new Random(_seed + (chunk.ChunkX * 1000) + chunk.ChunkY);

            for (int x = 0; x < Chunk.Size; x++)
            {
                int worldX = chunk.WorldX + x;
                // Looked up once per column and reused for every row of that column.
                int surfaceY = GetSurfaceHeight(worldX);

                for (int y = 0; y < Chunk.Size; y++)
                {
                    int worldY = chunk.WorldY + y;

                    BlockType block = GenerateBlock(worldX, worldY, surfaceY, chunkRandom);
                    bool naturalWall = block != BlockType.Air;

                    chunk.SetBlock(BlockLayer.Back, x, y, block);
                    chunk.SetBlock(BlockLayer.Front, x, y, block);
                    chunk.SetNaturalWall(x, y, naturalWall);
                }
            }

            // Called only after every cell has been written.
            chunk.Load();
        }

        /// <summary>
        /// Picks lake sites in three steps. It finds surface columns sitting more than one block
        /// below the average of their neighbours, keeps the deepest of them while spacing them
        /// apart, and tries a random lake at each. If no lake fits anywhere, it tries a small lake
        /// at the flattest terrain instead. All random sizes come from one Random, so they are
        /// drawn in anchor order.
        /// </summary>
        public void GenerateLakes(GameWorld world)
        {
            Random lakeRandom = new Random(_seed + 8888);
            int lakeSearchRadius = 15; // Local terrain window width (30 total)

            // Each entry pairs a column with how many rows its surface lies below the local
            // average.
            var troughIndices = new List<(int x, float localDeviation)>();

            // 1. Pre-pass: calculate local deviation and cache troughs
            for (int x = 20; x < _worldWidth - 20; x++)
            {
                // The map value is the surface as generated, not as later passes left it.
                int surfaceY = _surfaceHeightMap[x];

                // Skip columns whose surface is open air or water
                var front = world.GetBlock(BlockLayer.Front, x, surfaceY);
                // A surface cell that is already air or water, for example one opened by a cave or
                // an earlier lake, is never a lake site.
                if (front == BlockType.Air || front == BlockType.Water) continue;

                float localAvg = 0;
                int count = 0;
                for (int i = -lakeSearchRadius; i <= lakeSearchRadius; i++)
                {
                    int checkX = x + i;
                    if (checkX >= 0 && checkX < _worldWidth)
                    {
                        localAvg += _surfaceHeightMap[checkX];
                        count++;
                    }
                }
                // count is never 0 because the window always includes x itself. Near the edges
                // fewer than 31 columns are averaged.
                localAvg /= count;

                // Positive means the column's surface is lower than its neighbours', because
                // larger Y is deeper. A surface at 160 against an average of 157.4 gives 2.6 and
                // qualifies.
                float deviation = surfaceY - localAvg;

                if (deviation > 1.0f)
                {
                    troughIndices.Add((x, deviation));
                }
            }

            // Sort troughs by deviation descending (deepest local troughs first)
            troughIndices.Sort((a, b) => b.localDeviation.CompareTo(a.localDeviation));

            // One lake is wanted per 300 columns, with at least one: 4000 columns give 13.
            int lakesToTry = Math.Max(1, _worldWidth / 300);
            var placedAnchorPoints = new List<int>();

            // Candidates are visited deepest first, so each accepted anchor beats every later
            // candidate within 40 columns.
            foreach (var candidate in troughIndices)
            {
                int tx = candidate.x;
                if (placedAnchorPoints.Count >= lakesToTry)
                    break;

                // Enforce minimum separation of >= 40 blocks
                bool isTooClose = false;
                foreach (int anchor in placedAnchorPoints)
                {
                    if (Math.Abs(tx - anchor) < 40)
                    {
                        isTooClose = true;
                        break;
                    }
                }

                if (!isTooClose)
                {
                    placedAnchorPoints.Add(tx);
                }
            }

            // 3. Try placement, pre-screening structural safety with fallbacks
            int lakesCarved = 0;

            // An anchor whose lake is rejected is not replaced by the next candidate, so fewer
            // lakes than lakesToTry may be carved.
            foreach (int anchorX in placedAnchorPoints)
            {
                // Prefer wide/deep lakes (halfWidth 7 to 17, maxDepth 5 to 10)
                if (TryPlaceLake(world, anchorX, lakeRandom.Next(7, 18), lakeRandom.Next(5, 11)))
                {
                    lakesCarved++;
                }
            }

            // 4. Ultimate Backup: If zero lakes were carved across the map, fall back to the flattest, most stable terrain
            if (lakesCarved == 0)
            {
                // Used as the half-width of the 21-column flatness window and, with 20 more, as
                // the edge margin.
                int minSeparation = 10;
                var flatnessIndices = new List<(int x, float localVariance)>();

                // Scans columns 30 through width - 31, so every window lies inside the world.
                for (int x = minSeparation + 20; x < _worldWidth - minSeparation - 20; x++)
                {
                    var front = world.GetBlock(BlockLayer.Front, x, _surfaceHeightMap[x]);
                    if (front == BlockType.Air || front == BlockType.Water) continue;

                    float avg = 0;
                    int count = 0;
                    for (int i = -minSeparation; i <= minSeparation; i++)
                    {
                        int checkX = x + i;
                        if (checkX >= 0 && checkX < _worldWidth)
                        {
                            avg += _surfaceHeightMap[checkX];
                            count++;
                        }
                    }
                    avg /= count;

                    // Mean squared distance from the window average: 0 for flat ground, larger for
                    // rough ground.
                    float variance = 0;
                    for (int i = -minSeparation; i <= minSeparation; i++)
                    {
                        int checkX = x + i;
                        if (checkX >= 0 && checkX < _worldWidth)
                        {
                            float diff = _surfaceHeightMap[checkX] - avg;
                            variance += diff * diff;
                        }
                    }
                    variance /= count;
                    flatnessIndices.Add((x, variance));
                }

                // Flattest first; the loop below stops at the first lake that passes the checks.
                // If none passes, the world gets no lake.
                flatnessIndices.Sort((a, b) => a.localVariance.CompareTo(b.localVariance));

                foreach (var candidate in flatnessIndices)
                {
                    int flatX = candidate.x;
                    // Backup mode uses a minimal, safe lake (halfWidth 6, maxDepth 3)
                    if (TryPlaceLake(world, flatX, 6, 3))
                    {
                        break; // Single backup lake placed successfully
                    }
                }
            }
        }

        /// <summary>
        /// Carves an elliptical lake basin centred on centerX and returns whether it did. All
        /// safety checks run before any write, so a rejected site leaves the world untouched. The
        /// water line is maxBoundaryY, and every column's depth follows maxDepth * sqrt(1 -
        /// dx²/halfWidth²). halfWidth must be positive, because it is used as a divisor, and
        /// centerX must lie inside the world.
        /// </summary>
        private bool TryPlaceLake(GameWorld world, int centerX, int halfWidth, int maxDepth)
        {
            int xStart = Math.Max(0, centerX - halfWidth);
            int xEnd = Math.Min(_worldWidth - 1, centerX + halfWidth);

            // The larger row of the two rim columns is the lower rim, so water filled to this row
            // cannot spill over the higher side.
            int maxBoundaryY = Math.Max(_surfaceHeightMap[xStart], _surfaceHeightMap[xEnd]);

            // 1. Pre-scan to validate structural safety
            for (int dx = -halfWidth; dx <= halfWidth; dx++)
            {
                int currentX = centerX + dx;
                if (currentX < 0 || currentX >= _worldWidth) continue;

                int columnSurfaceY = _surfaceHeightMap[currentX];
                double normalizedDistance = (double)(dx * dx) / (halfWidth * halfWidth);
                // With halfWidth 10 and maxDepth 6: dx = 0 gives 6, dx = 5 gives 6 * √0.75 ≈ 5.2,
                // which truncates to 5, and dx = 10 gives 0.
                int columnDepth = (int)(maxDepth * Math.Sqrt(Math.Max(0.0, 1.0 - normalizedDistance)));
                // Depth is measured down from whichever is lower, the column's own surface or the
                // water line, so bottoms in dips sit deeper than in raised columns.
                int columnLakeBottom = Math.Max(columnSurfaceY, maxBoundaryY) + columnDepth;

                // Check structural overhang below the carved water
                for (int scanY = columnLakeBottom + 1; scanY <= Math.Min(columnLakeBottom + 4, _worldHeight - 1); scanY++)
                {
                    // Any air in the 4 rows under a column's planned bottom rejects the whole
                    // lake, because water there would sit over an open pocket.
                    BlockType blockBelow = world.GetBlock(BlockLayer.Front, currentX, scanY);
                    if (blockBelow == BlockType.Air)
                    {
                        return false; // Reject this trough location if a shallow overhang is exposed
                    }
                }
            }

            // Check for sheer cliff walls on left and right outside edges
            int leftOutsideX = centerX - halfWidth - 1;
            // The column just outside each edge must be solid from the water line down maxDepth +
            // 3 rows; air there means an open cliff or cave beside the basin.
            if (leftOutsideX >= 0)
            {
                for (int scanY = maxBoundaryY; scanY <= maxBoundaryY + maxDepth + 3 && scanY < _worldHeight; scanY++)
                {
                    if (world.GetBlock(BlockLayer.Front, leftOutsideX, scanY) == BlockType.Air)
                    {
                        return false; // Overhang/sheer cliff on left outside edge
                    }
                }
            }

            int rightOutsideX = centerX + halfWidth + 1;
            if (rightOutsideX < _worldWidth)
            {
                for (int scanY = maxBoundaryY; scanY <= maxBoundaryY + maxDepth + 3 && scanY < _worldHeight; scanY++)
                {
                    if (world.GetBlock(BlockLayer.Front, rightOutsideX, scanY) == BlockType.Air)
                    {
                        return false; // Overhang/sheer cliff on right outside edge
                    }
                }
            }

            // Permit ice in frigid temperature zones (surface height <= 81)
            bool isFrigidLake = _surfaceHeightMap[centerX] <= WorldTemperature.ColdMaxY;

            // 2. Carve water across the safe trough
            for (int dx = -halfWidth; dx <= halfWidth; dx++)
            {
                int currentX = centerX + dx;
                if (currentX < 0 || currentX >= _worldWidth) continue;

                int columnSurfaceY = _surfaceHeightMap[currentX];
                double normalizedDistance = (double)(dx * dx) / (halfWidth * halfWidth);
                double yFactor = Math.Sqrt(Math.Max(0.0, 1.0 - normalizedDistance));
                int columnDepth = (int)(maxDepth * yFactor);
                int columnLakeBottom = Math.Max(columnSurfaceY, maxBoundaryY) + columnDepth;

                // Starting at the higher of the column surface and the water line clears any hill
                // inside the basin. Rows between the water line and a deeper column surface are
                // cleared again and then filled below.
                for (int carvedY = Math.Min(columnSurfaceY, maxBoundaryY); carvedY <= columnLakeBottom; carvedY++)
                {
                    if (carvedY >= 0 && carvedY < _worldHeight)
                    {
                        world.SetBlock(BlockLayer.Front, currentX, carvedY, BlockType.Air);
                        world.SetBlock(BlockLayer.Back, currentX, carvedY, BlockType.Air);
                        world.SetNaturalWall(currentX, carvedY, false);
                    }
                }

                // Dynamically fill any pockets that peek below columnLakeBottom with up to 5 Cobblestone blocks
                for (int fillY = columnLakeBottom + 1; fillY <= Math.Min(columnLakeBottom + 5, _worldHeight - 1); fillY++)
                {
                    BlockType currentBlock = world.GetBlock(BlockLayer.Front, currentX, fillY);
                    if (currentBlock != BlockType.Air) break;

                    world.SetBlock(BlockLayer.Front, currentX, fillY, BlockType.Cobblestone);
                    world.SetBlock(BlockLayer.Back, currentX, fillY, BlockType.Cobblestone);
                    world.SetNaturalWall(currentX, fillY, true);
                }

                // Water fills from the common water line down to each column's own bottom, giving
                // a flat top. It is flagged as a natural wall, unlike the air cleared above it.
                for (int waterY = maxBoundaryY; waterY <= columnLakeBottom; waterY++)
                {
                    if (waterY >= 0 && waterY < _worldHeight)
                    {
                        world.SetBlock(BlockLayer.Front, currentX, waterY, BlockType.Water);
                        world.SetBlock(BlockLayer.Back, currentX, waterY, BlockType.Water);
                        world.SetNaturalWall(currentX, waterY, true);
                    }
                }
            }

            // 3. Create dry banks (up to 3 blocks wide) on left and right sides
            for (int side = -1; side <= 1; side += 2)
            {
                for (int step = 1; step <= 3; step++)
                {
                    int bankX = centerX + side * (halfWidth + step);
                    if (bankX < 0 || bankX >= _worldWidth) continue;

                    // The bank sand surface rises one block per step above the water line
                    int bankSurfaceY = maxBoundaryY - step;
                    // Uses the unchanged surface map, so the bank ignores any blocks this lake has
                    // just changed.
                    int currentBankSurface = _surfaceHeightMap[bankX];

                    // Carve upwards if the terrain is higher
                    if (currentBankSurface < bankSurfaceY)
                    {
                        // Banks are only ever cut down: columns already lower than the bank line
                        // get no sand and no fill. For example, with water at row 150, step 2 sets
                        // sand at row 148 and clears the rows above it.
                        for (int carveY = currentBankSurface; carveY < bankSurfaceY; carveY++)
                        {
                            if (carveY >= 0 && carveY < _worldHeight)
                            {
                                world.SetBlock(BlockLayer.Front, bankX, carveY, BlockType.Air);
                                world.SetBlock(BlockLayer.Back, bankX, carveY, BlockType.Air);
                                world.SetNaturalWall(bankX, carveY, false);
                            }
                        }

                        // Set sand surface
                        if (bankSurfaceY >= 0 && bankSurfaceY < _worldHeight)
                        {
                            world.SetBlock(BlockLayer.Front, bankX, bankSurfaceY, BlockType.Sand);
                            world.SetBlock(BlockLayer.Back, bankX, bankSurfaceY, BlockType.Sand);
                            world.SetNaturalWall(bankX, bankSurfaceY, true);
                        }
                    }
                }
            }

            // 4. Cap frigid water with a layer of ice
            if (isFrigidLake)
            {
                if (maxBoundaryY >= 0 && maxBoundaryY < _worldHeight)
                {
                    for (int dx = -halfWidth; dx <= halfWidth; dx++)
                    {
                        int currentX = centerX + dx;
                        // Only columns whose original surface is at or below the water line get
                        // ice, and only in the front layer, so the back layer under the ice stays
                        // water.
                        if (currentX >= 0 && currentX < _worldWidth && _surfaceHeightMap[currentX] >= maxBoundaryY)
                        {
                            world.SetBlock(BlockLayer.Front, currentX, maxBoundaryY, BlockType.Ice);
                        }
                    }
                }
            }

            // Reaching here means the lake was carved; callers count it.
            return true;
        }

        /// <summary>
        /// Walks the surface once and asks the tree manager whether each randomly chosen spot can
        /// take a tree. One NextDouble is drawn for every column, but the tree type is drawn only
        /// for columns that pass every check, so changing a check changes the types of later trees.
        /// </summary>
        public void PlantTreesSurface(GameWorld world, TreeManager treeManager)
        {
            if (treeManager == null)
                return;

            Random treeRandom = new Random(_seed + 9000);

            for (int x = 2; x < _worldWidth - 2; x++)
            {
                // Keeps a column when the roll is at most 0.09, so about 9% of columns get a try.
                if (treeRandom.NextDouble() > 0.09)
                    continue; // Skip if not selected for planting (~9% of surface positions)

                int surfaceY = _surfaceHeightMap[x];
                TemperatureZone surfaceTemp = WorldTemperature.GetZone(surfaceY);
                int zoneSnowDepth = WorldTemperature.GetSnowDepth(surfaceTemp);

                // Avoid planting trees directly on submerged water surfaces or exposed ice ponds
                BlockType surfaceBlock = world.GetBlock(BlockLayer.Front, x, surfaceY);
                if (surfaceBlock == BlockType.Water || surfaceBlock == BlockType.Ice)
                    continue;

                // The tree base goes on the first row above the snow cover, matching
                // GenerateBlock, which puts snowDepth rows of snow directly above the surface.
                int treeY = surfaceY - zoneSnowDepth - 1;
                if (treeY < 2 || surfaceY >= _worldHeight - 4)
                    continue;

                // Casts an integer from 0 to 12 to TreeType.
                TreeType selectedType = (TreeType)treeRandom.Next(0, 13);
                TreeInstance candidate = new TreeInstance { X = x, Y = treeY, Type = selectedType };

                if (treeManager.CanPlant(x, treeY, selectedType, world))
                {
                    treeManager.PlantTree(candidate, world);
                }
            }
        }

        /// <summary>
        /// Walks the surface left to right in random steps and marks one back-layer cell above the
        /// terrain at each stop. The front layer is left alone.
        /// </summary>
        public void GenerateSpawners(GameWorld world)
        {
            Random spawnerRandom = new Random(_seed + 77777);

            // The first step happens before any placement, so the first spawner lands at column 60
            // or later.
            int currentX = 20;
            while (currentX < _worldWidth - 20)
            {
                // Space them anywhere between 40 and 120 blocks apart horizontally
                int jump = 40 + spawnerRandom.Next(0, 81);
                currentX += jump;

                if (currentX >= _worldWidth - 20) break;

                int surfaceY = _surfaceHeightMap[currentX];

                // Only spawn if the surface height is between 2 and _worldHeight - 4
                if (surfaceY >= 2 && surfaceY <= _worldHeight - 4)
                {
                    // Place spawner directly on the surface (1 block above terrain)
                    int spawnerY = surfaceY - 1;

                    // Only the back layer is set, so the front block, sky or snow, is kept.
                    world.SetBlock(BlockLayer.Back, currentX, spawnerY, BlockType.SpawnerFoodAnimals);
                    world.SetNaturalWall(currentX, spawnerY, true);
                }
            }
        }

        /// <summary>
        /// Walks columns in random steps. At each stop it lists the cells below the surface that
        /// are cave floors (front air, a solid block underneath, a non-air back layer) and marks
        /// one of them at random. Cells of this kind come from tunnels carved in the front layer
        /// only, so columns with no caves get no spawner and use no extra random draw.
        /// </summary>
        public void GenerateCaveSpawners(GameWorld world)
        {
            Random spawnerRandom = new Random(_seed + 44444);

            int currentX = 10;
            while (currentX < _worldWidth - 10)
            {
                // Space them anywhere between 20 and 60 blocks apart horizontally
                int jump = 20 + spawnerRandom.Next(0, 41);
                currentX += jump;

                if (currentX >= _worldWidth - 10) break;

                int surfaceY = _surfaceHeightMap[currentX];

                List<int> stoneSpawners = new List<int>();
                // Starts 4 rows under the surface and stops 5 rows above the bottom, so y + 1 is
                // always inside the world.
                for (int y = surfaceY + 4; y < _worldHeight - 5; y++)
                {
                    BlockType front = world.GetBlock(BlockLayer.Front, currentX, y);
                    BlockType below = world.GetBlock(BlockLayer.Front, currentX, y + 1);
                    BlockType backBlock = world.GetBlock(BlockLayer.Back, currentX, y);

                    if (front == BlockType.Air &&
                        BlockProperties.IsSolid(below) &&
                        backBlock != BlockType.Air)
                    {
                        stoneSpawners.Add(y);
                    }
                }

                if (stoneSpawners.Count > 0)
                {
                    // Each floor cell in the column is equally likely.
                    int chosenY = stoneSpawners[spawnerRandom.Next(stoneSpawners.Count)];
                    world.SetBlock(BlockLayer.Back, currentX, chosenY, BlockType.SpawnerBoarMob);
                    world.SetNaturalWall(currentX, chosenY, true);
                }
            }
        }

        /// <summary>
        /// Like GenerateCaveSpawners but with closer spacing and no floor requirement, and the
        /// spawner kind depends on how deep the chosen cell sits between the scan start and end.
        /// </summary>
        public void GenerateDeepCaveSpawners(GameWorld world)
        {
            Random spawnerRandom = new Random(_seed + 55555);

            int scanEndY = _worldHeight - 5; // 5 blocks above the bottom of the world

            int currentX = 10;
            while (currentX < _worldWidth - 10)
            {
                // Space them anywhere between 12 and 36 blocks apart horizontally
                int jump = 12 + spawnerRandom.Next(0, 25);
                currentX += jump;

                if (currentX >= _worldWidth - 10) break;

                int surfaceY = _surfaceHeightMap[currentX];
                int scanStartY = surfaceY + 4; // 4 blocks below the surface

                // Skipping the column here also keeps the depth fraction below from dividing by
                // zero.
                if (scanEndY <= scanStartY) continue;

                List<int> stoneSpawners = new List<int>();
                for (int y = scanStartY; y < scanEndY; y++)
                {
                    BlockType front = world.GetBlock(BlockLayer.Front, currentX, y);
                    BlockType backBlock = world.GetBlock(BlockLayer.Back, currentX, y);

                    if (front == BlockType.Air && backBlock != BlockType.Air)
                    {
                        stoneSpawners.Add(y);
                    }
                }

                if (stoneSpawners.Count > 0)
                {
                    int chosenY = stoneSpawners[spawnerRandom.Next(stoneSpawners.Count)];

                    // The fraction is in [0, 1) because chosenY < scanEndY. With scanStart 150 and
                    // scanEnd 507, row 300 gives 150 / 357 ≈ 0.42.
                    float depthNormal = (float)(chosenY - scanStartY) / (scanEndY - scanStartY);

                    BlockType chosenBlock;
                    // Each quarter of the scanned depth maps to one spawner kind; 0.42 falls in
                    // the second quarter and gives SpawnerSkeleton1.
                    if (depthNormal < 0.25f)
                    {
                        chosenBlock = BlockType.SpawnerFlyingMob1;
                    }
                    else if (depthNormal < 0.50f)
                    {
                        chosenBlock = BlockType.SpawnerSkeleton1;
                    }
                    else if (depthNormal < 0.75f)
                    {
                        chosenBlock = BlockType.SpawnerFlyingMob2;
                    }
                    else
                    {
                        chosenBlock = BlockType.SpawnerSkeleton2;
                    }

                    world.SetBlock(BlockLayer.Back, currentX, chosenY, chosenBlock);
                    world.SetNaturalWall(currentX, chosenY, true);
                }
            }
        }

        // Surface height from the precomputed height map
        private int GetSurfaceHeight(int worldX)
        {
            // No bounds check: worldX must be in 0..worldWidth-1, or the array access throws.
            return _surfaceHeightMap[worldX];
        }

        // Dirt layer with variation
        private int GetTopLayerThickness(int worldX)
        {
            // Same bounds requirement as GetSurfaceHeight.
            return _topLayerThicknessMap[worldX];
        }

        /// <summary>
        /// Counts lava rows from the lava top to the bottom, never fewer than 3. For example 512
        /// rows with the lava top at 490 gives 22.
        /// </summary>
        private int GetLavaThickness(int worldX)
        {
            int lavaTop = _lavaTopMap[worldX];
            int lavaStart = _worldHeight - lavaTop;
            return Math.Max(3, lavaStart);
        }

        /// <summary>
        /// Decides one cell from the column maps alone. The checks run in order: sky or snow, the
        /// dirt band, the bottom rows, lava, then strata. Dirt is tested before lava, so dirt would
        /// win if the two overlapped.
        /// </summary>
        private BlockType GenerateBlock(int worldX, int worldY, int surfaceY, Random random)
        {
            // Sky above surface
            if (worldY < surfaceY)
            {
                // The snow band covers the snowDepth rows directly above the surface; a depth of 0
                // means open sky down to the surface.
                int snowDepth = WorldTemperature.GetSnowDepth(WorldTemperature.GetZone(surfaceY));
                if (snowDepth > 0 && worldY >= surfaceY - snowDepth)
                    return BlockType.Snow;
                return BlockType.Air;
            }

            int topLayerThickness = GetTopLayerThickness(worldX);
            int lavaStart = _lavaTopMap[worldX];

            // Surface layer
            if (worldY == surfaceY)
            {
                // The surface row is the first of the topLayerThickness dirt rows, so stone begins
                // at surfaceY + topLayerThickness.
                return BlockType.Dirt;
            }

            // Dirt layer (thickness varies)
            if (worldY < surfaceY + topLayerThickness)
            {
                return BlockType.Dirt;
            }

            // bottom panel layer block generation
            if (worldY >= _worldHeight - 3)
            {
                // The last 3 rows are always lava, matching the clamp in BuildLavaTopMap, which
                // keeps the lava top at or above worldHeight - 3.
                return BlockType.Lava;
            }

            // Everything from the lava top downwards is lava
            if (worldY >= lavaStart)
            {
                // Everything from the lava top to the bottom is lava.
                return BlockType.Lava;
            }

            // Rock layer (stone with ore veins)
            return GenerateRockWithOres(worldX, worldY, surfaceY, topLayerThickness, lavaStart, random);
        }

        /// <summary>
        /// Cosine-interpolated value noise in [-1, 1]. It maps the two neighbouring lattice hashes
        /// to [-1, 1] and blends them with (1 - cos(tπ)) / 2, which eases to zero slope at each
        /// lattice point.
        /// </summary>
        private double SmoothNoise(int worldX, double frequency, int seedOffset)
        {
            // Generate a coherent 1D smooth noise on lattice-free space using seed offsets
            double scaledX = worldX * frequency;
            int i0 = (int)Math.Floor(scaledX);
            double t = scaledX - i0;
            // Cosine interpolation
            double smoothT = (1.0 - Math.Cos(t * Math.PI)) * 0.5;

            double v0 = Hash01(i0, seedOffset) * 2.0 - 1.0;
            double v1 = Hash01(i0 + 1, seedOffset) * 2.0 - 1.0;

            return v0 + smoothT * (v1 - v0);
        }

        /// <summary>
        /// Returns Air for rows outside the world and Grass for any row inside it; the column is
        /// not consulted.
        /// </summary>
        private BlockType GetSurfaceBlockType(int x, int surfaceY)
        {
            if (surfaceY < 0 || surfaceY >= _worldHeight)
                return BlockType.Air;

            return BlockType.Grass;
        }

        /// <summary>
        /// Strata start directly below the dirt band and end at the lava top.
        /// </summary>
        private BlockType GenerateRockWithOres(int worldX, int worldY, int surfaceY, int topLayerThickness, int lavaStart, Random random)
        {
            return GetStrataBlock(worldX, worldY, surfaceY + topLayerThickness, lavaStart);
        }

        /// <summary>
        /// Gives each stratum its share of the stone column for this seed: its base weight times a
        /// random factor in [0.7, 1.3), divided by the sum so that all shares add up to 1.
        /// </summary>
        private float[] GenerateStrataRatios()
        {
            Random ratioRandom = new Random(_seed + 1601);
            float[] ratios = new float[StrataOrder.Length];
            float sum = 0f;

            for (int i = 0; i < StrataOrder.Length; i++)
            {
                // Apply a random variance of 30%: multiplier between 0.7f and 1.3f
                float varianceMultiplier = 0.7f + ((float)ratioRandom.NextDouble() * 0.6f);
                // For example Sandstone's 1.2 at a factor of 0.9 becomes 1.08 before
                // normalisation.
                float weight = StrataRarityWeights[i] * varianceMultiplier;
                ratios[i] = weight;
                sum += weight;
            }

            if (sum <= 0.0001f)
            {
                sum = 1.0f;
            }

            for (int i = 0; i < ratios.Length; i++)
            {
                ratios[i] /= sum;
            }

            return ratios;
        }

        /// <summary>
        /// Builds the lava top for each column as worldHeight minus a noise-driven lava thickness.
        /// The thickness is a base of 6..14 rows, plus spikes in rare high-noise stretches, scaled
        /// up and given extra peaks or dips where a very slow noise exceeds 0.5, plus a ±3 wobble.
        /// The result is clamped and then smoothed.
        /// </summary>
        private int[] BuildLavaTopMap()
        {
            int[] result = new int[_worldWidth];

            for (int x = 0; x < _worldWidth; x++)
            {
                // Blend low frequency noise with a medium frequency wave to create more natural rolling terrain undulations
                float lowFreq = Noise1D(x, 0.010, 9000);
                float midFreq = Noise1D(x, 0.003, 9010);

                // Base layer thickness is 6, and can vary by adding up to 8 blocks
                int baseThickness = 6 + (int)MathF.Round(lowFreq * 8f);

                // Pinnacle variation: spikes (0.93 to 1.0 range)
                float highFreq = Noise1D(x, 0.0020, 9100);
                // Spikes only where the noise exceeds 0.93, growing linearly to +40 at 1.0; for
                // example 0.965 gives (0.035 / 0.07) * 40 = 20.
                int cragBonus = 0;
                if (highFreq > 0.93f)
                {
                    cragBonus = (int)MathF.Round((highFreq - 0.93f) / 0.07f * 40f);
                }

                // More frequent mountainous spikes
                if (Noise1D(x, 0.0007, 9050) > 0.5f)
                {
                    // increase base thickness by 80% (e.g. 6 to 11, 8 to 15, 10 to 18, 12 to 22, etc.)
                    baseThickness = (int)MathF.Round(baseThickness * 1.80f);

                    // add in some extra greater depth the higher the surface peaks are
                    float peakVariation = Noise1D(x, 0.0015, 9060);
                    if (peakVariation > 0.95f)
                    {
                        float extraNormal = (peakVariation - 0.95f) / 0.05f;
                        // Where the noise exceeds 0.95 in the mountain stretch, up to 42 extra
                        // rows of lava are added.
                        cragBonus += (int)MathF.Round(extraNormal * 42f);
                    }
                    else if (peakVariation < 0.05f)
                    {
                        // Add distinct depressions on flatter, thinner layers
                        float thinNormal = (0.05f - peakVariation) / 0.05f;
                        // Where it is below 0.05, up to 24 rows are removed, which can make the
                        // total thickness zero or negative before the clamp.
                        cragBonus -= (int)MathF.Round(thinNormal * 24f);
                    }
                }

                // Total layer thickness in this column
                int resultValue = baseThickness + cragBonus + (int)MathF.Round((midFreq * 2.0f - 1.0f) * 3.0f);

                // Convert thickness back to top Y coordinate, clamped between 0 and 3 blocks from the bottom
                int top = _worldHeight - resultValue;
                // Example: base 10, spike 20 and a neutral wobble give 30 rows, so the top is 512
                // - 30 = 482. Negative thicknesses push the top below the world and clamp to
                // worldHeight - 3, which leaves at least 3 lava rows.
                result[x] = Math.Clamp(top, 0, _worldHeight - 3);
            }

            // Smooth LavaTopMap with a 9-column average filter to soften sharp spikes into natural mountains
            int[] smoothed = new int[_worldWidth];
            // Near the edges the average uses fewer columns, because the window is cut off rather
            // than padded.
            int smoothingRadius = 4;
            for (int x = 0; x < _worldWidth; x++)
            {
                int sum = 0;
                int count = 0;
                for (int dx = -smoothingRadius; dx <= smoothingRadius; dx++)
                {
                    int checkX = x + dx;
                    if (checkX >= 0 && checkX < _worldWidth)
                    {
                        sum += result[checkX];
                        count++;
                    }
                }
                // count is at least 1, since the window always contains x. The rounded average
                // stays within the clamp range of the raw values.
                smoothed[x] = count > 0 ? (int)MathF.Round((float)sum / count) : result[x];
            }

            return smoothed;
        }

        /// <summary>
        /// Builds the surface row for each column as _baseSurfaceY plus noise elevation. Because Y
        /// grows downward, positive elevation lowers the ground and negative elevation raises it.
        /// </summary>
        private int[] BuildSurfaceHeightMap()
        {
            int[] result = new int[_worldWidth];

            for (int x = 0; x < _worldWidth; x++)
            {
                // Blend low frequency noise with medium and high frequency waves to generate rich, natural terrain
                float lowFreq = Noise1D(x, 0.002, 7000);
                // The three octaves together span -39..+39 rows: 22 from low, 12 from mid and 5
                // from high.
                float midFreq = Noise1D(x, 0.008, 7010);
                float highFreq = Noise1D(x, 0.020, 7020);

                // Base elevation +/- 22 blocks
                float elevation = (lowFreq * 2.0f - 1.0f) * 22.0f + (midFreq * 2.0f - 1.0f) * 12.0f + (highFreq * 2.0f - 1.0f) * 5.0f;

                // More frequent mountainous spikes
                if (Noise1D(x, 0.0007, 7040) > 0.5f)
                {
                    // scale elevation variation by 2.34x
                    elevation *= 2.34f;

                    // Inside the mountain stretch, elevation is first scaled by 2.34, to about ±91
                    // rows, and then pushed further by this noise at its extremes.
                    float extraPeak = Noise1D(x, 0.0012, 7030);
                    if (extraPeak > 0.95f)
                    {
                        float extraNormal = (extraPeak - 0.95f) / 0.05f;
                        // Above 0.95 this adds up to 72 rows, moving the surface down.
                        elevation += extraNormal * 72f;
                    }
                    else if (extraPeak < 0.05f)
                    {
                        // Raise some areas to break up the extremes
                        float thinNormal = (0.05f - extraPeak) / 0.05f;
                        // Below 0.05 this subtracts up to 62.4 rows, moving the surface up.
                        elevation -= thinNormal * 62.4f;
                    }
                }

                int height = _baseSurfaceY + (int)MathF.Round(elevation);
                // The clamp keeps the surface at row 16 or below and at least 10 rows above the
                // magma line, for example 16..425 in a 512-row world.
                result[x] = Math.Clamp(height, 16, _magmaLayerStart - 10);
            }

            // Smooth SurfaceHeightMap with a 7-column average filter to soften spikes into natural mountains
            int[] smoothed = new int[_worldWidth];
            int smoothingRadius = 3;
            for (int x = 0; x < _worldWidth; x++)
            {
                int sum = 0;
                int count = 0;
                for (int dx = -smoothingRadius; dx <= smoothingRadius; dx++)
                {
                    int checkX = x + dx;
                    if (checkX >= 0 && checkX < _worldWidth)
                    {
                        sum += result[checkX];
                        count++;
                    }
                }
                // As with the lava map, the average of clamped values stays inside the clamp.
                smoothed[x] = count > 0 ? (int)MathF.Round((float)sum / count) : result[x];
            }

            return smoothed;
        }

        /// <summary>
        /// Dirt depth per column: two noise octaves blended 70/30 into [0, 1] and mapped onto 2..6
        /// rows.
        /// </summary>
        private int[] BuildTopLayerThicknessMap()
        {
            int[] result = new int[_worldWidth];

            for (int x = 0; x < _worldWidth; x++)
            {
                float lowFreq = Noise1D(x, 0.010, 7400);
                float midFreq = Noise1D(x, 0.030, 7410);
                float blended = lowFreq * 0.7f + midFreq * 0.3f;
                // A blend of 0.6 gives 2 + round(2.4) = 4 rows.
                int thickness = 2 + (int)MathF.Round(blended * 4.0f);
                result[x] = Math.Clamp(thickness, 2, 6);
            }

            return result;
        }

        /// <summary>
        /// Picks the stratum at one row by counting up from the lava top: rows just above the lava
        /// get the last entry of StrataOrder (Magma) and the first stone rows get Sandstone, the
        /// first entry.
        /// </summary>
        private BlockType GetStrataBlock(int worldX, int worldY, int stoneStart, int lavaStart)
        {
            int totalDepth = lavaStart - stoneStart;
            if (totalDepth <= 0)
                return BlockType.Basalt;

            int relativeDepth = worldY - stoneStart;
            // Distance above the lava top, counting from 0. With 100 stone rows, the first stone
            // row has invertedDepth 99 and the last one has 0.
            int invertedDepth = totalDepth - relativeDepth - 1;
            if (invertedDepth < 0)
                invertedDepth = 0;

            int[] thicknesses = _strataThicknessMap[worldX];
            int currentBottomEdge = 0;
            // Builds the thicknesses up from the bottom layer until the running edge passes
            // invertedDepth. Because every normalised column sums to totalDepth, each stone row
            // finds a layer here.
            for (int i = thicknesses.Length - 1; i >= 0; i--)
            {
                currentBottomEdge += thicknesses[i];
                if (invertedDepth < currentBottomEdge)
                    return StrataOrder[i];
            }

            // Reached only if a column's thicknesses sum to less than its depth.
            return StrataOrder[0];
        }

        /// <summary>
        /// Builds each column's strata, smooths every layer boundary across 11 neighbouring columns
        /// so strata slope gently, then rescales each column so it again fills exactly its own
        /// stone depth.
        /// </summary>
        private int[][] BuildStrataThicknessMap()
        {
            int[][] rawThicknesses = new int[_worldWidth][];
            for (int x = 0; x < _worldWidth; x++)
            {
                int stoneStart = _surfaceHeightMap[x] + _topLayerThicknessMap[x];
                int totalDepth = _lavaTopMap[x] - stoneStart;
                // Columns with no stone depth get all-zero thicknesses, and these zeros still
                // count in their neighbours' averages.
                rawThicknesses[x] = BuildColumnStrataThicknesses(x, totalDepth);
            }

            // Apply 11-column smoothing (±5 radius) to strata boundaries
            int[][] smoothedThicknesses = new int[_worldWidth][];
            int smoothingRadius = 5;

            for (int x = 0; x < _worldWidth; x++)
            {
                smoothedThicknesses[x] = new int[StrataOrder.Length];
                for (int i = 0; i < StrataOrder.Length; i++)
                {
                    int sum = 0;
                    int count = 0;
                    for (int dx = -smoothingRadius; dx <= smoothingRadius; dx++)
                    {
                        int checkX = x + dx;
                        if (checkX >= 0 && checkX < _worldWidth)
                        {
                            sum += rawThicknesses[checkX][i];
                            count++;
                        }
                    }
                    // After averaging, a column's sum no longer matches its own depth, which is
                    // why every column is rescaled below.
                    smoothedThicknesses[x][i] = count > 0 ? (int)MathF.Round((float)sum / count) : rawThicknesses[x][i];
                }
            }

            // Re-normalize each column to ensure exact stone depth is maintained
            for (int x = 0; x < _worldWidth; x++)
            {
                int stoneStart = _surfaceHeightMap[x] + _topLayerThicknessMap[x];
                int totalDepth = _lavaTopMap[x] - stoneStart;
                // Columns with no stone depth are left as smoothed; GetStrataBlock returns Basalt
                // for them anyway.
                NormalizeColumnThicknesses(smoothedThicknesses[x], totalDepth);
            }

            return smoothedThicknesses;
        }

        /// <summary>
        /// Splits one column's stone depth among the strata. Each stratum's weight is the seed
        /// ratio times a noise multiplier; the floors of the exact shares are taken, and the rows
        /// left over go to the largest fractional parts. When the column has at least one row per
        /// stratum, each stratum keeps at least one row; any surplus that creates is taken back
        /// from the deepest layers.
        /// </summary>
        private int[] BuildColumnStrataThicknesses(int worldX, int totalStoneDepth)
        {
            int[] thicknesses = new int[StrataOrder.Length];
            if (totalStoneDepth <= 0)
                return thicknesses;

            float[] columnWeights = new float[StrataOrder.Length];
            float columnWeightSum = 0f;

            // This one slow noise applies to the whole column, so the spiking rule switches on or
            // off for all layers together.
            float spikingRuleNoise = Noise1D(worldX, 0.0009, 6100);
            for (int i = 0; i < StrataOrder.Length; i++)
            {
                float noise1 = Noise1D(worldX + (i * 137), 0.0015, 6000 + (i * 17));
                float noise2 = Noise1D(worldX + (i * 331), 0.0025, 6300 + (i * 23));

                // Random multiplier from 0.5 to 1.9
                float multiplier = 0.5f + noise1 * 1.4f;

                // Apply Type B random spiking rule (0.0009 frequency)
                if (spikingRuleNoise > 0.5f)
                {
                    // Increase base weight multiplier by 68% to expand spread
                    multiplier *= 1.68f;

                    // Extra spikes where the noise is high
                    if (noise2 > 0.82f)
                    {
                        multiplier *= 1.92f;
                    }

                    // Depression pockets where the noise is low
                    if (noise2 < 0.18f)
                    {
                        multiplier *= 0.32f;
                    }
                }

                // For example, a ratio of 0.134 with multiplier 1.2 gives 0.161.
                float weight = _strataRatios[i] * multiplier;
                columnWeights[i] = weight;
                columnWeightSum += weight;
            }

            if (columnWeightSum <= 0.0001f)
            {
                columnWeightSum = 1.0f;
            }

            // With fewer than 12 stone rows, strata may get zero rows and vanish from that column.
            int minLayerThickness = totalStoneDepth >= StrataOrder.Length ? 1 : 0;
            int assigned = 0;
            float[] fractionalRemainders = new float[StrataOrder.Length];

            for (int i = 0; i < columnWeights.Length; i++)
            {
                // Exact share of the rows: for 100 rows and a normalised weight of 0.134, 13.4
                // becomes 13 rows with 0.4 left over.
                float idealThickness = (columnWeights[i] / columnWeightSum) * totalStoneDepth;
                int baseThickness = (int)MathF.Floor(idealThickness);

                if (baseThickness < minLayerThickness)
                    baseThickness = minLayerThickness;

                thicknesses[i] = baseThickness;
                fractionalRemainders[i] = idealThickness - baseThickness;
                assigned += baseThickness;
            }

            // A positive remainder comes from the floors; a negative one comes only from the
            // one-row minimum.
            int remainder = totalStoneDepth - assigned;

            if (remainder > 0)
            {
                for (int r = 0; r < remainder; r++)
                {
                    int bestIndex = 0;
                    float maxFractional = -1f;
                    for (int i = 0; i < fractionalRemainders.Length; i++)
                    {
                        if (fractionalRemainders[i] > maxFractional)
                        {
                            maxFractional = fractionalRemainders[i];
                            bestIndex = i;
                        }
                    }

                    // Zeroing the used fraction stops one layer from taking two extra rows while
                    // others with fractions are still waiting.
                    thicknesses[bestIndex]++;
                    fractionalRemainders[bestIndex] = 0f;
                }
            }
            else if (remainder < 0)
            {
                remainder = -remainder;
                for (int r = 0; r < remainder; r++)
                {
                    // Surplus rows are taken from the deepest layer that is above the minimum.
                    // Because the minimum sum never exceeds the depth, this always reaches the
                    // target exactly.
                    int reduceIndex = -1;
                    for (int i = thicknesses.Length - 1; i >= 0; i--)
                    {
                        if (thicknesses[i] > minLayerThickness)
                        {
                            reduceIndex = i;
                            break;
                        }
                    }

                    if (reduceIndex == -1)
                        break;

                    thicknesses[reduceIndex]--;
                }
            }

            return thicknesses;
        }

        /// <summary>
        /// Rescales a column of thicknesses in place so they sum exactly to totalStoneDepth, using
        /// the same floor, remainder and minimum rules as BuildColumnStrataThicknesses.
        /// </summary>
        private void NormalizeColumnThicknesses(int[] thicknesses, int totalStoneDepth)
        {
            if (totalStoneDepth <= 0)
                return;

            int minLayerThickness = totalStoneDepth >= StrataOrder.Length ? 1 : 0;
            int currentSum = 0;
            for (int i = 0; i < thicknesses.Length; i++)
            {
                currentSum += thicknesses[i];
            }

            // An all-zero column cannot be scaled, so each layer first gets an equal split. For 30
            // rows: 30 / 12 = 2 each, which sums to 24.
            if (currentSum <= 0)
            {
                int averageThickness = totalStoneDepth / thicknesses.Length;
                for (int i = 0; i < thicknesses.Length; i++)
                {
                    thicknesses[i] = Math.Max(minLayerThickness, averageThickness);
                }
                currentSum = 0;
                for (int i = 0; i < thicknesses.Length; i++)
                {
                    currentSum += thicknesses[i];
                }
            }

            // Continuing that example: scale 1.25 turns each 2 into 2.5. Every layer floors to 2
            // with 0.5 left over, and because ties go to the lowest index, the six extra rows go
            // to layers 0..5, giving 6×3 + 6×2 = 30.
            float scale = (float)totalStoneDepth / currentSum;
            int assigned = 0;
            float[] fractionalRemainders = new float[thicknesses.Length];

            for (int i = 0; i < thicknesses.Length; i++)
            {
                float scaled = thicknesses[i] * scale;
                int baseScaled = (int)MathF.Floor(scaled);
                if (baseScaled < minLayerThickness)
                    baseScaled = minLayerThickness;

                thicknesses[i] = baseScaled;
                fractionalRemainders[i] = scaled - baseScaled;
                assigned += baseScaled;
            }

            // The same rebalancing as in BuildColumnStrataThicknesses, so the column sum ends
            // equal to totalStoneDepth.
            int remainder = totalStoneDepth - assigned;
            if (remainder > 0)
            {
                for (int r = 0; r < remainder; r++)
                {
                    int bestIndex = 0;
                    float maxFractional = -1f;
                    for (int i = 0; i < fractionalRemainders.Length; i++)
                    {
                        if (fractionalRemainders[i] > maxFractional)
                        {
                            maxFractional = fractionalRemainders[i];
                            bestIndex = i;
                        }
                    }
                    thicknesses[bestIndex]++;
                    fractionalRemainders[bestIndex] = 0f;
                }
            }
            else if (remainder < 0)
            {
                remainder = -remainder;
                for (int r = 0; r < remainder; r++)
                {
                    int reduceIndex = -1;
                    for (int i = thicknesses.Length - 1; i >= 0; i--)
                    {
                        if (thicknesses[i] > minLayerThickness)
                        {
                            reduceIndex = i;
                            break;
                        }
                    }
                    if (reduceIndex == -1)
                        break;
                    thicknesses[reduceIndex]--;
                }
            }
        }

        // Procedural 1D Smooth Noise generator (returns 0.0-1.0)
        private float Noise1D(int x, double frequency, int seedOffset)
        {
            // 1D value noise in [0, 1]: it hashes the two lattice points around x * frequency and
            // blends them with smoothstep 3s² − 2s³. The result is smooth between lattice points
            // and flat at each one; lower frequencies give wider features.
            double scaledX = x * frequency;
            int x0 = (int)Math.Floor(scaledX);
            int x1 = x0 + 1;

            double sx = scaledX - x0;

            // Interpolate between deterministic noise values at grid points
            double n0 = Hash01(x0, seedOffset);
            double n1 = Hash01(x1, seedOffset);

            // Smooth interpolation fade (Smoothstep)
            double fade = sx * sx * (3.0 - 2.0 * sx);
            return (float)Lerp(n0, n1, fade);
        }

        // Procedural 2D Smooth Noise generator (returns 0.0-1.0)
        private float Noise2D(int x, int y, double frequency, int seedOffset)
        {
            // 2D version of the same value noise: four corner hashes blended with smoothstep,
            // first along x and then along y.
            double scaledX = x * frequency;
            double scaledY = y * frequency;

            int x0 = (int)Math.Floor(scaledX);
            int y0 = (int)Math.Floor(scaledY);
            int x1 = x0 + 1;
            int y1 = y0 + 1;

            double sx = scaledX - x0;
            double sy = scaledY - y0;

            // Interpolate between deterministic noise values at grid points
            double n00 = Hash01(x0, y0, seedOffset);
            double n10 = Hash01(x1, y0, seedOffset);
            double n01 = Hash01(x0, y1, seedOffset);
            double n11 = Hash01(x1, y1, seedOffset);

            // Smooth interpolation fade (Smoothstep)
            double fadeX = sx * sx * (3.0 - 2.0 * sx);
            double fadeY = sy * sy * (3.0 - 2.0 * sy);

            double n0 = Lerp(n00, n10, fadeX);
            double n1 = Lerp(n01, n11, fadeX);

            return (float)Lerp(n0, n1, fadeY);
        }

        // Deterministic hash uniform in [0, 1] for a single integer value
        private double Hash01(int x, int seedOffset)
        {
            // Mixes the lattice index with the seed and offset, so each noise call site gets its
            // own independent sequence for the same world seed.
            int n = x;
            n ^= _seed + seedOffset;
            n = (n << 13) ^ n;
            // The multiplications rely on C#'s default unchecked int wraparound. Masking the sign
            // bit and dividing by int.MaxValue gives a value in [0, 1].
            return ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483647.0;
        }

        // Deterministic hash uniform in [0, 1]
        private double Hash01(int x, int y, int seedOffset)
        {
            // The two large multipliers combine x and y into one integer before the same mixing
            // step as the 1D hash.
            int n = x * 374761393 + y * 668265263;
            n ^= _seed + seedOffset;
            n = (n << 13) ^ n;
            return ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 2147483647.0;
        }

        // Linear interpolation helper
        private double Lerp(double a, double b, double t)
        {
            // Returns a at t = 0 and b at t = 1; the noise functions pass t only in [0, 1].
            return a + (b - a) * t;
        }
    }
}
