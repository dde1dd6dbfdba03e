using Buildaria.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Character;

/// <summary>
/// Draws the player as a 3D box character (head, torso, arms, legs) sized by CharacterDefinition
/// and textured from a box-unwrap skin, each part turned about its joint by a CharacterPose.
/// </summary>
public class CharacterRenderer
{
    // Each box is built around its joint: the head stands on the neck, the limbs hang from the
    // shoulders and hips. The model faces +Z; its left side is +X.
    private static readonly VertexPositionNormalTexture[] Head = Standing(CharacterDefinition.HeadSize, CharacterDefinition.HeadSkin);
    private static readonly VertexPositionNormalTexture[] Torso = BuildBox(
        new Vector3(-CharacterDefinition.TorsoSize.X / 2f, CharacterDefinition.HipY, -CharacterDefinition.TorsoSize.Z / 2f),
        new Vector3(CharacterDefinition.TorsoSize.X / 2f, CharacterDefinition.ShoulderY, CharacterDefinition.TorsoSize.Z / 2f),
        CharacterDefinition.TorsoSkin);
    private static readonly VertexPositionNormalTexture[] LeftArm = Hanging(CharacterDefinition.ArmSize, CharacterDefinition.LeftArmSkin);
    private static readonly VertexPositionNormalTexture[] RightArm = Hanging(CharacterDefinition.ArmSize, CharacterDefinition.RightArmSkin);
    private static readonly VertexPositionNormalTexture[] LeftLeg = Hanging(CharacterDefinition.LegSize, CharacterDefinition.LeftLegSkin);
    private static readonly VertexPositionNormalTexture[] RightLeg = Hanging(CharacterDefinition.LegSize, CharacterDefinition.RightLegSkin);

    /// <summary>
    /// Two clockwise triangles per face (the winding ChunkMesh uses, kept by CullCounterClockwise).
    /// </summary>
    private static readonly short[] Indices = Enumerable.Range(0, 6)
        .SelectMany(f => new[] { 0, 1, 2, 0, 2, 3 }.Select(i => (short)(f * 4 + i))).ToArray();

    private BasicEffect _effect = null!;
    private Texture2D? _skin;

    public void LoadContent(GraphicsDevice graphicsDevice)
    {
        _effect = new BasicEffect(graphicsDevice);
        _effect.EnableDefaultLighting();
    }

    /// <summary>
    /// Loads the skin atlas. Without a file at the path the parts are drawn in
    /// CharacterDefinition's plain colours.
    /// </summary>
    public void LoadSkin(GraphicsDevice graphicsDevice, string pngPath)
    {
        if (!File.Exists(pngPath)) return;
        using var stream = File.OpenRead(pngPath);
        _skin = Texture2D.FromStream(graphicsDevice, stream);
    }

    /// <summary>
    /// Draws the character standing at <paramref name="feet"/> (scene coordinates: block units, Y
    /// up), turned toward its walking side. A positive limb angle swings the limb's end backward,
    /// a negative one forward and up; BodyOffsetY lifts the whole model.
    /// </summary>
    public void Draw(GraphicsDevice graphicsDevice, Camera3D camera, Vector3 feet, bool facingRight, CharacterPose pose)
    {
        Matrix root = Matrix.CreateRotationY(facingRight ? MathHelper.PiOver2 : -MathHelper.PiOver2)
                    * Matrix.CreateTranslation(feet + new Vector3(0f, pose.BodyOffsetY, 0f));

        _effect.View = camera.ViewMatrix;
        _effect.Projection = camera.ProjectionMatrix;
        _effect.TextureEnabled = _skin != null;
        _effect.Texture = _skin;
        graphicsDevice.BlendState = BlendState.Opaque;
        graphicsDevice.DepthStencilState = DepthStencilState.Default;
        graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        graphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;

        float shoulderY = CharacterDefinition.ShoulderY, hipY = CharacterDefinition.HipY;
        DrawPart(graphicsDevice, Torso, root, CharacterDefinition.TorsoColor);
        DrawPart(graphicsDevice, Head, Matrix.CreateRotationX(pose.HeadPitch) * Matrix.CreateRotationY(pose.HeadYaw)
            * Matrix.CreateTranslation(0f, CharacterDefinition.NeckY, 0f) * root, CharacterDefinition.HeadColor);
        DrawPart(graphicsDevice, LeftArm, Joint(pose.LeftArmRotX, CharacterDefinition.ArmOffsetX, shoulderY) * root, CharacterDefinition.ArmColor);
        DrawPart(graphicsDevice, RightArm, Joint(pose.RightArmRotX, -CharacterDefinition.ArmOffsetX, shoulderY) * root, CharacterDefinition.ArmColor);
        DrawPart(graphicsDevice, LeftLeg, Joint(pose.LeftLegRotX, CharacterDefinition.LegOffsetX, hipY) * root, CharacterDefinition.LegColor);
        DrawPart(graphicsDevice, RightLeg, Joint(pose.RightLegRotX, -CharacterDefinition.LegOffsetX, hipY) * root, CharacterDefinition.LegColor);
    }

    private static Matrix Joint(float rotX, float x, float y) => Matrix.CreateRotationX(rotX) * Matrix.CreateTranslation(x, y, 0f);

    private void DrawPart(GraphicsDevice graphicsDevice, VertexPositionNormalTexture[] box, Matrix world, Color color)
    {
        _effect.World = world;
        // The skin carries the colours; without it each part takes its plain colour.
        _effect.DiffuseColor = _skin != null ? Vector3.One : color.ToVector3();
        foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, box, 0, box.Length, Indices, 0, Indices.Length / 3);
        }
    }

    private static VertexPositionNormalTexture[] Standing(Vector3 size, SkinFaceSet skin) =>
        BuildBox(new Vector3(-size.X / 2f, 0f, -size.Z / 2f), new Vector3(size.X / 2f, size.Y, size.Z / 2f), skin);

    private static VertexPositionNormalTexture[] Hanging(Vector3 size, SkinFaceSet skin) =>
        BuildBox(new Vector3(-size.X / 2f, -size.Y, -size.Z / 2f), new Vector3(size.X / 2f, 0f, size.Z / 2f), skin);

    /// <summary>
    /// Six faces, each given by its corner at the skin rectangle's top-left and the directions of
    /// the rectangle's right and down edges seen from outside the box. Side faces stand upright;
    /// the top is seen from above and the bottom from below, both with -X on the left.
    /// </summary>
    private static VertexPositionNormalTexture[] BuildBox(Vector3 min, Vector3 max, SkinFaceSet skin)
    {
        Vector3 size = max - min;
        var vertices = new List<VertexPositionNormalTexture>();
        void Face(Rectangle rect, Vector3 topLeft, Vector3 right, Vector3 down)
        {
            Vector3 normal = Vector3.Normalize(Vector3.Cross(down, right));
            float s = 1f / CharacterDefinition.SkinAtlasSize;
            vertices.Add(new(topLeft, normal, new Vector2(rect.Left, rect.Top) * s));
            vertices.Add(new(topLeft + right, normal, new Vector2(rect.Right, rect.Top) * s));
            vertices.Add(new(topLeft + right + down, normal, new Vector2(rect.Right, rect.Bottom) * s));
            vertices.Add(new(topLeft + down, normal, new Vector2(rect.Left, rect.Bottom) * s));
        }
        Vector3 dx = Vector3.UnitX * size.X, dy = Vector3.UnitY * size.Y, dz = Vector3.UnitZ * size.Z;
        Face(skin.Front, new Vector3(min.X, max.Y, max.Z), dx, -dy);
        Face(skin.Back, new Vector3(max.X, max.Y, min.Z), -dx, -dy);
        Face(skin.Right, new Vector3(min.X, max.Y, min.Z), dz, -dy);
        Face(skin.Left, new Vector3(max.X, max.Y, max.Z), -dz, -dy);
        Face(skin.Top, new Vector3(min.X, max.Y, min.Z), dx, dz);
        Face(skin.Bottom, new Vector3(min.X, min.Y, max.Z), dx, -dz);
        return vertices.ToArray();
    }
}
