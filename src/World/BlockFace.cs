namespace Buildaria.World;

/// <summary>
/// A face of a block cube, used to pick its texture.
/// </summary>
public enum BlockFace
{
    Front,
    Back,
    Left,
    Right,
    Top,
    Bottom,
}
