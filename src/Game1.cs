/*
 * Runs the whole game through one MonoGame class that owns every subsystem and moves them through
 * startup, menus, play, death and saving. Startup is a state machine in Update: a splash frame, an
 * empty background task, then a list of named load steps run one per frame while the splash is
 * drawn and presented by hand. Starting or loading a world runs on the loading screen and ends in
 * InitializeGameSystems, which builds the world renderer, player, inventory and managers and hands
 * them to the gameplay screen. During play, Update handles hotkeys, death, regrowth and autosave,
 * and Draw renders lights, shadows, sky, world and overlays, with an optional screenshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Buildaria.Core;
using Buildaria.Data;
using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.Rendering;
using Buildaria.UI;
using Buildaria.UI.HUD;
using Buildaria.UI.Screens;
using Buildaria.Util;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameFont = Buildaria.Core.GameFont;

namespace Buildaria;

/// <summary>
/// Buildaria game main class.
/// </summary>
public class Game1 : Game
{
    /// <summary>
    /// Win32 imports used only on Windows, guarded by OperatingSystem.IsWindows at each call site.
    /// DisableProcessWindowsGhosting keeps the system from swapping a busy window for a ghost copy
    /// while loading blocks the game loop.
    /// </summary>
    [DllImport("user32.dll")] private static extern void DisableProcessWindowsGhosting();
    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG msg);
    /// <summary>
    /// Sequential layout matching the Win32 MSG record (window handle, message id, two parameters,
    /// time and cursor point), so PeekMessage can fill it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }

    /// <summary>
    /// Drains and dispatches every pending window message without blocking, so the window keeps
    /// repainting and responding while long load steps hold the game loop. DrawSplashNow and
    /// DrawLoadingNow call it after each manual Present.
    /// </summary>
    private void PumpMessages()
    {
        if (!OperatingSystem.IsWindows()) return;
        // The last argument 1 is the PM_REMOVE flag, so each message is taken off the queue;
        // without it the loop would see the same message forever.
        while (PeekMessage(out MSG msg, IntPtr.Zero, 0, 0, 1))
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
    }
    /// <summary>
    /// Startup phases walked once, in declared order, by Update; Draw shows the splash until the
    /// state reaches Done.
    /// </summary>
    private enum LoadState { Splash, StartLoading, BackgroundLoading, GLLoading, Done }
    private LoadState _loadState = LoadState.Splash;
    private Texture2D _splashLogo;
    private Task _bgLoadTask;
    private string _splashMessage = "Loading...";
    /// <summary>
    /// Normalized 0..1 star positions plus a brightness, scaled to the viewport on each splash draw
    /// so the starfield follows window resizes.
    /// </summary>
    private (float X, float Y, float Brightness)[] _splashStars;
    private Texture2D _splashPixel;
    /// <summary>
    /// Counts down to the next regrowth pass; starting at 1 puts the first pass one second into
    /// play.
    /// </summary>
    private float _regrowthTimer = 1f;
    /// <summary>
    /// Starts at (-1, -1) so the first real window position always differs and gets written to
    /// settings.
    /// </summary>
    private Point _lastWindowPosition = new Point(-1, -1);
    /// <summary>
    /// Ordered startup work; later steps use objects made by earlier ones, so the list order is a
    /// dependency order.
    /// </summary>
    private List<(string Label, Action Step)> _loadSteps;
    private int _loadStepIndex;
    /// <summary>
    /// True once the current step's label is on screen; the step itself runs on the following
    /// Update.
    /// </summary>
    private bool _loadStepLabelShown;
    private GraphicsDeviceManager _graphics;
    private SpriteBatch _spriteBatch;
    /// <summary>
    /// Assigned by the "Screen manager" load step; nothing may reach it before that step has run.
    /// </summary>
    private ScreenManager _screenManager = null!;
    private GameWorld? _world;
    private Player? _player;
    private PlayerStats? _playerStats;
    private DayNightCycle? _dayNightCycle;
    private AnimalManager? _animalManager;
    private MobSpawnerManager? _mobSpawnerManager;
    private ItemDropManager? _itemDropManager;
    private Block3DRenderer? _blockRenderer3D;
    private WorldRenderer3D? _worldRenderer3D;
    private Camera3D? _camera3D;
    private DynamicLightMap? _dynamicLightMap;
    private Inventory? _inventory;
    private MiningSystem? _miningSystem;
    private ChestManager? _chestManager;
    private StationQueueManager? _stationQueueManager;
    private OreRegrowthManager? _oreRegrowthManager;
    private TreeManager? _treeManager;
    private TreeRegrowthManager? _treeRegrowthManager;
    private BeaconManager? _beaconManager;
    private MiningOverlay? _miningOverlay;
    private WireframeCursor? _wireframeCursor;
    private BlockBreakEffect? _blockBreakEffect;
    private AudioManager? _audioManager;
    private KeyboardState _previousKeyboard;
    private bool _screenshotRequested;
    private bool _showHitbox;
    private bool _isPlayerDead;

    private readonly string _assetsPath;
    private readonly string _screenshotsPath;
    private readonly string _savesPath;
    private readonly string _settingsPath;
    private readonly string _characterPath;
    /// <summary>
    /// Name the next save is written under; set by new game, load game, or defaulted in
    /// SaveCurrentGame.
    /// </summary>
    private string? _currentSaveName;
    /// <summary>
    /// Carries loaded save data from the loading task to its completion callback, and is cleared
    /// after use.
    /// </summary>
    private GameSaveData? _pendingLoad;
    private float _autoSaveTimer;
    /// <summary>
    /// Set by any world-changing event and cleared only by a successful save; autosave writes only
    /// when it is true.
    /// </summary>
    private bool _hasUnsavedChanges;
    private CharacterProfile? _characterProfile;
    /// <summary>
    /// Spawn point chosen by BeginRespawn and applied by FinishRespawn after the loading screen
    /// finishes.
    /// </summary>
    private Vector2 _pendingRespawnPosition;

    /// <summary>Virtual resolution width (internal rendering)</summary>
    private const int ScreenWidth = 1280;

    /// <summary>Virtual resolution height (internal rendering)</summary>
    private const int ScreenHeight = 720;

    /// <summary>
    /// Sets up the graphics device manager and resolves every file path the game uses. Each data
    /// folder is created up front, so later saves, screenshots and character files can assume the
    /// folder exists.
    /// </summary>
    public Game1()
    {
        _graphics = new GraphicsDeviceManager(this)
        {
            GraphicsProfile = GraphicsProfile.HiDef,
        };

        Content.RootDirectory = "Content";
        IsMouseVisible = true;

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Looks for Assets four levels above the executable, then three, then beside it; the last
        // choice is used even if it does not exist.
        _assetsPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Assets"));
        if (!Directory.Exists(_assetsPath))
        {
            _assetsPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets"));
        }
        if (!Directory.Exists(_assetsPath))
        {
            _assetsPath = Path.Combine(baseDir, "Assets");
        }

        // All per-user data lives under a Buildaria folder in the local application data
        // directory, and the session manager is pointed at that root.
        string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buildaria");
        Directory.CreateDirectory(dataRoot);
        SessionManager.Initialize(dataRoot);
        _savesPath = Path.Combine(dataRoot, "Saves");
        Directory.CreateDirectory(_savesPath);
        _settingsPath = Path.Combine(dataRoot, "settings.json");
        _characterPath = Path.Combine(dataRoot, "Character");
        Directory.CreateDirectory(_characterPath);

        _screenshotsPath = Path.Combine(dataRoot, "Screenshots");
        Directory.CreateDirectory(_screenshotsPath);
    }

    /// <summary>
    /// Reads settings before any window setup, since the texture pack, character profile and window
    /// mode all come from them. Fullscreen goes through ApplyFullscreen so it picks up the
    /// display's resolution; windowed mode uses the stored size.
    /// </summary>
    protected override void Initialize()
    {
        GameSettings.Load(_settingsPath);
        TexturePackManager.Initialize(_assetsPath, GameSettings.ActiveTexturePack);
        _characterProfile = CharacterProfile.Load(_characterPath);
        if (GameSettings.Fullscreen)
        {
            ApplyFullscreen(true);
        }
        else
        {
            _graphics.PreferredBackBufferWidth = GameSettings.WindowWidth;
            _graphics.PreferredBackBufferHeight = GameSettings.WindowHeight;
            _graphics.ApplyChanges();
        }
        Window.Title = "Buildaria";
        Window.AllowUserResizing = true;
        // Every client size change re-syncs the back buffer, the camera viewport and the saved
        // window size.
        Window.ClientSizeChanged += (_, _) => HandleResize();
        // A negative stored X leaves window placement to the system, so nothing is restored before
        // a position has been saved.
        if (!GameSettings.Fullscreen && GameSettings.WindowX >= 0)
        {
            Window.Position = new Point(GameSettings.WindowX, GameSettings.WindowY);
        }

        if (OperatingSystem.IsWindows())
            DisableProcessWindowsGhosting();

        base.Initialize();
    }

    /// <summary>
    /// Loads only what the splash needs: the sprite batch, fonts, an optional logo, a 1x1 white
    /// pixel and the star positions. Everything else waits for the load steps in Update.
    /// </summary>
    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);
        FontManager.Load(GraphicsDevice, _assetsPath);

        string logoPath = Path.Combine(_assetsPath, "buildarialogo.png");
        // Without a logo file the splash skips both the logo and the status text, and only the
        // stars are drawn.
        if (File.Exists(logoPath))
        {
            using var fs = File.OpenRead(logoPath);
            _splashLogo = Texture2D.FromStream(GraphicsDevice, fs);
        }
        _splashPixel = new Texture2D(GraphicsDevice, 1, 1);
        _splashPixel.SetData(new[] { Color.White });

        // A fixed seed gives the same star layout on every launch.
        var rnd = new Random(42);
        _splashStars = new (float, float, float)[300];
        for (int i = 0; i < _splashStars.Length; i++)
            _splashStars[i] = ((float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)(0.4 + rnd.NextDouble() * 0.6));
    }

    private void BackgroundLoad()
    {
        // Background thread: intentionally empty.
    }

    /// <summary>
    /// Builds the ordered startup steps that Update runs one per frame. The block renderer must
    /// exist before the mining overlay (which takes it as an argument), and the screen manager
    /// before the main menu and every later registration. Steps with many sub-tasks update
    /// _splashMessage and redraw at once, because the whole step runs inside one Update call and no
    /// normal Draw happens until it returns.
    /// </summary>
    private void BuildLoadSteps()
    {
        _loadSteps = new List<(string Label, Action Step)>
        {
            ("Game database", () => { GameDatabase.Initialize(_assetsPath); }),
            ("Block registry", () => { BlockRegistry.Initialize(); }),
            ("Item registry", () => { ItemRegistry.Initialize(); }),
            ("Material groups", () => { MaterialGroupRegistry.Initialize(); }),
            ("Block renderer", () => {
                // The camera starts at the 1280x720 virtual size; HandleResize later sets the real
                // viewport size.
                _camera3D = new Camera3D(ScreenWidth, ScreenHeight);
                _blockRenderer3D = new Block3DRenderer(GraphicsDevice);
                _blockRenderer3D.LoadContent(_assetsPath, Content, (msg) => { _splashMessage = msg; DrawSplashNow(); });
            }),
            ("Mining overlay", () => {
                _miningOverlay = new MiningOverlay();
                _miningOverlay.LoadContent(GraphicsDevice, _assetsPath, _blockRenderer3D);
                _wireframeCursor = new WireframeCursor();
                _wireframeCursor.LoadContent(GraphicsDevice);
                _blockBreakEffect = new BlockBreakEffect();
                _blockBreakEffect.LoadContent(GraphicsDevice);
            }),
            ("Dynamic lights", () => {
                _dynamicLightMap = new DynamicLightMap();
                _dynamicLightMap.LoadContent(GraphicsDevice, _assetsPath);
                // Radius 5, white and intensity 1.25 are fixed settings for the player's own
                // light, applied before the first frame of play.
                _dynamicLightMap.PlayerLightRadius = 5.0f;
                _dynamicLightMap.PlayerLightColor = Color.White;
                _dynamicLightMap.PlayerLightIntensity = 1.25f;
            }),
            ("Audio", () => {
                _audioManager = new AudioManager();
                // Volumes come from saved settings before audio content loads, so the first sound
                // already plays at the user's levels.
                _audioManager.MusicVolume = GameSettings.MusicVolume;
                _audioManager.AmbientVolume = GameSettings.AmbientVolume;
                _audioManager.SfxVolume = GameSettings.SfxVolume;
                _audioManager.LoadContent(_assetsPath, (msg) => { _splashMessage = msg; DrawSplashNow(); });
            }),
            ("Item drops", () => {
                _itemDropManager = new ItemDropManager();
                _itemDropManager.LoadContent(GraphicsDevice, _assetsPath);
            }),
            ("Screen manager", CreateScreenManager),
            ("Main menu", CreateMainMenu),
            ("Icons", () => {
                int loaded = 0;
                // The counter is captured by the callback, so each loaded icon shows "n/total" on
                // the splash, for example "Loading icons... (12/40)".
                IconCache.Load(GraphicsDevice, _assetsPath, () => { loaded++; _splashMessage = $"Loading icons... ({loaded}/{IconCache.TotalCount})"; DrawSplashNow(); });
            }),
            ("Gameplay screen", () => { _splashMessage = "Loading gameplay screen..."; DrawSplashNow(); _screenManager.RegisterScreen(new GameplayScreen()); }),
            ("UI screens", () => {
                RegisterScreenWithMessage("load game screen", new LoadGameScreen());
                RegisterScreenWithMessage("options", new OptionsScreen());
                RegisterScreenWithMessage("customize", new CustomizeScreen());
                RegisterScreenWithMessage("inventory", new InventoryPopup());
                var stationScreen = new StationPopup();
                // Destroying a station from its popup goes through OnDestroyStation, which clears
                // the block and drops the item.
                stationScreen.OnDestroyStation += OnDestroyStation;
                RegisterScreenWithMessage("station popup", stationScreen);
                RegisterScreenWithMessage("chest popup", new ChestPopup());
                var beaconNamePopup = new BeaconNamePopup();
                // A beacon is only recorded once its name is confirmed; the ?. skips this when no
                // game has been started yet.
                beaconNamePopup.OnConfirm += (name, bx, by) => { _beaconManager?.AddBeacon(name, bx, by); };
                RegisterScreenWithMessage("beacon popup", beaconNamePopup);
                RegisterScreenWithMessage("beacon list", new BeaconListPopup());
                RegisterScreenWithMessage("marketplace", new MarketplacePanel());
                var pausePopup = new PausePopup();
                // Leaving to the main menu only switches screens; no save happens here (Escape
                // already saved when the pause menu opened).
                pausePopup.OnExitToMainMenu += () => _screenManager.SetScreen("MainMenu");
                pausePopup.OnExitGame += () => Exit();
                RegisterScreenWithMessage("pause menu", pausePopup);
                var deathPopup = new DeathPopup();
                // The death screen's continue button starts the respawn sequence.
                deathPopup.OnContinue += BeginRespawn;
                RegisterScreenWithMessage("death screen", deathPopup);
                RegisterScreenWithMessage("toolbar HUD", new ToolbarHUD());
                RegisterScreenWithMessage("player stats HUD", new PlayerStatsHUD());
                RegisterScreenWithMessage("debug HUD", new DebugHUD());
            }),
        };
    }

    /// <summary>
    /// The popup receives the window and the saves folder along with the request.
    /// </summary>
    private void ShowNewGamePopup()
    {
        _screenManager.ShowPopup("NewGamePopup", new ScreenTransitionArgs().Set("window", Window).Set("savesPath", _savesPath));
    }

    /// <summary>
    /// Turns a seed phrase into an integer seed and generates a new world on the loading screen.
    /// The load task fills the world stage by stage with rising progress values, and the completion
    /// callback then builds every game system around the new world.
    /// </summary>
    private void StartNewGame(string worldName, string seedPhrase)
    {
        // Polynomial string hash with multiplier 31, wrapping on overflow: "ab" gives 97, then
        // 97*31+98 = 3105. An empty phrase gives seed 0.
        int seed = 0;
        foreach (char c in seedPhrase)
            seed = seed * 31 + c;

        _currentSaveName = worldName;

        _screenManager.PushScreen("Loading", new ScreenTransitionArgs()
            .Set("operation", LoadingOperation.NewGame)
            .Set("loadTask", (Action<LoadingScreen>)((loading) =>
        {
            loading.SetStatus("Generating terrain...");
            loading.SetProgress(0.05f);
            _world = new GameWorld(seed, null, 19);
            _world.Generate();
            loading.SetProgress(0.15f);
            loading.SetStatus("Carving caves...");
            _world.GenerateCaves();
            loading.SetProgress(0.25f);
            loading.SetStatus("Placing gems...");
            _world.GenerateGems();
            loading.SetProgress(0.35f);
            loading.SetStatus("Placing ores...");
            _world.GenerateOres();
            loading.SetProgress(0.39f);
            loading.SetStatus("Placing oil shale...");
            _world.GenerateOilShale();
            loading.SetProgress(0.42f);
            loading.SetStatus("Filling lakes...");
            _world.GenerateLakes();
            loading.SetProgress(0.45f);
            loading.SetStatus("Growing forests...");
            // The tree manager is made here so trees can be planted during generation;
            // InitializeGameSystems reuses it for a new world.
            _treeManager = new TreeManager();
            _treeManager.Initialize(_world.WidthInBlocks, _world.HeightInBlocks);
            _world.PlantTreesSurface(_treeManager);
            // A map image of each new world is written to the screenshots folder, named after its
            // seed.
            _world.SaveWorldMapImage(_screenshotsPath, $"worldmap_{seed}.png");
            loading.SetProgress(0.48f);
            loading.SetStatus("Placing spawners...");
            _world.GenerateSpawners();
            _world.GenerateCaveSpawners();
            _world.GenerateDeepCaveSpawners();
            loading.SetProgress(0.50f);
            loading.SetStatus("Initializing systems...");
        })).Set("onComplete", (Action<LoadingScreen>)((ls) =>
        {
            // Passing null makes InitializeGameSystems use the freshly generated _world and
            // _treeManager.
            InitializeGameSystems(null, ls);
        })));
    }

    /// <summary>
    /// Rewires the load screen's events before showing it. Removing each handler before adding it
    /// keeps one subscription no matter how often the menu is opened.
    /// </summary>
    private void ShowLoadGameMenu()
    {
        var screen = _screenManager.GetScreen<LoadGameScreen>("LoadGame");
        if (screen != null)
        {
            screen.OnLoadGame -= StartLoadGame;
            screen.OnLoadGame += StartLoadGame;
            screen.OnBack -= ReturnToMainMenu;
            screen.OnBack += ReturnToMainMenu;
        }
        _screenManager.SetScreen("LoadGame", new ScreenTransitionArgs().Set("savesPath", _savesPath));
    }

    /// <summary>
    /// Connects every options control to its apply-and-save handler, using the same remove-then-add
    /// pattern so repeated visits do not stack handlers.
    /// </summary>
    private void ShowOptionsMenu()
    {
        var opt = _screenManager.GetScreen<OptionsScreen>("Options");
        if (opt != null)
        {
            opt.OnToggleFullscreen -= ApplyFullscreenAndSave;
            opt.OnToggleFullscreen += ApplyFullscreenAndSave;
            opt.OnToggleAutoSave -= ApplyAutoSaveAndSave;
            opt.OnToggleAutoSave += ApplyAutoSaveAndSave;
            opt.OnAutoSaveIntervalChanged -= ApplyAutoSaveIntervalAndSave;
            opt.OnAutoSaveIntervalChanged += ApplyAutoSaveIntervalAndSave;
            opt.OnTextureQualityChanged -= ApplyTextureQualityAndSave;
            opt.OnTextureQualityChanged += ApplyTextureQualityAndSave;
            opt.OnMusicVolumeChanged -= ApplyMusicVolumeAndSave;
            opt.OnMusicVolumeChanged += ApplyMusicVolumeAndSave;
            opt.OnAmbientVolumeChanged -= ApplyAmbientVolumeAndSave;
            opt.OnAmbientVolumeChanged += ApplyAmbientVolumeAndSave;
            opt.OnSfxVolumeChanged -= ApplySfxVolumeAndSave;
            opt.OnSfxVolumeChanged += ApplySfxVolumeAndSave;
            opt.OnBack -= ReturnToMainMenu;
            opt.OnBack += ReturnToMainMenu;
        }
        _screenManager.SetScreen("Options");
    }

    /// <summary>
    /// Connects the texture pack, skin and restart events. A texture pack change only takes effect
    /// through RestartGame.
    /// </summary>
    private void ShowCustomizeMenu()
    {
        var screen = _screenManager.GetScreen<CustomizeScreen>("Customize");
        if (screen != null)
        {
            screen.OnTexturePackChanged -= ApplyTexturePackAndSave;
            screen.OnTexturePackChanged += ApplyTexturePackAndSave;
            screen.OnApplyAndRestart -= RestartGame;
            screen.OnApplyAndRestart += RestartGame;
            screen.OnSkinChanged -= ApplySkinAndSave;
            screen.OnSkinChanged += ApplySkinAndSave;
            screen.OnBack -= ReturnToMainMenu;
            screen.OnBack += ReturnToMainMenu;
        }
        _screenManager.SetScreen("Customize");
    }

    /// <summary>
    /// Callback when the player changes the active skin.
    /// </summary>
    /// <param name="skinFileName">The new skin file name.</param>
    private void ApplySkinAndSave(string skinFileName)
    {
        // The skin choice is written to settings at once, so it survives a restart or crash.
        GameSettings.ActiveSkin = skinFileName;
        GameSettings.Save(_settingsPath);
    }

    /// <summary>
    /// Closes the docked marketplace (if open) before returning to the main menu.
    /// </summary>
    private void ReturnToMainMenu()
    {
        _screenManager.CloseDockedPanel("Marketplace");
        _screenManager.SetScreen("MainMenu");
    }

    /// <summary>
    /// Reads the named save in the loading task and builds the game systems around it in the
    /// completion callback.
    /// </summary>
    private void StartLoadGame(string saveName)
    {
        _screenManager.PushScreen("Loading", new ScreenTransitionArgs()
            .Set("operation", LoadingOperation.LoadGame)
            .Set("loadTask", (Action<LoadingScreen>)((loading) =>
        {
            loading.SetStatus("Loading world...");
            loading.SetProgress(0.2f);
            // The result is parked in _pendingLoad because only the completion callback receives
            // the loading screen instance that InitializeGameSystems reports progress to.
            _pendingLoad = GameSaveManager.Load(_savesPath, saveName);
            _currentSaveName = saveName;
            loading.SetProgress(0.8f);
            loading.SetStatus("Initializing systems...");
        })).Set("onComplete", (Action<LoadingScreen>)((ls) =>
        {
            InitializeGameSystems(_pendingLoad, ls);
            _pendingLoad = null;
        })));
    }

    /// <summary>
    /// Builds or restores every gameplay system and hands them to the gameplay screen and HUDs.
    /// Each manager comes from the save when one is given and is new otherwise; the world comes
    /// from the save or from the generation just run. The steps depend on each other: the renderer
    /// needs the world, mining needs the inventory, spawners need the animal manager, and chunks
    /// are loaded only after the player is positioned. The method ends by switching to gameplay
    /// with timers and the death flag reset.
    /// </summary>
    private void InitializeGameSystems(GameSaveData? loaded = null, LoadingScreen? loading = null)
    {
        // The loading screen cannot draw through the normal loop while this method runs, so each
        // progress step draws and presents it by hand.
        void Progress(string msg, float progress) { loading?.SetStatus(msg); loading?.SetProgress(progress); DrawLoadingNow(loading); }

        Progress("Initializing world renderer...", 0.52f);
        _world = loaded?.World ?? _world;
        _worldRenderer3D = new WorldRenderer3D(_world!, _blockRenderer3D!, GraphicsDevice);
        _worldRenderer3D.LoadContent(GraphicsDevice, Content);
        _worldRenderer3D.LoadWallObjectTextures(_assetsPath);

        // Sync lantern light tint and radius from definition to shader
        if (_worldRenderer3D.StaticLights != null && ItemRegistry.TryGetDefinition("Lantern", out var lanternDef))
        {
            _worldRenderer3D.StaticLights.LanternColor = new Vector3(
                lanternDef.LightR / 255f,
                lanternDef.LightG / 255f,
                lanternDef.LightB / 255f);
            if (lanternDef.LightRadius > 0f)
            {
                _worldRenderer3D.StaticLights.LanternRadius = lanternDef.LightRadius;
            }
            _worldRenderer3D.StaticLights.LanternIntensity = lanternDef.LightIntensity;
        }

        Progress("Initializing player...", 0.58f);
        _player = new Player(_world!);
        _player.LoadContent(GraphicsDevice, _assetsPath);
        _playerStats = new PlayerStats(_world);

        Progress("Initializing inventory...", 0.62f);
        _inventory = loaded?.Inventory ?? new Inventory();
        // Dev mode fills only new games: the backpack grows to its maximum, fixed slots get tools
        // and light sources, then one lantern of each listed gem and 99 of every player-placeable
        // block are added.
        if (loaded == null && GameSettings.DevMode)
        {
            while (_inventory.BackpackSize < Inventory.MaxBackpackSize) _inventory.UpgradeBackpack();
            _inventory.SetSlot(0, ItemRegistry.CreateItem("WoodPickaxe"));
            _inventory.SetSlot(1, ItemRegistry.CreateItem("InferniumPickaxe"));
            _inventory.SetSlot(2, ItemRegistry.CreateItem("CoalChunk", 99));
            _inventory.SetSlot(3, ItemRegistry.CreateItem("Lantern", 99));
            _inventory.SetSlot(4, ItemRegistry.CreateItem("Ladder", 99));
            _inventory.SetSlot(5, ItemRegistry.CreateItem("Beacon", 99));
            foreach (var gem in new[]
            {
                "Amethyst", "Citrine", "Garnet", "Topaz", "LapisLazuli", "Jade", "Emerald",
                "Sapphire", "Ruby", "Diamond", "Opal", "Aurorite", "Soulstone"
            })
                _inventory.AddItem(ItemRegistry.CreateItem("Lantern" + gem, 99));
            foreach (var kvp in BlockRegistry.All)
                if (kvp.Value.IsPlayerPlaceable)
                    _inventory.AddItem(ItemRegistry.CreateBlockItem(kvp.Key, 99));
        }

        Progress("Initializing managers...", 0.65f);
        _beaconManager = loaded?.BeaconManager ?? new BeaconManager();
        _chestManager = loaded?.ChestManager ?? new ChestManager();
        _stationQueueManager = loaded?.StationQueueManager ?? new StationQueueManager();
        Progress("Processing regrowths...", 0.68f);
        _oreRegrowthManager = loaded?.OreRegrowthManager ?? new OreRegrowthManager();
        // Regrowth deadlines that passed while the game was not running are applied before play
        // starts.
        _oreRegrowthManager.ProcessExpired(_world);
        // Order of fallback: the saved tree manager, then the one made during new-world
        // generation, then an empty one.
        _treeManager = loaded?.TreeManager ?? _treeManager ?? new TreeManager();
        // A width of zero marks a manager that was never sized, so it is sized to the world before
        // use.
        if (_treeManager.WorldWidth == 0)
            _treeManager.Initialize(_world.WidthInBlocks, _world.HeightInBlocks);
        _treeRegrowthManager = loaded?.TreeRegrowthManager ?? new TreeRegrowthManager();
        _treeRegrowthManager.ProcessExpired(_treeManager, _world);

        _miningSystem = new MiningSystem(_world, _inventory);
        _miningSystem.OnBlockMined += OnBlockMined;
        _miningSystem.OnBlockPlaced += OnBlockPlaced;
        // Every mining attempt first asks CanMineBlock, which can refuse it.
        _miningSystem.CanMineBlock = CanMineBlock;

        Progress("Loading animals...", 0.72f);
        // Animal attacks reach the player only through this callback; the ?. ignores damage if
        // stats are missing.
        _animalManager = new AnimalManager(_world, dmg => _playerStats?.TakeDamage(dmg));
        _animalManager.LoadContent(GraphicsDevice, _assetsPath, msg => { loading?.SetStatus(msg); DrawLoadingNow(loading); });
        _animalManager.OnDrops += HandleAnimalDrops;

        Progress("Building spawner index...", 0.78f);
        _mobSpawnerManager = new MobSpawnerManager(_animalManager, _world.Seed);
        // Spawner blocks already in the world are read back into the spawner manager, so saved and
        // newly generated worlds are handled the same way.
        _world.RebuildSpawnersFromWorld(_mobSpawnerManager);

        Progress("Building surface map...", 0.84f);
        _world.BuildSurfaceMap();

        Progress("Placing player...", 0.85f);
        // A saved position wins; otherwise the world chooses its spawn point.
        Vector2 spawn = loaded?.PlayerPosition ?? _world.GetSpawnPosition();
        _player.Position = spawn;
        _camera3D!.SnapTo(spawn.X, spawn.Y);
        // Chunks around the spawn are loaded before the first frame so the player does not stand
        // in unloaded space.
        _world.UpdateLoadedChunks(spawn);

        Progress("Loading recipes...", 0.88f);
        RecipeRegistry.Initialize();
        Progress("Initializing sky...", 0.92f);
        // A full day lasts 600 real seconds (ten minutes), and every session begins at hour 8,
        // whether new or loaded.
        _dayNightCycle = new DayNightCycle { DayLengthSeconds = 600f };
        _dayNightCycle.SetTime(8f);
        _worldRenderer3D.InitializeSky(GraphicsDevice, _dayNightCycle);
        Progress("Preparing gameplay...", 0.96f);

        // The gameplay screen gets references to the same objects this class holds, so changes
        // made on either side are shared. OnTreeMined is removed before being added because the
        // same screen instance survives across games.
        var gameplay = _screenManager.GetScreen<GameplayScreen>("Gameplay");
        if (gameplay != null)
        {
            gameplay.World = _world;
            gameplay.Player = _player;
            gameplay.PlayerStats = _playerStats;
            gameplay.DayNightCycle = _dayNightCycle;
            gameplay.AnimalManager = _animalManager;
            gameplay.MobSpawnerManager = _mobSpawnerManager;
            gameplay.Inventory = _inventory;
            gameplay.MiningSystem = _miningSystem;
            gameplay.ItemDrops = _itemDropManager;
            gameplay.ChestManager = _chestManager;
            gameplay.BeaconManager = _beaconManager;
            gameplay.StationQueueManager = _stationQueueManager;
            gameplay.TreeManager = _treeManager;
            gameplay.Profile = _characterProfile;
            gameplay.Audio = _audioManager;
            gameplay.BlockRenderer3D = _blockRenderer3D;
            gameplay.WorldRenderer3D = _worldRenderer3D;
            gameplay.Camera3D = _camera3D!;
            gameplay.MiningOverlay = _miningOverlay;
            gameplay.WireframeCursor = _wireframeCursor;
            gameplay.BlockBreakEffect = _blockBreakEffect;
            gameplay.ShowHitbox = _showHitbox;
            gameplay.OnTreeMined -= OnTreeMined;
            gameplay.OnTreeMined += OnTreeMined;
        }

        var invPopup = _screenManager.GetScreen<InventoryPopup>("InventoryPopup");
        invPopup?.SetInventory(_inventory!);
        // The marketplace receives the world seed along with the inventory and profile.
        _screenManager.GetScreen<MarketplacePanel>("Marketplace")?.SetContext(_inventory!, _characterProfile!, _world!.Seed);

        var toolbar = _screenManager.GetScreen<ToolbarHUD>("Toolbar");
        toolbar?.SetInventory(_inventory!);
        toolbar?.Show();

        var statsHud = _screenManager.GetScreen<PlayerStatsHUD>("PlayerStats");
        statsHud?.SetPlayerStats(_playerStats);
        statsHud?.Show();

        var debugHud = _screenManager.GetScreen<DebugHUD>("Debug");
        debugHud?.SetReferences(_player, _world, _worldRenderer3D!, _blockRenderer3D!, _camera3D!, _dayNightCycle!);

        // Play hit SFX when player takes damage
        if (_playerStats != null)
            _playerStats.OnDamaged += () => _audioManager?.PlaySfx("hit", 0.06f);

        // Play pause open/close SFX when opening or closing any popup (inventory, station, beacon, pause);
        // removed first so a later game does not add it again
        _screenManager.OnPopupToggled -= PlayPopupToggleSfx;
        // Any popup opening or closing plays the toggle sound.
        _screenManager.OnPopupToggled += PlayPopupToggleSfx;

        _screenManager.SetScreen("Gameplay");
        // A freshly built or loaded game counts as saved, so autosave waits for the first change.
        _autoSaveTimer = 0f;
        _hasUnsavedChanges = false;
        _isPlayerDead = false;
    }

    /// <summary>
    /// Handles everything that follows a block being mined: break effect, sound, the unsaved flag,
    /// chest and beacon cleanup, regrowth scheduling, and the dropped item. Drops spawn at the
    /// block's horizontal center, slightly below its top (x + 0.5, y + 0.3).
    /// </summary>
    private void OnBlockMined(int x, int y, BlockType blockType)
    {
        _blockBreakEffect?.SpawnBreakEffect(x, y, blockType);
        PlayMiningSfx(blockType);
        _hasUnsavedChanges = true;
        if (blockType == BlockType.Chest && _chestManager != null)
        {
            // A mined chest spills every stored item at the block position, one drop per item.
            foreach (var chestItem in _chestManager.RemoveChest(x, y))
                _itemDropManager?.Spawn(chestItem, new Vector2(x + 0.5f, y + 0.3f));
        }

        if (blockType == BlockType.Beacon)
        {
            _beaconManager?.RemoveBeacon(x, y);
        }

        // Every mined block type is passed on; the regrowth manager decides which ones it tracks.
        _oreRegrowthManager?.ScheduleRegrowth(x, y, blockType);
        // Oil shale drops a count of raw pieces that depends on its grade. Dense oil shale, for
        // example, spawns three OilShale items and then returns, so no block item is dropped for
        // it.
        int oilShalePieces = blockType switch
        {
            BlockType.SparseOilShale => 1,
            BlockType.DenseOilShale => 3,
            BlockType.RichOilShale => 5,
            _ => 0
        };
        if (oilShalePieces > 0)
        {
            Vector2 oilDropPos = new Vector2(x + 0.5f, y + 0.3f);
            for (int oi = 0; oi < oilShalePieces; oi++)
                _itemDropManager?.Spawn(ItemRegistry.CreateItem("OilShale"), oilDropPos);
            return;
        }
        // Ores drop fragments and gems drop raw stones; any other block falls through to null and
        // drops itself as a block item.
        string? dropItemId = blockType switch
        {
            BlockType.CoalOre => "CoalChunk",
            BlockType.AluminumOre => "AluminumFragment",
            BlockType.CopperOre => "CopperFragment",
            BlockType.IronOre => "IronFragment",
            BlockType.NickelOre => "NickelFragment",
            BlockType.SilverOre => "SilverFragment",
            BlockType.GoldOre => "GoldFragment",
            BlockType.TitaniumOre => "TitaniumFragment",
            BlockType.PlatinumOre => "PlatinumFragment",
            BlockType.InferniumOre => "InferniumFragment",
            BlockType.QuartzGem => "RawQuartz",
            BlockType.RoseQuartzGem => "RawRoseQuartz",
            BlockType.SmokyQuartzGem => "RawSmokyQuartz",
            BlockType.AmethystGem => "RawAmethyst",
            BlockType.CitrineGem => "RawCitrine",
            BlockType.OnyxGem => "RawOnyx",
            BlockType.GarnetGem => "RawGarnet",
            BlockType.TopazGem => "RawTopaz",
            BlockType.LapisLazuliGem => "RawLapisLazuli",
            BlockType.PeridotGem => "RawPeridot",
            BlockType.JadeGem => "RawJade",
            BlockType.SpinelGem => "RawSpinel",
            BlockType.EmeraldGem => "RawEmerald",
            BlockType.SapphireGem => "RawSapphire",
            BlockType.RubyGem => "RawRuby",
            BlockType.DiamondGem => "RawDiamond",
            BlockType.OpalGem => "RawOpal",
            BlockType.AuroriteGem => "RawAurorite",
            BlockType.SoulstoneGem => "RawSoulstone",
            _ => null
        };
        Item drop = dropItemId != null
            ? ItemRegistry.CreateItem(dropItemId, 1)
            : ItemRegistry.CreateBlockItem(blockType == BlockType.Grass ? BlockType.Dirt : blockType, 1);
        _itemDropManager?.Spawn(drop, new Vector2(x + 0.5f, y + 0.3f));
    }

    /// <summary>
    /// Tree drops land one block above the tree's stored position, and a regrowth is scheduled for
    /// the same tree.
    /// </summary>
    private void OnTreeMined(TreeInstance tree, List<Item> drops)
    {
        Vector2 dropPos = new(tree.X, tree.Y - 1f);
        _itemDropManager?.SpawnMany(drops, dropPos);
        _treeRegrowthManager?.ScheduleRegrowth(tree);
        _hasUnsavedChanges = true;
    }

    /// <summary>
    /// Mining veto passed to MiningSystem. A station whose queue still has entries cannot be
    /// removed, and neither can any block with water directly left, right, above or below it in the
    /// front layer; diagonal water does not count.
    /// </summary>
    private bool CanMineBlock(int x, int y, BlockType blockType)
    {
        // Station with users cannot be mined while anyone is queued (including current user)
        if (_stationQueueManager != null && _stationQueueManager.HasActiveEntries(x, y))
            return false;

        // Block cannot be mined with water adjacent to it
        if (_world!.GetBlock(BlockLayer.Front, x - 1, y) == BlockType.Water ||
            _world!.GetBlock(BlockLayer.Front, x + 1, y) == BlockType.Water ||
            _world!.GetBlock(BlockLayer.Front, x, y - 1) == BlockType.Water ||
            _world!.GetBlock(BlockLayer.Front, x, y + 1) == BlockType.Water)
            return false;

        return true;
    }

    /// <summary>
    /// Removes a station through its popup. Stations are cleared from the back layer, and the
    /// owning chunk is marked dirty so it is rebuilt. A station on a chunk's edge row or column
    /// also dirties the neighbor chunk across that edge, because that neighbor's border may depend
    /// on this block. The station's queue is dropped and its block item falls at the usual drop
    /// offset.
    /// </summary>
    private void OnDestroyStation(int x, int y, BlockType blockType)
    {
        if (_world == null) return;

        _world.SetBlock(BlockLayer.Back, x, y, BlockType.Air);
        // Integer division and remainder split the block position into a chunk index and a
        // position inside that chunk.
        int chunkX = x / Chunk.Size, chunkY = y / Chunk.Size;
        var chunk = _world.GetChunk(chunkX, chunkY);
        if (chunk != null)
        {
            chunk.MarkDirty();
            int lx = x % Chunk.Size, ly = y % Chunk.Size;
            if (lx == 0) _world.GetChunk(chunkX - 1, chunkY)?.MarkDirty();
            if (lx == 15) _world.GetChunk(chunkX + 1, chunkY)?.MarkDirty();
            if (ly == 0) _world.GetChunk(chunkX, chunkY - 1)?.MarkDirty();
            if (ly == 15) _world.GetChunk(chunkX, chunkY + 1)?.MarkDirty();
        }

        _stationQueueManager?.RemoveQueue(x, y);
        var item = ItemRegistry.CreateBlockItem(blockType, 1);
        _itemDropManager?.Spawn(item, new Vector2(x + 0.5f, y + 0.3f));
        _blockBreakEffect?.SpawnBreakEffect(x, y, blockType);
        _hasUnsavedChanges = true;
    }

    private void PlayPopupToggleSfx() => _audioManager?.PlaySfx("ui_toggle", 0.04f);

    /// <summary>
    /// Every block type currently plays the same removal sound at volume 0.06.
    /// </summary>
    private void PlayMiningSfx(BlockType blockType)
    {
        _audioManager?.PlaySfx("block_remove", 0.06f);
    }

    /// <summary>
    /// Plays the place sound and marks the game unsaved. A chest placement creates its storage
    /// record at once, passing 10 to CreateChest. A beacon asks for a name, suggesting "Beacon n"
    /// with the manager's next index; the beacon is recorded only when the popup confirms.
    /// </summary>
    private void OnBlockPlaced(int x, int y, BlockType blockType)
    {
        _audioManager?.PlaySfx("block_place", 0.05f);
        _hasUnsavedChanges = true;
        if (blockType == BlockType.Chest)
        {
            _chestManager?.CreateChest(x, y, 10);
        }

        if (blockType == BlockType.Beacon && _beaconManager != null)
        {
            int nextIndex = _beaconManager.NextSequentialIndex;
            _screenManager.ShowPopup("BeaconNamePopup", new ScreenTransitionArgs()
                .Set("window", Window)
                .Set("x", x)
                .Set("y", y)
                .Set("defaultName", $"Beacon {nextIndex}"));
        }
    }

    /// <summary>
    /// Animal drops are shifted by (0.4, 0.2) from the reported position before spawning.
    /// </summary>
    private void HandleAnimalDrops(Vector2 position, List<Item> drops)
    {
        _itemDropManager?.SpawnMany(drops, position + new Vector2(0.4f, 0.2f));
    }

    /// <summary>
    /// Runs when stats report death during play; the _isPlayerDead guard keeps it to once per death
    /// even though Update checks every frame. It stops mining and closes the open game popups and
    /// the marketplace. The whole inventory is then spawned as one backpack drop at the death spot
    /// and cleared, and the player is parked at (-10000, -10000) until FinishRespawn places it.
    /// </summary>
    private void HandlePlayerDeath()
    {
        if (_isPlayerDead)
            return;

        _isPlayerDead = true;
        _miningSystem?.StopMining();

        var gameplay = _screenManager.GetScreen<GameplayScreen>("Gameplay");
        if (_screenManager.IsScreenVisible("InventoryPopup"))
            _screenManager.ClosePopup("InventoryPopup");
        if (_screenManager.IsScreenVisible("StationPopup"))
            _screenManager.ClosePopup("StationPopup");
        if (_screenManager.IsScreenVisible("ChestPopup"))
            _screenManager.ClosePopup("ChestPopup");
        if (_screenManager.IsScreenVisible("BeaconListPopup"))
            _screenManager.ClosePopup("BeaconListPopup");
        _screenManager.CloseDockedPanel("Marketplace");

        if (_inventory != null && _itemDropManager != null && _player != null)
        {
            Vector2 deathPosition = _player.Position;
            // The gameplay screen keeps its focus on the death spot while the player is parked
            // away.
            gameplay?.SetDeathFocus(deathPosition);

            var allItems = _inventory.GetAllItems();
            // An empty inventory spawns no backpack, but the inventory is still cleared.
            if (allItems.Count > 0)
                _itemDropManager.SpawnBackpack(allItems, deathPosition + new Vector2(0.35f, 0.2f));

            _inventory.ClearAll();
            _player.Respawn(new Vector2(-10000f, -10000f));
        }

        _screenManager.CloseAllPopups();
        _screenManager.ShowPopup("DeathPopup");
    }

    /// <summary>
    /// Picks the spawn point, then runs a short loading screen whose task only posts status text.
    /// The actual move happens in FinishRespawn when that screen completes; both methods return
    /// early unless the player is dead.
    /// </summary>
    private void BeginRespawn()
    {
        if (!_isPlayerDead)
            return;

        if (_world == null) return;
        _pendingRespawnPosition = _world.GetSpawnPosition();
        _screenManager.SetScreen("Loading", new ScreenTransitionArgs()
            .Set("operation", LoadingOperation.Respawn)
            .Set("loadTask", (Action<LoadingScreen>)((loading) =>
        {
            loading.SetStatus("Loading spawn...");
            loading.SetProgress(0.2f);
            loading.SetStatus("Preparing respawn...");
            loading.SetProgress(0.85f);
        })).Set("onComplete", (Action<LoadingScreen>)((_) =>
        {
            FinishRespawn();
        })));
    }

    /// <summary>
    /// Restores full stats and places the player at the stored spawn. Chunks are loaded around the
    /// spawn both before and after the move and camera snap, so terrain exists under the player
    /// from the first frame. Focus returns to the player and the game is marked unsaved.
    /// </summary>
    private void FinishRespawn()
    {
        if (!_isPlayerDead)
            return;

        _isPlayerDead = false;
        _playerStats?.ResetToFull();
        if (_player != null)
        {
            _world!.UpdateLoadedChunks(_pendingRespawnPosition);
            _player.Respawn(_pendingRespawnPosition);
            _camera3D?.SnapTo(_pendingRespawnPosition.X, _pendingRespawnPosition.Y);
            _world.UpdateLoadedChunks(_pendingRespawnPosition);
        }

        _screenManager.GetScreen<GameplayScreen>("Gameplay")?.ClearDeathFocus();
        _screenManager.SetScreen("Gameplay");
        _hasUnsavedChanges = true;
    }

    /// <summary>
    /// Startup advances one state per call. The Splash state exists so the first Draw shows the
    /// splash before any heavy work, and each load step takes two Updates: one to show its label,
    /// one to run it. With the 14 steps built here, loading finishes on the 29th GLLoading frame,
    /// then releases the splash assets and starts the session.
    /// </summary>
    protected override void Update(GameTime gameTime)
    {
        if (_loadState == LoadState.Splash)
        {
            _loadState = LoadState.StartLoading;
            base.Update(gameTime);
            return;
        }
        if (_loadState == LoadState.StartLoading)
        {
            _bgLoadTask = Task.Run(BackgroundLoad);
            _loadState = LoadState.BackgroundLoading;
            base.Update(gameTime);
            return;
        }
        if (_loadState == LoadState.BackgroundLoading)
        {
            // The background task is polled each frame rather than awaited, so the window keeps
            // drawing.
            if (_bgLoadTask.IsCompleted)
                _loadState = LoadState.GLLoading;
            base.Update(gameTime);
            return;
        }
        if (_loadState == LoadState.GLLoading)
        {
            if (_loadSteps == null)
                BuildLoadSteps();
            // All steps have run: show the main menu, dispose the splash textures, and stop using
            // splash state for good.
            if (_loadStepIndex >= _loadSteps!.Count)
            {
                _screenManager.SetScreen("MainMenu");
                _splashLogo?.Dispose();
                _splashLogo = null;
                _splashPixel?.Dispose();
                _splashPixel = null;
                _splashStars = null;
                _loadState = LoadState.Done;
                SessionManager.StartAsync();
            }
            else if (!_loadStepLabelShown)
            {
                _splashMessage = "Starting " + _loadSteps[_loadStepIndex].Label + "...";
                _loadStepLabelShown = true;
                // Show the label this frame so it's visible while the step runs (often heavy or blocking).
            }
            else
            {
                // The label was on screen during the previous frame; the step runs now, and its
                // "done" message replaces the label.
                _loadSteps[_loadStepIndex].Step();
                _splashMessage = _loadSteps[_loadStepIndex].Label + " done";
                _loadStepIndex++;
                _loadStepLabelShown = false;
            }
            base.Update(gameTime);
            return;
        }

        // Save window position only while windowed (so we can restore it, and Windows maximize state, on startup)
        if (!_graphics.IsFullScreen)
        {
            Point pos = Window.Position;
            // Positions at or below -32000 on either axis are never stored. Settings are only
            // written when the position has actually changed.
            if (pos != _lastWindowPosition && pos.X > -32000 && pos.Y > -32000)
            {
                _lastWindowPosition = pos;
                GameSettings.WindowX = pos.X;
                GameSettings.WindowY = pos.Y;
                GameSettings.Save(_settingsPath);
            }
        }

        // All hotkeys below compare against _previousKeyboard, so each fires once per press, not
        // once per frame held.
        var currentKeyboard = Keyboard.GetState();

        // Debug overlay toggle (F3)
        if (IsKeyPressed(currentKeyboard, Keys.F3))
            _screenManager.GetScreen<DebugHUD>("Debug")?.Toggle();
        if (IsKeyPressed(currentKeyboard, Keys.F4))
        {
            _showHitbox = !_showHitbox;
            var gs = _screenManager.GetScreen<GameplayScreen>("Gameplay");
            // The flag is kept here as well, so a gameplay screen set up later receives the
            // current value in InitializeGameSystems.
            if (gs != null) gs.ShowHitbox = _showHitbox;
        }

        // F5: Toggle lighting
        if (IsKeyPressed(currentKeyboard, Keys.F5) && _worldRenderer3D != null)
            _worldRenderer3D.LightingEnabled = !_worldRenderer3D.LightingEnabled;

        // F6: Toggle sun
        if (IsKeyPressed(currentKeyboard, Keys.F6) && _worldRenderer3D != null)
            _worldRenderer3D.SunLightEnabled = !_worldRenderer3D.SunLightEnabled;

        // F7: Toggle sun freeze
        if (IsKeyPressed(currentKeyboard, Keys.F7))
        {
            if (_worldRenderer3D?.SunLight != null)
            {
                _worldRenderer3D.SunLight.Frozen = !_worldRenderer3D.SunLight.Frozen;
            }
        }

        // Sun lighting debug controls (when debug overlay visible)
        bool debugVisible = _screenManager.GetScreen<DebugHUD>("Debug")?.IsVisible ?? false;
        // While the debug overlay is visible, numpad keys tweak sun lighting. Changes scale with
        // frame time, so rates are per second: direction moves 0.5, ambient 0.3, shadow bias 0.002
        // and softness 1.0. At 60 fps holding NumPad6 for one second adds about 0.5 to the sun
        // direction's X.
        if (debugVisible)
        {
            if (_worldRenderer3D?.SunLight != null)
            {
                float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
                float rotSpeed = 0.5f * dt;
                var sl = _worldRenderer3D.SunLight;
                var dir = sl.SunDirection;

                if (currentKeyboard.IsKeyDown(Keys.NumPad6)) dir.X += rotSpeed;
                if (currentKeyboard.IsKeyDown(Keys.NumPad4)) dir.X -= rotSpeed;
                if (currentKeyboard.IsKeyDown(Keys.NumPad2)) dir.Y += rotSpeed;
                if (currentKeyboard.IsKeyDown(Keys.NumPad8)) dir.Y -= rotSpeed;
                if (currentKeyboard.IsKeyDown(Keys.NumPad9)) dir.Z += rotSpeed;
                if (currentKeyboard.IsKeyDown(Keys.NumPad7)) dir.Z -= rotSpeed;
                sl.SunDirection = dir;

                float ambSpeed = 0.3f * dt;
                if (currentKeyboard.IsKeyDown(Keys.NumPad3))
                    sl.AmbientColor = new Vector3(Math.Clamp(sl.AmbientColor.X + ambSpeed, 0f, 1f));
                if (currentKeyboard.IsKeyDown(Keys.NumPad1))
                    sl.AmbientColor = new Vector3(Math.Clamp(sl.AmbientColor.X - ambSpeed, 0f, 1f));

                float biasSpeed = 0.002f * dt;
                if (currentKeyboard.IsKeyDown(Keys.NumPad5))
                    sl.ShadowBias = Math.Clamp(sl.ShadowBias + biasSpeed, 0f, 0.05f);
                if (currentKeyboard.IsKeyDown(Keys.NumPad0))
                    sl.ShadowBias = Math.Clamp(sl.ShadowBias - biasSpeed, 0f, 0.05f);

                float softSpeed = 1.0f * dt;
                if (currentKeyboard.IsKeyDown(Keys.Add))
                    sl.ShadowSoftness = Math.Clamp(sl.ShadowSoftness + softSpeed, 0.5f, 8f);
                if (currentKeyboard.IsKeyDown(Keys.Subtract))
                    sl.ShadowSoftness = Math.Clamp(sl.ShadowSoftness - softSpeed, 0.5f, 8f);
            }
        }


        // F11: Toggle fullscreen
        if (IsKeyPressed(currentKeyboard, Keys.F11))
            ToggleFullscreen();

        // F9: Manual save
        if (IsKeyPressed(currentKeyboard, Keys.F9))
        {
            // Saving works only while gameplay is visible, since the save needs a live world.
            if (_screenManager.IsScreenVisible("Gameplay"))
                SaveCurrentGame();
        }


        // T: Screenshot
        if (IsKeyPressed(currentKeyboard, Keys.T))
        {
            if (_screenManager.IsScreenVisible("Gameplay"))
                _screenshotRequested = true;
        }

        // Escape key handling
        if (IsKeyPressed(currentKeyboard, Keys.Escape))
        {
            // Escape closes the pause menu if it is open. Otherwise, during gameplay, it saves and
            // then opens the pause menu.
            if (_screenManager.IsScreenVisible("PausePopup"))
                _screenManager.ClosePopup("PausePopup");
            else if (_screenManager.IsScreenVisible("Gameplay"))
            {
                // Opening the pause menu also saves the game.
                SaveCurrentGame();
                _screenManager.ShowPopup("PausePopup");
            }
        }


        // Inventory toggle (I key)
        if (IsKeyPressed(currentKeyboard, Keys.I))
        {
            if (_screenManager.IsScreenVisible("Gameplay"))
            {
                // The inventory popup gets the current inventory each time it opens.
                if (_screenManager.IsScreenVisible("InventoryPopup"))
                    _screenManager.ClosePopup("InventoryPopup");
                else
                    _screenManager.ShowPopup("InventoryPopup", new ScreenTransitionArgs().Set("inventory", _inventory));
            }
        }

        // Marketplace toggle (M key)
        if (IsKeyPressed(currentKeyboard, Keys.M))
        {
            if (_screenManager.IsScreenVisible("Gameplay"))
            {
                var args = new ScreenTransitionArgs()
                    .Set("inventory", _inventory)
                    .Set("profile", _characterProfile!)
                    .Set("seed", _world?.Seed ?? 0);
                // The marketplace is a docked panel rather than a popup, so it toggles through its
                // own call and receives the inventory, profile and seed (0 without a world).
                _screenManager.ToggleDockedPanel("Marketplace", args);
            }
        }

        _audioManager?.Update();
        // Input is collected before the screens update, so screens act on this frame's input.
        _screenManager.UpdateInput();
        _screenManager.Update(gameTime);

        // Player death handling
        if (_screenManager.IsScreenVisible("Gameplay"))
        {
            // Death is checked after the screens update, so damage applied this frame is seen in
            // the same frame.
            if (_playerStats?.IsDead == true)
                HandlePlayerDeath();
        }

        // Regrowth processing (every 1 second when gameplay visible)
        if (_screenManager.IsScreenVisible("Gameplay") && _oreRegrowthManager != null && _world != null)
        {
            // Expired ore and tree regrowths are processed at most once per second of visible
            // gameplay; the timer does not run while gameplay is hidden.
            _regrowthTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_regrowthTimer <= 0f)
            {
                _regrowthTimer = 1f;
                _oreRegrowthManager.ProcessExpired(_world);
                _treeRegrowthManager?.ProcessExpired(_treeManager, _world);
            }
        }

        // Auto-save
        if (_screenManager.IsScreenVisible("Gameplay") && GameSettings.AutoSaveEnabled)
        {
            // The timer resets at each interval whether or not anything changed. With a 30-second
            // interval and no changes, nothing is written and the next check comes 30 seconds
            // later.
            _autoSaveTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_autoSaveTimer >= GameSettings.AutoSaveIntervalSeconds)
            {
                _autoSaveTimer = 0f;
                if (_hasUnsavedChanges)
                    SaveCurrentGame();
            }
        }

        // Must stay after every IsKeyPressed check, or presses would be missed or seen twice.
        _previousKeyboard = currentKeyboard;
        base.Update(gameTime);
    }

    /// <summary>
    /// True only on the frame where the key goes from up to down.
    /// </summary>
    private bool IsKeyPressed(KeyboardState current, Keys key)
    {
        return current.IsKeyDown(key) && !_previousKeyboard.IsKeyDown(key);
    }

    private void ToggleFullscreen()
    {
        ApplyFullscreen(!_graphics.IsFullScreen);
        _graphics.ApplyChanges();
    }

    /// <summary>
    /// Fullscreen uses the display's current resolution. Windowed mode returns to the stored size
    /// and, when one was saved, the stored position; HandleResize then brings the camera in line.
    /// </summary>
    private void ApplyFullscreen(bool isFullscreen)
    {
        _graphics.IsFullScreen = isFullscreen;
        if (isFullscreen)
        {
            _graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
            _graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
            _graphics.ApplyChanges();
        }
        else
        {
            _graphics.PreferredBackBufferWidth = GameSettings.WindowWidth;
            _graphics.PreferredBackBufferHeight = GameSettings.WindowHeight;
            _graphics.ApplyChanges();
            if (GameSettings.WindowX >= 0)
            {
                Window.Position = new Point(GameSettings.WindowX, GameSettings.WindowY);
            }
        }

        HandleResize();
    }

    /// <summary>
    /// In fullscreen this returns at once, so the display resolution is never written as the window
    /// size. Sizes are floored at 1, so a window reporting 0x0 still yields a valid back buffer and
    /// camera viewport.
    /// </summary>
    private void HandleResize()
    {
        if (_graphics.IsFullScreen)
        {
            return;
        }

        int width = Math.Max(1, Window.ClientBounds.Width);
        int height = Math.Max(1, Window.ClientBounds.Height);
        // The back buffer is only reset when the size actually differs, but settings are saved on
        // every call.
        if (_graphics.PreferredBackBufferWidth != width || _graphics.PreferredBackBufferHeight != height)
        {
            _graphics.PreferredBackBufferWidth = width;
            _graphics.PreferredBackBufferHeight = height;
            _graphics.ApplyChanges();
        }
        _camera3D?.SetViewportSize(width, height);


        GameSettings.WindowWidth = width;
        GameSettings.WindowHeight = height;
        GameSettings.Save(_settingsPath);
    }

    /// <summary>
    /// Unlike F11, this path also records the mode in settings.
    /// </summary>
    private void ApplyFullscreenAndSave(bool isFullscreen)
    {
        ApplyFullscreen(isFullscreen);
        GameSettings.Fullscreen = isFullscreen;
        GameSettings.Save(_settingsPath);
    }

    private void ApplyAutoSaveAndSave(bool enabled)
    {
        GameSettings.AutoSaveEnabled = enabled;
        GameSettings.Save(_settingsPath);
    }

    private void ApplyAutoSaveIntervalAndSave(int seconds)
    {
        // Limited to 1..99 seconds: 0 becomes 1 and 150 becomes 99.
        GameSettings.AutoSaveIntervalSeconds = Math.Clamp(seconds, 1, 99);
        GameSettings.Save(_settingsPath);
    }

    private void ApplyTextureQualityAndSave(int quality)
    {
        // Limited to 0..4.
        GameSettings.TextureQuality = Math.Clamp(quality, 0, 4);
        GameSettings.Save(_settingsPath);
    }

    private void ApplyTexturePackAndSave(string packFolderName)
    {
        // Only save the settings - the CustomizeScreen will show the restart prompt
        // and handle the actual content loading on restart
        GameSettings.ActiveTexturePack = packFolderName;
        GameSettings.Save(_settingsPath);
    }

    /// <summary>
    /// The setting and the live audio manager are changed together, so the new level is heard at
    /// once and kept for later runs; before audio has loaded only the setting changes.
    /// </summary>
    private void ApplyMusicVolumeAndSave(float volume)
    {
        GameSettings.MusicVolume = volume;
        if (_audioManager != null) _audioManager.MusicVolume = volume;
        GameSettings.Save(_settingsPath);
    }

    private void ApplyAmbientVolumeAndSave(float volume)
    {
        GameSettings.AmbientVolume = volume;
        if (_audioManager != null) _audioManager.AmbientVolume = volume;
        GameSettings.Save(_settingsPath);
    }

    private void ApplySfxVolumeAndSave(float volume)
    {
        GameSettings.SfxVolume = volume;
        if (_audioManager != null) _audioManager.SfxVolume = volume;
        GameSettings.Save(_settingsPath);
    }

    /// <summary>
    /// Exits whether or not the new process started, so a failed relaunch still closes the game.
    /// </summary>
    private void RestartGame()
    {
        // Relaunch the game process so texture settings apply on next run
        try
        {
            string processPath = Process.GetCurrentProcess().MainModule!.FileName;
            Process.Start(processPath);
        }
        catch { /* best effort */ }
        Exit();
    }

    /// <summary>
    /// Draws and presents the splash outside the normal Draw cycle, so load steps that run inside
    /// one Update can show progress.
    /// </summary>
    private void DrawSplashNow()
    {
        DrawSplashScreen();
        GraphicsDevice.Present();
        PumpMessages();
    }

    /// <summary>
    /// Same manual draw for the loading screen; nothing is drawn when no loading screen is given.
    /// </summary>
    private void DrawLoadingNow(LoadingScreen? loading)
    {
        if (loading == null) return;
        GraphicsDevice.Clear(new Color(25, 25, 40));
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
        loading.DrawImmediate(_spriteBatch);
        _spriteBatch.End();
        GraphicsDevice.Present();
        PumpMessages();
    }

    /// <summary>
    /// Stars are drawn in one batch, then the logo in a non-premultiplied batch, then the status
    /// text. Star brightness sets all four color channels, and stars brighter than 0.8 are drawn
    /// 2x2 pixels.
    /// </summary>
    private void DrawSplashScreen()
    {
        int w = GraphicsDevice.Viewport.Width;
        int h = GraphicsDevice.Viewport.Height;
        GraphicsDevice.Clear(Color.Black);

        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
        if (_splashStars != null)
        {
            foreach (var (bx, by, br) in _splashStars)
            {
                int star = (int)(br * 255f);
                int sx = (int)(bx * w);
                int sy = (int)(by * h);
                int sz = br > 0.8f ? 2 : 1;
                var starCol = new Color(star, star, star, star);
                _spriteBatch.Draw(_splashPixel, new Rectangle(sx, sy, sz, sz), starCol);
            }
        }
        _spriteBatch.End();

        if (_splashLogo != null)
        {
            // The logo spans 42 percent of the width, keeps its aspect ratio and sits 6 percent of
            // the height above center. On a 1280x720 viewport with a 2:1 logo: width 537.6, height
            // 268.8, x 371.2, y 182.4, and the message goes 22 pixels below it at y 473.2.
            float logoW = w * 0.42f;
            float logoH = logoW * _splashLogo.Height / _splashLogo.Width;
            float logoX = (w - logoW) / 2;
            float logoY = h * 0.5f - logoH / 2 - h * 0.06f;

            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, null, null, null);
            _spriteBatch.Draw(_splashLogo, new Rectangle((int)logoX, (int)logoY, (int)logoW, (int)logoH), Color.White);
            _spriteBatch.End();

            GameFont font = FontManager.UI(16f);
            string msg = _splashMessage;
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
            Vector2 mSz = font.MeasureString(msg);
            float mX = (w - mSz.X) / 2;
            float mY = logoY + logoH + 22f;
            font.DrawString(_spriteBatch, msg, new Vector2(mX, mY), new Color(130, 130, 150));
            _spriteBatch.End();
        }
    }

    /// <summary>
    /// Saves only once a world, inventory and player exist. A game with no name is saved as
    /// "World_" plus its seed. The character profile is saved along with the world.
    /// </summary>
    private void SaveCurrentGame()
    {
        if (_world == null || _inventory == null || _player == null)
            return;

        if (string.IsNullOrWhiteSpace(_currentSaveName))
            _currentSaveName = $"World_{_world.Seed}";

        // The save runs on the game thread, so nothing it writes changes while it is written and
        // no change is made between the save and clearing the flag; a failed save is reported
        // and leaves the changes marked unsaved.
        try
        {
            GameSaveManager.Save(_savesPath, _currentSaveName, _world, _inventory, _player.Position, _chestManager, _stationQueueManager, _oreRegrowthManager, _treeManager, _treeRegrowthManager, _beaconManager);
            _characterProfile?.Save();
            _hasUnsavedChanges = false;
            Console.WriteLine("Saved game: " + _currentSaveName);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the captured frame as a PNG under a timestamp, dropping alpha. It runs on a worker
    /// thread with a copy of the pixels, so the render target may already be disposed. Two shots in
    /// the same second get the same file name.
    /// </summary>
    private void SaveScreenshot(Color[] data, int w, int h)
    {
        try
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(_screenshotsPath, "screenshot_" + timestamp + ".png");

            // Raw PNG scanlines: one filter byte (none) followed by RGB pixels per row
            int rowSize = w * 3 + 1;
            byte[] rowData = new byte[rowSize * h];

            for (int y = 0; y < h; y++)
            {
                int dstRow = y * rowSize;
                rowData[dstRow] = 0;
                int dst = dstRow + 1;
                int srcRow = y * w;
                for (int x = 0; x < w; x++)
                {
                    Color px = data[srcRow + x];
                    rowData[dst++] = px.R;
                    rowData[dst++] = px.G;
                    rowData[dst++] = px.B;
                }
            }

            PngWriter.WritePng(path, w, h, rowData);
            Console.WriteLine("Screenshot saved: " + path);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Screenshot failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Until startup is done only the splash is drawn. A screenshot request is consumed at the
    /// start of the frame, and a render target the size of the back buffer is made to receive the
    /// frame.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        if (_loadState != LoadState.Done)
        {
            DrawSplashScreen();
            base.Draw(gameTime);
            return;
        }

        bool takeScreenshot = _screenshotRequested;
        _screenshotRequested = false;

        RenderTarget2D? screenshotRT = null;
        if (takeScreenshot)
        {
            var pp = GraphicsDevice.PresentationParameters;
            screenshotRT = new RenderTarget2D(GraphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat);
        }

        // Gameplay draws the 3D scene first and the screens on top; anywhere else the screens draw
        // on plain black.
        if (_screenManager.IsScreenVisible("Gameplay") && _world != null)
        {
            DrawGameplay(gameTime, screenshotRT);
            _spriteBatch.Begin(transformMatrix: null, blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);
            _screenManager.Draw(_spriteBatch, gameTime);
            _spriteBatch.End();
        }
        else
        {
            GraphicsDevice.Clear(Color.Black);
            _spriteBatch.Begin(transformMatrix: null, blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);
            _screenManager.Draw(_spriteBatch, gameTime);
            _spriteBatch.End();
        }

        // The screen overlays have also drawn into the target, so the shot includes the UI. The
        // pixels are read back, and the target is then copied to the back buffer so the frame is
        // still shown on screen.
        if (takeScreenshot && screenshotRT != null)
        {
            int w = screenshotRT.Width, h = screenshotRT.Height;
            var pixelData = new Color[w * h];
            screenshotRT.GetData(pixelData);
            GraphicsDevice.SetRenderTarget(null);
            _spriteBatch.Begin(transformMatrix: null, blendState: BlendState.Opaque, samplerState: SamplerState.PointClamp);
            _spriteBatch.Draw(screenshotRT, Vector2.Zero, Color.White);
            _spriteBatch.End();
            screenshotRT.Dispose();
            Task.Run(() => SaveScreenshot(pixelData, w, h));
        }

        base.Draw(gameTime);
    }

    /// <summary>
    /// Renders one gameplay frame in a fixed order: light map, sun and shadow maps, then (into the
    /// screenshot target if one was given) sky, world, gameplay 3D, player, 2D overlays, and the
    /// light map composited last over everything.
    /// </summary>
    private void DrawGameplay(GameTime? gameTime = null, RenderTarget2D? screenshotRT = null)
    {
        bool lightingEnabled = _worldRenderer3D?.LightingEnabled ?? true;

        if (lightingEnabled && _player != null && _camera3D != null)
        {
            var visibleBounds = _camera3D.GetVisibleBlockBounds();
            var worldLights = new List<WorldLight>();
            // Only lanterns inside the camera's visible block bounds become lights. A lantern
            // without a definition falls back to orange (255, 140, 40) with radius 8.
            foreach (var (lx, ly, layer) in _world!.Lanterns)
            {
                if (lx < visibleBounds.Left || lx >= visibleBounds.Right ||
                    ly < visibleBounds.Top || ly >= visibleBounds.Bottom)
                    continue;
                var def = ItemRegistry.TryGetDefinition(_world.GetLanternItemId(lx, ly, layer), out var found) ? found : null;
                int r = def?.LightR ?? 255;
                int g = def?.LightG ?? 140;
                int b = def?.LightB ?? 40;
                float radius = def != null && def.LightRadius > 0f ? def.LightRadius : 8.0f;
                worldLights.Add(new WorldLight(new Vector2(lx, ly), r, g, b, radius, 0.15f));
            }
            _dynamicLightMap!.SetWorldLights(worldLights);
            _dynamicLightMap!.SetSkyLightMap(_worldRenderer3D?.SkyLightMap);
            if (_dayNightCycle != null)
            {
                // Sky light is sampled at a snapped hour, so it changes in steps of the light
                // map's update interval rather than every frame.
                float sampleHour = _dayNightCycle.GetSnappedHour(DynamicLightMap.SkyLightUpdateIntervalHours);
                _dynamicLightMap.SkyLightIntensity = _dayNightCycle.GetSkyLightIntensityAt(sampleHour);
                _dynamicLightMap.SkyLightColor = _dayNightCycle.GetSkyLightColorAt(sampleHour);
            }
            var mouse = Mouse.GetState();
            float deltaSeconds = gameTime != null ? (float)gameTime.ElapsedGameTime.TotalSeconds : 0.016f;
            _dynamicLightMap!.Render(GraphicsDevice, _spriteBatch, _camera3D,
                _player.Position, Player.CollisionWidth, Player.CollisionHeight,
                mouse.X, mouse.Y, deltaSeconds);
        }

        // Update sun position before rendering
        if (_dayNightCycle != null)
        {
            if (_worldRenderer3D?.SunLight != null)
            {
                _worldRenderer3D.SunLight.UpdateFromDayNight(_dayNightCycle);
            }
        }

        // Render shadow maps before main 3D rendering
        if (_camera3D != null)
        {
            _worldRenderer3D?.RenderShadowMap(GraphicsDevice, _camera3D);

            // Update and render player point light shadow map
            if (_player != null)
            {
                if (_worldRenderer3D?.PointLight != null)
                {
                    // The light sits 0.3 right of the player's position and 0.7 below it in block
                    // coordinates; Y is negated for the 3D position, with depth 2.
                    _worldRenderer3D.PointLight.Position = new Vector3(_player.Position.X + 0.3f, -(_player.Position.Y + 0.7f), 2.0f);
                }
            }
            _worldRenderer3D?.RenderPointLightShadowMap(GraphicsDevice);
        }

        // Set render target for screenshot if requested
        if (screenshotRT != null)
        {
            // Shadow maps are already drawn, so only the visible scene goes into the screenshot
            // target.
            GraphicsDevice.SetRenderTarget(screenshotRT);
        }

        GraphicsDevice.Clear(new Color(127, 203, 255));

        int width = GraphicsDevice.Viewport.Width;
        int height = GraphicsDevice.Viewport.Height;
        float frameDeltaSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;

        _worldRenderer3D?.UpdateSky(frameDeltaSeconds);

        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp);
        _worldRenderer3D?.DrawSky(_spriteBatch, width, height, _camera3D);
        _spriteBatch.End();


        _worldRenderer3D?.Draw(GraphicsDevice, _camera3D!);

        _screenManager.GetScreen<GameplayScreen>("Gameplay")?.Draw3D();

        if (_player != null && _camera3D != null)
        {
            // A dead player is not drawn while the death screen is up.
            if (_playerStats?.IsDead != true)
            {
                _player.Draw3D(GraphicsDevice, _camera3D);
            }
        }

        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null);
        _screenManager.GetScreen<GameplayScreen>("Gameplay")?.Draw2DOverlays(_spriteBatch);

        // Debug shadow map overlay (when debug overlay visible)
        bool debugVisible = _screenManager.GetScreen<Buildaria.UI.HUD.DebugHUD>("Debug")?.IsVisible ?? false;
        if (debugVisible)
        {
            _worldRenderer3D?.DrawDebugShadowMap(_spriteBatch, width, height);
        }

        _spriteBatch.End();

        // The dynamic light map is drawn after all sprites so it darkens or tints the finished
        // scene, and only when it was rendered above.
        if (lightingEnabled && _player != null && _camera3D != null)
        {
            _dynamicLightMap!.Draw(_spriteBatch);
        }
    }

    /// <summary>
    /// Ends the session, unloads screens and item drops, and releases the game database before base
    /// unloading.
    /// </summary>
    protected override void UnloadContent()
    {
        SessionManager.End();
        _screenManager?.Unload();
        _itemDropManager?.Unload();
        GameDatabase.Dispose();
        base.UnloadContent();
    }



    /// <summary>
    /// Creates and initializes the screen manager.
    /// </summary>
    private void CreateScreenManager()
    {
        _screenManager = new ScreenManager();
        // Exit is handed to the screen manager so screens can close the game themselves.
        _screenManager.Initialize(GraphicsDevice, Content, _assetsPath, Exit);
    }

    /// <summary>
    /// Creates the main menu with all buttons and registers it.
    /// </summary>
    private void CreateMainMenu()
    {
        // Wires every main menu button to its handler and registers the popups it opens. The
        // loading screen is also registered here, before any new-game or load path can push it.
        var main = new MainMenuScreen();
        main.OnNewGame += ShowNewGamePopup;
        main.OnLoadGame += ShowLoadGameMenu;
        main.OnOptions += ShowOptionsMenu;
        main.OnCustomize += ShowCustomizeMenu;
        main.OnFeedback += () => _screenManager.ShowPopup("FeedbackPopup", new ScreenTransitionArgs().Set("window", Window));
        main.OnExitGame += Exit;
        main.OnUpdateAvailable += (string remoteVersion, bool forced) => _screenManager.ShowPopup(
            "UpdatePopup", new ScreenTransitionArgs().Set("remoteVersion", remoteVersion).Set("forced", forced));
        _screenManager.RegisterScreen(main);
        _screenManager.RegisterScreen(new UpdatePopup());
        _screenManager.RegisterScreen(new FeedbackPopup());

        // Creating a world from this popup calls StartNewGame with the chosen name and seed
        // phrase.
        var newGame = new NewGamePopup();
        newGame.OnCreateWorld += StartNewGame;
        _screenManager.RegisterScreen(newGame);

        _screenManager.RegisterScreen(new LoadingScreen());
    }

    /// <summary>
    /// Shows the feedback popup.
    /// </summary>
    private void ShowFeedbackMenu()
    {
        _screenManager.ShowPopup("FeedbackPopup", new ScreenTransitionArgs().Set("window", Window));
    }

    /// <summary>
    /// Shows the update available popup.
    /// </summary>
    /// <param name="remoteVersion">Version string from server.</param>
    /// <param name="forced">True if update is mandatory.</param>
    private void ShowUpdateAvailablePopup(string remoteVersion, bool forced)
    {
        _screenManager.ShowPopup("UpdatePopup", new ScreenTransitionArgs().Set("remoteVersion", remoteVersion).Set("forced", forced));
    }

    /// <summary>
    /// Updates splash UI and draws it, then registers the given screen.
    /// </summary>
    /// <param name="label">UI message shown on the splash.</param>
    /// <param name="screen">Screen to register.</param>
    private void RegisterScreenWithMessage(string label, IScreen screen)
    {
        // Draws first so the message is on screen while registration runs.
        _splashMessage = "Loading " + label + "...";
        DrawSplashNow();
        _screenManager.RegisterScreen(screen);
    }
}
