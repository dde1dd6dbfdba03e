/*
 * Reads blocks, items, fuel values, recipes and material groups from a read-only SQLite file in
 * the assets folder into plain records, lists and dictionaries. Initialize opens one shared
 * connection that every query uses, so it must run first, and Dispose closes it. Each query runs
 * its SQL, walks the reader once and maps columns by position. SQL NULL becomes C# null for
 * optional fields, and nonzero integers become true for flags. QueryRecipes stitches two queries
 * together through a dictionary keyed by recipe id.
 */
using Microsoft.Data.Sqlite;

namespace Buildaria.Data;

/// <summary>
/// Loads game content from a SQLite database.
/// Queries and hydrates records without MonoGame dependencies — record types are game-agnostic.
/// </summary>
public static class GameDatabase
{
    /// <summary>
    /// Null before Initialize and after Dispose; the query methods dereference it with !, so
    /// calling them at those times throws NullReferenceException.
    /// </summary>
    private static SqliteConnection? _connection;

    public static void Initialize(string assetsPath)
    {
        var dbPath = Path.Combine(assetsPath, "game.db");
        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Game database not found: {dbPath}");

        // Mode=ReadOnly makes any write through this connection fail; the file must already exist,
        // as checked above.
        _connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        _connection.Open();
    }

    public static void Dispose()
    {
        _connection?.Dispose();
        // Clearing the field lets Initialize open a fresh connection later.
        _connection = null;
    }

    /// <summary>
    /// Returns one BlockRecord per matching row; Durability and RegrowSeconds are read as doubles
    /// and narrowed to float.
    /// </summary>
    public static List<BlockRecord> QueryBlocks()
    {
        var result = new List<BlockRecord>();
        using var cmd = _connection!.CreateCommand();
        // The inner join keeps only Block or Station items that also have a block_properties row.
        cmd.CommandText = @"
            SELECT i.name, bp.texture, bp.texture_front, bp.texture_side,
                   bp.texture_top, bp.texture_bottom, bp.texture_left, bp.texture_right,
                   bp.texture_back, i.icon,
                   bp.map_color_r, bp.map_color_g, bp.map_color_b, bp.durability,
                   bp.is_mineable, bp.is_solid, bp.is_liquid, bp.is_dangerous,
                   bp.placement_category, i.display_name,
                   bp.regrow_seconds, bp.is_player_placeable
            FROM items i
            JOIN block_properties bp ON bp.item_id = i.id
            WHERE i.type IN ('Block', 'Station')";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Reader indexes must match the SELECT column order; columns guarded by IsDBNull may
            // be NULL, while the others are read directly.
            result.Add(new BlockRecord
            {
                Id = reader.GetString(0),
                Texture = reader.GetString(1),
                TextureFront = reader.IsDBNull(2) ? null : reader.GetString(2),
                TextureSide = reader.IsDBNull(3) ? null : reader.GetString(3),
                TextureTop = reader.IsDBNull(4) ? null : reader.GetString(4),
                TextureBottom = reader.IsDBNull(5) ? null : reader.GetString(5),
                TextureLeft = reader.IsDBNull(6) ? null : reader.GetString(6),
                TextureRight = reader.IsDBNull(7) ? null : reader.GetString(7),
                TextureBack = reader.IsDBNull(8) ? null : reader.GetString(8),
                Icon = reader.IsDBNull(9) ? null : reader.GetString(9),
                MapColorR = reader.GetInt32(10),
                MapColorG = reader.GetInt32(11),
                MapColorB = reader.GetInt32(12),
                Durability = (float)reader.GetDouble(13),
                IsMineable = reader.GetInt32(14) != 0,
                IsSolid = reader.GetInt32(15) != 0,
                IsLiquid = reader.GetInt32(16) != 0,
                IsDangerous = reader.GetInt32(17) != 0,
                PlacementCategory = reader.IsDBNull(18) ? null : reader.GetString(18),
                DisplayName = reader.IsDBNull(19) ? null : reader.GetString(19),
                RegrowSeconds = reader.IsDBNull(20) ? null : (float)reader.GetDouble(20),
                IsPlayerPlaceable = reader.GetInt32(21) != 0,
            });
        }
        return result;
    }

    /// <summary>
    /// Returns an empty dictionary when no item has a positive fuel value.
    /// </summary>
    public static Dictionary<string, float> QueryFuelValues()
    {
        // Keys ignore case, so a lookup for coal finds Coal; the WHERE clause drops items whose
        // fuel_value is zero, negative or NULL.
        var result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT name, fuel_value FROM items WHERE fuel_value > 0";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result[reader.GetString(0)] = (float)reader.GetDouble(1);
        return result;
    }

    public static List<ItemRecord> QueryItems()
    {
        var result = new List<ItemRecord>();
        using var cmd = _connection!.CreateCommand();
        // Every non-Block item is returned, Stations included. The LEFT JOINs keep items that have
        // no tool, weapon or consumable row, and COALESCE prefers the tool value over the weapon
        // value when both exist.
        cmd.CommandText = @"
            SELECT i.name, i.type, i.display_name, i.icon, i.max_stack,
                   COALESCE(tp.hit_damage, wp.hit_damage),
                   COALESCE(tp.attack_damage, wp.attack_damage),
                   COALESCE(tp.swing_cooldown, wp.swing_cooldown),
                   CASE
                       WHEN i.place_block_id IS NOT NULL THEN pb.name
                       WHEN i.type = 'Station' THEN i.name
                       ELSE NULL
                   END,
                   cp.food_value,
                   i.light_r, i.light_g, i.light_b, i.light_radius, i.light_intensity
            FROM items i
            LEFT JOIN tool_properties tp ON tp.item_id = i.id
            LEFT JOIN weapon_properties wp ON wp.item_id = i.id
            LEFT JOIN consumable_properties cp ON cp.item_id = i.id
            LEFT JOIN items pb ON pb.id = i.place_block_id
            WHERE i.type != 'Block'";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // PlaceBlock comes from the CASE column. It is the name of the item referenced by
            // place_block_id, or else the item's own name when it is a Station, or else null. A
            // Station named forge with no place_block_id thus places forge.
            result.Add(new ItemRecord
            {
                Id = reader.GetString(0),
                Type = reader.GetString(1),
                Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                Icon = reader.IsDBNull(3) ? null : reader.GetString(3),
                MaxStack = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                HitDamage = reader.IsDBNull(5) ? null : (float)reader.GetDouble(5),
                AttackDamage = reader.IsDBNull(6) ? null : (float)reader.GetDouble(6),
                SwingCooldown = reader.IsDBNull(7) ? null : (float)reader.GetDouble(7),
                PlaceBlock = reader.IsDBNull(8) ? null : reader.GetString(8),
                FoodValue = reader.IsDBNull(9) ? null : (float)reader.GetDouble(9),
                LightR = reader.GetInt32(10),
                LightG = reader.GetInt32(11),
                LightB = reader.GetInt32(12),
                LightRadius = (float)reader.GetDouble(13),
                LightIntensity = (float)reader.GetDouble(14),
            });
        }
        return result;
    }

    public static List<RecipeRecord> QueryRecipes()
    {
        // Keyed by recipe id so the second query can attach each input row to its recipe.
        var recipes = new Dictionary<int, RecipeRecord>();

        using (var cmd = _connection!.CreateCommand())
        {
            cmd.CommandText = @"
                SELECT r.id, s.name, o.name, r.output_count, r.time, o.type
                FROM recipes r
                JOIN items s ON s.id = r.station_id
                JOIN items o ON o.id = r.output_item_id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Block and Station outputs go in OutputBlock, anything else in OutputItem, as
                // for inputs below; Inputs starts empty and is filled by the next query.
                var type = reader.GetString(5);
                var isBlock = type == "Block" || type == "Station";
                var recipe = new RecipeRecord
                {
                    Station = reader.GetString(1),
                    OutputItem = isBlock ? null : reader.GetString(2),
                    OutputBlock = isBlock ? reader.GetString(2) : null,
                    OutputCount = reader.GetInt32(3),
                    Time = (float)reader.GetDouble(4),
                    Inputs = [],
                };
                // Recipes whose station or output item is missing from items are dropped by the
                // inner joins and never enter this dictionary.
                recipes[reader.GetInt32(0)] = recipe;
            }
        }

        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = @"
                SELECT ri.recipe_id, i.name, i.type, mg.name, mg.display_name, ri.count
                FROM recipe_inputs ri
                LEFT JOIN items i ON i.id = ri.item_id
                LEFT JOIN material_groups mg ON mg.id = ri.group_id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var recipeId = reader.GetInt32(0);
                // Input rows for recipes not loaded above are ignored.
                if (!recipes.TryGetValue(recipeId, out var recipe)) continue;
                // A non-null group name takes priority: the row becomes a group input and its item
                // columns are not read.
                if (!reader.IsDBNull(3))
                {
                    recipe.Inputs.Add(new RecipeInputRecord
                    {
                        GroupId = reader.GetString(3),
                        GroupDisplayName = reader.GetString(4),
                        Count = reader.GetInt32(5),
                    });
                }
                else
                {
                    var name = reader.GetString(1);
                    var type = reader.GetString(2);
                    var isBlock = type == "Block" || type == "Station";
                    recipe.Inputs.Add(new RecipeInputRecord
                    {
                        Item = isBlock ? null : name,
                        Block = isBlock ? name : null,
                        Count = reader.GetInt32(5),
                    });
                }
            }
        }

        // Recipe ids are dropped here; only the records are returned.
        return new List<RecipeRecord>(recipes.Values);
    }

    public static Dictionary<string, List<string>> QueryMaterialGroups()
    {
        // Group names are matched ignoring case.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _connection!.CreateCommand();
        // Ordering by group, then sort_order, means each list is built in its sort_order as the
        // rows arrive.
        cmd.CommandText = @"
            SELECT mg.name, i.name
            FROM material_group_members mgm
            JOIN material_groups mg ON mg.id = mgm.group_id
            JOIN items i ON i.id = mgm.item_id
            ORDER BY mg.name, mgm.sort_order";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var groupName = reader.GetString(0);
            var itemName = reader.GetString(1);
            if (!result.TryGetValue(groupName, out var list))
                result[groupName] = list = [];
            list.Add(itemName);
        }
        return result;
    }
}
