using Buildaria.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Tests;

/// <summary>
/// A GraphicsDevice (under Xvfb where there is no screen) with the game's fonts loaded, for
/// tests that load screens the way Game1 does.
/// </summary>
public sealed class GraphicsFixture : IDisposable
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

    public void Dispose() => _host.Dispose();
}
