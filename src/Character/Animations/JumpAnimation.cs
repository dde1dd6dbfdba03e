using Microsoft.Xna.Framework;

namespace Buildaria.Character.Animations;

/// <summary>
/// In the air: the arms swing up past level in front of the face (straight up they would vanish
/// inside the large head) and the legs tuck, one forward and one back, easing in over the first
/// RaiseSeconds and then held.
/// </summary>
public class JumpAnimation : ICharacterAnimation
{
    private const float RaiseSeconds = 0.15f;
    private const float ArmsUp = -2.1f;
    private const float LeadLeg = -0.7f;
    private const float TrailLeg = 0.35f;

    public string Name => "Jump";

    public void GetPose(float time, CharacterPose pose)
    {
        float t = MathHelper.Clamp(time / RaiseSeconds, 0f, 1f);
        pose.LeftArmRotX = ArmsUp * t;
        pose.RightArmRotX = ArmsUp * t;
        pose.LeftLegRotX = LeadLeg * t;
        pose.RightLegRotX = TrailLeg * t;
    }
}
