/*
 * Runs in-game play on a screen whose world, player, stats, managers, renderers and camera are all
 * assigned from outside as nullable properties, so each method checks what it needs before using
 * it. HandleInput reads hotkeys, the scroll wheel and footsteps, then casts a ray from the mouse
 * onto the z = 0 plane to pick a target block within 6 blocks of the player. With that target it
 * eats, picks up ladders and lanterns, swings at trees, blocks and animals, opens chest or station
 * popups, or places items. Update advances the player, camera, mining, stats, day-night cycle,
 * animals, spawners, drops and chunk loading, and skips most player steps while the player is
 * dead. Draw3D and Draw2DOverlays read the same target fields to draw cursors, ghosts, mining bars
 * and effects.
 */
using System.Collections.Generic;
using Buildaria.Core;
using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.UI.Input;
using Buildaria.Rendering;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Buildaria.UI.Hud;

namespace Buildaria.UI.Screens;

/// <summary>
/// Reports itself to the screen manager as full-screen, not blocking input and allowing game
/// updates, with 0.2 second fades set in the constructor.
/// </summary>
public class GameplayScreen : Screen
{
    public override string Id => "Gameplay";
    public override ScreenType Type => ScreenType.FullScreen;
    public override bool BlocksInput => false;
    public override bool AllowsGameUpdate => true;

    public GameWorld? World { get; set; }
    public Player? Player { get; set; }
    public PlayerStats? PlayerStats { get; set; }
    public DayNightCycle? DayNightCycle { get; set; }
    public AnimalManager? AnimalManager { get; set; }
    public MobSpawnerManager? MobSpawnerManager { get; set; }
    public Inventory? Inventory { get; set; }
    public MiningSystem? MiningSystem { get; set; }
    public ItemDropManager? ItemDrops { get; set; }
    public ChestManager? ChestManager { get; set; }
    public StationQueueManager? StationQueueManager { get; set; }
    public TreeManager? TreeManager { get; set; }
    public BeaconManager? BeaconManager { get; set; }
    public CharacterProfile? Profile { get; set; }
    public AudioManager? Audio { get; set; }

    /// <summary>
    /// Cell under the mouse cursor, rewritten by UpdateBlockTarget on every HandleInput call; the X
    /// and Y values are meaningful only while _hasTargetBlock is true.
    /// </summary>
    private int _targetBlockX;
    private int _targetBlockY;
    private bool _hasTargetBlock;
    /// <summary>
    /// Counts down while the left button is held, and an action fires each time it reaches zero;
    /// releasing the button resets it to zero so the next click acts at once.
    /// </summary>
    private float _swingTimer;
    private readonly SwingRenderer _swingRenderer = new();
    /// <summary>
    /// Starts at -1 so the first sync with the inventory records the slot without playing the equip
    /// sound.
    /// </summary>
    private int _prevSelectedSlot = -1;
    private float _stepTimer;
    /// <summary>
    /// Tree last hit without being felled, kept so Draw2DOverlays can show its damage bar until the
    /// timer runs out TreeBarTimeout seconds after the last hit.
    /// </summary>
    private TreeInstance? _miningTree;
    private float _miningTreeTimer;
    private int _miningTreeX;
    private int _miningTreeY;
    private const float TreeBarTimeout = 0.5f;

    public Block3DRenderer? BlockRenderer3D { get; set; }
    public WorldRenderer3D? WorldRenderer3D { get; set; }
    public Camera3D? Camera3D { get; set; }
    public MiningOverlay? MiningOverlay { get; set; }
    public WireframeCursor? WireframeCursor { get; set; }
    public BlockBreakEffect? BlockBreakEffect { get; set; }
    public bool ShowHitbox { get; set; } = true;
    public event System.Action<int, int, BlockType>? OnBlockMined;
    public event System.Action<TreeInstance, List<Item>>? OnTreeMined;

    /// <summary>
    /// When set, animals, spawners and item drops track this position instead of the player's.
    /// </summary>
    private Vector2 _deathFocusPosition;
    private bool _hasDeathFocus;

    /// <summary>
    /// World-space ray through the mouse, stored on each UpdateBlockTarget call.
    /// </summary>
    private Vector3 _rayOrigin;
    private Vector3 _rayDirection;

    public GameplayScreen()
    {
        TransitionInDuration = 0.2f;
        TransitionOutDuration = 0.2f;
    }

    /// <summary>
    /// The swing renderer loads from ScreenManager.AssetsPath, so the screen must already be
    /// attached to a manager when this runs.
    /// </summary>
    public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
    {
        base.LoadContent(content, graphicsDevice);
        _swingRenderer.LoadContent(graphicsDevice, ScreenManager!.AssetsPath);
    }

    public override bool HandleInput(InputState input, GameTime gameTime)
    {
        // Without a world and player nothing is handled and false is returned.
        if (World == null || Player == null)
            return false;

        // While dead, all gameplay input is skipped and true is returned instead of false.
        if (PlayerStats?.IsDead == true)
            return true;

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Zoom is scaled by frame time, so holding the key zooms at a steady rate regardless of
        // frame rate.
        if (input.IsKeyDown(Keys.PageUp))
            Camera3D?.ZoomIn(dt);
        if (input.IsKeyDown(Keys.PageDown))
            Camera3D?.ZoomOut(dt);

        if (Inventory != null)
        {
            // Keys 1 to 9 map to slots 0 to 8 by offsetting from Keys.D1, and key 0 maps to slot
            // 9.
            for (int i = 0; i < 9; i++)
            {
                Keys key = Keys.D1 + i;
                if (input.IsKeyPressed(key))
                    Inventory.SelectedSlot = i;
            }
            if (input.IsKeyPressed(Keys.D0))
                Inventory.SelectedSlot = 9;

            // Scrolling up selects the previous slot and scrolling down the next.
            if (input.ScrollWheelDelta > 0)
                Inventory.SelectPrevious();
            else if (input.ScrollWheelDelta < 0)
                Inventory.SelectNext();

            // Any slot change this frame, by key or wheel, plays one equip sound.
            if (Inventory.SelectedSlot != _prevSelectedSlot)
            {
                if (_prevSelectedSlot >= 0)
                    Audio?.PlaySfx("equip", 0.05f);
                _prevSelectedSlot = Inventory.SelectedSlot;
            }
        }

        // Footsteps play only on the ground and above 0.3 blocks per second of horizontal speed.
        if (Player != null && Player.IsOnGround && System.Math.Abs(Player.Velocity.X) > 0.3f)
        {
            _stepTimer -= dt;
            if (_stepTimer <= 0f)
            {
                // Step interval is 1.1 divided by speed, clamped to 0.15–0.30 s; at speed 5 it is
                // 0.22 s, at speed 2 it clamps to 0.30 s and at speed 10 to 0.15 s.
                _stepTimer = System.Math.Clamp(1.1f / System.Math.Abs(Player.Velocity.X), 0.15f, 0.30f);
                // The foot cell is at the player's center X (position plus 0.3) and at the bottom
                // of the collision box, so it is the block the player stands on.
                int footBlockX = (int)System.Math.Floor(Player.Position.X + 0.3f);
                int footBlockY = (int)System.Math.Floor(Player.Position.Y + Player.CollisionHeight);
                BlockType footBlock = World?.GetBlock(BlockLayer.Front, footBlockX, footBlockY) ?? BlockType.Air;
                // Snow is matched first, tree blocks and wood products give the wood sound, and
                // every other block, including air outside the world, falls back to rock.
                string stepSound = footBlock switch
                {
                    BlockType.Snow or BlockType.Snowpile => "step_snow",
                    _ when BlockTypeHelpers.IsTreeBlock(footBlock) => "step_wood",
                    _ when BlockTypeHelpers.IsWoodProduct(footBlock) => "step_wood",
                    _ => "step_rock"
                };
                Audio?.PlaySfx(stepSound, 0.07f);
            }
        }
        else
        {
            // Zeroing the timer makes the first step sound play immediately when walking resumes.
            _stepTimer = 0f;
        }

        // The beacon list popup receives the beacon manager, world, player and camera under fixed
        // keys.
        if (input.IsKeyPressed(Keys.B) && BeaconManager != null)
        {
            var args = new ScreenTransitionArgs()
                .Set("beaconManager", BeaconManager)
                .Set("world", World)
                .Set("player", Player)
                .Set("camera", Camera3D);
            ScreenManager?.ShowPopup("BeaconListPopup", args);
        }

        // The target is refreshed before click handling so clicks and the later draw passes use
        // this frame's cursor position.
        UpdateBlockTarget(input);

        if (input.IsLeftMouseDown())
        {
            _swingTimer -= dt;
            if (_swingTimer <= 0f)
            {
                var selected = Inventory?.SelectedItem;
                // An empty hand counts as a tool, so bare hands can mine and attack.
                bool isTool = selected == null || selected.Type == ItemType.Tool || selected.Type == ItemType.Weapon;

                // Eating: normal-speed action, no mouse aiming needed
                if (selected is { FoodValue: > 0 })
                {
                    // Eating takes a 0.5 s cooldown on every attempt, but food is consumed only
                    // when hunger is below its maximum.
                    _swingTimer = 0.5f;
                    if (PlayerStats != null && PlayerStats.Hunger < PlayerStats.MaxHunger)
                    {
                        PlayerStats.Eat(selected.FoodValue, 0f);
                        Inventory!.RemoveFromSelected(1);
                    }
                }
                else if (_hasTargetBlock && World != null)
                {
                    // On the targeted cell a ladder is picked up first, then a lantern on any
                    // layer, and only then does a tool swing happen.
                    if (World.HasLadder(_targetBlockX, _targetBlockY))
                    {
                        World.RemoveLadder(_targetBlockX, _targetBlockY);
                        Inventory?.AddItem(ItemRegistry.CreateItem("Ladder", 1));
                        _swingTimer = 0.2f;
                    }
                    else if (World.TryFindLantern(_targetBlockX, _targetBlockY, out string? pickedLanternId, out BlockLayer pickedLanternLayer))
                    {
                        World.RemoveLantern(_targetBlockX, _targetBlockY, pickedLanternLayer);
                        // Static lights are rebuilt right after the lantern leaves the world, so
                        // its light disappears in the same frame.
                        RefreshStaticLights();
                        Inventory?.AddItem(ItemRegistry.CreateItem(pickedLanternId!, 1));
                        _swingTimer = 0.2f;
                    }
                    else if (isTool)
                    {
                        var (hitDamage, attackDamage, cooldown) = GetSwingStats(selected);
                        _swingTimer = cooldown;
                        // The swing animation faces right when the target cell's center lies right
                        // of the player's center.
                        bool swingRight = (_targetBlockX + 0.5f) > (Player!.Position.X + 0.3f);
                        _swingRenderer.TriggerSwing(selected, cooldown, swingRight);

                        // The attack point is one block ahead in the direction of horizontal
                        // velocity, with zero velocity counting as right, at the player's center
                        // height; animals within 1.5 blocks of it take damage.
                        Vector2 swingPoint = new(Player.Position.X + 0.3f + (Player.Velocity.X >= 0 ? 1f : -1f), Player.Position.Y + 0.7f);
                        if (attackDamage > 0f)
                        {
                            Audio?.PlaySfx("swing", 0.08f);
                            AnimalManager?.AttackAt(swingPoint, 1.5f, attackDamage);
                        }

                        if (hitDamage > 0f)
                        {
                            Audio?.PlaySfx("hit", 0.06f);
                            // Trees live on the back layer, so a tree block there routes the hit
                            // to the tree manager instead of the mining system.
                            BlockType backBlockType = World.GetBlock(BlockLayer.Back, _targetBlockX, _targetBlockY);
                            if (BlockTypeHelpers.IsTreeBlock(backBlockType))
                            {
                                var tree = TreeManager?.GetTreeAtBlock(_targetBlockX, _targetBlockY);
                                if (tree != null)
                                {
                                    // HitTree returns drops only when the tree is felled;
                                    // otherwise the tree and hit cell are remembered for its
                                    // damage bar.
                                    var drops = TreeManager!.HitTree(tree, hitDamage, World);
                                    if (drops != null)
                                        OnTreeMined?.Invoke(tree, drops);
                                    else
                                    {
                                        _miningTree = tree;
                                        _miningTreeTimer = TreeBarTimeout;
                                        _miningTreeX = _targetBlockX;
                                        _miningTreeY = _targetBlockY;
                                    }
                                    // Returning here ends HandleInput early, so right-click
                                    // handling is skipped in any frame that hits a tree.
                                    return false;
                                }
                            }
                            // Non-tree blocks are mined through the mining system, which receives
                            // the player position along with the damage.
                            MiningSystem?.ApplyHit(_targetBlockX, _targetBlockY, Player.Position, hitDamage);
                        }
                    }
                }
                else if (isTool)
                {
                    // With no target in reach a tool still swings at the air, playing the swing
                    // sound and hitting animals, but nothing is mined.
                    var (hitDamage, attackDamage, cooldown) = GetSwingStats(selected);
                    _swingTimer = cooldown;
                    Audio?.PlaySfx("swing", 0.08f);

                    Vector2 swingPoint = new(Player.Position.X + 0.3f + (Player.Velocity.X >= 0 ? 1f : -1f), Player.Position.Y + 0.7f);
                    if (attackDamage > 0f)
                        AnimalManager?.AttackAt(swingPoint, 1.5f, attackDamage);
                }
            }
        }
        else
        {
            // Releasing the button resets the cooldown so the next press acts immediately.
            _swingTimer = 0f;
        }

        // Right click first tries to open a chest or station; placing happens only when no popup
        // was opened.
        if (_hasTargetBlock && input.IsRightMousePressed())
        {
            bool stationOpened = TryOpenStationPopup();
            if (!stationOpened)
            {
                var selected = Inventory?.SelectedItem;
                // A ladder needs an empty front cell in front of a solid back block, with no
                // ladder or lantern already there; Draw3D and Draw2DOverlays use the same rule for
                // their previews.
                if (selected != null && selected.ItemId == "Ladder" && World != null)
                {
                    BlockType frontBlock = World.GetBlock(BlockLayer.Front, _targetBlockX, _targetBlockY);
                    BlockType backBlock = World.GetBlock(BlockLayer.Back, _targetBlockX, _targetBlockY);
                    if (frontBlock == BlockType.Air && backBlock != BlockType.Air && !World.HasLadder(_targetBlockX, _targetBlockY) && !World.HasLanternAny(_targetBlockX, _targetBlockY))
                    {
                        World.AddLadder(_targetBlockX, _targetBlockY);
                        Inventory!.RemoveFromSelected(1);
                    }
                }
                else if (selected != null && selected.ItemId.StartsWith("Lantern") && World != null)
                {
                    // The lantern layer comes from GetLanternPlacementLayer, and lights are
                    // rebuilt before the item is removed from the inventory.
                    BlockLayer? layer = GetLanternPlacementLayer(_targetBlockX, _targetBlockY);
                    if (layer.HasValue)
                    {
                        World.AddLantern(_targetBlockX, _targetBlockY, layer.Value, selected.ItemId);
                        RefreshStaticLights();
                        Inventory!.RemoveFromSelected(1);
                    }
                }
                else
                {
                    // Every other held item, including nothing, is passed to the mining system's
                    // placement logic.
                    MiningSystem?.TryPlaceBlock(_targetBlockX, _targetBlockY, Player.Position);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Casts the mouse ray onto the z = 0 plane and turns the hit point into a block cell, marking
    /// it targetable only when in reach and inside the world bounds.
    /// </summary>
    private void UpdateBlockTarget(InputState input)
    {
        if (Camera3D == null || World == null || Player == null)
        {
            _hasTargetBlock = false;
            return;
        }

        Viewport viewport = GraphicsDevice.Viewport;
        // Unprojecting the mouse at depth 0 and depth 1 gives points on the near and far clip
        // planes, whose difference is the ray direction.
        Vector3 near = viewport.Unproject(new Vector3(input.MouseX, input.MouseY, 0f), Camera3D.ProjectionMatrix, Camera3D.ViewMatrix, Matrix.Identity);
        Vector3 far = viewport.Unproject(new Vector3(input.MouseX, input.MouseY, 1f), Camera3D.ProjectionMatrix, Camera3D.ViewMatrix, Matrix.Identity);

        Vector3 dir = Vector3.Normalize(far - near);
        _rayOrigin = near;
        _rayDirection = dir;

        // A ray nearly parallel to the z = 0 plane would give a huge or infinite t, so it yields
        // no target.
        if (System.Math.Abs(dir.Z) > 0.0001f)
        {
            // t is the distance along the ray to z = 0; for example near.Z = 10 and dir.Z = -0.5
            // give t = 20.
            float t = -near.Z / dir.Z;
            Vector3 hit = near + dir * t;
            _targetBlockX = (int)System.Math.Floor(hit.X);
            // Block rows are the negated 3D Y, so a hit at Y = -12.3 lands in row 12.
            _targetBlockY = (int)System.Math.Floor(-hit.Y);

            float playerCenterX = Player.Position.X + 0.3f;
            float playerCenterY = Player.Position.Y + 0.7f;
            // Reach is measured from the player's center to the cell's center; a player centered
            // at (10, 5) reaches cell (15, 5) at distance 5.5 but not cell (16, 5) at 6.5.
            float dist = Vector2.Distance(new Vector2(playerCenterX, playerCenterY), new Vector2(_targetBlockX + 0.5f, _targetBlockY + 0.5f));
            _hasTargetBlock = dist <= 6f && _targetBlockX >= 0 && _targetBlockX < World.WidthInBlocks && _targetBlockY >= 0 && _targetBlockY < World.HeightInBlocks;
        }
        else
        {
            _hasTargetBlock = false;
        }
    }

    /// <summary>
    /// Advances all gameplay systems once per frame unless the screen manager blocks game updates.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        if (ScreenManager?.IsGameUpdateBlocked == true)
            return;

        if (World == null || Player == null)
            return;

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        bool isDead = PlayerStats?.IsDead == true;
        // Sampled before any system updates, so every system this frame tracks the same position.
        Vector2 animalTargetPosition = _hasDeathFocus ? _deathFocusPosition : Player.Position;

        if (!isDead)
        {
            // While a blocking popup is open the player gets an empty keyboard state, so it keeps
            // updating physics but reads no keys.
            var keyboard = ScreenManager?.HasBlockingPopup != true ? Keyboard.GetState() : default;
            Player.Update(gameTime, keyboard);
            Camera3D?.Follow(Player.Position.X + 0.3f, Player.Position.Y + 0.7f, dt);
        }

        if (!isDead && MiningSystem != null && PlayerStats != null)
        {
            // Mining progress is advanced with the player's happiness passed in alongside the
            // frame time.
            MiningSystem.UpdateMining(dt, PlayerStats.Happiness);
        }

        // The tree bar disappears once TreeBarTimeout seconds pass without another unfelled hit,
        // since each such hit resets the timer.
        if (_miningTree != null)
        {
            _miningTreeTimer -= dt;
            if (_miningTreeTimer <= 0f)
            {
                _miningTree = null;
            }
        }

        BlockBreakEffect?.Update(dt);

        if (!isDead)
        {
            UpdatePlayerStats(dt);
        }

        // Day-night, animals, spawners and drops keep running after death; drops get !isDead as
        // their last argument.
        DayNightCycle?.Update(dt);
        AnimalManager?.Update(dt, animalTargetPosition);
        MobSpawnerManager?.Update(dt, animalTargetPosition);
        ItemDrops?.Update(dt, animalTargetPosition, Inventory, World, Profile, !isDead);

        if (!isDead)
        {
            // Chunk loading follows the player only while alive, so the loaded area stays fixed
            // during death.
            World.UpdateLoadedChunks(Player.Position);
        }

        _swingRenderer.Update(dt);
    }

    /// <summary>
    /// Stays in effect until ClearDeathFocus is called.
    /// </summary>
    public void SetDeathFocus(Vector2 position)
    {
        _deathFocusPosition = position;
        _hasDeathFocus = true;
    }

    public void ClearDeathFocus()
    {
        _hasDeathFocus = false;
    }

    /// <summary>
    /// Feeds the player's surroundings into the stats before updating them.
    /// </summary>
    private void UpdatePlayerStats(float deltaTime)
    {
        if (PlayerStats == null || World == null || Player == null)
            return;

        // Without a day-night cycle the ambient temperature defaults to 70 °F.
        PlayerStats.AmbientTempF = DayNightCycle?.GetTemperatureF() ?? 70f;

        // The center cell is found by truncating toward zero rather than flooring, and is checked
        // on the front layer for water.
        int px = (int)(Player.Position.X + 0.3f);
        int py = (int)(Player.Position.Y + 0.7f);
        BlockType feetBlock = World.GetBlock(BlockLayer.Front, px, py);
        PlayerStats.IsInWater = feetBlock == BlockType.Water;
        // Light, rain and nearby heat are set to fixed values here on every update.
        PlayerStats.LocalLight01 = 1f;
        PlayerStats.IsRaining = false;
        PlayerStats.NearHeat01 = 0f;
        PlayerStats.IsMoving = System.Math.Abs(Player.Velocity.X) > 0.1f;
        PlayerStats.IsRunning = Player.IsRunning;
        PlayerStats.IsMining = MiningSystem?.IsMining ?? false;

        PlayerStats.Update(deltaTime, Player.Position, Player.CollisionWidth, Player.CollisionHeight);
    }

    /// <summary>
    /// The SpriteBatch pass draws nothing; world drawing happens in Draw3D and Draw2DOverlays.
    /// </summary>
    public override void Draw(SpriteBatch spriteBatch, GameTime gameTime) { }

    /// <summary>
    /// Draws the placement ghost and the wireframe cursor on the targeted cell, coloring the cursor
    /// by whether the held item can go there.
    /// </summary>
    public void Draw3D()
    {
        if (Camera3D == null)
        {
            return;
        }

        if (_hasTargetBlock && World != null && WireframeCursor != null)
        {
            Item? selected = Inventory?.SelectedItem;
            BlockType frontBlock = World.GetBlock(BlockLayer.Front, _targetBlockX, _targetBlockY);
            BlockType backBlock = World.GetBlock(BlockLayer.Back, _targetBlockX, _targetBlockY);
            BlockType wallBlock = World.GetBlock(BlockLayer.Wall, _targetBlockX, _targetBlockY);

            // Only block and station items that carry a non-air block type count as placeable
            // blocks; ladders and lanterns are handled separately.
            bool hasBlockInHand = selected?.BlockType != null && selected.BlockType != BlockType.Air && (selected.Type == ItemType.Block || selected.Type == ItemType.Station);
            bool hasLadderInHand = selected?.ItemId == "Ladder";
            bool hasLanternInHand = selected?.ItemId.StartsWith("Lantern") == true;
            bool isPlaceableMode = hasBlockInHand || hasLadderInHand || hasLanternInHand;

            // White marks a plain target, green a valid placement, red an invalid one and yellow
            // an openable station.
            Color normalColor = new Color(255, 255, 255, 140);
            Color validThemeColor = new Color(80, 220, 80, 180);
            Color invalidThemeColor = new Color(220, 60, 60, 180);
            Color stationColor = new Color(220, 200, 50, 180);

            bool showCursor = true;
            BlockLayer targetLayer = BlockLayer.Front;
            Color cursorColor = normalColor;

            if (hasBlockInHand)
            {
                string blockCategory = BlockProperties.GetPlacementCategory(selected!.BlockType!.Value);

                // On success the ghost block is drawn on the layer the placement rules chose.
                if (GetBlockPlacementLayer(frontBlock, backBlock, wallBlock, blockCategory, _targetBlockX, _targetBlockY, out BlockLayer layer))
                {
                    BlockRenderer3D?.DrawGhostBlock(selected!.BlockType!.Value, _targetBlockX, _targetBlockY, Camera3D, layer);
                    cursorColor = validThemeColor;
                }
                else
                {
                    cursorColor = invalidThemeColor;

                    // For a red cursor the layer is picked with the same wall, back, front order
                    // as the placement rules, so the outline sits where the block would go.
                    if (wallBlock == BlockType.Air && backBlock == BlockType.Air)
                        layer = BlockLayer.Wall;
                    else if (backBlock == BlockType.Air)
                        layer = BlockLayer.Back;
                    else
                        layer = BlockLayer.Front;
                }

                targetLayer = layer;
            }
            else if (isPlaceableMode)
            {
                bool isValidPlacement;
                if (hasLanternInHand)
                {
                    BlockLayer? lanternLayer = GetLanternPlacementLayer(_targetBlockX, _targetBlockY);
                    isValidPlacement = lanternLayer.HasValue;
                    // With no valid lantern layer the red cursor is drawn on the wall layer.
                    targetLayer = lanternLayer ?? BlockLayer.Wall;
                }
                else
                {
                    isValidPlacement = frontBlock == BlockType.Air && backBlock != BlockType.Air && !World.HasLadder(_targetBlockX, _targetBlockY) && !World.HasLanternAny(_targetBlockX, _targetBlockY);
                    // Ladders are always previewed on the back layer.
                    targetLayer = BlockLayer.Back;
                }
                cursorColor = isValidPlacement ? validThemeColor : invalidThemeColor;
            }
            else
            {
                // Same station test as Draw2DOverlays: a crafting station, or a chest the chest
                // manager knows about, in the back layer behind an empty front cell.
                bool isStation = frontBlock == BlockType.Air && ((IsStationBlock(backBlock) && backBlock != BlockType.Chest) || (backBlock == BlockType.Chest && ChestManager != null && ChestManager.HasChest(_targetBlockX, _targetBlockY)));

                // With nothing in hand to place, the cursor outlines the frontmost non-air layer,
                // and an all-air cell shows no cursor.
                if (frontBlock != BlockType.Air)
                {
                    targetLayer = BlockLayer.Front;
                    cursorColor = normalColor;
                }
                else if (backBlock != BlockType.Air)
                {
                    targetLayer = BlockLayer.Back;
                    cursorColor = isStation ? stationColor : normalColor;
                }
                else if (wallBlock != BlockType.Air)
                {
                    targetLayer = BlockLayer.Wall;
                    cursorColor = normalColor;
                }
                else
                {
                    showCursor = false;
                }
            }

            if (showCursor)
            {
                WireframeCursor.SetTarget(_targetBlockX, _targetBlockY, targetLayer, cursorColor);
                WireframeCursor.Draw(GraphicsDevice, Camera3D);
            }
        }
    }

    /// <summary>
    /// Draws sprites and overlays in order: animals, drops, the living player and swing, mining and
    /// ghost overlays, the tree bar, then break effects.
    /// </summary>
    public void Draw2DOverlays(SpriteBatch spriteBatch)
    {
        if (Camera3D == null)
        {
            return;
        }

        AnimalManager?.Draw(spriteBatch, Camera3D);
        ItemDrops?.Draw(spriteBatch, Camera3D);
        if (PlayerStats?.IsDead != true)
            Player?.Draw(spriteBatch, Camera3D, ShowHitbox);

        if (PlayerStats?.IsDead != true && Player != null)
        {
            _swingRenderer.Draw(spriteBatch, Camera3D, Player);
        }

        if (_hasTargetBlock && World != null && MiningOverlay != null)
        {
            Item? selected = Inventory?.SelectedItem;
            BlockType frontBlock = World.GetBlock(BlockLayer.Front, _targetBlockX, _targetBlockY);
            BlockType backBlock = World.GetBlock(BlockLayer.Back, _targetBlockX, _targetBlockY);

            // Draw mining progress for the block being actively mined
            bool isActivelyMining = MiningSystem?.IsMining == true;
            // The crack and bar use the mining system's own cell and layer, which can differ from
            // the cell under the cursor.
            if (isActivelyMining && MiningSystem != null)
            {
                float currentProgress = MiningSystem.MiningProgress;
                int targetX = MiningSystem.MiningX;
                int targetY = MiningSystem.MiningY;
                MiningOverlay.DrawCrackOverlay(
                    spriteBatch: spriteBatch,
                    camera: Camera3D,
                    blockX: targetX,
                    blockY: targetY,
                    progress: currentProgress);

                MiningOverlay.DrawMiningBar(
                    spriteBatch: spriteBatch,
                    camera: Camera3D,
                    blockX: targetX,
                    blockY: targetY,
                    progress: currentProgress,
                    layer: MiningSystem.MiningLayer);
            }
            // Recomputed here with the same rule as Draw3D so the hand icon appears exactly where
            // the yellow cursor does.
            bool isStation = frontBlock == BlockType.Air && ((IsStationBlock(backBlock) && backBlock != BlockType.Chest) || (backBlock == BlockType.Chest && ChestManager != null && ChestManager.HasChest(_targetBlockX, _targetBlockY)));

            if (isStation)
            {
                MiningOverlay.DrawHandIcon(spriteBatch, Camera3D, _targetBlockX, _targetBlockY);
            }
            else if (selected?.ItemId == "Ladder" && frontBlock == BlockType.Air && backBlock != BlockType.Air && !World.HasLadder(_targetBlockX, _targetBlockY) && !World.HasLanternAny(_targetBlockX, _targetBlockY))
            {
                var ladderWall = WorldRenderer3D?.GetWallItemTexture("Ladder");
                if (ladderWall != null) MiningOverlay.DrawGhostWallItem(spriteBatch, Camera3D, ladderWall, _targetBlockX, _targetBlockY, BlockLayer.Back);
            }

            // The lantern ghost is drawn independently of the station and ladder branches above,
            // on whatever layer the lantern would take.
            BlockLayer? lanternLayer = GetLanternPlacementLayer(_targetBlockX, _targetBlockY);
            if (selected?.ItemId.StartsWith("Lantern") == true && lanternLayer.HasValue)
            {
                var lanternWall = WorldRenderer3D?.GetWallItemTexture(selected.ItemId);
                if (lanternWall != null) MiningOverlay.DrawGhostWallItem(spriteBatch, Camera3D, lanternWall, _targetBlockX, _targetBlockY, lanternLayer.Value);
            }
        }

        if (_miningTree != null && _miningTree.CurrentDamage > 0f && MiningOverlay != null)
        {
            // Progress is damage over durability; 30 damage on a tree of durability 120 draws a
            // bar at 0.25.
            float treeProgress = _miningTree.CurrentDamage / _miningTree.Durability;
            MiningOverlay.DrawMiningBar(
                spriteBatch: spriteBatch,
                camera: Camera3D,
                blockX: _miningTreeX,
                blockY: _miningTreeY,
                progress: treeProgress,
                layer: BlockLayer.Back);
        }

        BlockBreakEffect?.Draw(spriteBatch, Camera3D);
    }

    /// <summary>
    /// Raises OnBlockMined before spawning the break effect for the same cell and block type.
    /// </summary>
    internal void HandleBlockMined(int x, int y, BlockType blockType)
    {
        OnBlockMined?.Invoke(x, y, blockType);
        BlockBreakEffect?.SpawnBreakEffect(x, y, blockType);
    }

    /// <summary>
    /// Returns hit damage, attack damage and cooldown; an empty hand gets 20, 20 and 0.5 s.
    /// </summary>
    private static (float hitDamage, float attackDamage, float cooldown) GetSwingStats(Item? selected)
    {
        if (selected == null)
        {
            return (20f, 20f, 0.5f);
        }

        if (selected.Type == ItemType.Tool || selected.Type == ItemType.Weapon)
        {
            // A tool or weapon with no cooldown set swings every 0.4 s, and both damages are
            // raised to at least 0.1, so its swings always mine and attack.
            float cooldown = selected.SwingCooldown > 0f ? selected.SwingCooldown : 0.4f;
            return (System.MathF.Max(0.1f, selected.HitDamage), System.MathF.Max(0.1f, selected.AttackDamage), cooldown);
        }

        return (20f, 20f, 0.5f);
    }

    private bool TryOpenStationPopup()
    {
        if (World == null || ScreenManager == null)
            return false;

        BlockType backBlock = World.GetBlock(BlockLayer.Back, _targetBlockX, _targetBlockY);

        // The chest check runs before IsStationBlock because Chest is also in the station list.
        // A chest block without a registered chest opens nothing, rather than falling through to
        // a crafting station popup.
        if (backBlock == BlockType.Chest && ChestManager != null && ChestManager.HasChest(_targetBlockX, _targetBlockY))
        {
            var chestArgs = new ScreenTransitionArgs()
                .Set("inventory", Inventory)
                .Set("chestManager", ChestManager)
                .Set("chestX", _targetBlockX)
                .Set("chestY", _targetBlockY);
            ScreenManager.ShowPopup("ChestPopup", chestArgs);
            return true;
        }

        if (!IsStationBlock(backBlock) || backBlock == BlockType.Chest)
            return false;

        // A queue is created for the station cell before the popup opens, so the popup receives it
        // through the queue manager.
        StationQueueManager?.CreateQueue(_targetBlockX, _targetBlockY, backBlock);

        var args = new ScreenTransitionArgs()
            .Set("inventory", Inventory)
            .Set("station", backBlock)
            .Set("queueManager", StationQueueManager)
            .Set("stationX", _targetBlockX)
            .Set("stationY", _targetBlockY);
        ScreenManager.ShowPopup("StationPopup", args);
        return true;
    }

    /// <summary>
    /// Picks the layer a block would go on in priority order wall, back, front, and returns false
    /// when all three are filled.
    /// </summary>
    private bool GetBlockPlacementLayer(BlockType frontBlock, BlockType backBlock, BlockType wallBlock, string category, int bx, int by, out BlockLayer targetLayer)
    {
        // Priority: Wall → Back → Front
        if (wallBlock == BlockType.Air && backBlock == BlockType.Air)
            targetLayer = BlockLayer.Wall;
        else if (backBlock == BlockType.Air)
            targetLayer = BlockLayer.Back;
        else if (frontBlock == BlockType.Air)
            targetLayer = BlockLayer.Front;
        else
        {
            targetLayer = BlockLayer.Front;
            return false;
        }

        // Adjacency: check the 4 neighbors on each of the 3 layers
        bool hasAdjacentFront = World!.GetBlock(BlockLayer.Front, bx - 1, by) != BlockType.Air ||
                                World.GetBlock(BlockLayer.Front, bx + 1, by) != BlockType.Air ||
                                World.GetBlock(BlockLayer.Front, bx, by - 1) != BlockType.Air ||
                                World.GetBlock(BlockLayer.Front, bx, by + 1) != BlockType.Air;
        bool hasAdjacentBack = World.GetBlock(BlockLayer.Back, bx - 1, by) != BlockType.Air ||
                               World.GetBlock(BlockLayer.Back, bx + 1, by) != BlockType.Air ||
                               World.GetBlock(BlockLayer.Back, bx, by - 1) != BlockType.Air ||
                               World.GetBlock(BlockLayer.Back, bx, by + 1) != BlockType.Air;
        bool hasAdjacentWall = World.GetBlock(BlockLayer.Wall, bx - 1, by) != BlockType.Air ||
                               World.GetBlock(BlockLayer.Wall, bx + 1, by) != BlockType.Air ||
                               World.GetBlock(BlockLayer.Wall, bx, by - 1) != BlockType.Air ||
                               World.GetBlock(BlockLayer.Wall, bx, by + 1) != BlockType.Air;

        // With no support at all, front placements still succeed, wall placements and back
        // placements with an empty wall need a non-air front block in the cell, and back
        // placements in front of an existing wall succeed.
        if (!hasAdjacentFront && !hasAdjacentBack && !hasAdjacentWall)
        {
            if (targetLayer == BlockLayer.Wall || wallBlock == BlockType.Air)
            {
                if (targetLayer == BlockLayer.Wall || backBlock == BlockType.Air)
                    return targetLayer != BlockLayer.Front && frontBlock != BlockType.Air;
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the static light list from every lantern in the world and hands it to the renderer
    /// with the camera target and visible bounds.
    /// </summary>
    private void RefreshStaticLights()
    {
        var staticLights = WorldRenderer3D?.StaticLights;
        if (staticLights == null || !staticLights.IsLoaded || World == null || Camera3D == null) return;

        var worldBounds = Camera3D.GetVisibleBlockBounds();
        var cameraPos = new Vector2(Camera3D.Target.X, Camera3D.Target.Y);
        var lights = new List<WorldLight>();

        foreach (var (x, y, layer) in World.Lanterns)
        {
            // Missing definitions or fields fall back to a warm default: color (255, 140, 40) at
            // intensity 0.8 gives (204, 112, 32).
            ItemRegistry.TryGetDefinition(World.GetLanternItemId(x, y, layer), out var def);
            float intensity = def?.LightIntensity ?? 0.8f;
            var color = new Vector3(
                (def?.LightR ?? 255) * intensity,
                (def?.LightG ?? 140) * intensity,
                (def?.LightB ?? 40) * intensity);
            // A radius of zero or less, or no definition, uses 8 blocks.
            float radius = def?.LightRadius > 0 ? def.LightRadius : 8f;
            // Each layer gets its own depth offset so the light sits at that layer's depth.
            float zOffset = layer switch
            {
                BlockLayer.Wall => 0.15f,
                BlockLayer.Back => -0.85f,
                BlockLayer.Front => 1.15f,
                _ => 0f
            };
            lights.Add(new WorldLight(new Vector2(x, y), (int)color.X, (int)color.Y, (int)color.Z, radius, zOffset));
        }

        staticLights.UpdateLights(lights, cameraPos, worldBounds);
    }

    /// <summary>
    /// Returns the first non-air, non-station layer in the order front, back, wall, or null when
    /// the cell already holds a lantern or has no such layer.
    /// </summary>
    private BlockLayer? GetLanternPlacementLayer(int x, int y)
    {
        if (World!.HasLanternAny(x, y))
            return null;
        foreach (var layer in new[] { BlockLayer.Front, BlockLayer.Back, BlockLayer.Wall })
        {
            var block = World.GetBlock(layer, x, y);
            if (block != BlockType.Air && !IsStationBlock(block))
                return layer;
        }
        return null;
    }

    /// <summary>
    /// Chest is included, so callers that mean crafting stations exclude it explicitly.
    /// </summary>
    private static bool IsStationBlock(BlockType block)
    {
        return block == BlockType.CraftingTable ||
               block == BlockType.ToolBench ||
               block == BlockType.Forge ||
               block == BlockType.Anvil ||
               block == BlockType.GemCutter ||
               block == BlockType.StoneCutter ||
               block == BlockType.WoodCutter ||
               block == BlockType.ImbuingTable ||
               block == BlockType.OilRefinery ||
               block == BlockType.Stove ||
               block == BlockType.AlchemyTable ||
               block == BlockType.Kiln ||
               block == BlockType.Chest;
    }
}
