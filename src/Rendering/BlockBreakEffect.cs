/*
 * Spawns, moves and draws short-lived colored squares that burst out of a destroyed block.
 * SpawnBreakEffect appends particles to a shared list, Update ages, moves and removes them, and
 * Draw projects each one through the camera onto the screen. Positions are in block units with Y
 * growing downward, so Draw negates Y before projecting. LoadContent creates the pixel texture
 * that Draw stretches, so it has to run before the first Draw.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.World;

namespace Buildaria.Rendering
{
    /// <summary>
    /// Effect that spawns colored block particles when a block is destroyed.
    /// </summary>
    public class BlockBreakEffect
    {
        /// <summary>
        /// Particle is a struct, so Update works on a copy and must store it back into the list.
        /// </summary>
        private struct Particle
        {
            /// <summary>
            /// Block-space position where Y grows downward; gravity adds positive Y.
            /// </summary>
            public Vector2 Position;
            public Vector2 Velocity;
            /// <summary>
            /// Seconds elapsed since spawn, counting up from 0; the particle is removed once this
            /// reaches MaxLifetime.
            /// </summary>
            public float Lifetime;
            public float MaxLifetime;
            public Color Color;
            /// <summary>
            /// Side length in block units, turned into pixels in Draw.
            /// </summary>
            public float Size;
        }

        /// <summary>
        /// SpawnBreakEffect adds to this list, Update removes expired entries from it, and Draw
        /// reads it.
        /// </summary>
        private List<Particle> _particles;
        private Texture2D _pixelTexture;
        private Random _random;
        /// <summary>
        /// Three shades per block type, and each particle picks one at random. Types missing from
        /// the table get the gray fallback in SpawnBreakEffect.
        /// </summary>
        private Dictionary<BlockType, Color[]> _blockColors;

        public BlockBreakEffect()
        {
            _particles = new List<Particle>();
            _random = new Random();
            InitializeBlockColors();
        }

        private void InitializeBlockColors()
        {
            _blockColors = new Dictionary<BlockType, Color[]>
            {
                { BlockType.Grass, new[] { new Color(86, 125, 70), new Color(107, 143, 89), new Color(76, 115, 60) } },
                { BlockType.Dirt, new[] { new Color(134, 96, 67), new Color(155, 118, 83), new Color(115, 82, 56) } },
                { BlockType.Sand, new[] { new Color(237, 201, 175), new Color(220, 185, 155), new Color(250, 215, 190) } },
                { BlockType.Sandstone, new[] { new Color(210, 190, 140), new Color(200, 175, 125), new Color(225, 205, 160) } },
                { BlockType.Slate, new[] { new Color(90, 95, 110), new Color(80, 85, 100), new Color(110, 115, 130) } },
                { BlockType.Limestone, new[] { new Color(200, 200, 190), new Color(180, 180, 170), new Color(220, 220, 210) } },
                { BlockType.Marble, new[] { new Color(220, 220, 230), new Color(200, 200, 210), new Color(235, 235, 245) } },
                { BlockType.Shale, new[] { new Color(95, 85, 80), new Color(110, 100, 95), new Color(80, 70, 65) } },
                { BlockType.Granite, new[] { new Color(140, 130, 120), new Color(120, 110, 100), new Color(160, 150, 140) } },
                { BlockType.Crystarate, new[] { new Color(120, 180, 255), new Color(100, 160, 235), new Color(140, 200, 255) } },
                { BlockType.Travertine, new[] { new Color(205, 190, 160), new Color(185, 170, 140), new Color(220, 205, 175) } },
                { BlockType.Tuff, new[] { new Color(150, 140, 130), new Color(130, 120, 110), new Color(170, 160, 150) } },
                { BlockType.Basalt, new[] { new Color(70, 70, 80), new Color(60, 60, 70), new Color(90, 90, 100) } },
                { BlockType.CoalOre, new[] { new Color(40, 40, 40), new Color(30, 30, 30), new Color(50, 50, 50) } },
                { BlockType.IronOre, new[] { new Color(200, 180, 160), new Color(180, 160, 140), new Color(220, 200, 180) } },
                { BlockType.CopperOre, new[] { new Color(184, 115, 51), new Color(200, 130, 60), new Color(170, 100, 40) } },
                { BlockType.GoldOre, new[] { new Color(255, 215, 0), new Color(255, 200, 0), new Color(255, 230, 50) } },
                { BlockType.Cobblestone, new[] { new Color(100, 100, 100), new Color(80, 80, 80), new Color(120, 120, 120) } }
            };
        }

        public void LoadContent(GraphicsDevice graphicsDevice)
        {
            // A 1x1 white pixel that Draw stretches to each particle's rectangle and tints with
            // the particle's color.
            _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });
        }

        public void SpawnBreakEffect(int blockX, int blockY, BlockType blockType)
        {
            // Get colors for this block type, or use gray as fallback
            Color[] colors;
            // A missing type falls back to gray shades instead of throwing.
            if (!_blockColors.TryGetValue(blockType, out colors))
            {
                colors = new[] { Color.Gray, Color.DarkGray, Color.LightGray };
            }

            // Spawn 12-20 particles for a more substantial break effect
            int particleCount = 12 + _random.Next(8);
            
            // Block center position (in block coordinates, add 0.5 to center it)
            float centerX = blockX + 0.5f;
            float centerY = blockY + 0.5f;

            // Random.Next(8) returns 0 to 7, so each call adds between 12 and 19 particles.
            for (int i = 0; i < particleCount; i++)
            {
                // Random angle for burst pattern
                float angle = (float)(_random.NextDouble() * Math.PI * 2);

                // Velocity: mostly radial burst with some upward tendency
                float speed = 2f + (float)_random.NextDouble() * 3f;
                float vx = (float)Math.Cos(angle) * speed;
                // Y grows downward, so subtracting 2 shifts every burst upward. For example,
                // straight down (angle π/2) at speed 3 gives vy = 1, and straight up gives vy =
                // -5.
                float vy = (float)Math.Sin(angle) * speed - 2f; // bias upward to feel like a pop

                // Spawn position: block center with slight random offset for organic look
                float posOffsetX = (float)(_random.NextDouble() - 0.5) * 0.8f;
                // Each offset lies in [-0.4, 0.4), which keeps spawns inside the block's 1x1 cell
                // around its centre.
                float posOffsetY = (float)(_random.NextDouble() - 0.5) * 0.8f;
                Vector2 spawnPos = new Vector2(centerX + posOffsetX, centerY + posOffsetY);

                // Random lifetime between 0.5 and 0.8 seconds
                float lifetime = 0.5f + (float)_random.NextDouble() * 0.3f;

                // Next(colors.Length) returns an index from 0 to Length-1, so any shade in the
                // array can be chosen.
                Color chosenColor = colors[_random.Next(colors.Length)];

                // Size between 0.08 and 0.16 units
                float size = 0.08f + (float)_random.NextDouble() * 0.08f;

                _particles.Add(new Particle
                {
                    Position = spawnPos,
                    Velocity = new Vector2(vx, vy),
                    Lifetime = 0f,
                    MaxLifetime = lifetime,
                    Color = chosenColor,
                    Size = size
                });
            }
        }

        public void Update(float deltaTime)
        {
            // Iterating backward lets RemoveAt(i) run without shifting the indices that are still
            // to be visited.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var particle = _particles[i];
                // Age is checked before motion, so a particle that expires this frame is removed
                // without being moved.
                particle.Lifetime += deltaTime;

                // Remove if lifetime exceeded
                if (particle.Lifetime >= particle.MaxLifetime)
                {
                    _particles.RemoveAt(i);
                    continue;
                }

                // Apply gravity and slight drag
                particle.Velocity = new Vector2(
                    particle.Velocity.X * 0.98f,
                    particle.Velocity.Y + 15f * deltaTime // gravity
                );

                // Explicit Euler step using the new velocity. For example, vy = -5 at deltaTime
                // 0.016 becomes -5 + 0.24 = -4.76, which moves Y by about -0.076. Horizontal drag
                // of 0.98 is applied once per call, not per second.
                particle.Position += particle.Velocity * deltaTime;
                // Writes the modified copy back; without this the changes would be lost.
                _particles[i] = particle;
            }
        }

        public void Draw(SpriteBatch spriteBatch, Camera3D camera)
        {
            var viewport = spriteBatch.GraphicsDevice.Viewport;

            foreach (var particle in _particles)
            {
                // Fade out linearly over the lifetime
                float lifeRatio = 1f - (particle.Lifetime / particle.MaxLifetime);
                // Alpha falls linearly with age. At Lifetime 0.3 of MaxLifetime 0.6, lifeRatio is
                // 0.5, giving alpha 127.
                Color particleColor = new Color(
                    particle.Color.R,
                    particle.Color.G,
                    particle.Color.B,
                    (byte)(255 * lifeRatio)
                );

                // Project position to screen
                Vector3 worldPos = new Vector3(particle.Position.X, -particle.Position.Y, 0.6f);
                // Y is negated to go from downward block space to the camera's upward world Y. The
                // fixed Z of 0.6 places particles on one plane.
                Vector3 screenPos = viewport.Project(worldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

                // Calculate screen size maintaining world size
                Vector3 offsetWorldPos = new Vector3(particle.Position.X + particle.Size, -particle.Position.Y, 0.6f);
                // Projects a point Size units to the right so the pixel distance matches the
                // particle's world size at the current camera zoom.
                Vector3 offsetScreenPos = viewport.Project(offsetWorldPos, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
                // The pixel width is truncated to an int and can be zero or negative for tiny or
                // far-away particles.
                int screenSize = (int)(offsetScreenPos.X - screenPos.X);
                // The clamp keeps every particle at least 3 pixels wide. The rectangle below is
                // then centred on the projected point by subtracting half the size.
                screenSize = Math.Max(3, screenSize); // minimum 3 pixels

                // Draw the particle
                spriteBatch.Draw(_pixelTexture, new Rectangle(
                    (int)screenPos.X - screenSize / 2,
                    (int)screenPos.Y - screenSize / 2,
                    screenSize,
                    screenSize
                ), particleColor);
            }
        }
    }
}
