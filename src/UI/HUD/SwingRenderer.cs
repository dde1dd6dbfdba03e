using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Hud;

/// <summary>
/// Draws the held item's icon, or an empty hand, swinging beside the player toward the target side
/// over one swing cooldown.
/// </summary>
public class SwingRenderer
{
    /// <summary>Icon height in blocks.</summary>
    private const float IconSize = 0.7f;

    /// <summary>Side of the empty hand's square in blocks.</summary>
    private const float HandSize = 0.2f;

    /// <summary>Rotation at the start of a rightward swing: raised and leaning back.</summary>
    private const float StartAngle = -MathHelper.PiOver4;

    /// <summary>Rotation at the end of a rightward swing: past level, pointing down and forward.</summary>
    private const float EndAngle = MathHelper.Pi * 0.6f;

    private static readonly Color SkinColor = new Color(224, 172, 125);

    private Texture2D? _pixel;
    private Item? _item;
    private float _duration;
    private float _elapsed;
    private bool _swingRight;
    private bool _active;

    /// <summary>
    /// Creates the pixel the empty hand is drawn with; icons come from IconCache, loaded earlier.
    /// </summary>
    public void LoadContent(GraphicsDevice graphicsDevice, string assetsPath)
    {
        _pixel = new Texture2D(graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
    }

    /// <summary>
    /// Starts a swing of the held item (null for an empty hand) lasting one cooldown, toward the
    /// right or the left; a swing under way starts over.
    /// </summary>
    public void TriggerSwing(Item? held, float cooldownSeconds, bool swingRight)
    {
        _item = held;
        _duration = cooldownSeconds;
        _elapsed = 0f;
        _swingRight = swingRight;
        _active = true;
    }

    /// <summary>
    /// Advances the swing and ends it once its cooldown has passed.
    /// </summary>
    public void Update(float dt)
    {
        if (!_active)
            return;

        _elapsed += dt;
        if (_elapsed >= _duration)
            _active = false;
    }

    /// <summary>
    /// Draws the swing at the player's shoulder on the swing side, projected to the screen and
    /// sized in blocks at the camera's zoom.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Camera3D camera, Player player)
    {
        if (!_active)
            return;

        // Eases out, so the swing starts fast and settles at its end.
        float t = _elapsed / _duration;
        t = 1f - (1f - t) * (1f - t);
        // Positive rotation turns clockwise on screen; a leftward swing mirrors it.
        float side = _swingRight ? 1f : -1f;
        float rotation = MathHelper.Lerp(StartAngle, EndAngle, t) * side;

        // Position is the top-left of the hitbox in block units with Y down; world Y is negated.
        float shoulderX = player.Position.X + Player.CollisionWidth / 2f + side * 0.25f;
        float shoulderY = player.Position.Y + Player.CollisionHeight * 0.45f;
        var world = new Vector3(shoulderX, -shoulderY, 0.5f);
        Vector3 screen = spriteBatch.GraphicsDevice.Viewport.Project(world, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
        var pivot = new Vector2(screen.X, screen.Y);

        Texture2D? icon = ItemDropManager.GetIcon(_item);
        if (icon != null)
        {
            // Pivots on the icon's bottom centre, mirrored for a leftward swing.
            float scale = IconSize * camera.PixelsPerBlock / icon.Height;
            var effects = _swingRight ? SpriteEffects.None : SpriteEffects.FlipHorizontally;
            spriteBatch.Draw(icon, pivot, null, Color.White, rotation,
                new Vector2(icon.Width / 2f, icon.Height), scale, effects, 0f);
        }
        else
        {
            // The hand circles the shoulder at the end of an arm about two hand sizes long.
            spriteBatch.Draw(_pixel!, pivot, null, SkinColor, rotation,
                new Vector2(0.5f, 3f), HandSize * camera.PixelsPerBlock, SpriteEffects.None, 0f);
        }
    }
}
