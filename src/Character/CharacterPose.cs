/*
 * Holds mutable per-frame pose values; Reset returns facing, angles and offset to neutral but
 * leaves Speed alone, so a caller's Speed survives each reset.
 */
namespace Buildaria.Character
{
    public class CharacterPose
    {
        public CharacterFacing Facing;
        public float HeadPitch;
        public float HeadYaw;
        public float LeftArmRotX;
        public float RightArmRotX;
        public float LeftLegRotX;
        public float RightLegRotX;
        public float BodyOffsetY;
        public float Speed;

        public void Reset()
        {
            Facing = CharacterFacing.Side;
            HeadPitch = HeadYaw = 0f;
            LeftArmRotX = RightArmRotX = 0f;
            LeftLegRotX = RightLegRotX = 0f;
            BodyOffsetY = 0f;
        }
    }
}
