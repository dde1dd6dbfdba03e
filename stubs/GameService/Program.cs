// Stand-in for the game's web service, written from the game's callers (SessionManager and
// FeedbackPopup): session start, heartbeat and end, the version and news the main menu shows, and
// feedback reports. It keeps its files in its content root (--contentRoot): service.json, which
// the operator edits ({version, news: [{title, body, date}]}), and sessions.jsonl and
// feedback.jsonl, which it writes one JSON line at a time.
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string root = app.Environment.ContentRootPath;
var gate = new object();

// Adds the time to the line and appends it to the file; the lock keeps concurrent lines whole.
void Append(string file, JsonObject line)
{
    line["time"] = DateTime.UtcNow.ToString("o");
    lock (gate) File.AppendAllText(Path.Combine(root, file), line.ToJsonString() + "\n");
}

// Each start gets a new token; version and news are read from service.json at every start, so
// edits show without a restart.
app.MapPost("/api/session/start", (JsonObject body) =>
{
    var service = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "service.json")))!;
    string token = Guid.NewGuid().ToString("N");
    Append("sessions.jsonl", new JsonObject
    {
        ["event"] = "start", ["install_id"] = body["install_id"]?.DeepClone(), ["session_token"] = token,
    });
    return Results.Json(new { session_token = token, version = service["version"], news = service["news"] });
});

app.MapPost("/api/session/heartbeat", (JsonObject body) =>
    Append("sessions.jsonl", new JsonObject { ["event"] = "heartbeat", ["session_token"] = body["session_token"]?.DeepClone() }));

app.MapPost("/api/session/end", (JsonObject body) =>
    Append("sessions.jsonl", new JsonObject { ["event"] = "end", ["session_token"] = body["session_token"]?.DeepClone() }));

// Stores the report ({type, message}) as it came.
app.MapPost("/api/feedback", (JsonObject body) => Append("feedback.jsonl", body));

app.Run();
