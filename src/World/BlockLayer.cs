namespace Buildaria.World;

/// <summary>
/// The three block layers of a chunk, front to back; the value indexes the chunk's block array.
/// </summary>
public enum BlockLayer
{
    Front = 0,
    Back = 1,
    Wall = 2,

    /// <summary>
    /// Layer of lanterns in saves older than v18, which was the front layer.
    /// </summary>
    Tiles = Front,
}
