// Stand-in for the services TorlaVel talks to: the companion website (pairing, profile, task sync),
// its API (health, updates, live tickets) and the live WebSocket. A small local server with one
// local account and in-memory state (issued tokens are kept in a file, as the site keeps them, so a
// restart keeps the app paired), for development runs and the test suite; not the real services.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = Arg("--port") ?? "5080";
var dataDir = FindDataDir();
var installerPath = Arg("--installer") ?? Path.Combine(dataDir, "installer.bin");
var baseUrl = $"http://127.0.0.1:{port}";
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

var account = JsonSerializer.Deserialize<Account>(File.ReadAllText(Path.Combine(dataDir, "account.json")), web)!;
var catalogue = JsonSerializer.Deserialize<CatalogueTask[]>(File.ReadAllText(Path.Combine(dataDir, "tasks.json")), web)!
    .ToDictionary(t => t.Id);
// Completed task ids per game mode profile; a mode without a profile has no entry.
var completed = account.Profiles.ToDictionary(p => p, _ => new HashSet<string>());
var nonces = new ConcurrentDictionary<string, byte>();
var tokensFile = Path.Combine(Path.GetTempPath(), $"torlavel-stub-{port}.tokens");
var tokens = new ConcurrentDictionary<string, byte>(
    (File.Exists(tokensFile) ? File.ReadAllLines(tokensFile) : []).ToDictionary(t => t, _ => (byte)0));
var tickets = new ConcurrentDictionary<string, string>();
var sockets = new ConcurrentDictionary<LiveClient, byte>();
var received = new ConcurrentQueue<string>();
var release = new Release("1.0.0", false, null);

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(baseUrl);
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();
app.Use(async (context, next) =>
{
    await next();
    Log($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
});

// Website
app.MapGet("/companion/ping", () => Results.Json(new { ok = true }));
app.MapPost("/companion/nonce", () =>
{
    var nonce = RandomHex(16);
    nonces[nonce] = 0;
    return Results.Json(new { nonce });
});
// What the site does once the user has signed in: the one local account gets a token for this device.
app.MapGet("/companion/authorize", (string? nonce) =>
{
    if (nonce is null || !nonces.TryRemove(nonce, out _))
    {
        return Results.BadRequest("unknown or used nonce");
    }

    var token = RandomHex(32);
    tokens[token] = 0;
    SaveTokens();
    return Results.Redirect("tarkalyzer://auth?token=" + token);
});
app.MapPost("/companion/revoke", (HttpContext context) =>
{
    if (Token(context) is { } token)
    {
        Revoke(token);
    }

    return Results.NoContent();
});
app.MapGet("/companion/profile", (HttpContext context) => Token(context) is null
    ? Results.Unauthorized()
    : Results.Json(new { username = account.Username, loginType = account.LoginType, registeredAt = account.RegisteredAt }));
app.MapPost("/companion/tasks/sync", (HttpContext context, SyncRequest request) =>
{
    if (Token(context) is null)
    {
        return Results.Unauthorized();
    }

    var mode = request.GameMode ?? "pvp";
    if (!completed.TryGetValue(mode, out var done))
    {
        return Results.Json(new { error = "profile_missing" }, statusCode: 404);
    }

    var known = (request.TaskIds ?? []).Distinct().Where(catalogue.ContainsKey).Select(id => catalogue[id]).ToList();
    lock (done)
    {
        done.UnionWith(known.Select(t => t.Id));
    }

    var tasks = known.Select(t => new { id = t.Id, name = t.Name.GetValueOrDefault(request.Language ?? "en") ?? t.Name["en"] });
    return Results.Json(new { gameMode = mode, tasks });
});
app.MapPost("/companion/live/ticket", (HttpContext context) =>
{
    if (Token(context) is not { } token)
    {
        return Results.Unauthorized();
    }

    var ticket = RandomHex(16);
    tickets[ticket] = token;
    return Results.Json(new { ticket });
});

// API
app.MapGet("/api/health", () => Results.Json(new { ok = true }));
app.MapGet("/api/update", (string? version) =>
    Version.TryParse(version, out var current) && Version.Parse(release.Version) <= current
        ? Results.NoContent()
        : Results.Json(UpdateJson()));
app.MapGet("/api/update/installer", () => Results.File(File.ReadAllBytes(installerPath), "application/octet-stream"));

// Live socket
app.Map("/live", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    if (context.Request.Query["ticket"].ToString() is not { Length: > 0 } ticket || !tickets.TryRemove(ticket, out var token)
        || !tokens.ContainsKey(token))
    {
        context.Response.StatusCode = 401;
        return;
    }

    var client = new LiveClient(await context.WebSockets.AcceptWebSocketAsync(), token);
    sockets[client] = 0;
    Log($"live {account.Username}: connected");
    try
    {
        var buffer = new byte[16384];
        while (client.Socket.State == WebSocketState.Open)
        {
            var length = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
                length += result.Count;
            } while (!result.EndOfMessage && length < buffer.Length);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye");
                break;
            }

            var text = Encoding.UTF8.GetString(buffer, 0, length);
            received.Enqueue(text);
            Log($"live {account.Username}: {text}");
        }
    }
    catch (WebSocketException)
    {
        // the client went away without a close frame
    }
    finally
    {
        sockets.TryRemove(client, out _);
        Log($"live {account.Username}: disconnected");
    }
});

// Admin (this machine only: the server binds 127.0.0.1)
app.MapPost("/admin/release", async (ReleaseRequest request) =>
{
    if (request.Version is null || !Version.TryParse(request.Version, out _))
    {
        return Results.BadRequest("version required");
    }

    release = new Release(request.Version, request.Mandatory, request.Changelog);
    var update = UpdateJson();
    var push = JsonSerializer.Serialize(new { type = "update", update }, web);
    foreach (var client in sockets.Keys)
    {
        await client.SendAsync(push);
    }

    return Results.Json(update);
});
app.MapPost("/admin/revoke", () =>
{
    foreach (var t in tokens.Keys.ToArray())
    {
        Revoke(t);
    }

    return Results.NoContent();
});
app.MapGet("/admin/received", () => Results.Json(received.ToArray()));

app.MapScanner(dataDir, context => Token(context) is not null);
Log($"stub server on {baseUrl}, data {dataDir}, installer {installerPath}");
app.Run();

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

// The data folder next to the project: searched upwards from the dll's folder, then from the cwd.
static string FindDataDir()
{
    foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
    {
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
        {
            foreach (var candidate in new[] { Path.Combine(dir.FullName, "data"), Path.Combine(dir.FullName, "stubs", "Server", "data") })
            {
                if (File.Exists(Path.Combine(candidate, "tasks.json")))
                {
                    return candidate;
                }
            }
        }
    }

    throw new DirectoryNotFoundException("stubs/Server/data not found");
}

static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

static void Log(string line)
{
    Console.Out.WriteLine(line);
    Console.Out.Flush();
}

string? Token(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
    && tokens.ContainsKey(header[7..].Trim()) ? header[7..].Trim() : null;

// Ends a token's session: it stops working and its open live sockets close with 4001.
void Revoke(string token)
{
    if (!tokens.TryRemove(token, out _))
    {
        return;
    }

    SaveTokens();
    foreach (var client in sockets.Keys.Where(c => c.Token == token))
    {
        _ = client.CloseAsync((WebSocketCloseStatus)4001, "unlinked");
    }
}

void SaveTokens() => File.WriteAllLines(tokensFile, tokens.Keys);

JsonObject UpdateJson() => new()
{
    ["version"] = release.Version,
    ["mandatory"] = release.Mandatory,
    ["changelog"] = release.Changelog,
    ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installerPath))).ToLowerInvariant(),
    ["url"] = baseUrl + "/api/update/installer",
};

record Account(string Username, string LoginType, string RegisteredAt, string[] Profiles);
record CatalogueTask(string Id, Dictionary<string, string> Name);
record Release(string Version, bool Mandatory, string? Changelog);
record SyncRequest(string[]? TaskIds, string? GameMode, string? Language);
record ReleaseRequest(string? Version, bool Mandatory, string? Changelog);

/// <summary>An open live socket; sends and the close are serialized because a socket allows one at a time.</summary>
sealed class LiveClient(WebSocket socket, string token)
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    public WebSocket Socket { get; } = socket;
    public string Token { get; } = token;

    public Task SendAsync(string text) =>
        Locked(() => Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None));

    public Task CloseAsync(WebSocketCloseStatus status, string reason) =>
        Locked(() => Socket.CloseOutputAsync(status, reason, CancellationToken.None));

    private async Task Locked(Func<Task> action)
    {
        await _lock.WaitAsync();
        try
        {
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await action();
            }
        }
        catch (WebSocketException)
        {
            // the socket is already gone
        }
        finally
        {
            _lock.Release();
        }
    }
}
