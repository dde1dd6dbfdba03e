namespace Buildaria.UI;

/// <summary>
/// Where a screen is in its fade: hidden, fading in, shown or fading out.
/// </summary>
public enum TransitionState
{
    Hidden,
    TransitionIn,
    Active,
    TransitionOut,
}
