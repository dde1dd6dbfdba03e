using Microsoft.Xna.Framework;

namespace Buildaria.Character;

/// <summary>
/// The pixel rectangles of one body part's six box faces in the skin atlas.
/// </summary>
public class SkinFaceSet
{
    public Rectangle Top { get; set; }
    public Rectangle Bottom { get; set; }
    public Rectangle Left { get; set; }
    public Rectangle Right { get; set; }
    public Rectangle Front { get; set; }
    public Rectangle Back { get; set; }
}
