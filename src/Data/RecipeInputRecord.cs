namespace Buildaria.Data;

/// <summary>
/// One recipe input: a material group, or a single item or block.
/// </summary>
public class RecipeInputRecord
{
    public string? GroupId;
    public string? GroupDisplayName;
    public string? Item;
    public string? Block;
    public int Count;
}
