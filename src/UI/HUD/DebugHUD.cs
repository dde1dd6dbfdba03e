/*
 * Shows a developer overlay that is hidden when constructed and shows only after IsVisible is set,
 * for example by the base OnEnter or Toggle. While visible, Update counts update ticks, and
 * BuildLines rebuilds the whole text list on every tick. Draw measures its own frame rate and
 * paints the latest list inside a translucent panel. Call SetReferences first: each section is
 * added only when its reference is non-null, and the lighting lines fall back to defaults without
 * a world renderer.
 */
using System;
using System.Collections.Generic;
using Buildaria.Entities;
using Buildaria.Rendering;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.HUD;

/// <summary>
/// Overlay showing FPS and player information for development.
/// </summary>
public class DebugHUD : HUDElement
{
    private readonly List<string> _lines;
    private int _frameCount;
    private float _elapsedTime;
    /// <summary>
    /// Holds the count of Update calls in the last window of one second or more. The count is not
    /// divided by the time, so a window that runs slightly past a second can show one or two extra
    /// ticks.
    /// </summary>
    private int _updateFps;
    private int _drawFps;
    private int _drawFrameCount;
    private float _drawElapsedTime;
    private Player? _player;
    private GameWorld? _world;
    private WorldRenderer3D? _worldRenderer;
    private Block3DRenderer? _blockRenderer;
    private Camera3D? _camera;
    private DayNightCycle? _dayNight;

    public override string Id => "Debug";

    public DebugHUD()
    {
        _lines = new List<string>();
        // While hidden, Update and Draw return before touching the counters, so both rates stay at
        // their last values until the overlay is shown again.
        IsVisible = false;
    }

    /// <summary>
    /// Sets the references needed to display player and world information.
    /// </summary>
    public void SetReferences(Player player, GameWorld world, WorldRenderer3D worldRenderer, Block3DRenderer blockRenderer, Camera3D camera, DayNightCycle dayNight)
    {
        _player = player;
        _world = world;
        _worldRenderer = worldRenderer;
        _blockRenderer = blockRenderer;
        _camera = camera;
        _dayNight = dayNight;
    }

    public override void Update(GameTime gameTime)
    {
        if (!IsVisible) return;

        _frameCount++;
        _elapsedTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Elapsed time is reset to zero rather than reduced by one second, so any overshoot past
        // the window is dropped.
        if (_elapsedTime >= 1f)
        {
            _updateFps = _frameCount;
            _frameCount = 0;
            _elapsedTime = 0f;
        }
        // The text is built in Update and read in Draw, so what is drawn is always the list from
        // the most recent Update.
        BuildLines();
    }

    private void BuildLines()
    {
        _lines.Clear();
        // _drawFps is set in Draw, so this line shows the rate from the previous draw window.
        _lines.Add($"FPS: {_drawFps} (Update {_updateFps})");
        _lines.Add("");

        if (_player != null)
        {
            _lines.Add($"Player Pos: ({_player.Position.X:F2}, {_player.Position.Y:F2})");
            _lines.Add($"Player Vel: ({_player.Velocity.X:F2}, {_player.Velocity.Y:F2})");
            _lines.Add($"On Ground: {_player.IsOnGround}");
            _lines.Add("");
        }

        if (_world != null)
        {
            _lines.Add($"World: {_world.WidthInBlocks}x{_world.HeightInBlocks}");
            _lines.Add($"Triangles: {_worldRenderer?.TrianglesRendered ?? 0}");
            _lines.Add($"Draw Calls: {_worldRenderer?.DrawCalls ?? 0}");
            _lines.Add($"Textures: {_blockRenderer?.TexturesLoaded ?? 0}");
            _lines.Add("");
        }

        if (_camera != null)
        {
            _lines.Add($"Zoom: {_camera.Zoom:F1}");
        }

        if (_dayNight != null)
        {
            _lines.Add("");
            _lines.Add("Time: " + _dayNight.TimeString);
        }

        if (_player != null && _world != null)
        {
            // Show the foot block info: the block that the player's hitbox bottom touches
            const float playerHitboxWidth = Player.CollisionWidth;
            const float playerTopYOffset   = Player.CollisionHeight;
            const float footBoundaryBias   = 0.05f;

            // The column is the floor of the hitbox's horizontal centre: X = 10.3 with a hitbox
            // width of 0.8 gives 10.7, which is column 10.
            int footColumn     = (int)Math.Floor(_player.Position.X + playerHitboxWidth / 2f);
            float feetWorldY   = _player.Position.Y + playerTopYOffset;
            // The bias makes feet that sit within 0.05 above a block boundary report the block
            // below them. A feet Y of 11.98 gives floor(12.03) = 12 rather than 11.
            int footBlockY     = (int)Math.Floor(feetWorldY + footBoundaryBias);
            var footBlock      = _world.GetBlock(BlockLayer.Front, footColumn, footBlockY);

            _lines.Add($"Feet Y: {feetWorldY:F2}");
            _lines.Add($"Standing On: {footBlock} (Y={footBlockY})");
        }

        // Lighting
        _lines.Add("");
        // ?? binds tighter than ?:, so a missing renderer reads as "ON" here, while the sun line
        // below reads "OFF".
        _lines.Add("Lighting: " + (_worldRenderer?.LightingEnabled ?? true ? "ON" : "OFF"));

        // The == true comparison treats a missing renderer or a missing sun light as not frozen.
        string frozenTag = _worldRenderer?.SunLight?.Frozen == true ? " [FROZEN]" : "";
        _lines.Add("Sun: " + (_worldRenderer?.SunLightEnabled ?? false ? "ON" : "OFF") + frozenTag);

        // Sun lighting debug values
        var sun = _worldRenderer?.SunLight;
        if (sun != null)
        {
            var dir = sun.SunDirection;
            _lines.Add($"SunDir X: {dir.X:F3}  [Num4/6]");
            _lines.Add($"SunDir Y: {dir.Y:F3}  [Num8/2]");
            _lines.Add($"SunDir Z: {dir.Z:F3}  [Num7/9]");
            _lines.Add($"Ambient:  {sun.AmbientColor.X:F3}  [Num1/3]");
            _lines.Add($"Bias:     {sun.ShadowBias:F4}  [Num0/5]");
            _lines.Add($"Softness: {sun.ShadowSoftness:F2}  [Num-/+]");
        }

        _lines.Add("");
        _lines.Add("[F3] Toggle Debug");
        _lines.Add("[F4] Toggle Hitbox");
        _lines.Add("[F5] Toggle Lighting");
        _lines.Add("[F6] Toggle Sun");
        _lines.Add("[F7] Freeze Sun");
        _lines.Add("[F11] Fullscreen");
        _lines.Add("[T] Screenshot");
        _lines.Add("[PgUp/PgDn] Zoom");
        _lines.Add("[ESC] Menu");
    }

    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        if (!IsVisible || Font == null) return;

        _drawFrameCount++;
        _drawElapsedTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
        if (_drawElapsedTime >= 0.5f)
        {
            // The rate is frames divided by the real window length: 31 frames over 0.516 s gives
            // 60.08, which rounds to 60.
            _drawFps = (int)MathF.Round(_drawFrameCount / _drawElapsedTime);
            _drawFrameCount = 0;
            _drawElapsedTime = 0f;
        }

        const int padding = 10;
        const int lineHeight = 18;
        const int width = 320;
        // The panel grows with the list: 30 lines gives 30 × 18 + 20 = 560 pixels.
        int height = _lines.Count * lineHeight + padding * 2;

        var panelBounds = new Rectangle(padding, padding, width, height);
        DrawRectangle(spriteBatch, panelBounds, new Color(0, 0, 0, 180));

        // Text starts half a padding below the panel top (y = 15) and 8 pixels inside its left
        // edge (x = 18).
        int y = padding + padding / 2;
        foreach (var line in _lines)
        {
            Font.DrawString(spriteBatch, line, new Vector2(padding + 8, y), Color.White);
            y += lineHeight;
        }
    }
}
