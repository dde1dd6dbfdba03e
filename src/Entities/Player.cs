using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Buildaria.Core;
using Buildaria.World;
using Buildaria.Rendering;
using Buildaria.Character;

namespace Buildaria.Entities
{
    public class Player
    {
        // Physics constants
        private const float WalkSpeed = 4f;
        private const float RunSpeed = 7f;
        private const float JumpVelocity = 8f;
        private const float Gravity = 20f;
        private const float MaxFallSpeed = 12f;
        private const float GroundCheckTolerance = 0.05f;
        private const float ClimbSpeed = 3.5f;

        // Player bounding box (in block units, similar to AABB)
        public const float CollisionWidth = 0.6f;
        public const float CollisionHeight = 1.4f;

        /// <summary>Player world position (top-left of bounding box).</summary>
        public Vector2 Position { get; set; }

        /// <summary>Player velocity.</summary>
        public Vector2 Velocity { get; private set; }

        /// <summary>True if the player is actively running (sprint held).</summary>
        public bool IsRunning { get; private set; }

        /// <summary>True if the player is facing right.</summary>
        public bool FacingRight => _facingRight;

        /// <summary>True if the player is on the ground.</summary>
        public bool IsOnGround { get; private set; }

        /// <summary>True if the player is currently climbing a ladder.</summary>
        public bool IsClimbing { get; private set; }

        private string _currentAnimation = "Idle";
        private readonly Dictionary<string, Texture2D[]> _animations;
        private int _currentFrame;
        private float _frameTimer;
        private const float FrameDuration = 0.083f; // ~12 fps

        // 3D Skinned character
        private Buildaria.Character.CharacterRenderer? _charRenderer;
        private Buildaria.Character.CharacterAnimator? _animator;
        private readonly Buildaria.Character.CharacterPose _pose = new Buildaria.Character.CharacterPose();
        private bool _facingRight = true;
        private int _groundedFrames;
        private int _coyoteFrames;
        private readonly GameWorld _world;
        private KeyboardState _previousKeyboard;
        private Texture2D? _pixelTexture;

        public Player(GameWorld world)
        {
            _world = world;
            _animations = new Dictionary<string, Texture2D[]>();
        }

        /// <summary>Loads all character sprite frames from the Assets directory.</summary>
        public void LoadContent(GraphicsDevice graphicsDevice, string assetsPath)
        {
            var animMap = new[]
            {
                ("Idle", "Idle"),
                ("Walking", "Walking"),
                ("JumpStart", "Jump Start"),
                ("JumpLoop", "Jump Loop"),
                ("Attacking", "Attacking"),
                ("Hurt", "Hurt"),
                ("Dying", "Dying")
            };

            foreach (var (key, dir) in animMap)
            {
                var path = Path.Combine(assetsPath, "Character", dir);
                if (!Directory.Exists(path)) continue;
                // Files are sorted by path, so frame order follows file name order. Numbered names
                // need zero padding, otherwise 10 sorts before 2.
                var files = Directory.GetFiles(path, "*.png").OrderBy(f => f).ToArray();
                var frames = new List<Texture2D>();
                foreach (var file in files)
                {
                    using var stream = File.OpenRead(file);
                    frames.Add(Texture2D.FromStream(graphicsDevice, stream));
                }
                // An empty folder registers nothing, so the animation selection falls back to Idle
                // instead of dividing by a zero frame count.
                if (frames.Count > 0)
                    _animations[key] = frames.ToArray();
            }

            // Load 3D skinned character
            _charRenderer = new Buildaria.Character.CharacterRenderer();
            _charRenderer.LoadContent(graphicsDevice);
            _charRenderer.LoadSkin(graphicsDevice, Path.Combine(assetsPath, "Character", GameSettings.ActiveSkin));

            _animator = new Buildaria.Character.CharacterAnimator();
            _animator.Register(new Buildaria.Character.Animations.IdleAnimation());
            _animator.Register(new Buildaria.Character.Animations.WalkAnimation());
            _animator.Register(new Buildaria.Character.Animations.JumpAnimation());
            _animator.Register(new Buildaria.Character.Animations.ClimbAnimation());
            _animator.Play("Idle");
        }

        /// <summary>Updates the player's velocity and position based on input and physics.</summary>
        public void Update(GameTime gameTime, KeyboardState keyboard)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            bool sprint = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);
            float speed = sprint ? RunSpeed : WalkSpeed;

            // Horizontal movement
            IsRunning = false;
            float velocityX = 0f;
            if (keyboard.IsKeyDown(Keys.A) || keyboard.IsKeyDown(Keys.Left))
            {
                velocityX = -speed;
                _facingRight = false;
                IsRunning = sprint;
            }
            else if (keyboard.IsKeyDown(Keys.D) || keyboard.IsKeyDown(Keys.Right))
            {
                velocityX = speed;
                _facingRight = true;
                IsRunning = sprint;
            }

            // Ladder detection: check if player's AABB overlaps a Ladder block
            bool isTouchingLadder = _world.HasLadderInAABB(
                Position.X + 0.1f, Position.Y,
                Position.X + CollisionWidth - 0.1f, Position.Y + CollisionHeight - GroundCheckTolerance);

            // Edge detection against the keyboard state stored at the end of Update, so holding
            // Space jumps only once. This depends on Update running every frame, because
            // _previousKeyboard is only refreshed here.
            bool spacePressed = keyboard.IsKeyDown(Keys.Space) && !_previousKeyboard.IsKeyDown(Keys.Space);
            float velocityY = Velocity.Y;

            // Touching a ladder suspends gravity and the grounded and coyote state. A fresh Space
            // press instead drops into the normal branch, where touching the ladder alone permits
            // the jump.
            if (isTouchingLadder && !spacePressed)
            {
                IsClimbing = true;
                IsOnGround = false;
                _groundedFrames = 0;
                _coyoteFrames = 0;

                if (keyboard.IsKeyDown(Keys.W) || keyboard.IsKeyDown(Keys.Up))
                    velocityY = -ClimbSpeed;
                else if (keyboard.IsKeyDown(Keys.S) || keyboard.IsKeyDown(Keys.Down))
                    velocityY = ClimbSpeed;
                else
                    velocityY = 0f;
            }
            else
            {
                IsClimbing = false;
                IsOnGround = CheckGrounded();

                // Track grounded frames for coyote time
                if (IsOnGround)
                {
                    _groundedFrames++;
                    // Refilled every grounded frame, so a jump is still accepted for six updates
                    // after walking off an edge. Each airborne update counts down one.
                    _coyoteFrames = 6; // ~100ms at 60fps
                }
                else
                {
                    _groundedFrames = 0;
                    if (_coyoteFrames > 0)
                        _coyoteFrames--;
                }

                // Jump (only when spacebar is newly pressed)
                if (spacePressed && (IsOnGround || _coyoteFrames > 0 || isTouchingLadder))
                {
                    velocityY = -JumpVelocity;
                    IsOnGround = false;
                    _groundedFrames = 0;
                    _coyoteFrames = 0;
                }
                else if (!IsOnGround)
                {
                    // Apply gravity
                    velocityY += Gravity * dt;
                    velocityY = Math.Min(velocityY, MaxFallSpeed);
                }
                else
                {
                    velocityY = 0f;
                }
            }

            Velocity = new Vector2(velocityX, velocityY);

            // Apply velocity with block collision
            MoveHorizontal(dt);
            MoveVertical(dt);

            // Update animation
            UpdateAnimation(dt);

            // Update 3D skinned character animator
            if (_animator != null)
            {
                // While clipped to a ladder and not moving vertically, the 3D animator receives
                // zero time, which freezes the climb pose instead of looping it.
                bool isPausedOnLadder = IsClimbing && Math.Abs(Velocity.Y) < 0.1f;
                _animator.Update(isPausedOnLadder ? 0f : dt);
                
                // Climbing takes priority, then airborne, then walking. Walking needs both
                // horizontal speed above 0.1 and ground contact.
                string targetAnim = IsClimbing ? "Climb" : 
                                    (!IsOnGround && !IsClimbing) ? "Jump" : 
                                    (Math.Abs(Velocity.X) > 0.1f && IsOnGround) ? "Walk" : "Idle";
                _animator.Play(targetAnim);
            }

            _previousKeyboard = keyboard;
        }

        /// <summary>Checks if the player is currently standing on a solid block by sampling points along the bottom edge.</summary>
        private bool CheckGrounded()
        {
            float bottom = Position.Y + CollisionHeight;
            // Probes slightly below the feet, so a player resting exactly on a surface still finds
            // the block under them.
            float checkY = bottom + GroundCheckTolerance;
            float left = Position.X + 0.1f;
            float right = Position.X + CollisionWidth - 0.1f;

            // Sample points along the bottom edge
            for (float sampleX = left; sampleX <= right; sampleX += 0.2f)
            {
                // Samples run every 0.2 blocks across the inset bottom edge, at 0.1, 0.3 and 0.5
                // for a 0.6-wide box. A tile narrower than that spacing could fall between
                // samples.
                int tileX = (int)Math.Floor(sampleX);
                int tileY = (int)Math.Floor(checkY);

                if (IsSolid(_world.GetBlock(BlockLayer.Front, tileX, tileY)))
                {
                    // Snap player to exact ground surface to prevent floating/clipping over gaps
                    float surfaceY = tileY;
                    // Only snap if the player is within 0.1 blocks of the surface (prevents snapping from high falls below ground)
                    if (bottom > surfaceY - 0.1f && bottom < surfaceY + GroundCheckTolerance + 0.1f)
                    {
                        // Puts the bottom of the box exactly on the surface row, so the next frame
                        // reads grounded again and gravity is not applied.
                        Position = new Vector2(Position.X, surfaceY - CollisionHeight);
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>Moves the player horizontally with block collision detection.</summary>
        private void MoveHorizontal(float dt)
        {
            float newX = Position.X + Velocity.X * dt;

            // Check collision at new position
            if (!CheckCollisionAt(newX, Position.Y))
            {
                Position = new Vector2(newX, Position.Y);
            }
            else
            {
                // Hit a wall — stop movement
                Velocity = new Vector2(0f, Velocity.Y);
            }

            // World boundary check
            Position = new Vector2(
                Math.Clamp(Position.X, 0f, _world.WidthInBlocks - CollisionWidth),
                Position.Y);
        }

        /// <summary>Moves the player vertically with block collision detection.</summary>
        private void MoveVertical(float dt)
        {
            // Skips vertical movement when the velocity is essentially zero. This also keeps a
            // grounded player from being re-snapped every frame.
            if (Math.Abs(Velocity.Y) < 0.001f)
                return;

            float newY = Position.Y + Velocity.Y * dt;

            if (!CheckCollisionAt(Position.X, newY))
            {
                Position = new Vector2(Position.X, newY);
            }
            else
            {
                // Hit something vertically
                if (Velocity.Y > 0f)
                {
                    // Falling onto ground — snap to the exact top of the block to prevent tunneling
                    int tilesY = (int)Math.Floor(newY + CollisionHeight);
                    // Snaps so the feet rest on the top of the tile row hit: with newY 10.0,
                    // bottom 11.4 floors to row 11 and Position.Y becomes 9.6. Setting
                    // _groundedFrames to 1 keeps UpdateAnimation from showing a jump pose on the
                    // landing frame.
                    Position = new Vector2(Position.X, tilesY - CollisionHeight);
                    IsOnGround = true;
                    _groundedFrames = 1;
                }
                else
                {
                    // Head bump — snap to the bottom of the block to prevent tunneling
                    int tilesY = (int)Math.Floor(newY);
                    // Places the top of the box at the underside of the row that was hit: newY 4.7
                    // floors to row 4, so Position.Y becomes 5.0.
                    Position = new Vector2(Position.X, tilesY + 1.0f);
                }
                Velocity = new Vector2(Velocity.X, 0f);
            }

            // World boundary check
            Position = new Vector2(
                Position.X,
                Math.Clamp(Position.Y, 0f, _world.HeightInBlocks - CollisionHeight));
        }

        /// <summary>Checks collision with solid blocks at the given position using multi-point sampling.</summary>
        private bool CheckCollisionAt(float x, float y)
        {
            // Every edge is inset by GroundCheckTolerance, so a box flush against a block face
            // does not count as overlapping it. Without this, standing on the ground would block
            // horizontal movement.
            float left = x + GroundCheckTolerance;
            float right = x + CollisionWidth - GroundCheckTolerance;
            float top = y + GroundCheckTolerance;
            float bottom = y + CollisionHeight - GroundCheckTolerance;

            // Sample corners + midpoints for sub-block collision accuracy
            return IsSolidAt(left, top) || IsSolidAt(right, top)
                || IsSolidAt(left, bottom) || IsSolidAt(right, bottom)
                || IsSolidAt((left + right) / 2f, top) || IsSolidAt((left + right) / 2f, bottom)
                || IsSolidAt(left, (top + bottom) / 2f) || IsSolidAt(right, (top + bottom) / 2f);
        }

        /// <summary>Returns true if the block at the given world position is solid.</summary>
        private bool IsSolidAt(float x, float y)
        {
            int tileX = (int)Math.Floor(x);
            int tileY = (int)Math.Floor(y);

            return IsSolid(_world.GetBlock(BlockLayer.Front, tileX, tileY));
        }

        /// <summary>Returns true if the given block type is solid for collision purposes.</summary>
        private bool IsSolid(BlockType block)
        {
            // Every block type other than None and Water counts as solid. A new non-solid type has
            // to be added here.
            return block != BlockType.None && block != BlockType.Water;
        }

        /// <summary>Updates the animation frame based on player state.</summary>
        private void UpdateAnimation(float dt)
        {
            string anim;

            if (IsClimbing)
            {
                anim = Math.Abs(Velocity.Y) > 0.1f ? "Walking" : "Idle";
            }
            else if (!IsOnGround && _groundedFrames == 0)
            {
                anim = Velocity.Y < 0f ? "JumpStart" : "JumpLoop";
            }
            else if (Math.Abs(Velocity.X) > 0.1f)
            {
                anim = "Walking";
            }
            else
            {
                anim = "Idle";
            }

            // Ensure animation exists, fallback to Idle
            if (!_animations.ContainsKey(anim))
                anim = "Idle";

            if (anim != _currentAnimation)
            {
                _currentAnimation = anim;
                _currentFrame = 0;
                _frameTimer = 0f;
            }

            _frameTimer += dt;
            // Only one frame advances per update, and the leftover time carries into the next
            // update. When the current animation has no frames, the timer keeps growing.
            if (_frameTimer >= FrameDuration && _animations.TryGetValue(_currentAnimation, out var frames))
            {
                _frameTimer -= FrameDuration;
                // The modulo wraps back to frame 0, so every animation loops, including Dying.
                _currentFrame = (_currentFrame + 1) % frames.Length;
            }
        }

        /// <summary>Draws a debug hitbox rectangle around the player (2D overlay).</summary>
        public void Draw(SpriteBatch spriteBatch, Camera3D camera, bool showHitbox = false)
        {
            if (showHitbox)
                DrawHitbox(spriteBatch, camera, spriteBatch.GraphicsDevice.Viewport);
        }

        /// <summary>Renders the 3D skinned character.</summary>
        public void Draw3D(GraphicsDevice gd, Camera3D camera)
        {
            if (_charRenderer == null) return;

            // Update pose from animator
            _pose.Speed = Velocity.Length();
            _animator?.GetPose(_pose);

            // Position: character model world.
            // Model origin is at feet on the ground (Y=0).
            // In our world coords, Y increases downward, but 3D Y is up.
            // So feet Y = -(Position.Y + CollisionHeight).
            Vector3 charWorldPos = new Vector3(
                Position.X + CollisionWidth / 2f,
                -(Position.Y + CollisionHeight),
                CharacterDefinition.CharacterZ); // slightly forward of block plane

            // Offset X to the center of the hitbox
            charWorldPos.X = Position.X + 0.3f; // roughly center of hitbox

            _charRenderer.Draw(gd, camera, charWorldPos, _facingRight, _pose);
        }

        /// <summary>Respawns the player at the given world position.</summary>
        public void Respawn(Vector2 position)
        {
            Position = position;
            Velocity = Vector2.Zero;
            // IsClimbing is not reset here, but the next Update recomputes it from ladder contact.
            IsOnGround = false;
            _groundedFrames = 0;
            _coyoteFrames = 0;
            _currentAnimation = "Idle";
            _currentFrame = 0;
            _frameTimer = 0f;
        }

        /// <summary>Draws a 2D debug hitbox overlay projected into screen space.</summary>
        private void DrawHitbox(SpriteBatch spriteBatch, Camera3D camera, Viewport viewport)
        {
            if (_pixelTexture == null)
            {
                _pixelTexture = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
                _pixelTexture.SetData(new[] { Color.White });
            }

            // 3D world corners (Y is flipped)
            Vector3 bottomLeft = new Vector3(
                Position.X, 
                -Position.Y + 0f, 
                0.5f);
                
            Vector3 topRight = new Vector3(
                Position.X + CollisionWidth, 
                -(Position.Y + CollisionHeight) + 0f, 
                0.5f);

            Vector3 screenBL = viewport.Project(bottomLeft, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            Vector3 screenTR = viewport.Project(topRight, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

            int x = (int)screenBL.X;
            int y = (int)screenBL.Y;
            int w = (int)(screenTR.X - screenBL.X);
            // The height comes out positive because the projected screen Y grows downward as 3D Y
            // decreases.
            int h = (int)(screenTR.Y - screenBL.Y);

            Color color = new Color(255, 0, 0, 150);
            int thickness = 2;

            spriteBatch.Draw(_pixelTexture, new Rectangle(x, y, w, thickness), color);
            spriteBatch.Draw(_pixelTexture, new Rectangle(x, y + h - thickness, w, thickness), color);
            spriteBatch.Draw(_pixelTexture, new Rectangle(x, y, thickness, h), color);
            spriteBatch.Draw(_pixelTexture, new Rectangle(x + w - thickness, y, thickness, h), color);
        }

        public void Draw2D(SpriteBatch spriteBatch, Vector2 cameraPosition, int screenWidth, int screenHeight)
        {
            if (!_animations.TryGetValue(_currentAnimation, out var frames) || frames.Length == 0)
                return;

            var frame = frames[Math.Min(_currentFrame, frames.Length - 1)];

            // Convert world position to screen position
            float blockSize = 64f;
            float screenX = (Position.X - cameraPosition.X) * blockSize + screenWidth / 2f;
            float screenY = (Position.Y - cameraPosition.Y) * blockSize + screenHeight / 2f;

            // Sprite scale (scale the frame to ~1.6 blocks high)
            float spriteScale = blockSize * 1.6f / frame.Height;
            float spriteWidth = frame.Width * spriteScale;
            float spriteHeight = frame.Height * spriteScale;

            // Centres the sprite horizontally on the collision box and aligns its bottom with the
            // box's feet. The sprite is 1.6 blocks tall and the box is 1.4, so the sprite extends
            // 0.2 blocks above the box.
            var origin = new Vector2(screenX - spriteWidth / 2f + CollisionWidth * blockSize / 2f, screenY - spriteHeight + CollisionHeight * blockSize);

            // The frame is flipped when the player faces right, so the source art faces left.
            SpriteEffects effects = _facingRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None;

            spriteBatch.Draw(frame, origin, null, Color.White, 0f, Vector2.Zero, spriteScale, effects, 0f);
        }
    }
}
