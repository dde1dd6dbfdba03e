namespace Buildaria.World
{
    /// <summary>
    /// Temperature zones based on depth (Y coordinate in blocks from surface at y=0).
    /// Zone boundaries are checked from the surface downward; the first match wins.
    /// </summary>
    public static class WorldTemperature
    {
        public const int ExtremeColdMaxY = 41;  // up to y=41
        public const int VeryColdMaxY    = 59;  // y=42–59
        public const int ColdMaxY        = 81;  // y=60–81
        public const int AverageMaxY     = 203; // y=82–203
        public const int WarmMaxY        = 324; // y=204–324
        public const int HotMaxY         = 498; // y=325–498
        // y=499+ = Very Hot

        public static TemperatureZone GetZone(int worldY)
        {
            // Comparisons run in ascending order, so each bound is inclusive and any negative y
            // counts as ExtremeCold.
            if (worldY <= ExtremeColdMaxY) return TemperatureZone.ExtremeCold;
            if (worldY <= VeryColdMaxY)    return TemperatureZone.VeryCold;
            if (worldY <= ColdMaxY)        return TemperatureZone.Cold;
            if (worldY <= AverageMaxY)     return TemperatureZone.Average;
            if (worldY <= WarmMaxY)        return TemperatureZone.Warm;
            if (worldY <= HotMaxY)         return TemperatureZone.Hot;
            return TemperatureZone.VeryHot;
        }

        /// <summary>Snow depth in blocks for a given temperature zone.</summary>
        public static int GetSnowDepth(TemperatureZone zone)
        {
            switch (zone)
            {
                case TemperatureZone.ExtremeCold: return 3;
                case TemperatureZone.VeryCold:    return 2;
                case TemperatureZone.Cold:        return 1;
                // Zones from Average downward get no snow.
                default:                          return 0;
            }
        }
    }
}
