/*
 * Modal, draggable popup where the player picks bug report or feedback, types up to 500 characters
 * and posts them as JSON over HTTP. Entering resets the text, type and submit state, and focuses
 * the text area on the window passed in the transition arguments. Submitting starts a background
 * task, and Update polls it each frame to move the state to Success or Error. That state decides
 * which row of buttons both input handling and drawing use. HandlePopupInput and DrawContent each
 * lay out the same controls independently, so their offsets must stay in step.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.UI.Input;

namespace Buildaria.UI.Screens;

public sealed class FeedbackPopup : Popup
{
    /// <summary>
    /// Shared by every instance; a request that takes longer than ten seconds throws and ends up as
    /// Error.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    private enum FeedbackType { Bug, Feedback }
    private enum SubmitState { Idle, Sending, Success, Error }

    private FeedbackType _type = FeedbackType.Bug;
    private SubmitState _submitState = SubmitState.Idle;
    /// <summary>
    /// The pending post, which is null when idle or once Update has read its result.
    /// </summary>
    private System.Threading.Tasks.Task<bool>? _submitTask;

    public override string? Id => "FeedbackPopup";
    public override bool AllowsGameUpdate => false;

    private readonly Controls.UITextArea _messageBox = new() { MaxLength = 500, Placeholder = "Describe the bug or share your feedback..." };
    private readonly Controls.UIButton   _bugButton     = new() { Text = "Bug Report" };
    private readonly Controls.UIButton   _feedbackButton = new() { Text = "Feedback" };
    private readonly Controls.UIButton   _submitButton  = new() { Text = "Submit" };
    private readonly Controls.UIButton   _cancelButton  = new() { Text = "Cancel" };

    private GameWindow? _gameWindow;

    public FeedbackPopup()
    {
        Title          = "Feedback & Bug Reports";
        IsModal        = true;
        IsDraggable    = true;
        ShowCloseButton = true;
        PopupWidth     = 500;
        PopupHeight    = 400;
    }

    public override void OnEnter(ScreenTransitionArgs? args)
    {
        base.OnEnter(args);
        // If the args are null or lack a window, null is passed on to the text area.
        _gameWindow = args?.Get<GameWindow>("window");
        _messageBox.SetWindow(_gameWindow);
        _messageBox.Text = "";
        _type = FeedbackType.Bug;
        _submitState = SubmitState.Idle;
        _submitTask = null;
        _messageBox.SetFocus(_gameWindow);
    }

    public override void OnExit()
    {
        _messageBox.ClearFocus();
        base.OnExit();
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        _messageBox.UpdateCursorBlink((float)gameTime.ElapsedGameTime.TotalSeconds);

        // The task is polled rather than awaited, so the state only changes inside Update. Result
        // does not block here because the task has completed, and PostFeedbackAsync turns every
        // exception into false.
        if (_submitTask?.IsCompleted == true)
        {
            _submitState = _submitTask.Result ? SubmitState.Success : SubmitState.Error;
            _submitTask = null;
        }
    }

    protected override void HandlePopupInput(InputState input, GameTime gameTime)
    {
        // While a post is in flight, every control is ignored, including Cancel.
        if (_submitState == SubmitState.Sending) return;

        var contentBounds = GetContentBounds();
        int padding = 14;
        int y = contentBounds.Y + padding;

        // Type selector buttons
        int halfW = (contentBounds.Width - padding * 2 - 8) / 2;
        // Two equal buttons with an 8-pixel gap fill the width inside the padding. For a 500-wide
        // content area, halfW = (500 - 28 - 8) / 2 = 232, so the second button starts at X + 254
        // and ends at X + 486.
        _bugButton.Bounds      = new Rectangle(contentBounds.X + padding, y, halfW, 30);
        _feedbackButton.Bounds = new Rectangle(contentBounds.X + padding + halfW + 8, y, halfW, 30);

        // Switching type refocuses the text area so typing can continue after clicking a selector.
        if (_bugButton.Update(input))      { _type = FeedbackType.Bug;      _messageBox.SetFocus(_gameWindow!); }
        if (_feedbackButton.Update(input)) { _type = FeedbackType.Feedback; _messageBox.SetFocus(_gameWindow!); }

        y += 38;

        // Message box
        _messageBox.Bounds = new Rectangle(contentBounds.X + padding, y + 18, contentBounds.Width - padding * 2, 210);
        _messageBox.Update(input);

        // Skips the 18-pixel label row, the 210-pixel box and a 10-pixel gap, matching the 38 + 18
        // + 220 advance in DrawContent.
        y += 238;

        // Submit / Cancel row
        if (_submitState == SubmitState.Idle || _submitState == SubmitState.Error)
        {
            // Makes room for the error line that DrawContent places above the buttons.
            if (_submitState == SubmitState.Error) y += 20;

            int btnW = 110;
            int totalW = btnW * 2 + 10;
            // Centres the pair: with a content width of 500, totalW is 230 and btnX = X + 135.
            int btnX = contentBounds.X + (contentBounds.Width - totalW) / 2;

            _submitButton.Bounds = new Rectangle(btnX, y, btnW, 34);
            _cancelButton.Bounds = new Rectangle(btnX + btnW + 10, y, btnW, 34);

            if (_submitButton.Update(input)) TrySubmit();
            // Closes by this popup's Id through the screen manager, if one is attached.
            if (_cancelButton.Update(input)) ScreenManager?.ClosePopup(Id!);
        }
        else if (_submitState == SubmitState.Success)
        {
            // Close button only after success
            int btnW = 110;
            _cancelButton.Text = "Close";
            // The y + 24 matches the 20 + 4 offset that DrawContent uses under the success
            // message.
            _cancelButton.Bounds = new Rectangle(contentBounds.X + (contentBounds.Width - btnW) / 2, y + 24, btnW, 34);
            if (_cancelButton.Update(input)) ScreenManager?.ClosePopup(Id!);
        }
    }

    private void TrySubmit()
    {
        // Surrounding whitespace is stripped before sending, and an empty or all-whitespace
        // message is ignored without changing state.
        string message = _messageBox.Text.Trim();
        if (string.IsNullOrEmpty(message)) return;

        _submitState = SubmitState.Sending;
        string type = _type == FeedbackType.Bug ? "bug" : "feedback";
        // The task starts running at once; the popup only reads it back in Update.
        _submitTask = PostFeedbackAsync(type, message);
    }

    private static async System.Threading.Tasks.Task<bool> PostFeedbackAsync(string type, string message)
    {
        try
        {
            // The anonymous type serializes to an object whose type and message properties are
            // named after the locals.
            var body = JsonSerializer.Serialize(new { type, message });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            // The base address comes from the BUILDARIA_SERVICE_URL environment variable, with a
            // built-in fallback when it is unset. /api/feedback is appended in either case, so a
            // trailing slash in the variable produces a double slash.
            var response = await _http.PostAsync((Environment.GetEnvironmentVariable("BUILDARIA_SERVICE_URL") ?? "https://www.game-feedback.example") + "/api/feedback", content);
            // Any non-success status code counts as failure.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Network errors, timeouts and serialization failures all map to false, so the task
            // never faults.
            return false;
        }
    }

    protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
    {
        int padding = 14;
        int y = contentBounds.Y + padding;

        // Type selector
        int halfW = (contentBounds.Width - padding * 2 - 8) / 2;
        _bugButton.Bounds      = new Rectangle(contentBounds.X + padding, y, halfW, 30);
        _feedbackButton.Bounds = new Rectangle(contentBounds.X + padding + halfW + 8, y, halfW, 30);

        var activeColor   = new Color(60, 120, 200);
        var inactiveColor = new Color(50, 50, 60);
        // The selected type is shown with the blue active fill, and the other button uses the dark
        // inactive colour.
        _bugButton.Draw(spriteBatch, PixelTexture!, Font!, alpha,
            _type == FeedbackType.Bug ? activeColor : inactiveColor);
        _feedbackButton.Draw(spriteBatch, PixelTexture!, Font!, alpha,
            _type == FeedbackType.Feedback ? activeColor : inactiveColor);

        y += 38;

        // Char counter label (right of "Message:")
        int charCount = _messageBox.Text?.Length ?? 0;
        Font!.DrawString(spriteBatch, "Message:", new Vector2(contentBounds.X + padding, y),
            Color.LightGray * alpha);
        var counterText = $"{charCount}/{_messageBox.MaxLength}";
        var counterSize = Font.MeasureString(counterText);
        // The counter turns orange-red once the text reaches MaxLength.
        var counterColor = charCount >= _messageBox.MaxLength ? Color.OrangeRed : new Color(120, 120, 120);
        Font.DrawString(spriteBatch, counterText,
            new Vector2(contentBounds.Right - padding - counterSize.X, y),
            counterColor * alpha);
        y += 18;

        _messageBox.Bounds = new Rectangle(contentBounds.X + padding, y, contentBounds.Width - padding * 2, 210);
        _messageBox.Draw(spriteBatch, PixelTexture!, Font, alpha);

        y += 220;

        switch (_submitState)
        {
            case SubmitState.Idle:
            case SubmitState.Error:
                if (_submitState == SubmitState.Error)
                {
                    string err = "Failed to send. Check your connection and try again.";
                    var errSize = Font.MeasureString(err);
                    Font.DrawString(spriteBatch, err,
                        new Vector2(contentBounds.X + (contentBounds.Width - errSize.X) / 2f, y),
                        Color.OrangeRed * alpha);
                    y += 20;
                }

                int btnW = 110;
                int totalW = btnW * 2 + 10;
                int btnX = contentBounds.X + (contentBounds.Width - totalW) / 2;
                _submitButton.Bounds = new Rectangle(btnX, y, btnW, 34);
                _cancelButton.Bounds = new Rectangle(btnX + btnW + 10, y, btnW, 34);
                // Restores the label that the success state overwrites with Close.
                _cancelButton.Text = "Cancel";
                _submitButton.Draw(spriteBatch, PixelTexture!, Font, alpha);
                _cancelButton.Draw(spriteBatch, PixelTexture!, Font, alpha);
                break;

            case SubmitState.Sending:
                string sending = "Sending...";
                var sendingSize = Font.MeasureString(sending);
                Font.DrawString(spriteBatch, sending,
                    new Vector2(contentBounds.X + (contentBounds.Width - sendingSize.X) / 2f, y + 8),
                    Color.LightGray * alpha);
                break;

            case SubmitState.Success:
                string ok = "Sent! Thank you for your feedback.";
                var okSize = Font.MeasureString(ok);
                Font.DrawString(spriteBatch, ok,
                    new Vector2(contentBounds.X + (contentBounds.Width - okSize.X) / 2f, y),
                    Color.LightGreen * alpha);

                y += 20;
                int closeW = 110;
                _cancelButton.Text = "Close";
                _cancelButton.Bounds = new Rectangle(contentBounds.X + (contentBounds.Width - closeW) / 2, y + 4, closeW, 34);
                _cancelButton.Draw(spriteBatch, PixelTexture!, Font, alpha);
                break;
        }
    }

    /// <summary>
    /// Returns the popup bounds minus the title bar strip, used for input layout. DrawContent
    /// receives its area as a parameter instead, so the two must agree for clicks to land on the
    /// drawn buttons.
    /// </summary>
    private Rectangle GetContentBounds()
    {
        var bounds = GetPopupBounds();
        return new Rectangle(bounds.X, bounds.Y + TitleBarHeight, bounds.Width, bounds.Height - TitleBarHeight);
    }
}
