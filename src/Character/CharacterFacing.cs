namespace Buildaria.Character;

/// <summary>
/// Which way the character model is shown; the side view is the only one the game uses.
/// </summary>
public enum CharacterFacing
{
    Side
}
