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
