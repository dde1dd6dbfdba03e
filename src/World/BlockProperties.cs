/*
 * Static shortcuts that each read a single field from BlockRegistry.Get. Each one throws
 * InvalidOperationException until BlockRegistry.Initialize has run, and a type without a
 * registered definition answers with Air's values.
 */
namespace Buildaria.World
{
    /// <summary>
    /// Provides block properties using the BlockRegistry
    /// </summary>
    public static class BlockProperties
    {
        public static float GetDurability(BlockType type) => BlockRegistry.Get(type).Durability;

        public static bool IsMineable(BlockType type) => BlockRegistry.Get(type).IsMineable;

        /// <summary>
        /// Reads IsPlayerPlaceable, not the placement category.
        /// </summary>
        public static bool IsPlaceable(BlockType type) => BlockRegistry.Get(type).IsPlayerPlaceable;

        public static bool IsSolid(BlockType type) => BlockRegistry.Get(type).IsSolid;

        public static bool IsLiquid(BlockType type) => BlockRegistry.Get(type).IsLiquid;

        public static bool IsDangerous(BlockType type) => BlockRegistry.Get(type).IsDangerous;

        public static string GetPlacementCategory(BlockType type) => BlockRegistry.Get(type).PlacementCategory;

        /// <summary>
        /// Null when the definition has no regrow time.
        /// </summary>
        public static float? GetRegrowSeconds(BlockType type) => BlockRegistry.Get(type).RegrowSeconds;
    }
}
