/*
 * Tests the companion client, the update API client, the live connection and the uninstall and
 * update forms against the shared server. Most tests pair first, as PairAsync does: a nonce, an
 * authorize redirect that is not followed, and the token read from its URI by the launch-argument
 * reader. Admin endpoints publish releases and list received live messages, and these set up what
 * the client then sees. The forms are never shown. Their private async handlers are invoked
 * through reflection after the synchronization context is cleared, and outside effects are awaited
 * by polling a log or by racing a ten-second delay.
 */
using System.Net;
using System.Reflection;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVel.Tests;

/// <summary>CompanionClient, ApiClient and LiveConnection against the stub server.</summary>
[Collection("stub")]
public sealed class ServiceTests(StubServerFixture server)
{
    // Two tasks of stubs/Server/data/tasks.json.
    private const string Debut = "54a8599d1dc6b086735a6932";
    /// <summary>
    /// Debut and Shortage name two known tasks; the 'f' id below is unknown.
    /// </summary>
    private const string Shortage = "e6a08baee63769c77b7adcc7";

    /// <summary>
    /// Redirects are not followed, so the Location of the authorize reply, which carries the token,
    /// stays readable.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    [Fact]
    public async Task Pairing_nonce_authorize_token_profile()
    {
        using var client = new CompanionClient(server.Url);
        Assert.True(await client.PingAsync());
        var nonce = await client.GetAuthorizeNonceAsync();
        Assert.False(string.IsNullOrEmpty(nonce));

        using var response = await Http.GetAsync($"{server.Url}/companion/authorize?nonce={nonce}&device_name=test");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The redirect's Location is a launch URI, so the launch-argument reader gets the token
        // from it.
        var token = Program.ExtractTokenFromArgs([response.Headers.Location!.OriginalString]);
        Assert.Equal("LocalPlayer", (await client.GetProfileAsync(token))?.Username);

        // An unknown token has no profile.
        Assert.Null(await client.GetProfileAsync("unknown"));
    }

    [Fact]
    public async Task SyncTasks_returns_known_tasks_or_the_failure_kind()
    {
        var token = await PairAsync();
        using var client = new CompanionClient(server.Url);

        // The unknown id is dropped, so only Debut comes back, named in the requested language.
        var synced = await client.SyncTasksAsync(token, [Debut, "ffffffffffffffffffffffff"], "pve", "ru", default);
        Assert.Equal(TaskSyncStatus.Success, synced.Status);
        Assert.Equal("pve", synced.GameMode);
        Assert.Equal(new SyncedTask(Debut, "Дебют"), Assert.Single(synced.Tasks));

        var noMode = await client.SyncTasksAsync(token, [Shortage], null, "en", default);
        // With no game mode given, the result falls back to pvp.
        Assert.Equal(("pvp", "Shortage"), (noMode.GameMode, noMode.Tasks.Single().Name));
        // An unknown mode reports a missing profile, and an unknown token reports Unauthorized.
        Assert.Equal(TaskSyncStatus.ProfileMissing, (await client.SyncTasksAsync(token, [Debut], "seasonal", "en", default)).Status);
        Assert.Equal(TaskSyncStatus.Unauthorized, (await client.SyncTasksAsync("unknown", [Debut], "pvp", "en", default)).Status);
    }

    [Fact]
    public async Task Tickets_are_issued_until_the_token_is_revoked()
    {
        var token = await PairAsync();
        using var client = new CompanionClient(server.Url);
        var ticket = await client.GetLiveTicketAsync(token, "en", default);
        Assert.Equal(LiveTicketStatus.Issued, ticket.Status);
        Assert.NotNull(ticket.Ticket);

        // After revoking, the token is refused everywhere: no live ticket and no profile.
        await client.RevokeAsync(token);
        Assert.Equal(new LiveTicketResult(LiveTicketStatus.Unauthorized, null), await client.GetLiveTicketAsync(token, "en", default));
        Assert.Null(await client.GetProfileAsync(token));
    }

    [Fact]
    public async Task Server_down_gives_failures_and_only_cancellation_throws()
    {
        // Binding to port 0 and stopping at once leaves a loopback port where nothing listens, so
        // every request fails to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var client = new CompanionClient($"http://127.0.0.1:{port}");
        // Each call turns the connection failure into its own failure value instead of throwing,
        // and RevokeAsync simply completes.
        Assert.False(await client.PingAsync());
        Assert.Null(await client.GetAuthorizeNonceAsync());
        Assert.Null(await client.GetProfileAsync("t"));
        await client.RevokeAsync("t");
        Assert.Same(TaskSyncResult.Failed, await client.SyncTasksAsync("t", [Debut], "pvp", "en", default));
        Assert.Equal(LiveTicketStatus.Failed, (await client.GetLiveTicketAsync("t", "en", default)).Status);

        using var api = new ApiClient();
        var gone = new UpdateInfo("9.0.0", false, null, "00", $"http://127.0.0.1:{port}/installer");
        // An installer URL on the closed port makes the download return null.
        Assert.Null(await api.DownloadInstallerAsync(gone, new Recorder(), default));

        // A token that is cancelled before the call is the only case here that throws.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetLiveTicketAsync("t", "en", cancelled.Token));
    }

    [Fact]
    public async Task Update_published_is_found_and_downloaded_with_its_hash()
    {
        using var api = new ApiClient();
        Assert.True(await api.HealthCheckAsync());

        // Publishing the current version gives no update. A newer mandatory release then returns
        // its version, flag and changelog.
        await PublishAsync(AppVersion.Current, false);
        Assert.Null(await api.CheckForUpdateAsync("en"));

        await PublishAsync("9.2.0", true);
        var update = await api.CheckForUpdateAsync("en");
        Assert.Equal(("9.2.0", true, "- fixes"), (update?.Version, update?.Mandatory, update?.Changelog));

        var progress = new Recorder();
        var path = await api.DownloadInstallerAsync(update!, progress, default);
        Assert.NotNull(path);
        using (var sha = SHA256.Create())
        {
            // The file's SHA-256, as lowercase hex without dashes, must equal the hash the update
            // carries.
            Assert.Equal(update!.Sha256, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path!))).Replace("-", "").ToLowerInvariant());
        }

        // Every progress report stays within 0..1.
        Assert.All(progress.Values, v => Assert.InRange(v, 0, 1));
        File.Delete(path!);
    }

    [Fact]
    public void ParseUpdate_requires_version_hash_and_url()
    {
        // The hash is lowercased (AB12 to ab12), mandatory defaults to false and the changelog to
        // null. A missing sha256, or a JSON null, gives null.
        var parsed = ApiClient.ParseUpdate(Json("""{"version":"2.0.0","sha256":"AB12","url":"http://x/i"}"""));
        Assert.Equal(new UpdateInfo("2.0.0", false, null, "ab12", "http://x/i"), parsed);
        Assert.Null(ApiClient.ParseUpdate(Json("""{"version":"2.0.0","url":"http://x/i"}""")));
        Assert.Null(ApiClient.ParseUpdate(Json("null")));
    }

    [Fact]
    public async Task Live_connects_sends_map_then_position_gets_updates_and_unlinks_on_revoke()
    {
        var token = await PairAsync();
        using var live = new LiveConnection(() => token, () => "en");
        var connected = Signal();
        // The completion sources run continuations asynchronously, so test code does not resume on
        // the connection's own thread.
        var update = new TaskCompletionSource<UpdateInfo?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var unlinked = Signal();
        live.Connected += () => connected.TrySetResult(true);
        live.UpdateReceived += u => update.TrySetResult(u);
        live.Unlinked += () => unlinked.TrySetResult(true);
        var disconnected = false;
        live.Disconnected += () => disconnected = true;
        live.Start();
        await Within(connected.Task);

        // A new map id marks where this test's messages begin in the server's shared record.
        var map = "map-" + Guid.NewGuid().ToString("N");
        live.SetMap(map, "Customs");
        Assert.True(await live.SendPositionAsync(1.5f, 2f, 3f, 90f));
        // The server must have logged a message naming this map and then a position message.
        var types = (await ReceivedAsync(map)).Select(m => m.GetProperty("type").GetString()).ToList();
        Assert.Contains("position", types);

        // A release published while connected reaches the client over the live connection.
        await PublishAsync("9.3.0", false);
        Assert.Equal("9.3.0", (await Within(update.Task))?.Version);

        using (var client = new CompanionClient(server.Url))
        {
            await client.RevokeAsync(token);
        }

        // The 4001 close itself unlinks: no Disconnected, no reconnect first.
        await Within(unlinked.Task);
        // Disconnected was never raised, and the connection reports itself closed.
        Assert.False(disconnected);
        Assert.False(live.IsConnected);
    }

    [Fact]
    public async Task Live_with_an_unknown_token_reports_unlinked()
    {
        // A token the server never issued is refused at connect and reported as Unlinked.
        using var live = new LiveConnection(() => "unknown", () => "en");
        var unlinked = Signal();
        live.Unlinked += () => unlinked.TrySetResult(true);
        live.Start();
        await Within(unlinked.Task);
    }

    [Fact]
    public async Task Uninstall_starts_the_helper_with_pid_and_data_folders_then_revokes_the_token()
    {
        var token = await PairAsync();
        // The helper writes uninstall.log beside its own executable. The file is deleted first so
        // that only this run's line counts.
        var log = Path.Combine(Path.GetDirectoryName(UninstallForm.UninstallerPath)!, "uninstall.log");
        File.Delete(log);
        var form = new UninstallForm(token);
        // Ticking the form's only checkbox asks for data removal, which adds /remove-data and both
        // data folders to the helper's arguments.
        form.Controls.OfType<Albetro.Shared.TarkCheckBox>().Single().Checked = true;
        // What the Uninstall button runs; the form is never shown, so no message loop is needed.
        SynchronizationContext.SetSynchronizationContext(null);
        await (Task)typeof(UninstallForm).GetMethod("StartAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        Assert.True(form.UninstallStarted);

        using var client = new CompanionClient(server.Url);
        // Starting the uninstall revokes the token, so its profile is gone.
        Assert.Null(await client.GetProfileAsync(token));
        var expected = $"/uninstall-now /pid={System.Diagnostics.Process.GetCurrentProcess().Id} /remove-data /roaming={AppSettings.RoamingDataDir} /local={AppSettings.LocalDataDir}";
        // The helper runs as its own process, so the log is polled up to 100 times, 100 ms apart,
        // until the expected argument line appears.
        for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(expected)); i++) await Task.Delay(100);
        Assert.Contains(expected, File.ReadAllText(log));
    }

    [Fact]
    public async Task UpdateForm_install_refuses_a_mismatched_installer_and_starts_a_matching_one()
    {
        await PublishAsync("9.4.0", false);
        using var api = new ApiClient();
        var update = (await api.CheckForUpdateAsync("en"))!;
        var log = Path.Combine(Path.GetTempPath(), "installer.log");
        File.Delete(log);
        // What the Install button runs. The form is never shown, so the WinForms context that
        // creating it installs is dropped: there is no message loop to run its posts.
        var install = typeof(UpdateForm).GetMethod("InstallAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // A hash other than the installer's makes the form refuse to start it. It shows the
        // launch-failed text and records a snoozed decline.
        using var mismatched = new UpdateForm(update with { Sha256 = new string('0', 64) });
        SynchronizationContext.SetSynchronizationContext(null);
        await (Task)install.Invoke(mismatched, null);
        Assert.Contains(mismatched.Controls.OfType<Label>(), l => l.Text == Localization.T("update.launch_failed"));
        Assert.Equal(UpdateOutcome.DeclinedSnooze, mismatched.Outcome);

        using var matching = new UpdateForm(update);
        SynchronizationContext.SetSynchronizationContext(null);
        await (Task)install.Invoke(matching, null);
        Assert.Equal(UpdateOutcome.InstallerStarted, matching.Outcome);
        // The started installer's log in the temp folder is polled for the update switch together
        // with this process id.
        var expected = $"/update /pid={System.Diagnostics.Process.GetCurrentProcess().Id}";
        for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(expected)); i++) await Task.Delay(100);
        Assert.Contains(expected, File.ReadAllText(log));
    }

    /// <summary>
    /// Pairs through the nonce endpoint and a direct authorize request whose redirect is kept, then
    /// returns the token read from it.
    /// </summary>
    private async Task<string> PairAsync()
    {
        using var client = new CompanionClient(server.Url);
        var nonce = await client.GetAuthorizeNonceAsync();
        using var response = await Http.GetAsync($"{server.Url}/companion/authorize?nonce={nonce}&device_name=test");
        return Program.ExtractTokenFromArgs([response.Headers.Location!.OriginalString])!;
    }

    /// <summary>
    /// Publishes a release with a fixed changelog. Later update checks and live connections report
    /// it.
    /// </summary>
    private async Task PublishAsync(string version, bool mandatory)
    {
        var body = JsonSerializer.Serialize(new { version, mandatory, changelog = "- fixes" });
        using var response = await Http.PostAsync(server.Url + "/admin/release", new StringContent(body, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The live messages the server logged from the one naming this map on, polled until a position follows.</summary>
    private async Task<JsonElement[]> ReceivedAsync(string map)
    {
        // Tries up to 51 times, 100 ms apart. It returns the tail as soon as it holds a position,
        // or whatever it holds after the last try.
        for (var i = 0; ; i++)
        {
            var all = Json(await Http.GetStringAsync(server.Url + "/admin/received")).EnumerateArray()
                .Select(m => Json(m.GetString()!)).ToList();
            // Messages before the first one naming this map are skipped, so earlier tests'
            // messages do not count.
            var tail = all.SkipWhile(m => !(m.TryGetProperty("map", out var id) && id.GetString() == map)).ToArray();
            if (tail.Any(m => m.GetProperty("type").GetString() == "position") || i == 50)
            {
                return tail;
            }

            await Task.Delay(100);
        }
    }

    private static async Task<T> Within<T>(Task<T> task)
    {
        // The test fails if the task has not finished within ten seconds. The second await then
        // returns the result or rethrows the task's exception.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))));
        return await task;
    }

    private static JsonElement Json(string text) => JsonSerializer.Deserialize<JsonElement>(text);

    private static TaskCompletionSource<bool> Signal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Keeps every reported value in order so that all of them can be range-checked.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
