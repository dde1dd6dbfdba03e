using Buildaria.Core;
using Buildaria.UI.Input;
using Buildaria.UI.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.HUD;

/// <summary>
/// Base class for in-game HUD elements.
/// Implements IScreen with always-active transitions.
/// </summary>
public abstract class HUDElement : IScreen
{
    /// <summary>Height of the gradient texture in pixels.</summary>
    private const int GradientHeight = 32;

    /// <summary>
    /// An element starts visible and fully transitioned in (Active, progress 1), so a HUD element
    /// never fades in or out.
    /// </summary>
    public bool IsVisible { get; protected set; } = true;
    public ScreenType Type => ScreenType.HUD;
    public TransitionState TransitionState { get; protected set; } = TransitionState.Active;
    public float TransitionProgress { get; protected set; } = 1f;
    public abstract string Id { get; }
    public IScreenManager? ScreenManager { get; set; }
    /// <summary>
    /// A HUD element never swallows input or pauses the game underneath it.
    /// </summary>
    public bool BlocksInput => false;
    public bool AllowsGameUpdate => true;

    /// <summary>
    /// Graphics device for drawing. Available after LoadContent.
    /// </summary>
    protected GraphicsDevice? GraphicsDevice { get; private set; }

    /// <summary>
    /// Content manager for loading assets. Available after LoadContent.
    /// </summary>
    protected ContentManager? Content { get; private set; }

    /// <summary>
    /// 1x1 white pixel texture for drawing rectangles and overlays.
    /// </summary>
    protected Texture2D? PixelTexture { get; private set; }

    /// <summary>
    /// Vertical gradient: bright at top, darker at bottom. Use with white color to tint.
    /// </summary>
    protected Texture2D? GradientTexture { get; private set; }

    /// <summary>
    /// Shared FontStashSharp font for text rendering. Available after LoadContent.
    /// Use Font.DrawString() to render text.
    /// </summary>
    protected GameFont? Font { get; private set; }

    /// <summary>
    /// Current screen width from graphics device viewport.
    /// </summary>
    protected int ScreenWidth => GraphicsDevice?.Viewport.Width ?? 1280;

    /// <summary>
    /// Current screen height from graphics device viewport.
    /// </summary>
    protected int ScreenHeight => GraphicsDevice?.Viewport.Height ?? 720;

    /// <summary>
    /// Toggles the visibility of the HUD element.
    /// </summary>
    public void Toggle() => IsVisible = !IsVisible;

    /// <summary>
    /// Shows the HUD element.
    /// </summary>
    public void Show() => IsVisible = true;

    /// <summary>
    /// Hides the HUD element.
    /// </summary>
    public void Hide() => IsVisible = false;

    /// <summary>
    /// Called when screen is first added. Override for initialization.
    /// </summary>
    public virtual void Initialize(IServiceProvider services) { }

    /// <summary>
    /// Loads content and creates the shared textures and font.
    /// Derived classes should call base.LoadContent() first for PixelTexture.
    /// </summary>
    public virtual void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
    {
        Content = content;
        GraphicsDevice = graphicsDevice;

        // The texture is white so that the colour passed to Draw tints it exactly.
        PixelTexture = new Texture2D(graphicsDevice, 1, 1);
        PixelTexture.SetData(new[] { Color.White });

        GradientTexture = new Texture2D(graphicsDevice, 1, GradientHeight);
        var gradientData = new Color[GradientHeight];
        for (int i = 0; i < GradientHeight; i++)
        {
            // t runs from 0 to 1 inclusive across 32 rows, so the last row reaches t = 1 exactly.
            float t = i / (float)(GradientHeight - 1); // 0 at top, 1 at bottom
            // Brightness falls from 255 on row 0 to 95 on row 31. A tinted fill therefore darkens
            // to about 37% of its colour at the bottom.
            byte brightness = (byte)(255 - (int)(t * 160));
            gradientData[i] = new Color(brightness, brightness, brightness, (byte)255);
        }
        GradientTexture.SetData(gradientData);

        // The font comes from the shared FontManager. Unload disposes only the two textures
        // created here.
        Font = FontManager.Get(FontRole.UI, 16f);
    }

    /// <summary>
    /// Called when added to screen manager.
    /// </summary>
    public virtual void OnEnter(ScreenTransitionArgs args)
    {
        // OnEnter always makes the element visible. This overrides a constructor that starts it
        // hidden, such as DebugHUD's.
        IsVisible = true;
        TransitionState = TransitionState.Active;
    }

    /// <summary>
    /// Called when removed from screen manager.
    /// </summary>
    public virtual void OnExit()
    {
        IsVisible = false;
        TransitionState = TransitionState.Hidden;
    }

    /// <summary>
    /// Called each frame when visible. Override for logic.
    /// </summary>
    public abstract void Update(GameTime gameTime);

    /// <summary>
    /// HUD elements don't handle input by default.
    /// </summary>
    public virtual bool HandleInput(InputState input, GameTime gameTime) => false;

    /// <summary>
    /// Called each frame when visible. Override for drawing.
    /// </summary>
    public abstract void Draw(SpriteBatch spriteBatch, GameTime gameTime);

    /// <summary>
    /// Unloads HUD resources.
    /// </summary>
    public virtual void Unload()
    {
        // The null-conditional calls keep Unload harmless if LoadContent never ran.
        PixelTexture?.Dispose();
        GradientTexture?.Dispose();
    }

    /// <summary>
    /// Draws a filled rectangle using the pixel texture.
    /// </summary>
    protected void DrawRectangle(SpriteBatch spriteBatch, Rectangle bounds, Color color)
    {
        // Needs LoadContent to have run first, because PixelTexture is null until then.
        spriteBatch.Draw(PixelTexture, bounds, color);
    }

    /// <summary>
    /// Draws a vertical gradient rectangle tinted with the given color.
    /// </summary>
    protected void DrawGradientRectangle(SpriteBatch spriteBatch, Rectangle bounds, Color color)
    {
        spriteBatch.Draw(GradientTexture, bounds, color);
    }

    /// <summary>
    /// Draws a border around a rectangle.
    /// </summary>
    protected void DrawBorder(SpriteBatch spriteBatch, Rectangle bounds, Color color, int thickness = 1)
    {
        // All four strips are drawn inside the bounds. The side strips overlap the top and bottom
        // strips at the corners.
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }
}
