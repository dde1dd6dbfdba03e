/*
 * Immutable description of one block type: per-face texture names, icon, map color, durability and
 * behavior flags, all set once by the constructor. Any face texture or icon that is not supplied
 * falls back to the front texture, while display name, placement category and regrow time stay
 * null when omitted.
 */
namespace Buildaria.World
{
    /// <summary>
    /// Defines properties for each block type
    /// </summary>
    public sealed class BlockDefinition
    {
        public string FrontTexture { get; }
        public string TopTexture { get; }
        public string BottomTexture { get; }
        public string LeftTexture { get; }
        public string RightTexture { get; }
        public string BackTexture { get; }
        public string IconFile { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Color of the block on the map, as three byte channels, so each channel is 0 to 255.
        /// </summary>
        public (byte R, byte G, byte B) MapColor { get; }
        public float Durability { get; }
        public bool IsMineable { get; }
        public bool IsSolid { get; }
        public bool IsLiquid { get; }
        public bool IsDangerous { get; }
        public string PlacementCategory { get; }
        /// <summary>
        /// Null means no regrow time was given; the value is only stored here.
        /// </summary>
        public float? RegrowSeconds { get; }
        public bool IsPlayerPlaceable { get; }

        public BlockDefinition(
            string frontTexture,
            (byte R, byte G, byte B) mapColor,
            float durability,
            bool isMineable,
            bool isSolid,
            bool isLiquid,
            bool isDangerous,
            string iconFile = null,
            string displayName = null,
            string topTexture = null,
            string bottomTexture = null,
            string leftTexture = null,
            string rightTexture = null,
            string backTexture = null,
            string placementCategory = null,
            float? regrowSeconds = null,
            bool isPlayerPlaceable = false)
        {
            FrontTexture = frontTexture;
            // Null side arguments inherit the front texture, so passing only frontTexture "stone"
            // gives all six faces and the icon the name "stone".
            TopTexture = topTexture ?? frontTexture;
            BottomTexture = bottomTexture ?? frontTexture;
            LeftTexture = leftTexture ?? frontTexture;
            RightTexture = rightTexture ?? frontTexture;
            BackTexture = backTexture ?? frontTexture;
            IconFile = iconFile ?? frontTexture;
            DisplayName = displayName;
            MapColor = mapColor;
            Durability = durability;
            IsMineable = isMineable;
            IsSolid = isSolid;
            IsLiquid = isLiquid;
            IsDangerous = isDangerous;
            PlacementCategory = placementCategory;
            RegrowSeconds = regrowSeconds;
            IsPlayerPlaceable = isPlayerPlaceable;
        }
    }
}
