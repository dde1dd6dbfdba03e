/*
 * Reads recipes once from the database and files them by crafting-station BlockType. Each output
 * becomes an item id, and each input becomes an item id or a material group reference. An unknown
 * station or block name, or a recipe without an output, stops the load with an exception.
 * GetRecipes refuses to answer until Initialize has run.
 */
using Buildaria.Data;
using Buildaria.World;

namespace Buildaria.Items;

/// <summary>
/// Loads and provides access to crafting recipes from game.db.
/// </summary>
public static class RecipeRegistry
{
    private static readonly Dictionary<BlockType, List<StationRecipe>> RecipesByStation = new();
    private static bool _isLoaded;

    public static bool IsLoaded => _isLoaded;

    public static void Initialize()
    {
        if (_isLoaded) return;
        LoadFromDatabase();
        _isLoaded = true;
    }

    public static IReadOnlyList<StationRecipe> GetRecipes(BlockType station)
    {
        if (!_isLoaded) throw new InvalidOperationException("RecipeRegistry not initialized. Call RecipeRegistry.Initialize before use.");
        // A station with no recipes gets an empty list rather than null.
        return RecipesByStation.TryGetValue(station, out var recipes) ? recipes : Array.Empty<StationRecipe>();
    }

    private static void LoadFromDatabase()
    {
        var records = GameDatabase.QueryRecipes();
        // Clearing first makes a load replace any earlier recipes instead of adding to them.
        RecipesByStation.Clear();
        foreach (var recipe in records)
        {
            if (!Enum.TryParse<BlockType>(recipe.Station, out var station))
                throw new InvalidOperationException($"Unknown station '{recipe.Station}' in game.db.");

            string? outputItemId = ResolveOutputItemId(recipe);
            if (string.IsNullOrWhiteSpace(outputItemId))
                throw new InvalidOperationException($"Recipe for station '{recipe.Station}' missing output item.");

            // Counts below 1 become 1, both for the output here and for each ingredient below; the
            // time is kept as given.
            int outputCount = Math.Max(1, recipe.OutputCount);
            float duration = recipe.Time;
            var ingredients = new List<RecipeIngredient>();
            if (recipe.Inputs != null)
            {
                foreach (var input in recipe.Inputs)
                {
                    int count = Math.Max(1, input.Count);
                    // A group id takes precedence over item and block fields, and the ingredient
                    // is then stored as a group reference with its display name.
                    if (!string.IsNullOrWhiteSpace(input.GroupId))
                    {
                        ingredients.Add(new RecipeIngredient(
                            groupId: input.GroupId,
                            groupDisplayName: input.GroupDisplayName,
                            count: count));
                        continue;
                    }
                    string? inputItemId = ResolveInputItemId(input);
                    // An input with neither an item nor a block is dropped without error, so the
                    // recipe loads with fewer ingredients.
                    if (string.IsNullOrWhiteSpace(inputItemId)) continue;
                    ingredients.Add(new RecipeIngredient(inputItemId, count));
                }
            }

            var entry = new StationRecipe(station, outputItemId, outputCount, duration, ingredients);
            if (!RecipesByStation.TryGetValue(station, out var list))
            {
                list = new List<StationRecipe>();
                RecipesByStation[station] = list;
            }
            // Within each station, recipes keep their database order.
            list.Add(entry);
        }
    }

    private static string? ResolveOutputItemId(RecipeRecord recipe)
    {
        // An explicit output item wins over an output block. A block becomes its enum-name item
        // id, the same id ItemRegistry uses for block items.
        if (!string.IsNullOrWhiteSpace(recipe.OutputItem)) return recipe.OutputItem;
        if (!string.IsNullOrWhiteSpace(recipe.OutputBlock))
        {
            if (!Enum.TryParse<BlockType>(recipe.OutputBlock, out var blockType))
                throw new InvalidOperationException($"Unknown block '{recipe.OutputBlock}' in game.db.");
            return ItemRegistry.BlockItemId(blockType);
        }
        return null;
    }

    private static string? ResolveInputItemId(RecipeInputRecord input)
    {
        // Inputs resolve the same way: the item field first, then the block by enum name.
        if (!string.IsNullOrWhiteSpace(input.Item)) return input.Item;
        if (!string.IsNullOrWhiteSpace(input.Block))
        {
            if (!Enum.TryParse<BlockType>(input.Block, out var blockType))
                throw new InvalidOperationException($"Unknown block '{input.Block}' in game.db.");
            return ItemRegistry.BlockItemId(blockType);
        }
        return null;
    }
}
