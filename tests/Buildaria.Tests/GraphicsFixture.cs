using Buildaria.Core;
using Buildaria.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Tests;

/// <summary>
/// A GraphicsDevice (under Xvfb where there is no screen) with the game's fonts loaded, for
/// tests that load screens the way Game1 does. One serves the whole run and is never disposed:
/// xunit disposes fixtures on another thread than the one that made the window, and SDL can hang there.
/// </summary>
public sealed class GraphicsFixture
{
    private sealed class Host : Game
    {
        public readonly GraphicsDeviceManager Manager;
        public Host() => Manager = new GraphicsDeviceManager(this);
    }

    private readonly Host _host = new();

    public GraphicsDevice Device => _host.GraphicsDevice;
    public ContentManager Content => _host.Content;

    public GraphicsFixture()
    {
        ((IGraphicsDeviceManager)_host.Manager).CreateDevice();
        FontManager.Load(Device, GameDataFixture.AssetsPath);
    }

    /// <summary>A ScreenManager on this device with the screens registered, as Game1 sets it up.</summary>
    public ScreenManager Screens(string assetsPath, params IScreen[] screens)
    {
        var manager = new ScreenManager();
        manager.Initialize(Device, Content, assetsPath, () => { });
        foreach (var screen in screens) manager.RegisterScreen(screen);
        return manager;
    }

    /// <summary>Draws the screen once in a batch of its own (buttons take their bounds while drawing).</summary>
    public void Draw(IScreen screen)
    {
        var batch = new SpriteBatch(Device);
        batch.Begin();
        screen.Draw(batch, UiInput.Frame);
        batch.End();
    }
}
