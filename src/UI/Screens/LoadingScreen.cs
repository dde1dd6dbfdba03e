/*
 * Shows a starfield, a title chosen by the kind of load, a progress bar with a percentage, a
 * status line and a rotating dot spinner while a load task runs. OnEnter reads the operation,
 * completion callback and task from the transition arguments and starts the task on a thread-pool
 * thread, passing the screen so the task can report through SetProgress and SetStatus. When the
 * task returns, Complete marks the screen finished; the next Update that finds the screen in the
 * Active transition state invokes the callback and pops the screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens;

public class LoadingScreen : FullScreen
{
    public override string Id => "Loading";

    private float _progress = 0f;
    private string _statusText = "Loading...";
    private float _spinnerAngle = 0f;
    /// <summary>
    /// Set only by Complete; Update acts on it once the transition state is Active.
    /// </summary>
    private bool _isComplete = false;
    private Action<LoadingScreen>? _onComplete;
    private LoadingOperation _operation;

    private static readonly Color ProgressBarBackground = new(30, 30, 30);
    private static readonly Color ProgressBarFill = new(80, 160, 220);
    private static readonly Color ProgressBarBorder = new(60, 60, 60);
    private const int ProgressBarWidth = 400;
    private const int ProgressBarHeight = 20;
    private const int SpinnerSize = 40;
    private const int StarCount = 300;

    public LoadingScreen()
    {
        BackgroundColor = Color.Black;
        TransitionInDuration = 0.3f;
        TransitionOutDuration = 0.2f;
        GenerateStars();
    }

    private void GenerateStars()
    {
        var rng = new Random(1337);
        _stars = new StarPoint[StarCount];
        for (int i = 0; i < StarCount; i++)
        {
            _stars[i] = new StarPoint(
                (float)rng.NextDouble(),
                (float)rng.NextDouble(),
                (float)(0.4 + rng.NextDouble() * 0.6)
            );
        }
    }

    /// <summary>
    /// Progress outside 0..1 is clamped so the bar never overfills, and a null status falls back to
    /// "Loading...". Complete forces the bar to 100%.
    /// </summary>
    public void SetProgress(float progress) => _progress = MathHelper.Clamp(progress, 0f, 1f);
    public void SetStatus(string status) => _statusText = status ?? "Loading...";
    public void Complete() { _progress = 1f; _isComplete = true; }

    public override void OnEnter(ScreenTransitionArgs? args)
    {
        base.OnEnter(args);
        _progress = 0f;
        _statusText = "Loading...";
        _spinnerAngle = 0f;
        _isComplete = false;
        _operation = args.Get<LoadingOperation>("operation", LoadingOperation.Generic);
        _onComplete = args.Get<Action<LoadingScreen>?>("onComplete", null);

        // Set initial status based on operation, before the load task can set its own
        _statusText = _operation switch
        {
            LoadingOperation.NewGame => "Generating world...",
            LoadingOperation.LoadGame => "Loading world...",
            LoadingOperation.Respawn => "Respawning...",
            _ => "Loading..."
        };

        var loadTask = args.Get<Action<LoadingScreen>?>("loadTask", null);
        if (loadTask != null)
        {
            // The task is not awaited; on success the screen completes, but on an exception only
            // the status changes to the error message, _isComplete stays false and the screen
            // stays up.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try { loadTask(this); Complete(); }
                catch (Exception ex) { SetStatus("Error: " + ex.Message); }
            });
        }
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Spinner turns 360 degrees per second; the single subtraction keeps the angle in [0,360)
        // for frame times under one second.
        _spinnerAngle += deltaTime * 360f;
        if (_spinnerAngle >= 360f) _spinnerAngle -= 360f;

        // Completion waits for the Active transition state, so a task that finishes during the
        // fade-in is acted on afterward; the callback runs on the thread calling Update, before
        // the screen pops itself.
        if (_isComplete && TransitionState == TransitionState.Active)
        {
            _onComplete?.Invoke(this);
            ScreenManager?.PopScreen();
        }
    }

    private readonly record struct StarPoint(float X, float Y, float Brightness);
    private StarPoint[] _stars;

    private void DrawStars(SpriteBatch spriteBatch, float alpha)
    {
        foreach (var star in _stars)
        {
            int brightness = (int)(star.Brightness * alpha * 255);
            if (brightness <= 0) continue;
            int x = (int)(star.X * ScreenWidth);
            int y = (int)(star.Y * ScreenHeight);
            int size = star.Brightness > 0.8f ? 2 : 1;
            var color = new Color(brightness, brightness, brightness, brightness);
            DrawRectangle(spriteBatch, new Rectangle(x, y, size, size), color);
        }
    }

    protected override void DrawContent(SpriteBatch spriteBatch, GameTime? gameTime, float alpha)
    {
        DrawStars(spriteBatch, alpha);

        int centerX = ScreenWidth / 2;
        int centerY = ScreenHeight / 2;

        string title = _operation switch
        {
            LoadingOperation.NewGame => "Creating New World",
            LoadingOperation.LoadGame => "Loading World",
            LoadingOperation.Respawn => "Respawning",
            _ => "Loading"
        };

        var titleSize = Font.MeasureString(title);
        // Title is drawn at scale 2, so its drawn width is twice the measured width; subtracting
        // one measured width from the centre centres it.
        Font.DrawString(spriteBatch, title, new Vector2(centerX - titleSize.X, centerY - 100), 
                       Color.White * alpha, 0f, Vector2.Zero, 2f, SpriteEffects.None, 0f);

        int barX = centerX - ProgressBarWidth / 2;
        int barY = centerY;

        DrawRectangle(spriteBatch, new Rectangle(barX - 2, barY - 2, ProgressBarWidth + 4, ProgressBarHeight + 4), ProgressBarBorder * alpha);
        DrawRectangle(spriteBatch, new Rectangle(barX, barY, ProgressBarWidth, ProgressBarHeight), ProgressBarBackground * alpha);

        int fillWidth = (int)(ProgressBarWidth * _progress);
        if (fillWidth > 0)
            DrawRectangle(spriteBatch, new Rectangle(barX, barY, fillWidth, ProgressBarHeight), ProgressBarFill * alpha);

        // Percentage truncates, so a progress of 0.456 shows "45%".
        string progressText = $"{(int)(_progress * 100)}%";
        var progressSize = Font.MeasureString(progressText);
        Font.DrawString(spriteBatch, progressText, new Vector2(centerX - progressSize.X / 2, barY + (ProgressBarHeight - progressSize.Y) / 2), 
                       Color.White * alpha);

        var statusSize = Font.MeasureString(_statusText);
        Font.DrawString(spriteBatch, _statusText, new Vector2(centerX - statusSize.X / 2, barY + ProgressBarHeight + 20), 
                       new Color(180, 180, 180) * alpha);

        DrawSpinner(spriteBatch, new Vector2(centerX, barY + ProgressBarHeight + 80), alpha);
    }

    /// <summary>
    /// Fills the screen with the background color, then draws content at full opacity without a
    /// GameTime, independent of the fade state.
    /// </summary>
    public void DrawImmediate(SpriteBatch spriteBatch)
    {
        DrawRectangle(spriteBatch, new Rectangle(0, 0, ScreenWidth, ScreenHeight), BackgroundColor);
        DrawContent(spriteBatch, null, 1f);
    }

    private void DrawSpinner(SpriteBatch spriteBatch, Vector2 center, float alpha)
    {
        int dots = 8;
        float radius = 20f;

        for (int i = 0; i < dots; i++)
        {
            // Eight dots sit 45 degrees apart; dot 0 is the largest and brightest at 8 pixels and
            // full scale, and each later dot is smaller and dimmer, down to dot 7 at 4 pixels and
            // 0.39 scale.
            float angle = MathHelper.ToRadians(_spinnerAngle + i * (360f / dots));
            float scale = 1f - (i / (float)dots) * 0.7f;
            var dotCenter = center + new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            int dotSize = 4 + (int)((1f - i / (float)dots) * 4);

            DrawRectangle(spriteBatch, new Rectangle((int)dotCenter.X - dotSize / 2, (int)dotCenter.Y - dotSize / 2, dotSize, dotSize), 
                         new Color(100, 180, 255) * alpha * scale);
        }
    }
}
