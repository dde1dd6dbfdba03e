namespace Buildaria.Entities;

/// <summary>
/// Animal and mob species.
/// </summary>
public enum AnimalType
{
    Chicken,
    Rabbit,
    Deer,
    Boar,
    Sheep,
    Fish,
    Goat,
    Mole,
    FlyingMob1,
    Skeleton1,
    FlyingMob2,
    Skeleton2,
}
