using Buildaria.Items;
using Buildaria.Rendering;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Buildaria.Entities;

public class Animal
{
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; private set; }
    public AnimalType Type { get; }
    public AnimalState State { get; private set; }
    public float Health { get; private set; }
    public float MaxHealth { get; }
    public bool IsDead => State == AnimalState.Dead;
    public float Width { get; }
    public float Height { get; }

    // Movement
    private float _moveSpeed;
    private float _fleeSpeed;
    private float _direction = 1;
    private const float Gravity = 20f;
    private const float MaxFallSpeed = 12f;
    private const float GroundCheckTolerance = 0.05f;
    public bool IsOnGround { get; private set; }
    private float _stateTimer;
    private Random _random;
    private float _fleeDistance;
    private float _safeDistance;
    private bool _facingRight = true;

    // Aggression / attack (boars + boss mobs).
    private bool _isAggressive;
    private bool _isFlying; // Flying mobs hover and ignore gravity.
    private float _chaseDistance;
    private float _attackDistance;
    private float _attackCooldown;
    private float _attackDamage;
    private float _attackTimer;
    private float _bobTimer;

    // Animations
    private readonly AnimalAnimationSet? _animationSet;
    private string _currentAnimation = "Idle";
    private int _currentFrame;
    private float _frameTimer;
    private const float FrameDuration = 0.09f;

    // Physics helpers
    private int _groundedFrames; // how many frames in a row the animal was grounded

    // Coyote time: brief grace period after walking off a ledge where the animal
    // still reads as grounded. Keeps idle animation playing across small ledges and
    // stops IsOnGround from flickering when the feet straddle a 1-block drop.
    private const int CoyoteFrames = 4;
    private int _coyoteFrames;

    // Death
    private float _deathTimer;
    private const float DeathDuration = 1f;
    private bool _dropsCollected = false;

    // Lifecycle
    private float _age;
    private bool _expired;
    private const float MaxLifespan = 120f;

    /// <summary>
    /// Removal waits for the death fade to finish and for GetDrops to have been called, so a corpse
    /// is never removed before its loot is taken; an expired animal is removed at once, dead or
    /// alive.
    /// </summary>
    public bool ShouldRemove => _expired || (IsDead && _deathTimer > DeathDuration && _dropsCollected);

    private readonly GameWorld _world;
    private readonly Action<float>? _dealDamageToPlayer;

    public Animal(AnimalType type, Vector2 position, GameWorld world, AnimalAnimationSet? animationSet = null, Action<float>? dealDamageToPlayer = null)
    {
        Type = type;
        Position = position;
        _world = world;
        _random = new Random();
        _animationSet = animationSet;
        _dealDamageToPlayer = dealDamageToPlayer;
        State = AnimalState.Idle;

        switch (type)
        {
            case AnimalType.Chicken:
                MaxHealth = 8; _moveSpeed = 2.5f; _fleeSpeed = 6f;
                _fleeDistance = 5f; _safeDistance = 9f;
                Width = 0.4f; Height = 0.4f;
                break;
            case AnimalType.Rabbit:
                MaxHealth = 10; _moveSpeed = 3f; _fleeSpeed = 7f;
                _fleeDistance = 5f; _safeDistance = 10f;
                Width = 0.5f; Height = 0.4f;
                break;
            case AnimalType.Deer:
                MaxHealth = 30; _moveSpeed = 2.5f; _fleeSpeed = 6f;
                _fleeDistance = 8f; _safeDistance = 15f;
                Width = 0.8f; Height = 1.0f;
                break;
            case AnimalType.Boar:
                MaxHealth = 50; _moveSpeed = 2f; _fleeSpeed = 5f;
                _fleeDistance = 4f; _safeDistance = 8f;
                Width = 0.9f; Height = 0.7f;
                _isAggressive = true;
                _chaseDistance = 8f; _attackDistance = 1.5f;
                _attackCooldown = 0.8f; _attackDamage = 3f;
                break;
            case AnimalType.Sheep:
                MaxHealth = 25; _moveSpeed = 2f; _fleeSpeed = 4.5f;
                _fleeDistance = 5f; _safeDistance = 10f;
                Width = 0.8f; Height = 0.7f;
                break;
            case AnimalType.Fish:
                MaxHealth = 6; _moveSpeed = 2f; _fleeSpeed = 5f;
                _fleeDistance = 3f; _safeDistance = 6f;
                Width = 0.5f; Height = 0.3f;
                break;
            case AnimalType.Goat:
                MaxHealth = 28; _moveSpeed = 2.2f; _fleeSpeed = 5.2f;
                _fleeDistance = 6f; _safeDistance = 11f;
                Width = 0.8f; Height = 0.8f;
                break;
            case AnimalType.Mole:
                MaxHealth = 12; _moveSpeed = 2.8f; _fleeSpeed = 6.2f;
                _fleeDistance = 4f; _safeDistance = 8f;
                Width = 0.4f; Height = 0.3f;
                break;
            case AnimalType.FlyingMob1:
                MaxHealth = 100; _moveSpeed = 4f; _fleeSpeed = 6f;
                _fleeDistance = 4f; _safeDistance = 10f;
                Width = 0.8f; Height = 0.8f;
                _isAggressive = true; _isFlying = true;
                _chaseDistance = 12f; _attackDistance = 1.2f;
                _attackCooldown = 0.8f; _attackDamage = 6f;
                break;
            case AnimalType.Skeleton1:
                MaxHealth = 200; _moveSpeed = 2.5f; _fleeSpeed = 6f;
                _fleeDistance = 4f; _safeDistance = 10f;
                Width = 0.8f; Height = 1.8f;
                _isAggressive = true;
                _chaseDistance = 10f; _attackDistance = 1.5f;
                _attackCooldown = 0.7f; _attackDamage = 12f;
                break;
            case AnimalType.FlyingMob2:
                MaxHealth = 400; _moveSpeed = 5f; _fleeSpeed = 8f;
                _fleeDistance = 4f; _safeDistance = 10f;
                Width = 0.9f; Height = 0.9f;
                _isAggressive = true; _isFlying = true;
                _chaseDistance = 14f; _attackDistance = 1.2f;
                _attackCooldown = 0.6f; _attackDamage = 24f;
                break;
            case AnimalType.Skeleton2:
                MaxHealth = 800; _moveSpeed = 3f; _fleeSpeed = 7f;
                _fleeDistance = 4f; _safeDistance = 10f;
                Width = 0.8f; Height = 1.8f;
                _isAggressive = true;
                _chaseDistance = 12f; _attackDistance = 1.5f;
                _attackCooldown = 0.6f; _attackDamage = 48f;
                break;
        }

        Health = MaxHealth;
        // The first idle lasts 2, 3 or 4 whole seconds, since the integer Next upper bound is
        // exclusive.
        _stateTimer = _random.Next(2, 5);
    }

    public void Update(float deltaTime, Vector2 playerPos)
    {
        // Handle death animation
        if (State == AnimalState.Dead)
        {
            _deathTimer += deltaTime;
            // Don't update position or move on death; only the Dying animation plays on
            UpdateAnimation(deltaTime);
            return;
        }

        _age += deltaTime;
        if (_age >= MaxLifespan)
            _expired = true;

        if (_attackTimer > 0) _attackTimer -= deltaTime;

        // Update grounded status first
        if (!_isFlying)
        {
            IsOnGround = CheckGrounded();

            // Track how long we've been grounded (useful to avoid edge-of-block flicker)
            if (IsOnGround)
            {
                _groundedFrames++;
                _coyoteFrames = CoyoteFrames;
            }
            else
            {
                _groundedFrames = 0;
                if (_coyoteFrames > 0) _coyoteFrames--;
            }
        }

        // Flee when the player is within flee distance. Aggressive mobs
        // charge instead whenever the player is near enough.
        float playerDistance = Vector2.Distance(Position, playerPos);
        // Entering Chasing is checked before Fleeing, and Fleeing never overrides Chasing, so an
        // aggressive mob within chase range never flees while the player stays close.
        if (_isAggressive && playerDistance < _chaseDistance && State != AnimalState.Chasing)
        {
            State = AnimalState.Chasing;
            _direction = Position.X < playerPos.X ? 1f : -1f;
        }
        else if (playerDistance < _fleeDistance && State != AnimalState.Fleeing && State != AnimalState.Chasing)
        {
            State = AnimalState.Fleeing;
            _direction = Position.X > playerPos.X ? 1f : -1f;
        }

        switch (State)
        {
            case AnimalState.Idle:
                UpdateIdle(deltaTime);
                break;
            case AnimalState.Wandering:
                UpdateWandering(deltaTime);
                break;
            case AnimalState.Fleeing:
                UpdateFleeing(deltaTime, playerPos);
                break;
            case AnimalState.Chasing:
                UpdateChasing(deltaTime, playerPos);
                break;
        }

        // A downward Velocity.Y is zeroed on the ground after the state update; an upward one,
        // such as a -8 jump set this frame, is kept.
        if (!_isFlying)
        {
            // Gravity is always applied so animals always fall down, even while idle /
            // wandering / fleeing.
            float newVelY = Velocity.Y;
            if (!IsOnGround)
            {
                newVelY += Gravity * deltaTime;
                newVelY = Math.Min(newVelY, MaxFallSpeed);
            }
            else if (newVelY > 0f)
            {
                newVelY = 0f;
            }
            Velocity = new Vector2(Velocity.X, newVelY);
        }

        MoveWithCollision(deltaTime);

        if (Math.Abs(Velocity.X) > 0.1f)
        {
            _facingRight = Velocity.X > 0;
        }

        if (State == AnimalState.Wandering || State == AnimalState.Fleeing || State == AnimalState.Chasing)
        {
            _bobTimer += deltaTime * 10f;
        }

        // Animations are driven by state (Idle / Wandering / Fleeing / Dying),
        // not velocity, so a load-time speed bump on ground or a brief mid-jump
        // frame can't flicker between Walk and Run.
        UpdateAnimation(deltaTime);
    }

    private void UpdateIdle(float dt)
    {
        // Flying mobs hover in place; ground creatures just stand still.
        if (_isFlying)
        {
            _bobTimer += dt * 2f; // slow, gentle, hummingbird-style hover
            Velocity = new Vector2(0f, (float)Math.Sin(_bobTimer) * 0.8f);
        }
        else
        {
            Velocity = new Vector2(0f, Velocity.Y);
        }
        _stateTimer -= dt;
        if (_stateTimer <= 0f)
        {
            State = AnimalState.Wandering;
            _direction = _random.NextDouble() > 0.5 ? 1f : -1f;
            // A wander lasts 2 to 5 seconds, and the idle that follows lasts 1 to 3 seconds.
            _stateTimer = 2f + (float)(_random.NextDouble() * 3.0);
        }
    }

    private void UpdateWandering(float dt)
    {
        float vy = _isFlying ? (float)Math.Sin(_bobTimer) * 0.8f : Velocity.Y;
        Velocity = new Vector2(_direction * _moveSpeed, vy);
        _stateTimer -= dt;

        // Reverse direction when blocked by walls
        if (IsBlockedAhead())
        {
            _direction *= -1;
        }

        if (_stateTimer <= 0f)
        {
            State = AnimalState.Idle;
            _stateTimer = 1f + (float)(_random.NextDouble() * 2.0);
        }
    }

    private void UpdateFleeing(float dt, Vector2 playerPos)
    {
        float dist = Vector2.Distance(Position, playerPos);

        if (_isFlying)
        {
            // Flying mobs steer straight away from the player in both axes.
            Vector2 away = Position - playerPos;
            if (away != Vector2.Zero)
                Velocity = Vector2.Normalize(away) * _fleeSpeed;
        }
        else
        {
            _direction = Position.X > playerPos.X ? 1f : -1f;
            // Gravity handles vertical velocity; only jump when blocked on the ground.
            Velocity = new Vector2(_direction * _fleeSpeed, Velocity.Y);

            // Only jump over ledges when standing on solid ground — mid-air jumps produce
            // the ascending loop the animal used to get stuck in.
            if (IsBlockedAhead())
            {
                if (IsOnGround)
                {
                    Velocity = new Vector2(Velocity.X, -8f);
                }
                else
                {
                    // Mid-air and still facing a wall — steer the other way so we don't
                    // keep pushing into the block or floating up.
                    _direction *= -1;
                    Velocity = new Vector2(_direction * _fleeSpeed, Velocity.Y);
                }
            }
        }

        if (dist > _safeDistance)
        {
            State = AnimalState.Idle;
            _stateTimer = 1f + (float)(_random.NextDouble() * 2.0);
        }
    }

    // Charge the player and damage them on contact. Used by boars and the boss
    // mobs. Gives up if the player gets too far away (so they can escape by running).
    private void UpdateChasing(float dt, Vector2 playerPos)
    {
        float dist = Vector2.Distance(Position, playerPos);
        if (_isFlying)
        {
            // Fast 360-degree home-in, then hold still once in attack range so the
            // hit frequency isn't dictated by overshoot.
            if (dist > _attackDistance)
            {
                Vector2 toPlayer = playerPos - Position;
                if (toPlayer != Vector2.Zero)
                    Velocity = Vector2.Normalize(toPlayer) * _fleeSpeed;
            }
            else
            {
                Velocity = Vector2.Zero;
            }
        }
        else
        {
            float dx = playerPos.X - Position.X;
            _direction = dx > 0 ? 1f : -1f;
            // Stop horizontal motion once in melee range so the animal sits next to the
            // player instead of bouncing back and forth past them.
            if (dist > _attackDistance)
                Velocity = new Vector2(_direction * _fleeSpeed, Velocity.Y);
            else
                Velocity = new Vector2(0f, Velocity.Y);

            if (IsBlockedAhead())
            {
                if (IsOnGround)
                    Velocity = new Vector2(Velocity.X, -8f);
                else
                    _direction *= -1; // still facing a wall while in the air
            }
        }

        // Deal damage once per cooldown when in range.
        if (dist <= _attackDistance && _attackTimer <= 0)
        {
            _attackTimer = _attackCooldown;
            _dealDamageToPlayer?.Invoke(_attackDamage);
        }

        // Give up the chase if the player gets too far away.
        if (dist > _chaseDistance + 2f)
        {
            State = AnimalState.Idle;
            _stateTimer = 1f + (float)(_random.NextDouble() * 2.0);
        }
    }

    private bool IsBlockedAhead()
    {
        // The probe sits 0.1 past the leading edge at mid-height, so right-facing checks
        // Position.X + Width + 0.1 and left-facing checks Position.X - 0.1.
        float checkX = Position.X + (_direction > 0 ? Width + 0.1f : -0.1f);
        float checkY = Position.Y + Height / 2;
        int blockX = (int)Math.Floor(checkX);
        int blockY = (int)Math.Floor(checkY);
        return BlockProperties.IsSolid(_world.GetBlock(BlockLayer.Front, blockX, blockY));
    }

    private bool CheckGrounded()
    {
        // Feet hover a hair above the block top (to keep animals from sticking a tile up
        // after a load). Adding the probe tolerance is what makes IsOnGround actually fire
        // when stepping off a 1-block ledge — without it, the animal falls through for a
        // frame before snapping onto the block two rows down, which is the "falls through
        // for a split second" symptom.
        float feetY = Position.Y + Height;
        float probeY = feetY + GroundCheckTolerance;
        float startX = Position.X + GroundCheckTolerance;
        float endX = Position.X + Width - GroundCheckTolerance;

        // The probe samples every 0.2 across the inset width, so a 0.4-wide chicken checks X+0.05
        // and X+0.25, and any one solid sample counts as ground.
        for (float x = startX; x <= endX; x += 0.2f)
        {
            int blockX = (int)Math.Floor(x);
            int blockY = (int)Math.Floor(probeY);
            bool isSolid = BlockProperties.IsSolid(_world.GetBlock(BlockLayer.Front, blockX, blockY));

            if (isSolid)
            {
                // Snap to the block top only when we're genuinely penetrating it. Adding a
                // step-up allowance used to teleport the animal a whole tile up onto a block
                // whose side it had just brushed (e.g. walking past a ground chicken) — which
                // read as "standing on air" plus a sudden snap back down. Widening the ground
                // probe above keeps the stand-on-ledge fix but no longer fakes ground beside
                // walls, so IsOnGround stays accurate and idle animation plays reliably.
                float blockTop = blockY;
                // The snap only fires when the feet are within about 0.1 of the block top, so
                // brushing the side of a taller block reports ground without lifting the animal a
                // whole tile.
                if (feetY > blockTop - 0.1f && feetY < blockTop + GroundCheckTolerance + 0.1f)
                {
                    Position = new Vector2(Position.X, blockTop - Height);
                }
                return true;
            }
        }
        return false;
    }

    private void MoveWithCollision(float dt)
    {
        // Horizontal movement
        float newX = Position.X + Velocity.X * dt;
        // Horizontal and vertical moves are resolved separately, so a diagonal move into a corner
        // still slides along whichever axis is free.
        if (!CheckCollision(newX, Position.Y))
        {
            Position = new Vector2(newX, Position.Y);
        }
        else
        {
            Velocity = new Vector2(0, Velocity.Y);
        }

        // Vertical movement
        float newY = Position.Y + Velocity.Y * dt;
        if (!CheckCollision(Position.X, newY))
        {
            Position = new Vector2(Position.X, newY);
        }
        else
        {
            // Only downward hits snap to the block top; hitting a ceiling just zeroes vertical
            // speed without moving the animal.
            if (Velocity.Y > 0)
            {
                // landing
                int blockY = (int)Math.Floor(newY + Height);
                Position = new Vector2(Position.X, blockY - Height);
            }
            Velocity = new Vector2(Velocity.X, 0);
        }

        // Keep within world bounds
        Position = new Vector2(
            Math.Clamp(Position.X, 0, _world.WidthInBlocks - Width),
            Math.Clamp(Position.Y, 0, _world.HeightInBlocks - Height)
        );
    }

    private bool CheckCollision(float x, float y)
    {
        // The hitbox is inset by the tolerance on all sides, so an animal resting exactly on a
        // block top or flush against a wall does not count as colliding.
        float left = x + GroundCheckTolerance;
        float right = x + Width - GroundCheckTolerance;
        float top = y + GroundCheckTolerance;
        float bottom = y + Height - GroundCheckTolerance;

        return IsSolidAt(left, top) || IsSolidAt(right, top) ||
               IsSolidAt(left, bottom) || IsSolidAt(right, bottom);
    }

    private bool IsSolidAt(float x, float y)
    {
        int blockX = (int)Math.Floor(x);
        int blockY = (int)Math.Floor(y);
        return BlockProperties.IsSolid(_world.GetBlock(BlockLayer.Front, blockX, blockY));
    }

    public void TakeDamage(float damage)
    {
        if (IsDead) return;
        Health -= damage;
        // Overkill damage clamps Health to 0, and any non-fatal hit sends the animal to Fleeing,
        // so aggressive mobs break off when hurt until the player is close enough to set Chasing
        // again.
        if (Health <= 0)
        {
            Health = 0;
            State = AnimalState.Dead;
            _deathTimer = 0;
            // Stop movement and trigger death animation
        }
        else
        {
            State = AnimalState.Fleeing;
        }
    }

    public List<Item> GetDrops()
    {
        // Drops are handed out at most once; later calls return an empty list, which keeps loot
        // from being duplicated before removal.
        if (_dropsCollected)
            return new List<Item>();

        _dropsCollected = true;

        // Every drop is rolled against a per-item chance, so specialty mats like
        // rabbit's feet (15%) are NOT guaranteed on every kill.
        var drops = new List<Item>();

        void Drop(string itemId, int min, int max, double chance = 1.0)
        {
            // A roll above the chance skips the item, so a chance of 0.15 drops it about 15% of
            // the time; a chance of 1.0 skips the roll entirely.
            if (chance < 1.0 && _random.NextDouble() > chance) return;

            int quantity = min;
            // Random.Next's upper bound is exclusive, so the + 1 makes max inclusive: Drop(x, 1,
            // 3) yields 1, 2 or 3.
            if (max > min) quantity = min + _random.Next(max - min + 1);
            // A min of 0 can roll a quantity of 0, which adds nothing, so Hide 0..1 at 45%
            // actually drops about 22% of the time.
            if (quantity <= 0) return;

            drops.Add(ItemRegistry.CreateItem(itemId, quantity));
        }

        // Animal types with no case here, such as the aggressive mobs, drop nothing.
        switch (Type)
        {
            case AnimalType.Chicken:
                Drop("RawMeat", 1, 2);
                Drop("Bones", 1, 1);
                Drop("Hide", 0, 1, 0.45);
                Drop("Eggs", 1, 2);
                Drop("Feathers", 1, 3);
                break;
            case AnimalType.Boar:
                Drop("RawMeat", 3, 5);
                Drop("Bones", 1, 2);
                Drop("Hide", 1, 2);
                Drop("Tusks", 0, 1, 0.6);
                break;
            case AnimalType.Sheep:
                Drop("RawMeat", 2, 4);
                Drop("Bones", 1, 1);
                Drop("Hide", 1, 2);
                Drop("Wool", 1, 3);
                break;
            case AnimalType.Deer:
                Drop("RawMeat", 2, 4);
                Drop("Bones", 1, 2);
                Drop("Hide", 1, 2);
                Drop("Antlers", 0, 1, 0.55);
                break;
            case AnimalType.Rabbit:
                Drop("RawMeat", 1, 2);
                Drop("Bones", 1, 1);
                Drop("Hide", 0, 1, 0.4);
                Drop("LuckyRabbitsFoot", 1, 1, 0.15);
                Drop("Coin", 1, 5, 0.5);
                break;
            case AnimalType.Fish:
                Drop("Fish", 1, 3);
                Drop("Scales", 1, 2);
                break;
            case AnimalType.Goat:
                Drop("RawMeat", 2, 4);
                Drop("Bones", 1, 2);
                Drop("Hide", 1, 2);
                Drop("Milk", 1, 1);
                break;
            case AnimalType.Mole:
                Drop("RawMeat", 1, 2);
                Drop("Bones", 1, 1);
                Drop("Hide", 0, 1, 0.35);
                Drop("Claws", 1, 1);
                break;
        }

        return drops;
    }

    public void Draw(SpriteBatch spriteBatch, Camera3D camera, Texture2D pixelTexture)
    {
        if (_animationSet == null)
        {
            DrawFallback(spriteBatch, camera, pixelTexture);
            return;
        }

        var frames = GetCurrentFrames();
        if (frames == null || frames.Length == 0)
        {
            DrawFallback(spriteBatch, camera, pixelTexture);
            return;
        }

        // The frame index is clamped because a state switch in UpdateAnimation resets it only
        // after the frame list may already have changed length.
        var texture = frames[Math.Min(_currentFrame, frames.Length - 1)];

        // Project the animal's bottom-center and top-center into screen space so the
        // sprite can be sized in *screen* pixels regardless of the camera's dynamic
        // zoom / scrolling. This keeps the sprite filling its hitbox at any zoom level.
        var vp = spriteBatch.GraphicsDevice.Viewport;
        const float feetInset = 0f;
        Vector3 feetWorld = new(Position.X + Width / 2, -(Position.Y + Height) + feetInset, 0.5f);
        Vector3 headWorld = new(Position.X + Width / 2, -(Position.Y + Height) + feetInset + Height, 0.5f);

        Vector3 feetScreen = vp.Project(feetWorld, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
        Vector3 headScreen = vp.Project(headWorld, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

        // Projected screen Y grows downward, so feet minus head gives the on-screen height of the
        // hitbox; scale makes the texture height match it, clamped between 0.05 and 2.
        float screenHeight = feetScreen.Y - headScreen.Y;
        float scale = screenHeight / texture.Height;
        scale = Math.Clamp(scale, 0.05f, 2f);
        float drawWidth = texture.Width * scale;
        float drawHeight = texture.Height * scale;

        // Anchor at the feet with a downward nudge (15% of height) so the visible
        // sprite sits flush on the block even when the source PNG has
        // transparent padding below the feet.
        Vector2 drawPos = new(
            feetScreen.X - drawWidth / 2,
            feetScreen.Y - drawHeight + drawHeight * 0.15f);

        // Round to whole pixels so nearest-neighbour filtering doesn't shimmer.
        drawPos = new Vector2((float)Math.Round(drawPos.X), (float)Math.Round(drawPos.Y));

        SpriteEffects effects = _facingRight ? SpriteEffects.None : SpriteEffects.FlipHorizontally;

        Color tint = Color.White;
        if (IsDead)
        {
            // The fade goes from 1 to 0 over DeathDuration; after that, ShouldRemove can be true
            // once drops are collected.
            float fade = 1f - (_deathTimer / DeathDuration);
            tint = new Color(255, 255, 255, (int)(255 * fade));
        }

        spriteBatch.Draw(texture, drawPos, null, tint, 0f, Vector2.Zero, scale, effects, 0f);

        DrawHealthBar(spriteBatch, pixelTexture, (int)feetScreen.X, (int)(feetScreen.Y - drawHeight), (int)drawWidth);
    }

    private void UpdateAnimation(float dt)
    {
        if (_animationSet == null) return;

        string wantedAnimation;
        if (IsDead)
        {
            wantedAnimation = "Dying";
        }
        else if (State == AnimalState.Fleeing || State == AnimalState.Chasing)
        {
            wantedAnimation = "Running";
        }
        else if (State == AnimalState.Wandering)
        {
            // Once state = Wandering, the animal has the walk speed and is walking
            // (on the ground, or mid-jump over a ledge) — Walk is the right read.
            wantedAnimation = "Walking";
        }
        else
        {
            wantedAnimation = "Idle";
        }

        if (wantedAnimation != _currentAnimation)
        {
            _currentAnimation = wantedAnimation;
            _currentFrame = 0;
            _frameTimer = 0f;
        }

        var frames = GetCurrentFrames();
        if (frames == null || frames.Length == 0) return;

        _frameTimer += dt;
        if (_frameTimer >= FrameDuration)
        {
            // Subtracting FrameDuration rather than resetting to zero keeps leftover time, so the
            // frame rate stays steady when frame times vary.
            _frameTimer -= FrameDuration;
            // The death animation holds on its last frame instead of looping; every other
            // animation wraps around.
            if (IsDead && _currentFrame >= frames.Length - 1)
            {
                _currentFrame = frames.Length - 1;
                return;
            }
            _currentFrame = (_currentFrame + 1) % frames.Length;
        }
    }

    private Texture2D[]? GetCurrentFrames()
    {
        return _currentAnimation switch
        {
            // Each animation lists a primary key plus PNG-name variants seen on the
            // marketplace asset packs (some use " Blinking" only on idle, some use bare "Idle"
            // when only one variant is shipped, etc). First non-empty list wins.
            "Dying" => _animationSet!.Get("Dying", "Death", "Hurt", "Idle"),
            "Running" => _animationSet!.Get("Running", "Run", "Walking", "Walk", "Idle"),
            "Walking" => _animationSet!.Get("Walking", "Walk", "Idle"),
            "Idle" => _animationSet!.Get("Idle", "Idle Blinking", "Idle Blinking ", "Idle  ", "Idle 1"),
            _ => _animationSet!.Get("Idle", "Idle Blinking")
        };
    }

    private void DrawFallback(SpriteBatch spriteBatch, Camera3D camera, Texture2D pixelTexture)
    {
        var vp = spriteBatch.GraphicsDevice.Viewport;
        const float feetInset = 0f;
        Vector3 feetWorld = new(Position.X + Width / 2, -(Position.Y + Height) + feetInset, 0.5f);
        Vector3 headWorld = new(Position.X + Width, -Position.Y, 0.5f);

        Vector3 feetScreen = vp.Project(feetWorld, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
        Vector3 headScreen = vp.Project(headWorld, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);

        // The box fills the projected hitbox: feet at its bottom centre, head at its top-right.
        int width = (int)((headScreen.X - feetScreen.X) * 2);
        int height = (int)(feetScreen.Y - headScreen.Y);

        Color color = Type switch
        {
            AnimalType.Chicken => new Color(220, 210, 190),
            AnimalType.Boar => new Color(100, 80, 60),
            AnimalType.Sheep => new Color(230, 230, 230),
            AnimalType.Deer => new Color(160, 120, 80),
            AnimalType.Rabbit => new Color(180, 160, 140),
            AnimalType.Fish => new Color(80, 120, 170),
            AnimalType.Goat => new Color(160, 150, 140),
            AnimalType.Mole => new Color(110, 100, 90),
            _ => Color.Gray
        };

        if (IsDead)
        {
            float fade = 1f - (_deathTimer / DeathDuration);
            color = new Color(color.R, color.G, color.B, (byte)(255 * fade));
        }

        int drawX = (int)Math.Round(feetScreen.X) - width / 2;
        int drawY = (int)Math.Round(feetScreen.Y) - height;

        spriteBatch.Draw(pixelTexture, new Rectangle(drawX, drawY, width, height), color);

        Color eyeColor = new(40, 40, 40);
        int eyeSize = Math.Max(2, width / 8);
        int eyeX = _facingRight ? drawX + width - eyeSize * 2 : drawX + eyeSize;
        int eyeY = drawY + height / 4;
        spriteBatch.Draw(pixelTexture, new Rectangle(eyeX, eyeY, eyeSize, eyeSize), eyeColor);

        DrawHealthBar(spriteBatch, pixelTexture, drawX + width / 2, drawY, width);
    }

    private void DrawHealthBar(SpriteBatch spriteBatch, Texture2D pixelTexture, int centerX, int topY, int width)
    {
        // The bar only shows on damaged, living animals, and it is at least 12 pixels wide.
        if (Health >= MaxHealth || IsDead) return;

        int barWidth = Math.Max(12, width);
        int barHeight = 4;
        int barX = centerX - barWidth / 2;
        int barY = topY - 8;
        spriteBatch.Draw(pixelTexture, new Rectangle(barX, barY, barWidth, barHeight), new Color(60, 60, 60));
        int filled = (int)(barWidth * (Health / MaxHealth));
        spriteBatch.Draw(pixelTexture, new Rectangle(barX, barY, filled, barHeight), new Color(220, 50, 50));
    }
}
