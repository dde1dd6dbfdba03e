/*
 * Plays through the game's own classes, driving screens the way the game loop does. Register loads
 * the icons and builds the ScreenManager and SpriteBatch that Frame uses. Frame moves the last
 * mouse and keyboard state into the Previous slots and writes this frame's state, then runs Update
 * and Draw, so presses are seen as edges between calls. Click is a press frame followed by a
 * release frame, and Show opens a popup and runs a one-second frame so it finishes opening.
 * Gameplay wires up a GameplayScreen and returns a function that maps a block cell to the screen
 * pixel that clicks must use.
 */
using Buildaria.Core;
using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.Rendering;
using Buildaria.UI;
using Buildaria.UI.HUD;
using Buildaria.UI.Input;
using Buildaria.UI.Screens;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.Tests;

/// <summary>
/// The play jobs through the game's own classes. Screens run in a ScreenManager fed one mouse and
/// keyboard state per frame, where Game1 reads them from the devices.
/// </summary>
[Collection("GameData")]
public class PlayTests(GraphicsFixture graphics)
{
    private const ButtonState Down = ButtonState.Pressed;
    /// <summary>
    /// Set by Register and used by Frame, Click and Show. Register must run first in every test
    /// that clicks.
    /// </summary>
    private ScreenManager _screens = null!;
    private SpriteBatch? _batch;
    /// <summary>
    /// MonoGame reports the scroll wheel as a running total, so wheel steps are added here and
    /// every frame sends the total.
    /// </summary>
    private int _wheel;

    /// <summary>One chunk, empty but for dirt on all three layers of row 12.</summary>
    private static GameWorld Room()
    {
        // Only chunk (0, 0) is set, so the tests' coordinates stay inside that one chunk.
        var world = new GameWorld(1, 1, 19);
        world.SetChunk(new Chunk(0, 0));
        for (int x = 0; x < Chunk.Size; x++)
            foreach (var layer in new[] { BlockLayer.Front, BlockLayer.Back, BlockLayer.Wall })
                world.SetBlock(layer, x, 12, BlockType.Dirt);
        return world;
    }

    /// <summary>
    /// Puts the player's top at 12 minus its collision height, so its feet rest on the dirt row.
    /// </summary>
    private static Vector2 On(float x) => new(x, 12f - Player.CollisionHeight);
    private static Item Make(string id, int count = 1) => ItemRegistry.CreateItem(id, count);

    /// <summary>Registers the screens after loading the icons, in Game1's order.</summary>
    private void Register(params IScreen[] screens)
    {
        IconCache.Load(graphics.Device, GameDataFixture.AssetsPath);
        _screens = graphics.Screens(GameDataFixture.AssetsPath, screens);
        _batch = new SpriteBatch(graphics.Device);
    }

    /// <summary>One frame: this frame's input, then Update and Draw.</summary>
    private void Frame(Point at, ButtonState left = default, ButtonState right = default, double seconds = 1 / 60.0, params Keys[] keys)
    {
        var input = _screens.GetInputState();
        void Set(string name, object value) => typeof(InputState).GetProperty(name)!.SetValue(input, value);
        // Copying the current state into Previous before overwriting it makes a button or key held
        // across two frames read as held, not pressed again.
        Set(nameof(InputState.PreviousMouse), input.CurrentMouse);
        Set(nameof(InputState.PreviousKeyboard), input.CurrentKeyboard);
        // ButtonState's default is Released, so an unset button is up.
        Set(nameof(InputState.CurrentMouse), new MouseState(at.X, at.Y, _wheel, left, default, right, default, default));
        Set(nameof(InputState.CurrentKeyboard), new KeyboardState(keys));
        // Only elapsed time matters to these updates; total time stays zero.
        var time = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
        _screens.Update(time);
        _batch!.Begin();
        _screens.Draw(_batch, time);
        _batch.End();
    }

    private void Click(Point at, bool right = false)
    {
        // Only one button goes down, and the next frame releases it, so each click is a full press
        // and release.
        Frame(at, right ? default : Down, right ? Down : default);
        Frame(at);
    }

    private void Show(string id, ScreenTransitionArgs args)
    {
        _screens.ShowPopup(id, args);
        // A one-second frame lets the popup finish its opening transition before it is clicked.
        Frame(Point.Zero, seconds: 1);
    }

    /// <summary>Top-left of a centred popup of the given size.</summary>
    private Point Origin(int width, int height) =>
        new((graphics.Device.Viewport.Width - width) / 2, (graphics.Device.Viewport.Height - height) / 2);

    [Fact]
    public void Player_walks_sprints_jumps_and_climbs_ladders()
    {
        var world = Room();
        var player = new Player(world) { Position = On(2f) };
        float Move(float seconds, params Keys[] keys)
        {
            var start = player.Position;
            // Runs fixed 1/60-second steps for the given time: 0.5 s is 30 updates.
            for (int i = 0; i < seconds * 60; i++)
                player.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0)), new KeyboardState(keys));
            // This is straight-line distance, so moving left and moving right both count as
            // positive.
            return (player.Position - start).Length();
        }

        // Walking for 0.5 s covers about 2 blocks, taking the player from x = 2 to about 4. The
        // precision of 1 rounds both values to one decimal.
        Assert.Equal(2f, Move(0.5f, Keys.D), 1);
        // Sprinting left for 0.5 s covers about 3.5 blocks, leaving the player near x = 0.5, over
        // the ladder columns 0 and 1 placed below.
        Assert.Equal(3.5f, Move(0.5f, Keys.LeftShift, Keys.Left), 1);
        Move(0.1f, Keys.Space);
        Assert.False(player.IsOnGround);
        // One second with no keys is long enough to land again on the dirt row.
        Move(1f);
        Assert.True(player.IsOnGround);
        for (int y = 4; y < 12; y++) { world.AddLadder(0, y); world.AddLadder(1, y); }
        // Holding W on the ladders climbs about 1.75 blocks in half a second.
        Assert.Equal(1.75f, Move(0.5f, Keys.W), 1);
        Assert.True(player.IsClimbing);
    }

    /// <summary>The gameplay screen set up as Game1 does, the player standing at x = 2.</summary>
    private (GameWorld, Inventory, Camera3D, Func<int, int, Point>) Gameplay()
    {
        var world = Room();
        var player = new Player(world) { Position = On(2f) };
        var inventory = new Inventory();
        var camera = new Camera3D(graphics.Device.Viewport.Width, graphics.Device.Viewport.Height);
        // Aims the camera just off the player's position, so the cells the tests click are on
        // screen.
        camera.SnapTo(player.Position.X + 0.3f, player.Position.Y + 0.7f);
        var gameplay = new GameplayScreen();
        Register(gameplay);
        (gameplay.World, gameplay.Player, gameplay.PlayerStats, gameplay.Inventory) = (world, player, new PlayerStats(world), inventory);
        (gameplay.MiningSystem, gameplay.Camera3D) = (new MiningSystem(world, inventory), camera);
        _screens.SetScreen("Gameplay");
        Frame(Point.Zero, seconds: 1);
        return (world, inventory, camera, (x, y) =>
        {
            // The cell's centre is projected with y negated, since block rows count downward while
            // the 3D view's y points up. Example: cell (5, 10) projects from (5.5, -10.5, 0).
            var p = graphics.Device.Viewport.Project(new Vector3(x + 0.5f, -(y + 0.5f), 0f), camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
            return new Point((int)p.X, (int)p.Y);
        });
    }

    [Fact]
    public void Number_keys_and_the_wheel_pick_the_toolbar_slot_and_page_keys_zoom()
    {
        var (_, inventory, camera, _) = Gameplay();
        int Pick(int wheel, params Keys[] keys)
        {
            _wheel += wheel;
            Frame(Point.Zero, keys: keys);
            return inventory.SelectedSlot;
        }
        // Key D3 picks slot 2 and D0 picks slot 9. A wheel step of -120 then moves from 9 round to
        // 0, and +120 moves from 0 back to 9.
        Assert.Equal([2, 9, 0, 9], new[] { Pick(0, Keys.D3), Pick(0, Keys.D0), Pick(-120), Pick(120) });
        Frame(Point.Zero, seconds: 0.5, keys: Keys.PageUp);
        // Holding PageUp for half a second zooms all the way to MinZoom and no further.
        Assert.Equal(Camera3D.MinZoom, camera.Zoom);
        Frame(Point.Zero, seconds: 0.5, keys: Keys.PageDown);
        Assert.True(camera.Zoom > Camera3D.MinZoom);
    }

    [Fact]
    public void Ladders_and_lanterns_hang_on_a_back_wall_and_a_left_click_takes_them_back()
    {
        var (world, inventory, _, at) = Gameplay();
        inventory.SetSlot(0, Make("Ladder", 5));
        inventory.SetSlot(1, Make("LanternRuby", 5));
        world.SetBlock(BlockLayer.Back, 5, 10, BlockType.Dirt);
        // Cell (5, 9) has no back block, so this right-click must place nothing. Only (5, 10),
        // over the dirt back block set above, takes a ladder.
        Click(at(5, 9), right: true);
        Click(at(5, 10), right: true);
        Assert.Equal((false, true, 4), (world.HasLadder(5, 9), world.HasLadder(5, 10), inventory.CountItem("Ladder")));
        Click(at(5, 10));
        Assert.Equal((false, 5), (world.HasLadder(5, 10), inventory.CountItem("Ladder")));

        // Lantern placement uses the selected slot, so the lanterns must be selected before the
        // right-click.
        inventory.SelectedSlot = 1;
        Click(at(5, 10), right: true);
        Assert.Equal("LanternRuby", world.GetLanternItemId(5, 10, BlockLayer.Back));
        Click(at(5, 10));
        Assert.Equal((false, 5), (world.HasLanternAny(5, 10), inventory.CountItem("LanternRuby")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("reach")]
    [InlineData("spawner")]
    [InlineData("naturalWall")]
    [InlineData("vetoed")]
    public void Two_bare_hand_hits_break_dirt_unless_the_block_may_not_be_mined(string why)
    {
        var world = Room();
        // The veto callback refuses only in the "vetoed" case. Every other case is refused, or
        // allowed, by the MiningSystem itself.
        var mining = new MiningSystem(world, new Inventory()) { CanMineBlock = (_, _, _) => why != "vetoed" };
        var mined = new List<(int, int, BlockType)>();
        mining.OnBlockMined += (x, y, block) => mined.Add((x, y, block));
        // The player stands at x = 2: column 3 is next to it, while column 12 is meant to be out
        // of reach.
        int x = why == "reach" ? 12 : 3;
        var layer = why == "naturalWall" ? BlockLayer.Back : BlockLayer.Front;
        if (why == "spawner") world.SetBlock(layer, x, 12, BlockType.SpawnerFoodAnimals);
        // Clearing the front block leaves the back block as the one hit, and marking that cell as
        // natural wall is meant to make it unmineable.
        if (why == "naturalWall") { world.SetBlock(BlockLayer.Front, x, 12, BlockType.Air); world.SetNaturalWall(x, 12, true); }

        mining.ApplyHit(x, 12, On(2f), 20f);
        // In the allowed case each hit of 20 adds half of dirt's resistance, so one hit gives
        // exactly 0.5. In every refused case no progress is recorded.
        Assert.Equal(why == "" ? 0.5f : 0f, mining.MiningProgress);
        mining.ApplyHit(x, 12, On(2f), 20f);
        // OnBlockMined fires only when the second hit breaks the block, and only in the allowed
        // case.
        Assert.Equal(why == "" ? [(3, 12, BlockType.Dirt)] : [], mined);
        Assert.Equal(why == "", world.GetBlock(layer, x, 12) == BlockType.Air);
    }

    [Theory]
    [InlineData(BlockType.Dirt, 0, BlockLayer.Wall)]
    [InlineData(BlockType.Dirt, 1, BlockLayer.Back)]
    [InlineData(BlockType.Dirt, 2, BlockLayer.Front)]
    [InlineData(BlockType.Forge, 0, BlockLayer.Back)]
    [InlineData(BlockType.Forge, 2, null)]
    public void Blocks_fill_wall_then_back_then_front_and_stations_only_the_back(BlockType block, int filled, BlockLayer? expected)
    {
        var world = Room();
        var inventory = new Inventory();
        // The stack a mined block or destroyed station drops (Game1.OnBlockMined, OnDestroyStation).
        inventory.SetSlot(0, ItemRegistry.CreateBlockItem(block, 2));
        var mining = new MiningSystem(world, inventory);
        // filled is 0, 1 or 2: it pre-fills the wall, then the back layer, with sand at (6, 11).
        foreach (var layer in new[] { BlockLayer.Wall, BlockLayer.Back }.Take(filled))
            world.SetBlock(layer, 6, 11, BlockType.Sand);

        // This cell away from the dirt row must be refused without using anything from the stack.
        Assert.False(mining.TryPlaceBlock(5, 7, On(2f)));
        Assert.Equal(expected != null, mining.TryPlaceBlock(6, 11, On(2f)));
        if (expected is { } placed) Assert.Equal(block, world.GetBlock(placed, 6, 11));
        // A successful placement uses one of the two items; a refused one leaves both.
        Assert.Equal(expected != null ? 1 : 2, inventory.SelectedItem!.StackSize);
    }

    [Fact]
    public void Inventory_moves_splits_and_trashes_items_and_builds_a_crafting_table_from_eight_logs()
    {
        var inventory = new Inventory();
        inventory.SetSlot(0, Make("CoalChunk", 10));
        inventory.SetSlot(1, Make("WoodPickaxe"));
        inventory.SetSlot(10, Make("OakLog", 5));
        inventory.SetSlot(11, Make("PalmLog", 5));
        Register(new InventoryPopup());
        var args = new ScreenTransitionArgs().Set("inventory", inventory);
        Show("InventoryPopup", args);
        // The popup is 580 by 420 and centred. Slots are 54 pixels apart on a row 75 pixels below
        // its top.
        var o = Origin(580, 420);
        Point Slot(int i) => o + new Point(40 + i * 54, 75);
        Point build = o + new Point(115, 372), trash = o + new Point(545, 385), yes = o + new Point(272, 385);

        Click(Slot(0));
        Click(Slot(1));
        _screens.ClosePopup("InventoryPopup");
        // Picking up the coal and dropping it on the pickaxe's slot swaps them, leaving the
        // pickaxe in slot 0.
        Assert.Equal(("WoodPickaxe", "CoalChunk"), (inventory.GetSlot(0)!.ItemId, inventory.GetSlot(1)!.ItemId));

        Show("InventoryPopup", args);
        Click(Slot(1));
        // With the ten coal held, a right-click on an empty slot places just one. Dropping the
        // rest back on slot 1 gives 9 and 1.
        Click(Slot(2), right: true);
        Click(Slot(1));
        Assert.Equal((9, 1), (inventory.GetSlot(1)!.StackSize, inventory.GetSlot(2)!.StackSize));
        Click(Slot(2));
        Click(trash);
        // The trash only discards after the confirm click, so the single coal is gone only here.
        Click(yes);
        Assert.Equal(9, inventory.CountItem("CoalChunk"));
        Click(Slot(1));
        Click(Slot(1), right: true);
        _screens.ClosePopup("InventoryPopup");
        // The coal was still being held when the popup closed, yet the count stays 9: closing does
        // not lose the held items.
        Assert.Equal(9, inventory.CountItem("CoalChunk"));
        Show("InventoryPopup", args);

        for (int twice = 0; twice < 2; twice++)
        {
            Click(build);
            // Three one-second frames give each build time to finish before the next click.
            for (int i = 0; i < 3; i++) Frame(Point.Zero, seconds: 1);
        }
        // Ten logs and eight per table allow only one table, so the second build is refused. All
        // five palm logs are used before oak, so 2 oak logs are left.
        Assert.Equal((1, 0, 2), (inventory.CountItem("CraftingTable"), inventory.CountItem("PalmLog"), inventory.CountItem("OakLog")));
    }

    [Fact]
    public void A_station_burns_fuel_dropped_from_the_inventory_queues_hands_over_its_output_and_is_destroyed_once_empty()
    {
        var inventory = new Inventory();
        inventory.SetSlot(0, Make("CoalChunk", 2));
        inventory.SetSlot(10, Make("Sand", 20));
        var stations = new StationQueueManager();
        var station = new StationPopup();
        var destroyed = new List<(int, int, BlockType)>();
        station.OnDestroyStation += (x, y, block) => destroyed.Add((x, y, block));
        Register(new InventoryPopup(), station, new ToolbarHUD());
        Show("InventoryPopup", new ScreenTransitionArgs().Set("inventory", inventory));
        // Picks up the coal from slot 0 and keeps holding it after the station popup opens.
        Click(Origin(580, 420) + new Point(40, 75));
        stations.CreateQueue(4, 3, BlockType.Forge);
        Show("StationPopup", new ScreenTransitionArgs().Set("inventory", inventory).Set("station", BlockType.Forge)
            .Set("queueManager", stations).Set("stationX", (object)4).Set("stationY", (object)3));
        var queue = stations.GetQueue(4, 3)!;
        var o = Origin(640, 520);
        // All three points are offsets inside the centred 640-by-520 station popup.
        Point craft = o + new Point(75, 492), destroy = o + new Point(430, 492), firstRow = o + new Point(300, 334);

        Click(craft);
        // Crafting is refused while the station has no fuel.
        Assert.Empty(queue.Entries);
        // Drops the held coal into the station as fuel.
        Click(o + new Point(300, 290));
        for (int i = 0; i < 6; i++) Click(craft);
        // Six clicks queue only four entries. Each entry takes 4 sand, so 20 sand drops to 4.
        Assert.Equal((4, 4, 20f), (queue.Entries.Count, inventory.CountItem("Sand"), queue.FuelLevel));
        Click(destroy);
        // Destroying is refused while entries are still queued.
        Assert.Empty(destroyed);
        // Forty seconds of frames finish every queued entry.
        for (int i = 0; i < 4; i++) Frame(Point.Zero, seconds: 10);
        _screens.ClosePopup("InventoryPopup");
        // Fills each empty slot with a pickaxe and keeps the items already there, so the inventory
        // has no room left.
        for (int i = 0; i < inventory.TotalSlots; i++) inventory.SetSlot(i, inventory.GetSlot(i) ?? Make("WoodPickaxe"));
        Click(firstRow);
        // With no free slot the finished output cannot be handed over, so every entry stays
        // queued.
        Assert.Equal(4, queue.Entries.Count);
        inventory.SetSlot(2, null);
        for (int i = 0; i < 4; i++) Click(firstRow);
        // Freeing one slot lets the four grabs hand over 2 glass each, 8 in all, and empties the
        // queue.
        Assert.Equal((8, 0), (inventory.CountItem("Glass"), queue.Entries.Count));
        Click(destroy);
        // With the queue empty the destroy button raises OnDestroyStation once with the station's
        // cell and block.
        Assert.Equal([(4, 3, BlockType.Forge)], destroyed);
        var icon = IconCache.ItemIcons["Glass"] = new Texture2D(graphics.Device, 1, 1);
        _screens.Unload();  // the popups leave the shared icons to IconCache
        Assert.True(IconCache.ItemIcons.Remove("Glass") && !icon.IsDisposed);
    }

    [Fact]
    public void Items_move_both_ways_between_inventory_and_chest_and_the_chest_is_saved_with_the_world()
    {
        var inventory = new Inventory();
        inventory.SetSlot(0, Make("CoalChunk", 7));
        var chests = new ChestManager();
        chests.CreateChest(3, 11, 10);
        Register(new ChestPopup());
        Show("ChestPopup", new ScreenTransitionArgs().Set("inventory", inventory).Set("chestManager", chests).Set("chestX", 3).Set("chestY", 11));
        // The chest popup is 566 by 380 and centred. The hotbar's first slot and the chest's first
        // slot sit at fixed offsets inside it.
        var o = Origin(566, 380);
        Point chestSlot = o + new Point(173, 75), hotbar = o + new Point(40, 207);

        Click(hotbar);
        Click(chestSlot);
        Click(chestSlot);
        Click(hotbar + new Point(54, 0), right: true);
        Click(chestSlot);
        // Trace: all 7 coal go into the chest slot and are picked back up. A right-click puts 1 in
        // inventory slot 1, and the last click drops the other 6 back into the chest.
        Assert.Equal((6, 1, 1), (chests.GetSlot(3, 11, 0).StackSize, inventory.GetSlot(1)!.StackSize, inventory.CountItem("CoalChunk")));
        var icon = IconCache.ItemIcons["CoalChunk"] = new Texture2D(graphics.Device, 1, 1);
        _screens.Unload();
        Assert.True(IconCache.ItemIcons.Remove("CoalChunk") && !icon.IsDisposed);

        var beacons = new BeaconManager();
        beacons.AddBeacon("Home", 5, 11);
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A fresh Room is saved. Only the chest and beacon contents are read back below.
        GameSaveManager.Save(dir, "w", Room(), inventory, Vector2.Zero, chests, beaconManager: beacons);
        var loaded = GameSaveManager.Load(dir, "w");
        var coal = loaded.ChestManager!.GetSlot(3, 11, 0);
        var home = loaded.BeaconManager!.Beacons[0];
        Assert.Equal(("CoalChunk", 6, "Home", 5, 11), (coal.ItemId, coal.StackSize, home.Name, home.X, home.Y));
    }

    [Fact]
    public void A_beacon_is_named_from_its_popup_and_the_list_teleports_only_when_the_two_cells_above_are_free()
    {
        var world = Room();
        var player = new Player(world) { Position = On(2f) };
        var beacons = new BeaconManager();
        var naming = new BeaconNamePopup();
        // Confirming the name adds the beacon through BeaconManager.AddBeacon.
        naming.OnConfirm += beacons.AddBeacon;
        Register(naming, new BeaconListPopup());
        Show("BeaconNamePopup", new ScreenTransitionArgs().Set("x", 9).Set("y", 11).Set("defaultName", "Beacon 1"));
        // Clicks the confirm point inside the centred 380-by-165 naming popup, keeping the given
        // default name.
        Click(Origin(380, 165) + new Point(129, 145));
        Assert.Equal(("Beacon 1", 9, 11), (beacons.Beacons[0].Name, beacons.Beacons[0].X, beacons.Beacons[0].Y));

        // A solid block at (9, 9) fills one of the two cells above the beacon at (9, 11).
        world.SetBlock(BlockLayer.Front, 9, 9, BlockType.Dirt);
        Show("BeaconListPopup", new ScreenTransitionArgs().Set("beaconManager", beacons).Set("world", world).Set("player", player));
        var over = Origin(360, 380) + new Point(180, 100);
        // Enter with the mouse over the first list row is refused while the cell is filled.
        Frame(over, keys: Keys.Enter);
        // A frame without Enter releases the key, so the later Enter reads as a fresh press.
        Frame(over);
        Assert.Equal(On(2f), player.Position);
        world.SetBlock(BlockLayer.Front, 9, 9, BlockType.Air);
        Frame(over, keys: Keys.Enter);
        // The teleport puts the player at (9.2, 9.6), offset from the beacon's cell (9, 11).
        Assert.Equal(new Vector2(9 + 0.2f, 11 - 1.4f), player.Position);
    }

    [Fact]
    public void Drops_fall_fly_to_a_nearby_player_and_are_picked_up_and_coins_go_to_the_profile()
    {
        var world = Room();
        var inventory = new Inventory();
        var profile = CharacterProfile.Load(Directory.CreateTempSubdirectory().FullName);
        int coins = profile.Coins;
        var drops = new ItemDropManager();
        drops.Spawn(Make("CoalChunk", 3), new Vector2(12.5f, 4f));
        drops.Spawn(Make("Coin", 4), new Vector2(2.5f, 10f));
        void Run(float x)
        {
            // 180 steps of 1/60 second give three seconds of falling and attraction toward a
            // player standing at x.
            for (int i = 0; i < 180; i++) drops.Update(1 / 60f, On(x), inventory, world, profile);
        }

        Run(2f);
        // Only the coin drop near x = 2 is collected, and coins go to the profile, not the
        // inventory. The coal at x = 12.5 is out of range.
        Assert.Equal((coins + 4, 0, 0), (profile.Coins, inventory.CountItem("Coin"), inventory.CountItem("CoalChunk")));
        Run(11.5f);
        Assert.Equal(3, inventory.CountItem("CoalChunk"));

        // A drop's icon is drawn over the drop: it covers the drop's projected centre.
        Register();
        var icon = new Texture2D(graphics.Device, 1, 1);
        icon.SetData([Color.White]);
        // A 1-by-1 white icon makes any pixel the drop covers turn white on the black target.
        IconCache.ItemIcons["Fish"] = icon;
        drops.Spawn(Make("Fish"), new Vector2(8f, 6f));
        var camera = new Camera3D(64, 64);
        camera.SnapTo(8f, 6f);
        using var target = new RenderTarget2D(graphics.Device, 64, 64);
        graphics.Device.SetRenderTarget(target);
        graphics.Device.Clear(Color.Black);
        _batch!.Begin();
        drops.Draw(_batch, camera);
        _batch.End();
        graphics.Device.SetRenderTarget(null);
        var centre = new Viewport(0, 0, 64, 64).Project(new Vector3(8.175f, -6.175f, 0.7f), camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity);
        var pixels = new Color[64 * 64];
        target.GetData(pixels);
        // The pixel at the drop's projected centre must be white, not the black clear colour.
        Assert.Equal(Color.White, pixels[(int)centre.Y * 64 + (int)centre.X]);
    }
}
