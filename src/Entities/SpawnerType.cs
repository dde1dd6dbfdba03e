namespace Buildaria.Entities;

/// <summary>
/// Which group of animals a spawner block brings.
/// </summary>
public enum SpawnerType
{
    FoodAnimals,
    BoarMob,
    FlyingMob1,
    Skeleton1,
    FlyingMob2,
    Skeleton2,
}
