/*
 * Fixed proportions, colours and skin-texture regions for a character built from boxes; joint
 * positions are derived from the part sizes, so changing a size moves its joints with it.
 */
using Microsoft.Xna.Framework;

namespace Buildaria.Character
{
    public static class CharacterDefinition
    {
        public const float HalfLegGap = 0.010f;
        public const float CharacterZ = 0.5f;
        public const int SkinAtlasSize = 1024;

        /// <summary>
        /// With the current sizes the hips sit at 0.531, shoulders and neck at 0.927, and legs and
        /// arms are 0.105 and 0.295 from the centre line.
        /// </summary>
        public static float HipY => LegSize.Y;
        public static float ShoulderY => LegSize.Y + TorsoSize.Y;
        public static float NeckY => ShoulderY;
        public static float LegOffsetX => LegSize.X * 0.5f + HalfLegGap;
        public static float ArmOffsetX => TorsoSize.X * 0.5f + ArmSize.X * 0.5f;

        public static readonly Vector3 HeadSize   = new(0.936f, 0.648f, 0.655f);
        public static readonly Vector3 TorsoSize  = new(0.45f, 0.396f, 0.33f);
        public static readonly Vector3 ArmSize    = new(0.14f, 0.475f, 0.14f);
        public static readonly Vector3 LegSize    = new(0.19f, 0.531f, 0.19f);

        public static readonly Color HeadColor    = new(255, 220, 177);
        public static readonly Color TorsoColor   = new(70, 130, 180);
        public static readonly Color ArmColor     = new(70, 130, 180);
        public static readonly Color LegColor     = new(40, 60, 120);

        // Skin rects: {ox, oy, W, H, D}. Full width = 2D+2W.
        public static readonly SkinFaceSet HeadSkin     = MakeFaces(0, 0,  256, 160, 160);
        /// <summary>
        /// Each set takes D+H rows, so the regions stack: head 0..320, torso 320..544, arms
        /// 544..768, legs 768..1008, inside the 1024 atlas; the right arm and leg start at x 256,
        /// the left set's full width.
        /// </summary>
        public static readonly SkinFaceSet TorsoSkin    = MakeFaces(0, 320, 128, 128, 96);
        public static readonly SkinFaceSet LeftArmSkin  = MakeFaces(0, 544,  64, 160, 64);
        public static readonly SkinFaceSet RightArmSkin = MakeFaces(256, 544,  64, 160, 64);
        public static readonly SkinFaceSet LeftLegSkin  = MakeFaces(0, 768,  64, 176, 64);
        public static readonly SkinFaceSet RightLegSkin = MakeFaces(256, 768,  64, 176, 64);

        /// <summary>
        /// Top and Bottom share the first D-high row, and Right, Front, Left and Back run left to
        /// right in the row below.
        /// </summary>
        private static SkinFaceSet MakeFaces(int ox, int oy, int W, int H, int D) => new()
        {
            Top    = new Rectangle(ox + D,      oy,      W,     D),
            Bottom = new Rectangle(ox + D + W,  oy,      W,     D),
            Right  = new Rectangle(ox,        oy + D,      D,     H),
            Front  = new Rectangle(ox + D,   oy + D,      W,     H),
            Left   = new Rectangle(ox + D + W,  oy + D,      D,     H),
            Back   = new Rectangle(ox + 2*D + W, oy + D,      W,     H),
        };
    }
}
