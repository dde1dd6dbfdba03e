using Microsoft.Xna.Framework;

namespace Buildaria.Character.Animations;

/// <summary>
/// Standing still: both arms sway slightly forward and back with a slow breath.
/// </summary>
public class IdleAnimation : ICharacterAnimation
{
    private const float BreathSeconds = 3f;
    private const float SwayAngle = 0.06f;

    public string Name => "Idle";

    public void GetPose(float time, CharacterPose pose)
    {
        float sway = SwayAngle * MathF.Sin(time * MathHelper.TwoPi / BreathSeconds);
        pose.LeftArmRotX = sway;
        pose.RightArmRotX = sway;
    }
}
