namespace Buildaria.World;

/// <summary>
/// Temperature bands of the world, from the cold surface down to the hot depths.
/// </summary>
public enum TemperatureZone
{
    ExtremeCold,
    VeryCold,
    Cold,
    Average,
    Warm,
    Hot,
    VeryHot,
}
