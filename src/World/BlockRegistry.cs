/*
 * Loads every block definition from the game database once and serves it by BlockType, so
 * Initialize must run before Get. Loading maps each row to a BlockType by name and resolves face
 * textures through fallbacks. It throws InvalidOperationException on an empty table, a blank or
 * unknown id, a missing front texture, or any enum value left without a row.
 */
using Buildaria.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Buildaria.World
{
    public static class BlockRegistry
    {
        private static readonly Dictionary<BlockType, BlockDefinition> Definitions = new();
        /// <summary>
        /// Set only after LoadFromDatabase returns, so a load that throws leaves the registry
        /// unloaded and a later Initialize tries again.
        /// </summary>
        private static bool _isLoaded;

        public static IReadOnlyDictionary<BlockType, BlockDefinition> All => Definitions;
        public static bool IsLoaded => _isLoaded;

        public static void Initialize()
        {
            if (_isLoaded)
            {
                return;
            }

            LoadFromDatabase();
            _isLoaded = true;
        }

        public static BlockDefinition Get(BlockType type)
        {
            if (!_isLoaded)
            {
                throw new InvalidOperationException("BlockRegistry not initialized. Call BlockRegistry.Initialize before use.");
            }

            if (Definitions.TryGetValue(type, out var definition))
            {
                return definition;
            }

            // After a successful load every declared BlockType has an entry, so this fallback only
            // serves values outside the enum's declared members, such as an integer cast to
            // BlockType.
            return Definitions[BlockType.Air];
        }

        private static void LoadFromDatabase()
        {
            List<BlockRecord> blocks = GameDatabase.QueryBlocks();
            if (blocks.Count == 0)
            {
                throw new InvalidOperationException("game.db did not contain any block definitions.");
            }

            // Cleared only after the empty check. If a later row throws, the dictionary holds the
            // rows read so far while _isLoaded stays false.
            Definitions.Clear();

            foreach (BlockRecord block in blocks)
            {
                if (string.IsNullOrWhiteSpace(block.Id))
                {
                    throw new InvalidOperationException("Block id is required in game.db.");
                }

                if (!Enum.TryParse(block.Id, out BlockType type))
                {
                    throw new InvalidOperationException($"Unknown BlockType '{block.Id}' in game.db.");
                }

                string frontTexture = block.TextureFront ?? block.Texture;
                if (string.IsNullOrWhiteSpace(frontTexture))
                {
                    throw new InvalidOperationException($"Block '{block.Id}' must define texture or texture_front.");
                }

                string sideTexture = block.TextureSide;
                // Top and bottom fall back straight to the front texture, while left, right and
                // back try texture_side first. With only texture "dirt" and texture_side
                // "dirt_side", top and bottom get "dirt" and the other three faces get
                // "dirt_side".
                string topTexture = block.TextureTop ?? frontTexture;
                string bottomTexture = block.TextureBottom ?? frontTexture;
                string leftTexture = block.TextureLeft ?? sideTexture ?? frontTexture;
                string rightTexture = block.TextureRight ?? sideTexture ?? frontTexture;
                string backTexture = block.TextureBack ?? sideTexture ?? frontTexture;

                BlockDefinition definition = new BlockDefinition(
                    frontTexture: frontTexture,
                    mapColor: ((byte)block.MapColorR, (byte)block.MapColorG, (byte)block.MapColorB),
                    durability: block.Durability,
                    isMineable: block.IsMineable,
                    isSolid: block.IsSolid,
                    isLiquid: block.IsLiquid,
                    isDangerous: block.IsDangerous,
                    iconFile: block.Icon,
                    displayName: block.DisplayName,
                    topTexture: topTexture,
                    bottomTexture: bottomTexture,
                    leftTexture: leftTexture,
                    rightTexture: rightTexture,
                    backTexture: backTexture,
                    placementCategory: block.PlacementCategory,
                    regrowSeconds: block.RegrowSeconds,
                    isPlayerPlaceable: block.IsPlayerPlaceable);

                // Indexer assignment, so a duplicate id replaces the earlier row's definition
                // instead of throwing.
                Definitions[type] = definition;
            }

            // Every enum member without a row is collected, so the error names all of them at
            // once.
            BlockType[] missing = Enum.GetValues<BlockType>()
                .Where(type => !Definitions.ContainsKey(type))
                .ToArray();

            if (missing.Length > 0)
            {
                throw new InvalidOperationException(
                    $"Missing BlockRegistry definitions for: {string.Join(", ", missing)}");
            }
        }
    }
}
