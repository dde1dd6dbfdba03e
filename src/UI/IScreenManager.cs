using Buildaria.UI.Screens;

namespace Buildaria.UI;

/// <summary>
/// What a screen may ask of the ScreenManager that holds it.
/// </summary>
public interface IScreenManager
{
    string AssetsPath { get; }
    bool IsGameUpdateBlocked { get; }
    bool HasBlockingPopup { get; }

    void ShowPopup(string screenId, ScreenTransitionArgs? args = null);
    void ClosePopup(string screenId);
    void BringPopupToFront(string screenId);
    void PopScreen();
    void RequestExit();
    T? GetScreen<T>(string screenId) where T : class, IScreen;
}
