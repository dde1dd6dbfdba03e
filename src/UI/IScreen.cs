using Buildaria.UI.Input;
using Buildaria.UI.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI;

/// <summary>
/// A screen, popup, panel or HUD element that the ScreenManager shows, updates and draws.
/// </summary>
public interface IScreen
{
    string Id { get; }
    ScreenType Type { get; }
    bool IsVisible { get; }

    /// <summary>
    /// Whether input that reaches this screen stops there.
    /// </summary>
    bool BlocksInput { get; }

    /// <summary>
    /// Whether the game world keeps updating while this screen is visible.
    /// </summary>
    bool AllowsGameUpdate { get; }
    TransitionState TransitionState { get; }
    IScreenManager? ScreenManager { get; set; }

    void LoadContent(ContentManager content, GraphicsDevice graphicsDevice);
    void OnEnter(ScreenTransitionArgs args);
    void OnExit();

    /// <summary>
    /// Returns true when the input was consumed.
    /// </summary>
    bool HandleInput(InputState input, GameTime gameTime);
    void Update(GameTime gameTime);
    void Draw(SpriteBatch spriteBatch, GameTime gameTime);
    void Unload();
}
