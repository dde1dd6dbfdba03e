using System;
using System.Collections.Generic;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Rendering
{
    /// <summary>
    /// Defines a world-space point light that emits colored light within a radius.
    /// </summary>
    public readonly struct WorldLight
    {
        /// <summary>
        /// Colour channels are plain ints and pass straight into Color, which clamps each one to
        /// 0..255.
        /// </summary>
        public WorldLight(Vector2 position, int r, int g, int b, float radius, float z = 0.15f)
        {
            Position = position;
            R = r;
            G = g;
            B = b;
            Radius = radius;
            Z = z;
        }

        public Vector2 Position { get; }
        public int R { get; }
        public int G { get; }
        public int B { get; }
        public float Radius { get; }
        public float Z { get; }
    }

    /// <summary>
    /// Renders a screen-space light mask with:
    ///   - A spotlight.png beam from the player centre, aimed at the mouse cursor
    ///   - Colored pointlight.png halos at block/tile locations (world lights)
    ///   - A tunable sky-light overlay driven by SkyLightMap
    /// All layers are composited additively onto a full-screen render target,
    /// then multiplied over the world.
    /// </summary>
    public class DynamicLightMap
    {
        /// <summary>
        /// Only _time-related flicker would use this; it seeds from the clock, so runs differ.
        /// </summary>
        private readonly Random _flickerRng = new Random();

        public float PlayerLightRadius { get; set; } = 8f;
        public float PlayerLightIntensity { get; set; } = 1.0f;
        public Color PlayerLightColor { get; set; } = Color.White;

        // World lights including regular lights and garden lamps
        private readonly List<WorldLight> _worldLights = new List<WorldLight>();

        public float SkyLightIntensity { get; set; } = 1.0f;
        public Color SkyLightColor { get; set; } = Color.White;

        // Sky light update rate (every N game hours).
        public static float SkyLightUpdateIntervalHours { get; set; }

        private RenderTarget2D _lightTarget;
        private Texture2D _pointLight;     // circle glow
        private Texture2D _spotLight;      // cone beam (used for player)
        private int _targetWidth;
        private int _targetHeight;
        private BlendState _multiplyBlend;
        private float _time;
        /// <summary>
        /// The light target extends 64 pixels past each screen edge so halos and beams centred just
        /// off-screen still reach into view.
        /// </summary>
        private const int Margin = 64;
        private SkyLightMap _skyLightMap;

        public void LoadContent(GraphicsDevice device, string assetsPath)
        {
            string lightingPath = System.IO.Path.Combine(assetsPath, "Lighting", "pointlight.png");
            // Either texture may be missing; Render skips layers whose texture did not load and
            // returns early when both are absent.
            if (System.IO.File.Exists(lightingPath))
            {
                using (var fs = System.IO.File.OpenRead(lightingPath))
                {
                    _pointLight = Texture2D.FromStream(device, fs);
                }
            }

            string spotPath = System.IO.Path.Combine(assetsPath, "Lighting", "spotlight.png");
            if (System.IO.File.Exists(spotPath))
            {
                using (var fs = System.IO.File.OpenRead(spotPath))
                {
                    _spotLight = Texture2D.FromStream(device, fs);
                }
            }

            // Multiply blend: output = source × destination, so white in the light target leaves
            // the scene unchanged and black makes it fully dark.
            _multiplyBlend = new BlendState
            {
                ColorSourceBlend = Blend.DestinationColor,
                ColorDestinationBlend = Blend.Zero,
                AlphaSourceBlend = Blend.DestinationAlpha,
                AlphaDestinationBlend = Blend.Zero,
            };

            EnsureTarget(device);
        }

        /// <summary>
        /// Recreates the target only when the viewport size changes, e.g. 1280×720 gives a 1408×848
        /// target.
        /// </summary>
        private void EnsureTarget(GraphicsDevice device)
        {
            int w = device.Viewport.Width + Margin * 2;
            int h = device.Viewport.Height + Margin * 2;
            if (_lightTarget != null && _targetWidth == w && _targetHeight == h)
            {
                return;
            }

            _lightTarget?.Dispose();
            _targetWidth = w;
            _targetHeight = h;
            _lightTarget = new RenderTarget2D(device, w, h);
        }

        // -------------------------------------------------------------------
        // World/tile light registry (regular torches, garden lamps, etc.)
        // -------------------------------------------------------------------

        /// <summary>
        /// Replaces the current set of world-space lights with the given list
        /// (all lights visible in the current frame).
        /// </summary>
        public void SetWorldLights(List<WorldLight> lights)
        {
            // Copies the list, so later changes to the caller's list do not affect this frame.
            _worldLights.Clear();
            _worldLights.AddRange(lights);
        }

        /// <summary>
        /// Sets the sky light map to use for sky light rendering.
        /// </summary>
        public void SetSkyLightMap(SkyLightMap skyLightMap)
        {
            _skyLightMap = skyLightMap;
        }

        /// <summary>
        /// Renders the light layers into the off-screen target and then restores the previous
        /// render target; Draw applies the result.
        /// </summary>
        public void Render(
            GraphicsDevice device,
            SpriteBatch spriteBatch,
            Camera3D camera,
            Vector2 playerWorldPos,
            float playerWidth,
            float playerHeight,
            int mouseX, int mouseY,
            float deltaTime)
        {
            if (_pointLight == null && _spotLight == null)
            {
                return;
            }

            _time += deltaTime;
            EnsureTarget(device);

            // Project the player centre to screen space
            float playerCenterX = playerWorldPos.X + playerWidth / 2f;
            float playerCenterY = playerWorldPos.Y + playerHeight / 2f;

            // Player light is emitted from the player centre
            Vector3 lightWorldCenter = new Vector3(playerCenterX, -playerCenterY, 0.5f);
            Viewport vp = device.Viewport;
            Vector3 screenCenter = vp.Project(lightWorldCenter, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

            // Projecting a point one block above the player gives the pixel length of one block,
            // used to scale every light to world size.
            Vector3 lightWorldEdge = new Vector3(playerCenterX, -playerCenterY + 1, 0.5f);
            Vector3 screenEdge = vp.Project(lightWorldEdge, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            float screenTileSize = Math.Abs(screenEdge.Y - screenCenter.Y);

            // Use the bright player light colour
            Color lightColor = new Color(
                (int)(PlayerLightColor.R * PlayerLightIntensity * 1.25f),
                (int)(PlayerLightColor.G * PlayerLightIntensity * 1.25f),
                (int)(PlayerLightColor.B * PlayerLightIntensity * 1.25f));

            // Saved so that rendering the lights does not leave the caller's target replaced.
            var previousTargets = device.GetRenderTargets();

            device.SetRenderTarget(_lightTarget);
            device.Clear(Color.Black);

            // Screen coordinates are shifted by Margin to match the target's enlarged bounds.
            Vector2 drawOrigin = new Vector2(screenCenter.X + Margin, screenCenter.Y + Margin);

            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.Additive);

            // --- 1. Player spotlight (aimed at the mouse cursor) ---
            if (_spotLight != null)
            {
                float dx = mouseX - screenCenter.X;
                float dy = mouseY - screenCenter.Y;
                // Atan2 gives the cursor direction from +X; subtracting 90° aligns the texture's
                // downward axis, along which the beam extends, with that direction.
                float lookAngle = MathF.Atan2(dy, dx) - MathF.PI / 2f;

                // The beam spans PlayerLightRadius blocks each way, widened by a factor of 1.5625.
                float spotPixelDiameter = screenTileSize * PlayerLightRadius * 2f * 1.5625f;
                // Origin at the top centre so the beam extends from the player toward the cursor.
                var spotOrigin = new Vector2(_spotLight.Width / 2f, 0);
                // One uniform scale is used, so the beam keeps the texture's aspect ratio.
                float spotSx = spotPixelDiameter / _spotLight.Width;
                spriteBatch.Draw(
                    _spotLight,
                    drawOrigin,
                    null,
                    lightColor,
                    lookAngle,
                    spotOrigin,
                    spotSx,
                    SpriteEffects.None,
                    0f);
            }

            // --- 2. World lights (torches, garden lamps, etc.) ---
            if (_pointLight != null)
            {
                Vector2 plOrigin = new Vector2(_pointLight.Width / 2f, _pointLight.Height / 2f);
                for (int i = 0; i < _worldLights.Count; i++)
                {
                    WorldLight wl = _worldLights[i];

                    Color c = new Color(wl.R, wl.G, wl.B);
                    // The 0.5 offset centres the glow on the light's block rather than its corner.
                    Vector3 worldPos = new Vector3(wl.Position.X + 0.5f, -(wl.Position.Y + 0.5f), 0.5f);
                    Vector3 sp = vp.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

                    // Scaled so the glow diameter equals twice Radius in blocks.
                    float s = screenTileSize * wl.Radius * 2f / _pointLight.Width;
                    var drawPos = new Vector2(sp.X + Margin, sp.Y + Margin);

                    spriteBatch.Draw(_pointLight, drawPos, null, c, 0f, plOrigin, s, SpriteEffects.None, 0f);
                }
            }

            // --- 3. Sky light overlay ---
            // Draw the sky light map stretched over its world area with additive blending
            if (_skyLightMap != null && _skyLightMap.IsBuilt && SkyLightIntensity > 0.01f)
            {
                // Calculate screen position for the sky light map
                Vector3 skyLightWorldPos = new Vector3(_skyLightMap.StartBlockX, -_skyLightMap.StartBlockY, 0.5f);
                Vector3 skyLightScreenPos = vp.Project(skyLightWorldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

                // Calculate screen size
                Vector3 skyLightWorldEdge = new Vector3(_skyLightMap.StartBlockX + _skyLightMap.Width, -(_skyLightMap.StartBlockY + _skyLightMap.Height), 0.5f);
                Vector3 skyLightScreenEdge = vp.Project(skyLightWorldEdge, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

                int skyScreenWidth = (int)(skyLightScreenEdge.X - skyLightScreenPos.X);
                int skyScreenHeight = (int)(skyLightScreenEdge.Y - skyLightScreenPos.Y);

                Rectangle dest = new Rectangle(
                    (int)(skyLightScreenPos.X + Margin),
                    (int)(skyLightScreenPos.Y + Margin),
                    skyScreenWidth,
                    skyScreenHeight);

                // Apply sky light color tint with intensity
                Color skyColor = new Color(
                    (int)(SkyLightColor.R * SkyLightIntensity),
                    (int)(SkyLightColor.G * SkyLightIntensity),
                    (int)(SkyLightColor.B * SkyLightIntensity));

                spriteBatch.Draw(_skyLightMap.Texture, dest, skyColor);
            }

            spriteBatch.End();

            // Only the first previous target is restored; with none bound, drawing goes back to
            // the back buffer.
            if (previousTargets.Length > 0 && previousTargets[0].RenderTarget != null)
            {
                device.SetRenderTarget((RenderTarget2D)previousTargets[0].RenderTarget);
            }
            else
            {
                device.SetRenderTarget(null);
            }
        }

        /// <summary>
        /// Call after the scene is drawn; the target is offset by -Margin so its centre region
        /// lines up with the screen.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            if (_lightTarget == null)
            {
                return;
            }

            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                _multiplyBlend);

            spriteBatch.Draw(
                _lightTarget,
                new Rectangle(-Margin, -Margin, _targetWidth, _targetHeight),
                Color.White);

            spriteBatch.End();
        }

        /// <summary>
        /// Also releases the textures loaded from disk; Render draws nothing after this until
        /// LoadContent runs again.
        /// </summary>
        public void Dispose()
        {
            _lightTarget?.Dispose();
            _lightTarget = null;
            _pointLight?.Dispose();
            _pointLight = null;
            _spotLight?.Dispose();
            _spotLight = null;
            _multiplyBlend?.Dispose();
            _multiplyBlend = null;
        }
    }
}
