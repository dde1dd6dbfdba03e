using Microsoft.Xna.Framework;

namespace Buildaria.Character.Animations;

/// <summary>
/// On a ladder: the arms are raised and reach up in turn, each together with the opposite leg,
/// as in climbing hand over hand.
/// </summary>
public class ClimbAnimation : ICharacterAnimation
{
    private const float CycleSeconds = 0.6f;
    private const float ArmsRaised = -1.9f;
    private const float ArmReach = 0.5f;
    private const float LegsRaised = -0.35f;
    private const float LegReach = 0.35f;

    public string Name => "Climb";

    public void GetPose(float time, CharacterPose pose)
    {
        // Above zero the left arm and the right leg reach higher (more negative, further forward).
        float reach = MathF.Sin(time * MathHelper.TwoPi / CycleSeconds);
        pose.LeftArmRotX = ArmsRaised - ArmReach * reach;
        pose.RightArmRotX = ArmsRaised + ArmReach * reach;
        pose.LeftLegRotX = LegsRaised + LegReach * reach;
        pose.RightLegRotX = LegsRaised - LegReach * reach;
    }
}
