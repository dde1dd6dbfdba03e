using Microsoft.Xna.Framework;

namespace Buildaria.Character.Animations;

/// <summary>
/// Walking and running: the legs swing opposite each other and each arm opposite the leg on its
/// side; the swing widens with the pose's Speed, so sprinting takes longer strides.
/// </summary>
public class WalkAnimation : ICharacterAnimation
{
    private const float StepsPerSecond = 1.6f;
    /// <summary>
    /// Radians of leg swing per block per second of speed: 0.6 at walking speed 4, 1.05 at 7.
    /// </summary>
    private const float LegSwingPerSpeed = 0.15f;
    private const float ArmToLegSwing = 0.8f;

    public string Name => "Walk";

    public void GetPose(float time, CharacterPose pose)
    {
        float leg = pose.Speed * LegSwingPerSpeed * MathF.Sin(time * MathHelper.TwoPi * StepsPerSecond);
        pose.LeftLegRotX = leg;
        pose.RightLegRotX = -leg;
        pose.LeftArmRotX = -leg * ArmToLegSwing;
        pose.RightArmRotX = leg * ArmToLegSwing;
    }
}
