namespace Buildaria.Data;

/// <summary>
/// A block or station row joined with its block properties.
/// </summary>
public class BlockRecord
{
    /// <summary>
    /// Item name, which must match a BlockType name exactly.
    /// </summary>
    public string Id;
    public string Texture;
    public string? TextureFront;
    public string? TextureSide;
    public string? TextureTop;
    public string? TextureBottom;
    public string? TextureLeft;
    public string? TextureRight;
    public string? TextureBack;
    public string? Icon;
    public int MapColorR;
    public int MapColorG;
    public int MapColorB;
    public float Durability;
    public bool IsMineable;
    public bool IsSolid;
    public bool IsLiquid;
    public bool IsDangerous;
    public string? PlacementCategory;
    public string? DisplayName;
    public float? RegrowSeconds;
    public bool IsPlayerPlaceable;
}
