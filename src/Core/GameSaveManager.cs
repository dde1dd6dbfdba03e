/*
 * Writes a whole game session to one binary ".bws" file, reads it back into a GameSaveData, and
 * lists the save files in a folder. Save writes a fixed header (magic string, format version,
 * world seed and size, player position), then sections in a fixed order: inventory, chunk grid,
 * chests, station queues, ore regrowth, trees, tree regrowth, ladders, lanterns and beacons. Load
 * reads the same sections in the same order. It gates each later section, and several field
 * layouts, on the version number, so files from version 3 upward still load. The format has no
 * section lengths or offsets, so every Write change needs the matching Read change, plus a higher
 * Version and a version check when the layout shifts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Buildaria.Items;
using Buildaria.World;

namespace Buildaria.Core;

public static class GameSaveManager
{
    /// <summary>
    /// Written first as a length-prefixed string. Load rejects any file whose first string differs.
    /// </summary>
    private const string Magic = "BWS1";
    /// <summary>
    /// Current format number, written into every save. Load accepts 3 through this value, so it
    /// must rise whenever a Write method changes its layout, and each Read method keeps the old
    /// layout behind a version check.
    /// </summary>
    private const int Version = 19;

    /// <summary>
    /// An optional manager that is null is written as an empty section, a count of 0. A file
    /// therefore always contains every section, and it loads back with empty managers rather than
    /// nulls.
    /// </summary>
    public static void Save(string saveDir, string saveName, GameWorld world,
        Inventory inventory, Vector2 playerPos, ChestManager? chestManager = null,
        StationQueueManager? stationQueueManager = null, OreRegrowthManager? oreRegrowthManager = null,
        TreeManager? treeManager = null, TreeRegrowthManager? treeRegrowthManager = null,
        BeaconManager? beaconManager = null)
    {
        // Does nothing when the folder already exists. It ensures File.Create below does not fail
        // on a missing directory.
        Directory.CreateDirectory(saveDir);
        string filePath = Path.Combine(saveDir, saveName + ".bws");

        // File.Create overwrites an existing save of the same name. The using declarations dispose
        // the writer and then the stream when the method returns, which flushes the buffered
        // bytes.
        using var stream = File.Create(filePath);
        using var writer = new BinaryWriter(stream);

        // Header
        writer.Write(Magic);
        writer.Write(Version);
        // Seed and chunk counts are ints. Load builds the GameWorld from them before reading
        // chunks, so exactly ChunksWide × ChunksHigh chunk records must follow.
        writer.Write(world.Seed);
        writer.Write(world.ChunksWide);
        writer.Write(world.ChunksHigh);
        // Position is two 4-byte floats, read back with ReadSingle.
        writer.Write(playerPos.X);
        writer.Write(playerPos.Y);

        // Inventory
        WriteInventory(writer, inventory);

        // World chunks (all layers)
        WriteWorld(writer, world);

        // Chests
        WriteChests(writer, chestManager);

        // Station queues
        WriteStationQueues(writer, stationQueueManager);

        // Ore regrowth
        WriteOreRegrowth(writer, oreRegrowthManager);

        // Trees
        WriteTrees(writer, treeManager);

        // Tree regrowth
        WriteTreeRegrowth(writer, treeRegrowthManager);

        // Ladders
        WriteLadders(writer, world);

        // Lanterns
        WriteLanterns(writer, world);

        // Beacons
        WriteBeacons(writer, beaconManager);
    }

    /// <summary>
    /// Reads sections strictly in the order Save wrote them, so one mismatched field misaligns
    /// every later read. A manager whose section is newer than the file stays null in the result.
    /// For example, a version 6 file yields chests and station queues but null ore regrowth, trees,
    /// tree regrowth and beacons.
    /// </summary>
    public static GameSaveData Load(string saveDir, string saveName)
    {
        string filePath = Path.Combine(saveDir, saveName + ".bws");
        // A missing file throws from File.OpenRead, and a truncated one throws
        // EndOfStreamException from the reader.
        using var stream = File.OpenRead(filePath);
        using var reader = new BinaryReader(stream);

        // Header
        string magic = reader.ReadString();
        // Checked before anything else, so a non-save file fails with this message instead of a
        // misread header.
        if (magic != Magic)
            throw new InvalidOperationException("Invalid save file.");

        int version = reader.ReadInt32();
        // Versions 1 and 2, and anything newer than this build's Version, are refused.
        if (version < 3 || version > Version)
            throw new InvalidOperationException($"Unsupported save version: {version}");

        int seed = reader.ReadInt32();
        int chunksWide = reader.ReadInt32();
        int chunksHigh = reader.ReadInt32();
        float posX = reader.ReadSingle();
        float posY = reader.ReadSingle();

        // Inventory
        Inventory inventory = ReadInventory(reader);

        // World
        GameWorld world = ReadWorld(reader, seed, chunksWide, chunksHigh, version);

        // Chests (v5+)
        ChestManager? chestManager = null;
        if (version >= 5)
            chestManager = ReadChests(reader);

        // Station queues (v6+)
        StationQueueManager? stationQueueManager = null;
        if (version >= 6)
            stationQueueManager = ReadStationQueues(reader, version);

        // Ore regrowth (v7+)
        OreRegrowthManager? oreRegrowthManager = null;
        if (version >= 7)
            oreRegrowthManager = ReadOreRegrowth(reader);

        // Trees (v8+)
        TreeManager? treeManager = null;
        // Trees take the already-loaded world, because the older layouts re-plant each tree
        // against the terrain.
        if (version >= 8)
            treeManager = ReadTrees(reader, version, world);

        // Tree regrowth (v9+)
        TreeRegrowthManager? treeRegrowthManager = null;
        if (version >= 9)
            treeRegrowthManager = ReadTreeRegrowth(reader, version);

        // Ladders (v10+)
        if (version >= 10)
            ReadLadders(reader, world);

        // Lanterns (v11+)
        if (version >= 11)
            ReadLanterns(reader, world, version);

        // Beacons (v12+)
        BeaconManager? beaconManager = null;
        if (version >= 12)
            beaconManager = ReadBeacons(reader);

        // The position is rebuilt from the two floats, and saveName is passed through unchanged.
        return new GameSaveData(saveName, world, inventory, new Vector2(posX, posY),
            chestManager, stationQueueManager, oreRegrowthManager, treeManager, treeRegrowthManager,
            beaconManager);
    }

    /// <summary>
    /// Returns an empty list when the folder does not exist. Each name is the file name without
    /// ".bws", the same form Save and Load take as saveName.
    /// </summary>
    public static List<SaveInfo> ListSaves(string saveDir)
    {
        var saves = new List<SaveInfo>();
        if (!Directory.Exists(saveDir)) return saves;

        foreach (string file in Directory.GetFiles(saveDir, "*.bws"))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            DateTime lastWrite = File.GetLastWriteTime(file);
            saves.Add(new SaveInfo(name, lastWrite));
        }

        // Comparing b to a sorts in descending order, so the most recently written save comes
        // first.
        saves.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        return saves;
    }

    /// <summary>
    /// Layout is the selected slot, the backpack size, the total slot count, then one record per
    /// slot. An empty slot is a single false byte. An occupied slot is true, a type byte, id and
    /// name strings, a stack int, three floats, and a flag followed by the block type as an int
    /// when present. WriteChests repeats this record, so the two must change together.
    /// </summary>
    private static void WriteInventory(BinaryWriter writer, Inventory inventory)
    {
        writer.Write(inventory.SelectedSlot);
        writer.Write(inventory.BackpackSize);

        // Storing the slot count lets ReadInventory read exactly as many records as were written,
        // whatever the toolbar size is at load time.
        int totalSlots = Inventory.ToolbarSize + inventory.BackpackSize;
        writer.Write(totalSlots);

        for (int i = 0; i < totalSlots; i++)
        {
            var item = inventory.GetSlot(i);
            if (item == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                writer.Write((byte)item.Type);
                // A null id or name is written as an empty string, because BinaryWriter throws on
                // a null string. On load, an empty id makes CreateItem return null, so that slot
                // comes back empty.
                writer.Write(item.ItemId ?? "");
                writer.Write(item.Name ?? "");
                writer.Write(item.StackSize);
                writer.Write(item.HitDamage);
                writer.Write(item.AttackDamage);
                writer.Write(item.SwingCooldown);

                bool hasBlock = item.BlockType.HasValue;
                writer.Write(hasBlock);
                if (hasBlock)
                    writer.Write((int)item.BlockType!.Value);
            }
        }
    }

    /// <summary>
    /// Builds a fresh Inventory and upgrades its backpack until it reaches the saved size. This
    /// happens before any SetSlot call, so slot indexes past the toolbar exist when items are
    /// placed.
    /// </summary>
    private static Inventory ReadInventory(BinaryReader reader)
    {
        int selectedSlot = reader.ReadInt32();
        int backpackSize = reader.ReadInt32();
        int totalSlots = reader.ReadInt32();

        var inventory = new Inventory();

        // First, upgrade backpack to the right size
        while (inventory.BackpackSize < backpackSize)
            inventory.UpgradeBackpack();

        inventory.SelectedSlot = selectedSlot;

        // Every record is read in full even when its item is dropped, which keeps the stream
        // aligned for the next slot.
        for (int i = 0; i < totalSlots; i++)
        {
            bool has = reader.ReadBoolean();
            if (has)
            {
                var type = (ItemType)reader.ReadByte();
                string itemId = reader.ReadString();
                string name = reader.ReadString();
                int stack = reader.ReadInt32();
                float hitDamage = reader.ReadSingle();
                float attackDamage = reader.ReadSingle();
                float swingCooldown = reader.ReadSingle();

                bool hasBlock = reader.ReadBoolean();
                // In item records the block type is an int, unlike the ushort used in chunk data.
                BlockType? blockType = hasBlock ? (BlockType)reader.ReadInt32() : null;

                var item = CreateItem(type, itemId, name, stack, hitDamage, attackDamage, swingCooldown, blockType);
                if (item != null)
                    inventory.SetSlot(i, item);
            }
        }

        return inventory;
    }

    /// <summary>
    /// Only the id, stack and block type reach the registry calls. A registered id gives
    /// ItemRegistry.CreateItem(itemId, stack). An unregistered id with a block type gives a block
    /// item of that type. Anything else returns null. For example, an unregistered id with no block
    /// type leaves the slot empty.
    /// </summary>
    private static Item? CreateItem(ItemType type, string itemId, string name, int stack, float hitDamage, float attackDamage, float swingCooldown, BlockType? blockType)
    {
        if (string.IsNullOrWhiteSpace(itemId))
            return null;

        if (ItemRegistry.TryGetDefinition(itemId, out _))
            return ItemRegistry.CreateItem(itemId, stack);

        if (blockType.HasValue)
            return ItemRegistry.CreateBlockItem(blockType.Value, stack);

        return null;
    }

    /// <summary>
    /// Writes chunks row by row, y outer and x inner. ReadWorld loops in the same order and takes
    /// chunk coordinates from its loop, so coordinates are never stored.
    /// </summary>
    private static void WriteWorld(BinaryWriter writer, GameWorld world)
    {
        for (int cy = 0; cy < world.ChunksHigh; cy++)
        {
            for (int cx = 0; cx < world.ChunksWide; cx++)
            {
                var chunk = world.GetChunk(cx, cy);
                // A missing chunk is written as a full-size empty chunk. This keeps every chunk
                // record the same length, so the reader's fixed count of records stays aligned.
                if (chunk == null)
                {
                    // Write empty chunk (all Air blocks, no natural walls)
                    WriteEmptyChunk(writer);
                    continue;
                }

                WriteChunk(writer, chunk);
            }
        }
    }

    /// <summary>
    /// Matches WriteChunk byte for byte: three layers of Air as ushorts, a zero damage float per
    /// cell, and a false natural-wall flag per cell.
    /// </summary>
    private static void WriteEmptyChunk(BinaryWriter writer)
    {
        // All three spatial layers
        for (int layer = 0; layer < 3; layer++)
        {
            for (int y = 0; y < Chunk.Size; y++)
                for (int x = 0; x < Chunk.Size; x++)
                    writer.Write((ushort)BlockType.Air);
        }

        // Damage grid
        for (int y = 0; y < Chunk.Size; y++)
            for (int x = 0; x < Chunk.Size; x++)
                writer.Write(0f);

        // Natural wall bitmask
        for (int y = 0; y < Chunk.Size; y++)
            for (int x = 0; x < Chunk.Size; x++)
                writer.Write(false);
    }

    /// <summary>
    /// Each chunk is three layers of Size × Size ushort block ids, then Size × Size front damage
    /// floats, then Size × Size one-byte bools. That is 6 + 4 + 1 = 11 × Size² bytes, with cells
    /// row by row inside each grid.
    /// </summary>
    private static void WriteChunk(BinaryWriter writer, Chunk chunk)
    {
        // Write all three spatial layers
        for (int layer = 0; layer < 3; layer++)
        {
            for (int y = 0; y < Chunk.Size; y++)
            {
                for (int x = 0; x < Chunk.Size; x++)
                {
                    // The layer index 0 to 2 is cast straight to BlockLayer, so the order of the
                    // enum's first three values is the order on disk.
                    var blockLayer = (BlockLayer)layer;
                    var block = chunk.GetBlock(blockLayer, x, y);
                    writer.Write((ushort)block);
                }
            }
        }

        // Damage grid
        for (int y = 0; y < Chunk.Size; y++)
            for (int x = 0; x < Chunk.Size; x++)
                writer.Write(chunk.GetFrontDamage(x, y));

        // Natural wall bitmask (replaces old placed-wall list for v16+)
        for (int y = 0; y < Chunk.Size; y++)
            for (int x = 0; x < Chunk.Size; x++)
                writer.Write(chunk.IsNaturalWall(x, y));
    }

    /// <summary>
    /// Creates a Chunk for every position, including ones saved as empty, and adds each to the
    /// world only after its whole record is read.
    /// </summary>
    private static GameWorld ReadWorld(BinaryReader reader, int seed, int chunksWide, int chunksHigh, int version)
    {
        var world = new GameWorld(seed, chunksWide, chunksHigh);

        for (int cy = 0; cy < chunksHigh; cy++)
        {
            for (int cx = 0; cx < chunksWide; cx++)
            {
                var chunk = new Chunk(cx, cy);

                // v15+ has 3 layers; v3-14 had 2
                int layerCount = version >= 15 ? 3 : 2;
                // Files before version 15 hold only two layers. The third layer is not read and
                // keeps whatever a new Chunk starts with.
                for (int layer = 0; layer < layerCount; layer++)
                {
                    for (int y = 0; y < Chunk.Size; y++)
                    {
                        for (int x = 0; x < Chunk.Size; x++)
                        {
                            var blockLayer = (BlockLayer)layer;
                            var block = (BlockType)reader.ReadUInt16();
                            chunk.SetBlock(blockLayer, x, y, block);
                        }
                    }
                }

                // Damage grid
                for (int y = 0; y < Chunk.Size; y++)
                {
                    for (int x = 0; x < Chunk.Size; x++)
                    {
                        float dmg = reader.ReadSingle();
                        // Zero damage is skipped, so only damaged cells are set. The value is
                        // still read either way, so the stream advances.
                        if (dmg > 0)
                            chunk.SetFrontDamage(x, y, dmg);
                    }
                }

                // Version 16 and later store the flags, while older files derive them from the
                // back layer.
                if (version >= 16)
                {
                    // Natural wall bitmask
                    for (int y = 0; y < Chunk.Size; y++)
                        for (int x = 0; x < Chunk.Size; x++)
                            chunk.SetNaturalWall(x, y, reader.ReadBoolean());
                }
                else
                {
                    // v3-15: auto-derive natural walls from back layer
                    for (int y = 0; y < Chunk.Size; y++)
                        for (int x = 0; x < Chunk.Size; x++)
                        {
                            // A back-layer cell holding any block other than Air is marked
                            // natural, and an Air cell is not.
                            bool hasBack = chunk.GetBlock(BlockLayer.Back, x, y) != BlockType.Air;
                            chunk.SetNaturalWall(x, y, hasBack);
                        }

                    // Versions 4 through 14 also stored a per-chunk wall list after the damage
                    // grid. It is read and discarded: a count, then four bytes per entry (two
                    // bytes and a ushort). Version 15 has no such list.
                    if (version >= 4 && version < 15)
                    {
                        // Skip background walls list (old format)
                        int wallCount = reader.ReadInt32();
                        for (int i = 0; i < wallCount; i++)
                        {
                            reader.ReadByte();
                            reader.ReadByte();
                            reader.ReadUInt16();
                        }
                    }
                }

                world.SetChunk(chunk);
            }
        }

        return world;
    }

    // --- Chest persistence ---

    private static void WriteChests(BinaryWriter writer, ChestManager? chestManager)
    {
        if (chestManager == null)
        {
            writer.Write(0);
            return;
        }

        // Each chest is keyed by a packed value that UnpackKey splits into block x and y, written
        // as two ints.
        var chests = chestManager.AllChests;
        writer.Write(chests.Count);

        foreach (var (packed, slots) in chests)
        {
            var (bx, by) = ChestManager.UnpackKey(packed);
            writer.Write(bx);
            writer.Write(by);
            // The slot count is stored per chest, so chests of different sizes round-trip. The
            // slot records use the inventory's record layout.
            writer.Write(slots.Length);
            for (int i = 0; i < slots.Length; i++)
            {
                var item = slots[i];
                if (item == null)
                {
                    writer.Write(false);
                }
                else
                {
                    writer.Write(true);
                    writer.Write((byte)item.Type);
                    writer.Write(item.ItemId ?? "");
                    writer.Write(item.Name ?? "");
                    writer.Write(item.StackSize);
                    writer.Write(item.HitDamage);
                    writer.Write(item.AttackDamage);
                    writer.Write(item.SwingCooldown);

                    bool hasBlock = item.BlockType.HasValue;
                    writer.Write(hasBlock);
                    if (hasBlock)
                        writer.Write((int)item.BlockType!.Value);
                }
            }
        }
    }

    /// <summary>
    /// Creates each chest at its saved size before filling it, then places items by slot index. A
    /// slot whose item cannot be rebuilt stays empty, but its record is still fully read.
    /// </summary>
    private static ChestManager ReadChests(BinaryReader reader)
    {
        var chestManager = new ChestManager();
        int count = reader.ReadInt32();

        for (int c = 0; c < count; c++)
        {
            int bx = reader.ReadInt32();
            int by = reader.ReadInt32();
            int slotCount = reader.ReadInt32();

            chestManager.CreateChest(bx, by, slotCount);

            for (int i = 0; i < slotCount; i++)
            {
                bool has = reader.ReadBoolean();
                if (has)
                {
                    var type = (ItemType)reader.ReadByte();
                    string itemId = reader.ReadString();
                    string name = reader.ReadString();
                    int stack = reader.ReadInt32();
                    float hitDamage = reader.ReadSingle();
                    float attackDamage = reader.ReadSingle();
                    float swingCooldown = reader.ReadSingle();

                    bool hasBlock = reader.ReadBoolean();
                    BlockType? blockType = hasBlock ? (BlockType)reader.ReadInt32() : null;

                    var item = CreateItem(type, itemId, name, stack, hitDamage, attackDamage, swingCooldown, blockType);
                    if (item != null)
                        chestManager.SetSlot(bx, by, i, item);
                }
            }
        }

        return chestManager;
    }

    // --- Station queue persistence ---

    private static void WriteStationQueues(BinaryWriter writer, StationQueueManager? manager)
    {
        if (manager == null)
        {
            writer.Write(0);
            return;
        }

        // Per queue: block x and y, the station block type as an int, max slots, and the last
        // update time via DateTime.ToBinary. Then come the active progress and fuel floats, the
        // entry count, and each entry's output id, count, duration and completed flag.
        var queues = manager.AllQueues;
        writer.Write(queues.Count);

        foreach (var (packed, queue) in queues)
        {
            var (bx, by) = StationQueueManager.UnpackKey(packed);
            writer.Write(bx);
            writer.Write(by);
            writer.Write((int)queue.StationType);
            writer.Write(queue.MaxSlots);
            // ToBinary keeps the DateTime kind along with the ticks, and the reader restores it
            // with FromBinary.
            writer.Write(queue.LastUpdated.ToBinary());
            writer.Write(queue.ActiveProgressSeconds);
            writer.Write(queue.FuelLevel);

            writer.Write(queue.Entries.Count);
            foreach (var entry in queue.Entries)
            {
                writer.Write(entry.OutputItemId ?? "");
                writer.Write(entry.OutputCount);
                writer.Write(entry.DurationSeconds);
                writer.Write(entry.Completed);
            }
        }
    }

    /// <summary>
    /// Rebuilds each queue through CreateQueue, then overwrites the saved fields on the queue that
    /// GetQueue returns for the same position.
    /// </summary>
    private static StationQueueManager ReadStationQueues(BinaryReader reader, int version)
    {
        var manager = new StationQueueManager();
        int count = reader.ReadInt32();

        for (int q = 0; q < count; q++)
        {
            int bx = reader.ReadInt32();
            int by = reader.ReadInt32();
            int stationType = reader.ReadInt32();
            int maxSlots = reader.ReadInt32();
            long lastUpdatedBits = reader.ReadInt64();
            float activeProgress = reader.ReadSingle();
            // Fuel level exists only from version 13 on. Older queues start with 0 fuel.
            float fuelLevel = version >= 13 ? reader.ReadSingle() : 0f;

            manager.CreateQueue(bx, by, (BlockType)stationType);
            var queue = manager.GetQueue(bx, by)!;
            queue.MaxSlots = maxSlots;
            queue.LastUpdated = DateTime.FromBinary(lastUpdatedBits);
            queue.ActiveProgressSeconds = activeProgress;
            queue.FuelLevel = fuelLevel;

            int entryCount = reader.ReadInt32();
            for (int i = 0; i < entryCount; i++)
            {
                string itemId = reader.ReadString();
                int outputCount = reader.ReadInt32();
                float duration = reader.ReadSingle();
                bool completed = reader.ReadBoolean();

                // Entries are appended in file order, so queue order is preserved.
                queue.Entries.Add(new QueueEntry
                {
                    OutputItemId = itemId,
                    OutputCount = outputCount,
                    DurationSeconds = duration,
                    Completed = completed
                });
            }
        }

        return manager;
    }

    // --- Ore regrowth persistence ---

    private static void WriteOreRegrowth(BinaryWriter writer, OreRegrowthManager? manager)
    {
        if (manager == null)
        {
            writer.Write(0);
            return;
        }

        // Each entry is block x and y as ints, the ore block type as a ushort, and the regrow time
        // via DateTime.ToBinary.
        var entries = manager.Entries;
        writer.Write(entries.Count);
        foreach (var e in entries)
        {
            writer.Write(e.X);
            writer.Write(e.Y);
            writer.Write((ushort)e.BlockType);
            writer.Write(e.RegrowAt.ToBinary());
        }
    }

    private static OreRegrowthManager ReadOreRegrowth(BinaryReader reader)
    {
        var manager = new OreRegrowthManager();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int x = reader.ReadInt32();
            int y = reader.ReadInt32();
            var blockType = (BlockType)reader.ReadUInt16();
            long ticks = reader.ReadInt64();
            manager.AddRaw(new RegrowthEntry(x, y, blockType, DateTime.FromBinary(ticks)));
        }
        return manager;
    }

    // --- Tree persistence ---

    private static void WriteTrees(BinaryWriter writer, TreeManager? manager)
    {
        if (manager == null)
        {
            writer.Write(0);
            return;
        }

        // Layout for version 14 and later: an id int, x and y ints, a tree type byte, and a
        // current damage float.
        var trees = manager.Trees;
        writer.Write(trees.Count);
        foreach (var tree in trees)
        {
            writer.Write(tree.Id);
            writer.Write(tree.X);
            writer.Write(tree.Y);
            writer.Write((byte)tree.Type);
            writer.Write(tree.CurrentDamage);
        }
    }

    /// <summary>
    /// Maps the tree type byte used before version 14 to the current TreeType. Unknown values fall
    /// back to Oak; for example, 3 becomes Willow and 9 becomes Oak.
    /// </summary>
    private static TreeType MigrateOldTreeType(byte oldType) => oldType switch
    {
        0 => TreeType.Oak,      // Normal
        1 => TreeType.Pine,     // Jungle
        2 => TreeType.Birch,    // Snow
        3 => TreeType.Willow,   // Mushroom
        4 => TreeType.Aspen,    // Desert
        5 => TreeType.Deadwood, // Corruption
        _ => TreeType.Oak
    };

    /// <summary>
    /// Handles three layouts. Version 14 and later store ids and int coordinates, which are added
    /// directly. Versions 8 and 9 to 13 store float coordinates plus extra fields that are read
    /// only to advance the stream. Each of those older trees is re-planted through CanPlant and
    /// PlantTree, so a tree that no longer fits the loaded world is dropped.
    /// </summary>
    private static TreeManager ReadTrees(BinaryReader reader, int version, GameWorld? world)
    {
        var manager = new TreeManager();
        // The manager is sized to the world in blocks before any tree is added.
        if (world != null)
            manager.Initialize(world.WidthInBlocks, world.HeightInBlocks);

        int count = reader.ReadInt32();

        if (version >= 14)
        {
            // New format: ints for coords
            for (int i = 0; i < count; i++)
            {
                int id = reader.ReadInt32();
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                var type = (TreeType)reader.ReadByte();
                float damage = reader.ReadSingle();

                var tree = new TreeInstance
                {
                    Id = id,
                    X = x,
                    Y = y,
                    Type = type,
                    CurrentDamage = damage,
                };
                manager.AddTreeRaw(tree);
            }
            // Called once after all raw adds rather than once per tree.
            manager.RebuildGrid();
        }
        else if (version == 8)
        {
            // Version 8 format: floats + Id, no damage
            for (int i = 0; i < count; i++)
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float trunkHeight = reader.ReadSingle();
                byte oldType = reader.ReadByte();
                long id = reader.ReadInt64();
                float upgradeBoost = reader.ReadSingle();
                float growth = reader.ReadSingle();
                float damage = 0f; // Version 8 stored no damage

                // Math.Round uses banker's rounding by default: 2.5 becomes 2, 3.5 becomes 4, and
                // 2.6 becomes 3.
                int ix = (int)Math.Round(x);
                int iy = (int)Math.Round(y);
                var type = MigrateOldTreeType(oldType);
                var tree = new TreeInstance
                {
                    X = ix,
                    Y = iy,
                    Type = type,
                    CurrentDamage = damage,
                };
                // Version 8 trees get no Id here, and each is added only if CanPlant accepts its
                // position and type.
                if (world != null && manager.CanPlant(ix, iy, type, world))
                    manager.PlantTree(tree, world);
            }
        }
        else
        {
            // Older float format with damage, no Id
            for (int i = 0; i < count; i++)
            {
                // This branch serves versions 9 to 13, which store damage after the growth value
                // and have no id.
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float trunkHeight = reader.ReadSingle();
                byte oldType = reader.ReadByte();
                float upgradeBoost = reader.ReadSingle();
                float growth = reader.ReadSingle();
                float damage = reader.ReadSingle();

                int ix = (int)Math.Round(x);
                int iy = (int)Math.Round(y);
                var type = MigrateOldTreeType(oldType);
                var tree = new TreeInstance
                {
                    X = ix,
                    Y = iy,
                    Type = type,
                    CurrentDamage = damage,
                };
                if (world != null && manager.CanPlant(ix, iy, type, world))
                    manager.PlantTree(tree, world);
            }
        }

        return manager;
    }

    // --- Tree regrowth persistence ---

    private static void WriteTreeRegrowth(BinaryWriter writer, TreeRegrowthManager? manager)
    {
        if (manager == null)
        {
            writer.Write(0);
            return;
        }

        // Each entry is x and y ints, a tree type byte, and the regrow time via ToBinary, matching
        // the version 14+ branch of ReadTreeRegrowth.
        var entries = manager.Entries;
        writer.Write(entries.Count);
        foreach (var e in entries)
        {
            writer.Write(e.X);
            writer.Write(e.Y);
            writer.Write((byte)e.Type);
            writer.Write(e.RegrowAt.ToBinary());
        }
    }

    private static TreeRegrowthManager ReadTreeRegrowth(BinaryReader reader, int version)
    {
        var manager = new TreeRegrowthManager();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            // The layout is chosen per entry, though one file uses the same layout for all its
            // entries.
            if (version >= 14)
            {
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                var type = (TreeType)reader.ReadByte();
                long ticks = reader.ReadInt64();
                manager.AddRaw(new TreeRegrowthEntry(x, y, type, DateTime.FromBinary(ticks)));
            }
            else
            {
                // Old float format with trunkHeight/upgradeBoost
                float x = reader.ReadSingle();
                // Older entries also carry trunk height and an upgrade boost. Only the position
                // (rounded as in ReadTrees), the migrated type and the regrow time are kept.
                float y = reader.ReadSingle();
                float trunkHeight = reader.ReadSingle();
                byte oldType = reader.ReadByte();
                float upgradeBoost = reader.ReadSingle();
                long ticks = reader.ReadInt64();
                var type = MigrateOldTreeType(oldType);
                manager.AddRaw(new TreeRegrowthEntry(
                    (int)Math.Round(x), (int)Math.Round(y), type, DateTime.FromBinary(ticks)));
            }
        }
        return manager;
    }

    // --- Lantern persistence ---

    private static void WriteLanterns(BinaryWriter writer, GameWorld world)
    {
        // ToList takes a snapshot, so the written count equals the number of records that follow.
        var entities = world.Lanterns.ToList();
        writer.Write(entities.Count);
        foreach (var (x, y, layer) in entities)
        {
            writer.Write(x);
            writer.Write(y);
            // The item id is stored so lantern variants come back as they were, followed by the
            // layer as one byte.
            writer.Write(world.GetLanternItemId(x, y, layer));
            writer.Write((byte)layer);
        }
    }

    /// <summary>
    /// Fills in missing fields by version: before 17 every lantern gets the "Lantern" id, and
    /// before 18 every lantern goes on the Tiles layer.
    /// </summary>
    private static void ReadLanterns(BinaryReader reader, GameWorld world, int version)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int x = reader.ReadInt32();
            int y = reader.ReadInt32();
            // v17+ stores itemId; v11-16 stored only coordinates → default to Lantern
            string itemId = version >= 17 ? reader.ReadString() : "Lantern";
            // v18+ has layer byte; older versions default to Tiles
            var layer = version >= 18 ? (BlockLayer)reader.ReadByte() : BlockLayer.Tiles;
            world.AddLantern(x, y, layer, itemId);
        }
    }

    // --- Ladder persistence ---

    private static void WriteLadders(BinaryWriter writer, GameWorld world)
    {
        // Ladders are coordinates only: a count, then x and y ints per ladder.
        var entities = world.Ladders.ToList();
        writer.Write(entities.Count);
        foreach (var (x, y) in entities)
        {
            writer.Write(x);
            writer.Write(y);
        }
    }

    /// <summary>
    /// Present from version 10 on. Load calls this before ReadLanterns because Save writes ladders
    /// before lanterns.
    /// </summary>
    private static void ReadLadders(BinaryReader reader, GameWorld world)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int x = reader.ReadInt32();
            int y = reader.ReadInt32();
            world.AddLadder(x, y);
        }
    }

    // --- Beacon persistence ---

    private static void WriteBeacons(BinaryWriter writer, BeaconManager? manager)
    {
        if (manager == null)
        {
            writer.Write(0);
            return;
        }

        // Each beacon is its name string followed by x and y ints.
        var beacons = manager.Beacons;
        writer.Write(beacons.Count);
        foreach (var b in beacons)
        {
            writer.Write(b.Name);
            writer.Write(b.X);
            writer.Write(b.Y);
        }
    }

    /// <summary>
    /// Beacons are re-added through AddBeacon in file order.
    /// </summary>
    private static BeaconManager ReadBeacons(BinaryReader reader)
    {
        var manager = new BeaconManager();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string name = reader.ReadString();
            int x = reader.ReadInt32();
            int y = reader.ReadInt32();
            manager.AddBeacon(name, x, y);
        }
        return manager;
    }
}
