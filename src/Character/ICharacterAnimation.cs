namespace Buildaria.Character;

/// <summary>
/// A named animation clip that CharacterAnimator registers and plays by name.
/// </summary>
public interface ICharacterAnimation
{
    string Name { get; }

    /// <summary>
    /// Sets the pose's fields for the given time in seconds since the clip started; the pose has
    /// been reset beforehand.
    /// </summary>
    void GetPose(float time, CharacterPose pose);
}
