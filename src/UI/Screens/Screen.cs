/*
 * Gives every screen a shared fade state machine and pixel-based drawing helpers. LoadContent
 * stores the device, builds the 1x1 pixel texture and loads the font, so it must run before any
 * Draw helper or Font use. OnEnter starts a fade-in from zero and OnExit starts a fade-out. Update
 * then moves TransitionProgress by elapsed seconds divided by the matching duration, through
 * Hidden, TransitionIn, Active, TransitionOut and back to Hidden. GetTransitionAlpha exposes that
 * progress for derived screens to scale colors and sizes.
 */
using Buildaria.Core;
using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Buildaria.UI.Screens;

/// <summary>
/// Base implementation of IScreen with common functionality.
/// </summary>
public abstract class Screen : IScreen
{
    public abstract string Id { get; }
    public abstract ScreenType Type { get; }
    /// <summary>
    /// Only Hidden counts as invisible, so a screen stays visible through both fades; Hidden is
    /// also the starting state.
    /// </summary>
    public bool IsVisible => TransitionState != TransitionState.Hidden;
    public virtual bool BlocksInput => true;
    public virtual bool AllowsGameUpdate => false;
    public TransitionState TransitionState { get; protected set; } = TransitionState.Hidden;
    public float TransitionProgress { get; protected set; } = 0f;
    public IScreenManager? ScreenManager { get; set; }

    /// <summary>
    /// Duration of transition in animations in seconds.
    /// </summary>
    public float TransitionInDuration { get; protected set; } = 0.2f;

    /// <summary>
    /// Duration of transition out animations in seconds.
    /// </summary>
    public float TransitionOutDuration { get; protected set; } = 0.15f;

    protected GraphicsDevice? GraphicsDevice { get; private set; }
    protected ContentManager? Content { get; private set; }
    protected Texture2D? PixelTexture { get; private set; }
    protected GameFont Font { get; private set; } = null!;
    /// <summary>
    /// Until LoadContent assigns a device, size-dependent layout falls back to 1280x720.
    /// </summary>
    protected int ScreenWidth => GraphicsDevice?.Viewport.Width ?? 1280;
    protected int ScreenHeight => GraphicsDevice?.Viewport.Height ?? 720;

    public virtual void Initialize(IServiceProvider services)
    {
        // Default implementation - override in derived classes if needed
    }

    public virtual void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
    {
        Content = content;
        GraphicsDevice = graphicsDevice;

        // Create a 1x1 white pixel texture for drawing rectangles
        PixelTexture = new Texture2D(graphicsDevice, 1, 1);
        // A white pixel lets the color argument of each draw tint it to any solid color.
        PixelTexture.SetData(new[] { Color.White });

        // Load default font during content loading
        Font = FontManager.Get(FontRole.UI, 16f);
    }

    public virtual void OnEnter(ScreenTransitionArgs args)
    {
        TransitionState = TransitionState.TransitionIn;
        // Progress restarts at zero even when the screen is re-entered in the middle of a
        // fade-out.
        TransitionProgress = 0f;
    }

    public virtual void OnExit()
    {
        // Progress is not reset here, so the fade-out starts from the current value: exiting at
        // 0.5 during fade-in takes half of TransitionOutDuration to reach Hidden.
        TransitionState = TransitionState.TransitionOut;
    }

    public virtual bool HandleInput(InputState input, GameTime gameTime)
    {
        // Default implementation - returns true if blocking input
        return BlocksInput;
    }

    public virtual void Update(GameTime gameTime)
    {
        UpdateTransition(gameTime);
    }

    protected virtual void UpdateTransition(GameTime gameTime)
    {
        var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        switch (TransitionState)
        {
            case TransitionState.TransitionIn:
                if (TransitionInDuration > 0)
                {
                    // With the default 0.2s duration and a 1/60s frame, progress grows by about
                    // 0.083 per frame and reaches Active after about 12 frames.
                    TransitionProgress += deltaTime / TransitionInDuration;
                    if (TransitionProgress >= 1f)
                    {
                        TransitionProgress = 1f;
                        TransitionState = TransitionState.Active;
                    }
                }
                else
                {
                    // A zero or negative duration finishes the fade on the next Update without
                    // dividing by it.
                    TransitionProgress = 1f;
                    TransitionState = TransitionState.Active;
                }
                break;

            case TransitionState.TransitionOut:
                if (TransitionOutDuration > 0)
                {
                    TransitionProgress -= deltaTime / TransitionOutDuration;
                    if (TransitionProgress <= 0f)
                    {
                        TransitionProgress = 0f;
                        TransitionState = TransitionState.Hidden;
                    }
                }
                else
                {
                    TransitionProgress = 0f;
                    TransitionState = TransitionState.Hidden;
                }
                break;
        }
    }

    public abstract void Draw(SpriteBatch spriteBatch, GameTime gameTime);

    public virtual void Unload()
    {
        PixelTexture?.Dispose();
    }

    protected float GetTransitionAlpha()
    {
        // The clamp keeps alpha within 0 to 1 whatever value a derived class assigns to the
        // progress.
        return MathHelper.Clamp(TransitionProgress, 0f, 1f);
    }

    protected void DrawRectangle(SpriteBatch spriteBatch, Rectangle bounds, Color color)
    {
        spriteBatch.Draw(PixelTexture, bounds, color);
    }

    /// <summary>
    /// All four strips lie inside bounds and overlap at the corners, so the border never grows the
    /// drawn area.
    /// </summary>
    protected void DrawBorder(SpriteBatch spriteBatch, Rectangle bounds, Color color, int thickness = 1)
    {
        // Top
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        // Bottom
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        // Left
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        // Right
        spriteBatch.Draw(PixelTexture, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }

    protected void DrawCenteredText(SpriteBatch spriteBatch, string text, Vector2 position, Color color, float scale = 1f)
    {
        var textSize = Font.MeasureString(text) * scale;
        // Subtracting half the scaled size makes position the center of the text rather than its
        // top-left corner.
        var centeredPosition = position - (textSize / 2f);
        Font.DrawString(spriteBatch, text, centeredPosition, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }
}
