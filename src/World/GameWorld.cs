/*
 * Stores the world as a grid of chunks keyed by chunk coordinates and turns world block
 * coordinates into a chunk plus local offset for block, natural-wall and front-damage access;
 * out-of-range or missing-chunk reads give Air, false or 0, and such writes are dropped. The
 * constructor fixes the size, using a seeded width when none is given, and builds the generator.
 * Generate must run before the other generation passes, because they write through this world into
 * existing chunks. Lanterns and ladders are kept in their own collections outside the chunks. A
 * cached surface heightmap and a set of loaded chunk positions around the player are layered on
 * top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Buildaria.Entities;
using Microsoft.Xna.Framework;
using System.Linq;

namespace Buildaria.World;

public class GameWorld
{
    /// <summary>
    /// Bounds and mode of the triangular distribution GetSeededChunkWidth samples from when no
    /// width is passed in.
    /// </summary>
    private const int MinChunksWide = 100;
    private const int MaxChunksWide = 300;
    private const int PreferredChunksWide = 200;

    public int Seed { get; }
    public int ChunksWide { get; }
    public int ChunksHigh { get; }
    /// <summary>
    /// Chunks loaded on each side of the player's chunk, so a radius of 3 covers up to a 7 by 7
    /// square (49 chunks), fewer at world edges.
    /// </summary>
    public int LoadRadius { get; set; } = 3;

    /// <summary>Width of the world in block-space (chunks * 16).</summary>
    public int WidthInBlocks => ChunksWide * Chunk.Size;

    /// <summary>Height of the world in block-space (chunks * 16).</summary>
    public int HeightInBlocks => ChunksHigh * Chunk.Size;

    /// <summary>The baseline surface Y for terrain generation. Set to 14 blocks below the 25% mark.</summary>
    public int BaseSurfaceY => (int)(HeightInBlocks * 0.25) + 14;

    /// <summary>
    /// Chunks by (chunkX, chunkY); a missing entry reads as Air everywhere through the accessors
    /// below.
    /// </summary>
    private readonly Dictionary<(int, int), Chunk> _chunks;
    private readonly WorldGenerator _generator;
    /// <summary>
    /// Positions marked loaded by UpdateLoadedChunks; a position is added even when no chunk exists
    /// there yet.
    /// </summary>
    private readonly HashSet<(int chunkX, int chunkY)> _loadedChunks;

    /// <summary>
    /// Lantern item ids keyed by position and layer, so one cell can hold a lantern on each layer.
    /// </summary>
    private readonly Dictionary<(int x, int y, BlockLayer layer), string> _lanterns = new();
    private readonly HashSet<(int x, int y)> _ladders = new();

    // Cached surface heightmap
    private int[] _surfaceY;

    public IEnumerable<(int x, int y, BlockLayer layer)> Lanterns => _lanterns.Keys;
    public IReadOnlyCollection<(int x, int y)> Ladders => _ladders;

    public bool IsSurfaceMapBuilt => _surfaceY != null;

    /// <summary>
    /// One entry per block column, holding the first non-Air Back-layer row from the top; worst
    /// case this reads every block. Nothing here refreshes it when SetBlock changes terrain, so it
    /// reflects the world as it was when built.
    /// </summary>
    public void BuildSurfaceMap()
    {
        _surfaceY = new int[WidthInBlocks];
        for (int x = 0; x < WidthInBlocks; x++)
        {
            _surfaceY[x] = ScanSurfaceColumn(x);
        }
    }

    /// <summary>
    /// Scans downward from row 0; a column with no Back block, including any x outside the world
    /// since GetBlock returns Air there, yields the bottom row.
    /// </summary>
    private int ScanSurfaceColumn(int x)
    {
        for (int y = 0; y < HeightInBlocks; y++)
        {
            if (GetBlock(BlockLayer.Back, x, y) != BlockType.Air) return y;
        }
        return HeightInBlocks - 1;
    }

    /// <summary>Get the maximum surface Y level across a range of X coordinates (O(range)).</summary>
    public int GetMaxSurfaceY(int startX, int endX)
    {
        // Without the cached map this reports the bottom row instead of scanning every column.
        if (_surfaceY == null) 
        {
            // Fallback if map not built
            return HeightInBlocks - 1;
        }

        // Y grows downward, so the maximum is the lowest surface in the range; if clamping leaves
        // startX greater than endX the loop is skipped and 0 is returned.
        int maxY = 0;
        startX = Math.Max(0, startX);
        endX = Math.Min(WidthInBlocks - 1, endX);

        for (int x = startX; x <= endX; x++)
        {
            if (_surfaceY[x] > maxY) maxY = _surfaceY[x];
        }
        return maxY;
    }

    public bool HasLantern(int x, int y, BlockLayer layer) => _lanterns.ContainsKey((x, y, layer));
    /// <summary>
    /// Checks every layer by a linear pass over all lantern keys.
    /// </summary>
    public bool HasLanternAny(int x, int y) => _lanterns.Keys.Any(k => k.x == x && k.y == y);

    public bool AddLantern(int x, int y, BlockLayer layer, string itemId = "Lantern")
    {
        // Overwrites any item id already stored for this position and layer, so it always reports
        // success.
        _lanterns[(x, y, layer)] = itemId;
        return true;
    }

    public bool RemoveLantern(int x, int y, BlockLayer layer)
    {
        return _lanterns.Remove((x, y, layer));
    }

    /// <summary>Get the item ID of the lantern at the given position, defaults to "Lantern" if not found</summary>
    public string GetLanternItemId(int x, int y, BlockLayer layer)
    {
        return _lanterns.TryGetValue((x, y, layer), out var itemId) ? itemId : "Lantern";
    }

    /// <summary>Find any lantern at the given position and return its item ID and layer</summary>
    public bool TryFindLantern(int x, int y, out string itemId, out BlockLayer layer)
    {
        // Layers are tried in this order and the first hit wins when one cell has lanterns on
        // several layers.
        foreach (var key in new[] { BlockLayer.Front, BlockLayer.Back, BlockLayer.Wall })
        {
            if (_lanterns.TryGetValue((x, y, key), out itemId))
            {
                layer = key;
                return true;
            }
        }
        itemId = null;
        // Out values must be assigned; Back is only a placeholder when nothing was found.
        layer = BlockLayer.Back;
        return false;
    }

    public bool HasLadder(int x, int y) => _ladders.Contains((x, y));

    public bool AddLadder(int x, int y)
    {
        // HashSet.Add returns false when a ladder already exists at this cell.
        return _ladders.Add((x, y));
    }

    public bool RemoveLadder(int x, int y)
    {
        return _ladders.Remove((x, y));
    }

    /// <summary>
    /// Edges are floored and both ends are inclusive, so a box from x 2.3 to 3.0 checks tiles 2 and
    /// 3 even though it only touches tile 3.
    /// </summary>
    public bool HasLadderInAABB(float left, float top, float right, float bottom)
    {
        int tileLeft = (int)Math.Floor(left);
        int tileRight = (int)Math.Floor(right);
        int tileTop = (int)Math.Floor(top);
        int tileBottom = (int)Math.Floor(bottom);

        for (int x = tileLeft; x <= tileRight; x++)
        {
            for (int y = tileTop; y <= tileBottom; y++)
            {
                if (_ladders.Contains((x, y))) return true;
            }
        }
        return false;
    }

    /// <summary>Random chunk width in 100-300 range. Higher weight for middle values (200 preferred).</summary>
    public GameWorld(int seed, int? chunksWide = null, int chunksHigh = 19)
    {
        Seed = seed;
        // An explicit width bypasses both the seeded pick and its 100-300 clamp.
        ChunksWide = chunksWide ?? GetSeededChunkWidth(seed);
        ChunksHigh = chunksHigh;

        _chunks = new Dictionary<(int, int), Chunk>();
        _loadedChunks = new HashSet<(int, int)>();
        // The generator gets block dimensions derived from ChunksWide and ChunksHigh, so those
        // must be assigned first.
        _generator = new WorldGenerator(seed, WidthInBlocks, HeightInBlocks);
    }

    /// <summary>
    /// Inverse CDF of a triangular distribution on 100-300 peaking at 200; peakProbability is
    /// (200-100)/(300-100) = 0.5. A sample of 0.125 gives 100 + sqrt(0.125*200*100) = 150, 0.5
    /// gives 200, and 0.875 gives 300 - sqrt(0.125*200*100) = 250.
    /// </summary>
    private static int GetSeededChunkWidth(int seed)
    {
        // XOR with a fixed constant so this sample differs from a hash of the raw seed.
        double sample = Hash01(seed ^ 1511508451);
        const int min = MinChunksWide;
        const int max = MaxChunksWide;
        const int preferred = PreferredChunksWide;
        double peakProbability = (double)(preferred - min) / (max - min);

        double width = sample < peakProbability
            ? min + Math.Sqrt(sample * (max - min) * (preferred - min))
            : max - Math.Sqrt((1.0 - sample) * (max - min) * (max - preferred));

        // Rounds to the nearest chunk count; the clamp keeps float rounding from leaving the
        // range.
        return Math.Clamp((int)Math.Round(width), min, max);
    }

    /// <summary>Deterministic 0–1 hash for procedural world settings without disturbing other streams.</summary>
    private static double Hash01(int value)
    {
        // Unchecked lets the multiplications wrap in 32 bits; the xor-shift and multiply steps
        // spread input bits, and dividing by uint.MaxValue maps the result into 0 to 1 inclusive.
        unchecked
        {
            var n = (uint)value;
            n ^= n >> 16;
            n *= 0x7feb352d;
            n ^= n >> 15;
            n *= 0x846ca68b;
            n ^= n >> 16;
            return n / 4294967295.0;
        }
    }

    public void Generate()
    {
        // Creates and generates every chunk in the world, replacing any chunk already stored at
        // those coordinates.
        for (int cx = 0; cx < ChunksWide; cx++)
        for (int cy = 0; cy < ChunksHigh; cy++)
        {
            var chunk = new Chunk(cx, cy);
            _generator.GenerateChunk(chunk);
            _chunks[(cx, cy)] = chunk;
        }
    }

    /// <summary>
    /// Each pass hands this world to the generator, so the chunks from Generate must exist first or
    /// SetBlock silently drops the writes.
    /// </summary>
    public void GenerateCaves()
    {
        _generator.GenerateCaves(this);
    }

    public void GenerateGems()
    {
        _generator.GenerateGems(this);
    }

    public void GenerateOres()
    {
        _generator.GenerateOres(this);
    }

    public void GenerateOilShale()
    {
        _generator.GenerateOilShale(this);
    }

    public void GenerateLakes()
    {
        _generator.GenerateLakes(this);
    }

    public void PlantTreesSurface(TreeManager treeManager)
    {
        _generator.PlantTreesSurface(this, treeManager);
    }

    public void GenerateSpawners()
    {
        _generator.GenerateSpawners(this);
    }

    public void GenerateCaveSpawners()
    {
        _generator.GenerateCaveSpawners(this);
    }

    public void GenerateDeepCaveSpawners()
    {
        _generator.GenerateDeepCaveSpawners(this);
    }

    /// <summary>Rebuild spawner list from the chunks' Back layer (for existing worlds)</summary>
    public void RebuildSpawnersFromWorld(MobSpawnerManager manager)
    {
        // Cleared first so repeated rebuilds do not add the same spawner twice.
        manager.Clear();

        // Scan all chunks for spawner blocks
        foreach (var chunk in _chunks.Values)
        {
            for (int localX = 0; localX < Chunk.Size; localX++)
            for (int localY = 0; localY < Chunk.Size; localY++)
            {
                var blockType = chunk.GetBlock(BlockLayer.Back, localX, localY);
                // Only the six spawner block types map to a spawner; every other block gives null
                // and is skipped.
                SpawnerType? spawnerType = blockType switch
                {
                    BlockType.SpawnerFoodAnimals => SpawnerType.FoodAnimals,
                    BlockType.SpawnerBoarMob => SpawnerType.BoarMob,
                    BlockType.SpawnerFlyingMob1 => SpawnerType.FlyingMob1,
                    BlockType.SpawnerSkeleton1 => SpawnerType.Skeleton1,
                    BlockType.SpawnerFlyingMob2 => SpawnerType.FlyingMob2,
                    BlockType.SpawnerSkeleton2 => SpawnerType.Skeleton2,
                    _ => null
                };

                if (spawnerType.HasValue)
                {
                    // Chunk-local cell plus the chunk's world origin gives the world block
                    // position.
                    int worldX = chunk.WorldX + localX;
                    int worldY = chunk.WorldY + localY;
                    manager.AddSpawner(new MobSpawner(worldX, worldY, spawnerType.Value));
                }
            }
        }
    }

    public void SaveWorldMapImage(string outputDir, string filename)
    {
        Directory.CreateDirectory(outputDir);
        string path = Path.Combine(outputDir, filename);

        // The extension is appended, so "map" becomes "map.png".
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            path += ".png";

        int width = WidthInBlocks;
        int height = HeightInBlocks;

        // Pixels: Front layer if there's a block, otherwise Back layer rendered darker.
        // PNG format: each row begins with a filter byte, then 3 bytes per pixel (RGB).
        int rowStride = width * 3 + 1;
        // One row is width * 3 RGB bytes plus a leading filter byte, so a 3200-block-wide world
        // has rows of 9601 bytes.
        byte[] pixels = new byte[rowStride * height];

        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * rowStride;
            pixels[rowOffset] = 0; // filter byte: None
            int i = rowOffset + 1;

            for (int x = 0; x < width; x++)
            {
                var front = GetBlock(BlockLayer.Front, x, y);
                var back = GetBlock(BlockLayer.Back, x, y);

                // The front block is drawn when present; otherwise the back block, or Air when
                // both are empty.
                var type = front != BlockType.Air ? front : back;
                var (r, g, b) = GetBlockColor(type);

                // Dim the back layer if there's no front block
                if (front == BlockType.Air && back != BlockType.Air)
                {
                    // Halving each channel marks back-only cells, so (200, 100, 50) becomes (100,
                    // 50, 25); cells with no block keep Air's undimmed color.
                    r = (byte)(r / 2);
                    g = (byte)(g / 2);
                    b = (byte)(b / 2);
                }

                pixels[i++] = r;
                pixels[i++] = g;
                pixels[i++] = b;
            }
        }

        Buildaria.Util.PngWriter.WritePng(path, width, height, pixels);
    }

    private static (byte r, byte g, byte b) GetBlockColor(BlockType type) =>
        BlockRegistry.Get(type).MapColor;

    public Chunk GetChunk(int chunkX, int chunkY)
    {
        // Returns null when no chunk is stored at those coordinates.
        _chunks.TryGetValue((chunkX, chunkY), out var chunk);
        return chunk;
    }

    /// <summary>Update or add a chunk in the world (used by network sync).</summary>
    public void SetChunk(Chunk chunk)
    {
        // Null is ignored; an existing chunk at the same coordinates is replaced and the loaded
        // set is left unchanged.
        if (chunk == null) return;
        _chunks[(chunk.ChunkX, chunk.ChunkY)] = chunk;
    }

    public void UpdateLoadedChunks(Vector2 playerPosition)
    {
        // The position is in blocks: (40.7, 100) truncates to 40 and 100, giving chunk (2, 6).
        int playerChunkX = (int)playerPosition.X / Chunk.Size;
        int playerChunkY = (int)playerPosition.Y / Chunk.Size;

        var shouldLoad = new HashSet<(int, int)>();

        for (int cx = playerChunkX - LoadRadius; cx <= playerChunkX + LoadRadius; cx++)
        for (int cy = playerChunkY - LoadRadius; cy <= playerChunkY + LoadRadius; cy++)
        {
            // Positions outside the world are never added, which is how the square is clipped at
            // edges.
            if (cx >= 0 && cx < ChunksWide && cy >= 0 && cy < ChunksHigh)
                shouldLoad.Add((cx, cy));
        }

        // ToList copies the set because entries are removed from it inside the loop.
        foreach (var pos in _loadedChunks.ToList())
        {
            if (!shouldLoad.Contains(pos))
            {
                // Unload runs only if a chunk is stored, but the position is dropped from the set
                // regardless.
                if (_chunks.TryGetValue(pos, out var chunk))
                    chunk.Unload();
                _loadedChunks.Remove(pos);
            }
        }

        // Only newly entered positions are loaded, so chunks already loaded are not loaded again.
        foreach (var pos in shouldLoad)
        {
            if (!_loadedChunks.Contains(pos))
            {
                if (_chunks.TryGetValue(pos, out var chunk))
                    chunk.Load();
                _loadedChunks.Add(pos);
            }
        }
    }

    public BlockType GetBlock(BlockLayer layer, int worldX, int worldY)
    {
        // Bounds are checked before dividing, so negative coordinates never reach the chunk math.
        if (worldX < 0 || worldX >= WidthInBlocks || worldY < 0 || worldY >= HeightInBlocks)
            return BlockType.Air;

        // With 16-block chunks, worldX 37 maps to chunk 2 at local x 5.
        int chunkX = worldX / Chunk.Size;
        int chunkY = worldY / Chunk.Size;
        int localX = worldX % Chunk.Size;
        int localY = worldY % Chunk.Size;

        if (_chunks.TryGetValue((chunkX, chunkY), out var chunk))
            return chunk.GetBlock(layer, localX, localY);

        return BlockType.Air;
    }

    public void SetBlock(BlockLayer layer, int worldX, int worldY, BlockType type)
    {
        // Writes outside the world or into a missing chunk are silently ignored.
        if (worldX < 0 || worldX >= WidthInBlocks || worldY < 0 || worldY >= HeightInBlocks)
            return;

        int chunkX = worldX / Chunk.Size;
        int chunkY = worldY / Chunk.Size;
        int localX = worldX % Chunk.Size;
        int localY = worldY % Chunk.Size;

        if (_chunks.TryGetValue((chunkX, chunkY), out var chunk))
            chunk.SetBlock(layer, localX, localY, type);
    }

    // Natural wall flags

    public bool IsNaturalWall(int worldX, int worldY)
    {
        if (worldX < 0 || worldX >= WidthInBlocks || worldY < 0 || worldY >= HeightInBlocks) return false;
        int chunkX = worldX / Chunk.Size, chunkY = worldY / Chunk.Size;
        int localX = worldX % Chunk.Size, localY = worldY % Chunk.Size;
        return _chunks.TryGetValue((chunkX, chunkY), out var chunk) && chunk.IsNaturalWall(localX, localY);
    }

    public void SetNaturalWall(int worldX, int worldY, bool natural)
    {
        if (worldX < 0 || worldX >= WidthInBlocks || worldY < 0 || worldY >= HeightInBlocks) return;
        int chunkX = worldX / Chunk.Size, chunkY = worldY / Chunk.Size;
        int localX = worldX % Chunk.Size, localY = worldY % Chunk.Size;
        if (_chunks.TryGetValue((chunkX, chunkY), out var chunk))
            chunk.SetNaturalWall(localX, localY, natural);
    }

    // Front-layer damage tracking

    public float GetFrontDamage(int worldX, int worldY)
    {
        if (worldX < 0 || worldX >= WidthInBlocks || worldY < 0 || worldY >= HeightInBlocks)
            return 0f;

        int chunkX = worldX / Chunk.Size;
        int chunkY = worldY / Chunk.Size;
        int localX = worldX % Chunk.Size;
        int localY = worldY % Chunk.Size;

        if (_chunks.TryGetValue((chunkX, chunkY), out var chunk))
            return chunk.GetFrontDamage(localX, localY);

        return 0f;
    }

    public void SetFrontDamage(int worldX, int worldY, float damage)
    {
        if (worldX < 0 || worldX >= WidthInBlocks || worldY < 0 || worldY >= HeightInBlocks)
            return;

        int chunkX = worldX / Chunk.Size;
        int chunkY = worldY / Chunk.Size;
        int localX = worldX % Chunk.Size;
        int localY = worldY % Chunk.Size;

        if (_chunks.TryGetValue((chunkX, chunkY), out var chunk))
            chunk.SetFrontDamage(localX, localY, damage);
    }

    /// <summary>
    /// Lazily walks _loadedChunks, skipping positions with no stored chunk; calling
    /// UpdateLoadedChunks while enumerating modifies the set, and HashSet then throws.
    /// </summary>
    public IEnumerable<Chunk> GetLoadedChunks()
    {
        foreach (var pos in _loadedChunks)
        {
            if (_chunks.TryGetValue(pos, out var chunk))
                yield return chunk;
        }
    }

    /// <summary>
    /// Uses the cached heightmap when built and x is in range; otherwise it scans the column, which
    /// gives the bottom row for out-of-range x.
    /// </summary>
    public int GetSurfaceY(int worldX)
    {
        if (_surfaceY != null && worldX >= 0 && worldX < WidthInBlocks)
        {
            return _surfaceY[worldX];
        }

        return ScanSurfaceColumn(worldX);
    }

    public Vector2 GetSpawnPosition()
    {
        // Spawn at the horizontal center of the world
        int spawnX = WidthInBlocks / 2;
        int spawnY = GetSurfaceY(spawnX);
        // Places the spawn 1.4 blocks above the first solid Back-layer row at the world's center
        // column.
        return new Vector2(spawnX, spawnY - 1.4f);
    }
}
