namespace Buildaria.UI.Screens;

/// <summary>
/// What the loading screen is loading, which picks its title and status text.
/// </summary>
public enum LoadingOperation
{
    Generic,
    NewGame,
    LoadGame,
    Respawn,
}
