using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TorlaVel;

/// <summary>
/// Talks to the companion website: pairing, profile, revoke, task sync and live tickets. Every call
/// answers false, null or a failed result when the site cannot be reached; only a cancelled caller
/// token throws (OperationCanceledException).
/// </summary>
internal sealed class CompanionClient : IDisposable
{
    private readonly HttpClient _http;

    public CompanionClient(string baseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TorlaVel/" + AppVersion.Current);
    }

    public async Task<bool> PingAsync()
    {
        try
        {
            return (await SendAsync(HttpMethod.Get, "companion/ping", null, null, default)).Status == HttpStatusCode.OK;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A single-use nonce for the authorize page, or null when the site does not give one.</summary>
    public async Task<string?> GetAuthorizeNonceAsync()
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Post, "companion/nonce", null, null, default);
            return status == HttpStatusCode.OK ? Text(json, "nonce") : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The signed-in account, or null for an unknown token or an unreachable site.</summary>
    public async Task<CompanionProfile?> GetProfileAsync(string? token)
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Get, "companion/profile", token, null, default);
            return status == HttpStatusCode.OK && Text(json, "username") is { } username
                ? new CompanionProfile(username, Text(json, "loginType") ?? "", Text(json, "registeredAt") ?? "")
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ends the token's session on the site; a failure is ignored.</summary>
    public async Task RevokeAsync(string? token, CancellationToken ct = default)
    {
        try
        {
            await SendAsync(HttpMethod.Post, "companion/revoke", token, null, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>Marks the tasks completed in that game mode and returns those the site knows.</summary>
    public async Task<TaskSyncResult> SyncTasksAsync(string? token, string[] ids, string? gameMode, string language, CancellationToken ct)
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Post, "companion/tasks/sync", token, new { taskIds = ids, gameMode, language }, ct);
            switch (status)
            {
                case HttpStatusCode.OK when json.ValueKind == JsonValueKind.Object && json.TryGetProperty("tasks", out var list) && list.ValueKind == JsonValueKind.Array:
                    var tasks = list.EnumerateArray()
                        .Where(t => Text(t, "id") is not null)
                        .Select(t => new SyncedTask(Text(t, "id")!, Text(t, "name") ?? Text(t, "id")!))
                        .ToArray();
                    return new TaskSyncResult(TaskSyncStatus.Success, Text(json, "gameMode") ?? gameMode, tasks);
                case HttpStatusCode.NotFound when Text(json, "error") == "profile_missing":
                    return new TaskSyncResult(TaskSyncStatus.ProfileMissing, gameMode, Array.Empty<SyncedTask>());
                case HttpStatusCode.Unauthorized:
                    return new TaskSyncResult(TaskSyncStatus.Unauthorized, gameMode, Array.Empty<SyncedTask>());
                default:
                    return TaskSyncResult.Failed;
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return TaskSyncResult.Failed;
        }
    }

    /// <summary>A single-use ticket that opens the live socket.</summary>
    public async Task<LiveTicketResult> GetLiveTicketAsync(string token, string language, CancellationToken ct)
    {
        try
        {
            var (status, json) = await SendAsync(HttpMethod.Post, "companion/live/ticket", token, new { language }, ct);
            return status switch
            {
                HttpStatusCode.OK when Text(json, "ticket") is { } ticket => new LiveTicketResult(LiveTicketStatus.Issued, ticket),
                HttpStatusCode.Unauthorized => new LiveTicketResult(LiveTicketStatus.Unauthorized, null),
                _ => new LiveTicketResult(LiveTicketStatus.Failed, null)
            };
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new LiveTicketResult(LiveTicketStatus.Failed, null);
        }
    }

    /// <summary>Sends one request; the body is parsed as JSON when it is an object, else left undefined.</summary>
    private async Task<(HttpStatusCode Status, JsonElement Json)> SendAsync(HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        using var response = await _http.SendAsync(request, ct);
        var text = (await response.Content.ReadAsStringAsync()).Trim();
        return (response.StatusCode, text.StartsWith("{") ? JsonSerializer.Deserialize<JsonElement>(text) : default);
    }

    private static string? Text(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public void Dispose() => _http.Dispose();
}
