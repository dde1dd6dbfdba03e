namespace Buildaria.Data;

/// <summary>
/// A crafting recipe: the station it is made at, its output and its inputs.
/// </summary>
public class RecipeRecord
{
    /// <summary>
    /// Item name of the station the recipe is crafted at.
    /// </summary>
    public string Station;
    public string? OutputItem;
    public string? OutputBlock;
    public int OutputCount;
    public float Time;
    public List<RecipeInputRecord> Inputs;
}
