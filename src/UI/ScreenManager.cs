/*
 * Tracks every registered UI screen by Id and routes each one, by its ScreenType, into one of four
 * collections: the normal screen stack, popups, docked panels or HUD elements. Opening and closing
 * call the screen's OnEnter and OnExit at once, but normal screens join the stack only at the
 * start of the next Update, and screens leave their lists only once their TransitionState reaches
 * Hidden. Each frame Update offers input to visible screens from topmost down until one reports it
 * handled, then updates them, and Draw paints them bottom to top. Initialize must run before
 * RegisterScreen, which loads content with the stored device and content manager.
 */
using Buildaria.UI.Input;
using Buildaria.UI.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI;

public class ScreenManager : IScreenManager
{
    /// <summary>
    /// Registry of every screen by Id; an unknown Id makes some methods throw and others return
    /// quietly.
    /// </summary>
    private readonly Dictionary<string, IScreen> _screens = new();
    private readonly List<IScreen> _screenStack = new();
    /// <summary>
    /// Filled only at registration, so a HUD screen stays listed until Unload and its IsVisible
    /// decides whether it takes part each frame.
    /// </summary>
    private readonly List<IScreen> _hudElements = new();
    /// <summary>
    /// List order is stacking order: the last popup is drawn last and gets input first.
    /// </summary>
    private readonly List<IScreen> _popups = new();
    private readonly List<IScreen> _dockedPanels = new();
    private readonly InputState _inputState = new InputState();
    /// <summary>
    /// Screens whose OnExit has run but which stay on the stack until their exit transition ends.
    /// </summary>
    private readonly List<IScreen> _pendingRemoves = new();
    /// <summary>
    /// Screens waiting to join the stack; ProcessPendingChanges drains this at the start of Update.
    /// </summary>
    private readonly List<(IScreen Screen, ScreenTransitionArgs Args)> _pendingAdds = new();
    private System.Action? _exitAction;

    public event System.Action? OnPopupToggled;
    public GraphicsDevice GraphicsDevice { get; private set; } = null!;
    public ContentManager Content { get; private set; } = null!;
    public string AssetsPath { get; private set; } = null!;
    /// <summary>
    /// True when any visible stack screen or popup has AllowsGameUpdate false; docked panels and
    /// HUD elements never block.
    /// </summary>
    public bool IsGameUpdateBlocked
    {
        get
        {
            foreach (var screen in _screenStack)
                if (screen.IsVisible && !screen.AllowsGameUpdate)
                    return true;
            foreach (var popup in _popups)
                if (popup.IsVisible && !popup.AllowsGameUpdate)
                    return true;
            return false;
        }
    }
    public bool HasBlockingPopup => _popups.Any(p => p.IsVisible && p.BlocksInput);

    /// <summary>
    /// Moves a popup to the end of the list so it draws on top and receives input first; an unknown
    /// Id, a screen not in the popup list, or one already last leaves the order unchanged.
    /// </summary>
    public void BringPopupToFront(string screenId)
    {
        if (!_screens.TryGetValue(screenId, out var screen)) return;
        int index = _popups.IndexOf(screen);
        if (index < 0 || index >= _popups.Count - 1) return;
        _popups.RemoveAt(index);
        _popups.Add(screen);
    }

    public void Initialize(GraphicsDevice graphicsDevice, ContentManager content, string assetsPath, System.Action exitAction)
    {
        GraphicsDevice = graphicsDevice;
        Content = content;
        AssetsPath = assetsPath;
        _exitAction = exitAction;
    }

    /// <summary>
    /// A duplicate Id throws before anything changes. The screen gets its back-reference before
    /// LoadContent runs, and HUD screens are listed here for per-frame handling without any push.
    /// </summary>
    public void RegisterScreen(IScreen screen)
    {
        if (_screens.ContainsKey(screen.Id))
            throw new InvalidOperationException($"Screen with ID '{screen.Id}' is already registered.");

        _screens[screen.Id] = screen;
        screen.ScreenManager = this;
        screen.LoadContent(Content, GraphicsDevice);

        if (screen.Type == ScreenType.HUD)
            _hudElements.Add(screen);
    }

    public IScreen? GetScreen(string screenId) => _screens.TryGetValue(screenId, out var screen) ? screen : null;
    public T? GetScreen<T>(string screenId) where T : class, IScreen => GetScreen(screenId) as T;
    public bool IsScreenVisible(string screenId) => _screens.TryGetValue(screenId, out var screen) && screen.IsVisible;

    /// <summary>
    /// Popups and docked panels are shown at once, HUD screens only get OnEnter because they are
    /// already listed, and every other type is queued and enters the stack on the next Update. An
    /// unregistered Id throws.
    /// </summary>
    public void PushScreen(string screenId, ScreenTransitionArgs? args = null)
    {
        if (!_screens.TryGetValue(screenId, out var screen))
            throw new InvalidOperationException($"Screen '{screenId}' is not registered.");

        if (screen.Type == ScreenType.Popup)
        {
            ShowPopup(screenId, args);
            return;
        }

        if (screen.Type == ScreenType.DockedPanel)
        {
            ShowDockedPanel(screenId, args);
            return;
        }

        if (screen.Type == ScreenType.HUD)
        {
            screen.OnEnter(args ?? new ScreenTransitionArgs());
            return;
        }

        _pendingAdds.Add((screen, args ?? new ScreenTransitionArgs()));
    }

    /// <summary>
    /// OnExit runs now, but the screen keeps its stack slot, and keeps updating and drawing while
    /// visible, until Update finds it Hidden.
    /// </summary>
    public void PopScreen()
    {
        if (_screenStack.Count > 0)
        {
            var screen = _screenStack[^1];
            screen.OnExit();
            _pendingRemoves.Add(screen);
        }
    }

    /// <summary>
    /// Every stack screen is exited before the new one is queued; the old ones stay on the stack
    /// below it until each reaches Hidden.
    /// </summary>
    public void SetScreen(string screenId, ScreenTransitionArgs? args = null)
    {
        // Pop all
        foreach (var s in _screenStack)
        {
            s.OnExit();
            _pendingRemoves.Add(s);
        }

        PushScreen(screenId, args);
    }

    /// <summary>
    /// Visibility picks the direction: a visible screen exits and is marked for removal, a hidden
    /// one is queued for the stack like a normal PushScreen.
    /// </summary>
    public void ToggleOverlay(string screenId, ScreenTransitionArgs? args = null)
    {
        if (!_screens.TryGetValue(screenId, out var screen))
            throw new InvalidOperationException($"Screen '{screenId}' is not registered.");

        if (screen.IsVisible)
        {
            screen.OnExit();
            _pendingRemoves.Add(screen);
        }
        else
        {
            _pendingAdds.Add((screen, args ?? new ScreenTransitionArgs()));
        }
    }

    public void ToggleDockedPanel(string screenId, ScreenTransitionArgs? args = null)
    {
        if (!_screens.TryGetValue(screenId, out var screen))
            throw new InvalidOperationException($"Screen '{screenId}' is not registered.");

        if (screen.IsVisible)
            CloseDockedPanel(screenId);
        else
            ShowDockedPanel(screenId, args);
    }

    /// <summary>
    /// The panel is listed only once, but OnEnter runs on every call, so showing an open panel
    /// enters it again.
    /// </summary>
    public void ShowDockedPanel(string screenId, ScreenTransitionArgs? args = null)
    {
        if (!_screens.TryGetValue(screenId, out var screen))
            throw new InvalidOperationException($"Screen '{screenId}' is not registered.");

        if (!_dockedPanels.Contains(screen))
            _dockedPanels.Add(screen);

        screen.OnEnter(args ?? new ScreenTransitionArgs());
    }

    /// <summary>
    /// Only OnExit runs here; Update drops the panel from its list once it is Hidden. Unknown or
    /// unlisted Ids are ignored.
    /// </summary>
    public void CloseDockedPanel(string screenId)
    {
        if (!_screens.TryGetValue(screenId, out var screen)) return;
        if (_dockedPanels.Contains(screen))
            screen.OnExit();
    }

    /// <summary>
    /// OnPopupToggled fires only when the popup is newly listed; a repeat call re-enters it without
    /// the event.
    /// </summary>
    public void ShowPopup(string screenId, ScreenTransitionArgs? args = null)
    {
        if (!_screens.TryGetValue(screenId, out var screen))
            throw new InvalidOperationException($"Screen '{screenId}' is not registered.");

        if (!_popups.Contains(screen))
        {
            _popups.Add(screen);
            OnPopupToggled?.Invoke();
        }
        screen.OnEnter(args ?? new ScreenTransitionArgs());
    }

    /// <summary>
    /// Each call on a listed popup runs OnExit and raises OnPopupToggled, even if the popup is
    /// already closing.
    /// </summary>
    public void ClosePopup(string screenId)
    {
        if (!_screens.TryGetValue(screenId, out var screen)) return;
        if (_popups.Contains(screen))
        {
            screen.OnExit();
            OnPopupToggled?.Invoke();
        }
    }

    /// <summary>
    /// Iterates a copy so OnExit handlers may change _popups; unlike ClosePopup it raises no
    /// OnPopupToggled.
    /// </summary>
    public void CloseAllPopups()
    {
        foreach (var popup in _popups.ToList())
            popup.OnExit();
    }

    /// <summary>
    /// Does nothing until Initialize has stored an exit action.
    /// </summary>
    public void RequestExit()
    {
        _exitAction?.Invoke();
    }

    /// <summary>
    /// Update does not refresh input itself; it reads the state captured by the latest call here.
    /// </summary>
    public void UpdateInput()
    {
        _inputState.Update();
    }

    public InputState GetInputState() => _inputState;

    /// <summary>
    /// Steps run in a fixed order: queued additions, input routing, updates, HUD, then removal of
    /// finished screens, so a screen that finished closing this frame still got its update.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        // Process pending screen additions (deferred from PushScreen)
        ProcessPendingChanges();

        // Input priority: popups first
        var inputHandled = false;
        var inputQueue = new List<IScreen>();

        // Add visible popups in reverse order (top first)
        inputQueue.AddRange(_popups.Where(s => s.IsVisible).Reverse());

        // Add visible docked panels
        inputQueue.AddRange(_dockedPanels.Where(s => s.IsVisible));

        // Add visible normal screens in reverse order
        inputQueue.AddRange(_screenStack.Where(s => s.IsVisible).Reverse());

        // Every queued screen is visited, but once one returns true the rest skip HandleInput; a
        // visible popup that handles a click keeps it from the stack screens under it.
        foreach (var screen in inputQueue)
        {
            if (!inputHandled)
                inputHandled = screen.HandleInput(_inputState, gameTime);
        }

        // Update screens
        foreach (var screen in _screenStack.Where(s => s.IsVisible))
            screen.Update(gameTime);

        foreach (var popup in _popups.Where(s => s.IsVisible))
            popup.Update(gameTime);

        foreach (var panel in _dockedPanels.Where(s => s.IsVisible))
            panel.Update(gameTime);

        // HUD handled last, only while no normal screen other than gameplay is visible
        if (!_screenStack.Any(s => s.IsVisible && s.Type == ScreenType.Normal && s.Id != "Gameplay"))
        {
            // HUD input comes after all other screens, so it only gets input none of them handled,
            // and it runs only while no visible Normal screen other than the one with Id
            // "Gameplay" is on the stack.
            foreach (var hud in _hudElements.Where(h => h.IsVisible))
            {
                if (!inputHandled)
                    inputHandled = hud.HandleInput(_inputState, gameTime);
                hud.Update(gameTime);
            }
        }

        // Remove screens whose exit transition has finished
        _screenStack.RemoveAll(s => s.TransitionState == TransitionState.Hidden && _pendingRemoves.Contains(s));
        // Popups and docked panels leave as soon as they are Hidden, with no removal request
        // needed.
        _popups.RemoveAll(s => s.TransitionState == TransitionState.Hidden);
        _dockedPanels.RemoveAll(s => s.TransitionState == TransitionState.Hidden);
        // A pending removal stays until its screen has left the stack, so a longer exit
        // transition still ends in removal.
        _pendingRemoves.RemoveAll(s => !_screenStack.Contains(s));
    }

    /// <summary>
    /// A screen already on the stack is not added twice but still gets OnEnter with the new args.
    /// </summary>
    private void ProcessPendingChanges()
    {
        foreach (var (screen, args) in _pendingAdds)
        {
            if (!_screenStack.Contains(screen))
                _screenStack.Add(screen);
            screen.OnEnter(args);
        }
        _pendingAdds.Clear();
    }

    public void Draw(SpriteBatch spriteBatch, GameTime gameTime)
    {
        // Draw order: normal screens → docked panels → popups (popups always on top)
        foreach (var screen in _screenStack.Where(s => s.IsVisible))
            screen.Draw(spriteBatch, gameTime);

        foreach (var panel in _dockedPanels.Where(s => s.IsVisible))
            panel.Draw(spriteBatch, gameTime);

        foreach (var popup in _popups.Where(s => s.IsVisible))
            popup.Draw(spriteBatch, gameTime);

        // HUD is drawn only when no normal screen other than gameplay is active
        if (!_screenStack.Any(s => s.IsVisible && s.Type == ScreenType.Normal && s.Id != "Gameplay"))
        {
            // HUD elements are drawn after popups, so they paint over them.
            foreach (var hud in _hudElements.Where(h => h.IsVisible))
                hud.Draw(spriteBatch, gameTime);
        }
    }

    /// <summary>
    /// Unloads each registered screen, then empties the registry and all four screen lists.
    /// </summary>
    public void Unload()
    {
        foreach (var screen in _screens.Values)
            screen.Unload();
        _screens.Clear();
        _screenStack.Clear();
        _hudElements.Clear();
        _popups.Clear();
        _dockedPanels.Clear();
    }
}
