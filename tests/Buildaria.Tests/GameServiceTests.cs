using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Buildaria.Core;

namespace Buildaria.Tests;

/// <summary>
/// Starts the stand-in for the game's web service on a free 127.0.0.1 port with its files in a
/// temp folder, and points the game at it through BUILDARIA_SERVICE_URL.
/// </summary>
public sealed class GameServiceFixture : IDisposable
{
    private readonly Process _process;

    public string Dir { get; } = Directory.CreateTempSubdirectory("buildaria-service").FullName;

    public GameServiceFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string url = $"http://127.0.0.1:{port}";
        _process = Process.Start("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "GameService.dll"), "--urls", url, "--contentRoot", Dir]);
        for (int i = 0; ; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(200); }
        }
        Environment.SetEnvironmentVariable("BUILDARIA_SERVICE_URL", url);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

[CollectionDefinition("GameService")]
public sealed class GameServiceCollection : ICollectionFixture<GameServiceFixture>;

[Collection("GameService")]
public class SessionTests(GameServiceFixture service)
{
    /// <summary>Writes the operator's service.json, then starts a session as the game does after the splash.</summary>
    private async Task Start(string serviceJson)
    {
        File.WriteAllText(Path.Combine(service.Dir, "service.json"), serviceJson);
        SessionManager.Initialize(service.Dir);
        await SessionManager.StartAsync();
    }

    [Fact]
    public async Task StartBringsTheNewsForTheMainMenu()
    {
        await Start("""{"version":"0.7.0","news":[{"title":"Lanterns","body":"They glow now.","date":"2025-03-01"}]}""");
        var item = Assert.Single(SessionManager.News!.Value.EnumerateArray());
        Assert.Equal(["Lanterns", "They glow now.", "2025-03-01"],
            new[] { "title", "body", "date" }.Select(k => item.GetProperty(k).GetString()));
    }

    [Theory]
    [InlineData("0.7.1", true, false)]   // patch bump: "Update Available"
    [InlineData("0.8.0", true, true)]    // minor bump: "Update Required"
    [InlineData("1.0.0", true, true)]    // major bump, with a lower minor
    [InlineData("0.7.0", false, false)]  // the game's own version: no notice
    public async Task StartVersionDecidesTheUpdateNotice(string version, bool available, bool required)
    {
        await Start($$"""{"version":"{{version}}","news":[]}""");
        Assert.Equal(version, SessionManager.RemoteVersion);
        var (isNewer, _, isMajor) = SessionManager.CheckVersion();
        Assert.Equal((available, required), (isNewer, isMajor));
    }

    [Fact]
    public async Task EndPostsTheSessionsEnd()
    {
        await Start("""{"version":"0.7.0","news":[]}""");
        string log = Path.Combine(service.Dir, "sessions.jsonl");
        string token = JsonDocument.Parse(File.ReadLines(log).Last()).RootElement.GetProperty("session_token").GetString()!;
        SessionManager.End();
        // End does not wait for its post.
        for (int i = 0; i < 50 && !File.ReadLines(log).Any(l => l.Contains("\"end\"") && l.Contains(token)); i++)
            await Task.Delay(100);
        Assert.Contains(File.ReadLines(log), l => l.Contains("\"end\"") && l.Contains(token));
    }
}
