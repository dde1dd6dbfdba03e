namespace Buildaria.UI;

/// <summary>
/// How the ScreenManager holds a screen: on the stack (Normal, Overlay), as a popup, a docked
/// panel or a HUD element.
/// </summary>
public enum ScreenType
{
    Normal,
    Overlay,
    Popup,
    DockedPanel,
    HUD,

    /// <summary>
    /// A full-screen menu; the same value as Normal, so the HUD stays hidden under it.
    /// </summary>
    FullScreen = Normal,
}
