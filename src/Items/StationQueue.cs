using Buildaria.World;

namespace Buildaria.Items;

public class QueueEntry
{
    public string OutputItemId { get; set; }
    public int OutputCount { get; set; }
    public float DurationSeconds { get; set; }
    public bool Completed { get; set; }
}

public class StationQueue
{
    public BlockType StationType { get; set; }
    public List<QueueEntry> Entries { get; set; } = new();
    public float ActiveProgressSeconds { get; set; }
    public float FuelLevel { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to three queued entries per station.
    /// </summary>
    public int MaxSlots { get; set; } = 3;
}

/// <summary>
/// Fuel-based queue policy:
/// - Stations that need fuel only accept a recipe when their fuelLevel covers the recipe time.
///   Adding a recipe deducts the recipe time from fuelLevel.
/// - CraftingTable (Workbench) is exempt — no fuel requirement at all.
/// </summary>
public class StationQueueManager
{
    public const float MaxFuel = 1000f;

    public static bool NeedsFuel(BlockType stationType)
    {
        // Every station type except CraftingTable needs fuel, including types added later.
        return stationType != BlockType.CraftingTable;
    }
    private readonly Dictionary<long, StationQueue> _queues = new Dictionary<long, StationQueue>();

    public IReadOnlyDictionary<long, StationQueue> AllQueues => _queues;

    // ──────────────── Key helpers ────────────────
    private static long PackKey(int x, int y) => ((long)x << 32) | (uint)y;
    /// <summary>
    /// Reverses PackKey: the high 32 bits give x, and the low 32 bits cast back to int restore a
    /// negative y, e.g. y = -1 was stored as 0xFFFFFFFF and unpacks to -1.
    /// </summary>
    public static (int x, int y) UnpackKey(long key) => ((int)(key >> 32), (int)(key & 0xFFFFFFFF));

    // ──────────────── Station management ────────────────
    public void CreateQueue(int x, int y, BlockType stationType)
    {
        var key = PackKey(x, y);
        // Creating a queue at an occupied spot keeps the existing queue, so its entries, fuel and
        // progress survive a repeated call.
        if (_queues.ContainsKey(key)) return;
        _queues[key] = new StationQueue
        {
            StationType = stationType,
            MaxSlots = GetDefaultMaxSlots(stationType),
            LastUpdated = DateTime.UtcNow
        };
    }

    public void RemoveQueue(int x, int y)
    {
        _queues.Remove(PackKey(x, y));
    }

    public bool HasQueue(int x, int y) => _queues.ContainsKey(PackKey(x, y));
    public StationQueue? GetQueue(int x, int y)
    {
        _queues.TryGetValue(PackKey(x, y), out var q);
        return q;
    }

    public bool HasActiveEntries(int x, int y)
    {
        var q = GetQueue(x, y);
        return q is not null && q.Entries.Count > 0;
    }

    // ──────────────── Queue operations ────────────────
    public bool TryEnqueue(int x, int y, StationRecipe recipe)
    {
        var queue = GetQueue(x, y);
        if (queue is null) return false;
        if (queue.Entries.Count >= queue.MaxSlots) return false;

        // Fuel check: stations that need fuel must have enough before accepting a recipe
        if (NeedsFuel(queue.StationType))
        {
            // Fuel is charged in full when the recipe is queued, not while it runs, so removing
            // the queue or never collecting the item does not refund it.
            if (queue.FuelLevel < recipe.TimeSeconds) return false;
            queue.FuelLevel -= recipe.TimeSeconds;
        }

        queue.Entries.Add(new QueueEntry
        {
            OutputItemId = recipe.OutputItemId,
            OutputCount = recipe.OutputCount,
            DurationSeconds = recipe.TimeSeconds,
            Completed = false
        });
        return true;
    }

    public bool AddFuel(int x, int y, float amount)
    {
        var queue = GetQueue(x, y);
        if (queue is null) return false;
        // A full tank rejects more fuel; otherwise any excess above MaxFuel is clipped.
        if (queue.FuelLevel >= MaxFuel) return false;
        queue.FuelLevel = Math.Min(queue.FuelLevel + amount, MaxFuel);
        return true;
    }

    /// <summary>Grab a completed queue entry, removing it from the queue.</summary>
    public Item? GrabCompleted(int x, int y, int index)
    {
        var queue = GetQueue(x, y);
        if (queue is null || index < 0 || index >= queue.Entries.Count) return null;
        var entry = queue.Entries[index];
        // Uncompleted entries cannot be grabbed, and the queue is left unchanged when null is
        // returned.
        if (!entry.Completed) return null;
        var item = ItemRegistry.CreateItem(entry.OutputItemId, entry.OutputCount);
        // Removing by index shifts later entries down, so indices held by the caller are stale
        // after a grab.
        queue.Entries.RemoveAt(index);
        return item;
    }

    // ──────────────── Time resolution ────────────────
    /// <summary>
    /// Compute offline progress by comparing current time against LastUpdated.
    /// Advances entries in FIFO order, marking them completed as time allows.
    /// </summary>
    public void ResolveQueue(StationQueue? queue)
    {
        if (queue is null || queue.Entries.Count == 0)
        {
            // Even an empty queue gets its clock reset, so idle time is never counted toward a
            // recipe queued later.
            if (queue is not null) queue.LastUpdated = DateTime.UtcNow;
            return;
        }


        var elapsed = (DateTime.UtcNow - queue.LastUpdated).TotalSeconds;
        // A clock that reads earlier than LastUpdated yields no progress; the timestamp is still
        // moved to now.
        if (elapsed <= 0) { queue.LastUpdated = DateTime.UtcNow; return; }

        // Find the current active entry (the first non-completed one)
        int i = 0;
        while (i < queue.Entries.Count && queue.Entries[i].Completed) i++;

        while (elapsed > 0 && i < queue.Entries.Count)
        {
            var entry = queue.Entries[i];
            if (entry.Completed) { i++; continue; }

            // ActiveProgressSeconds belongs to the queue, not the entry, so it always refers to
            // the first uncompleted entry and is reset to zero whenever that entry finishes.
            var remaining = entry.DurationSeconds - queue.ActiveProgressSeconds;
            // Leftover time carries into the next entry: 100 s elapsed against entries of 30 s and
            // 90 s with 10 s progress completes the first (20 s used) and leaves 80 s of progress
            // on the second.
            if (elapsed >= remaining)
            {
                entry.Completed = true;
                elapsed -= remaining;
                queue.ActiveProgressSeconds = 0;
                i++;
            }
            else
            {
                queue.ActiveProgressSeconds += (float)elapsed;
                elapsed = 0;
            }
        }

        queue.LastUpdated = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the active queue entry while the game is running.
    /// Increments ActiveProgressSeconds and marks the entry completed
    /// once its duration elapses. No-op for null/empty queues or when
    /// everything is already completed.
    /// </summary>
    public void UpdateLive(StationQueue? queue, float deltaSeconds)
    {
        if (queue is null || queue.Entries.Count == 0) return;

        QueueEntry? active = null;
        foreach (var entry in queue.Entries)
        {
            if (entry.Completed) continue;
            active = entry;
            break;
        }

        if (active is null) return;

        queue.ActiveProgressSeconds += deltaSeconds;
        // Only one entry can finish per frame; surplus delta beyond the duration is dropped rather
        // than carried over, unlike in ResolveQueue.
        if (queue.ActiveProgressSeconds >= active.DurationSeconds)
        {
            active.Completed = true;
            queue.ActiveProgressSeconds = 0;
        }

        // Stamping the time here keeps ResolveQueue from counting the same seconds again after
        // live updates.
        queue.LastUpdated = DateTime.UtcNow;
    }

    public static int GetDefaultMaxSlots(BlockType stationType)
    {
        return stationType switch
        {
            BlockType.Forge    => 4,
            BlockType.Anvil    => 4,
            BlockType.Stove    => 4,
            BlockType.Kiln     => 4,
            BlockType.ImbuingTable => 2,
            _ => 3
        };
    }
}

/// <summary>Represents a recipe registered for station queue production.</summary>
public sealed class StationRecipe
{
    public BlockType Station { get; }
    public string OutputItemId { get; }
    public int OutputCount { get; }
    public float TimeSeconds { get; }
    public IReadOnlyList<RecipeIngredient> Inputs { get; }

    public StationRecipe(BlockType station, string outputItemId, int outputCount, float timeSeconds, IReadOnlyList<RecipeIngredient> inputs)
    {
        Station = station;
        OutputItemId = outputItemId;
        OutputCount = outputCount;
        TimeSeconds = timeSeconds;
        Inputs = inputs;
    }
}

/// <summary>Represents an input to a recipe.</summary>
public sealed class RecipeIngredient
{
    public string? ItemId { get; }
    public string? GroupId { get; }
    public string? GroupDisplayName { get; }
    public int Count { get; }
    public bool IsGroup => GroupId is not null;

    public RecipeIngredient(string itemId, int count) { ItemId = itemId; Count = count; }
    public RecipeIngredient(string groupId, string groupDisplayName, int count) { GroupId = groupId; GroupDisplayName = groupDisplayName; Count = count; }
}
