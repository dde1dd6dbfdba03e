using System.Reflection;
using System.Text.Json;
using Buildaria.UI.Controls;
using Buildaria.UI.Screens;

namespace Buildaria.Tests;

[Collection("GameService")]
public class FeedbackTests(GameServiceFixture service)
{
    /// <summary>Types the message into the popup's box and presses Submit (HandlePopupInput calls TrySubmit); returns the send, if one started.</summary>
    private static Task<bool>? Submit(string message)
    {
        var popup = new FeedbackPopup();
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        ((UITextArea)typeof(FeedbackPopup).GetField("_messageBox", flags)!.GetValue(popup)!).Text = message;
        typeof(FeedbackPopup).GetMethod("TrySubmit", flags)!.Invoke(popup, null);
        // Stays null when TrySubmit started no send.
        return (Task<bool>?)typeof(FeedbackPopup).GetField("_submitTask", flags)!.GetValue(popup);
    }

    [Fact]
    public async Task SubmittedReportArrivesAtTheService()
    {
        // The outer spaces are trimmed before sending, and the report goes out as type "bug".
        Assert.True(await Submit("  Trees float after mining.  ")!);
        var report = JsonDocument.Parse(File.ReadLines(Path.Combine(service.Dir, "feedback.jsonl")).Last()).RootElement;
        Assert.Equal(("bug", "Trees float after mining."),
            (report.GetProperty("type").GetString(), report.GetProperty("message").GetString()));
    }

    [Fact]
    public void BlankMessageIsNotSent() => Assert.Null(Submit("   "));
}
