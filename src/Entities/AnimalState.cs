namespace Buildaria.Entities;

/// <summary>
/// What an animal is doing; a new animal starts Idle.
/// </summary>
public enum AnimalState
{
    Idle,
    Wandering,
    Fleeing,
    Chasing,
    Dead,
}
