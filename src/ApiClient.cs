using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace TorlaVel;

/// <summary>
/// Talks to the API: health and updates. Failures come back as false or null, never as throws.
/// </summary>
internal sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    public ApiClient()
    {
        _http = new HttpClient { BaseAddress = new Uri(AppSettings.ApiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TorlaVel/" + AppVersion.Current);
    }

    public async Task<bool> HealthCheckAsync()
    {
        try
        {
            using var response = await _http.GetAsync("api/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The release offered to this version, or null when the app is current or the API is unreachable.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(string language)
    {
        try
        {
            using var response = await _http.GetAsync(
                $"api/update?version={Uri.EscapeDataString(AppVersion.Current)}&language={Uri.EscapeDataString(language)}");
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            return ParseUpdate(JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync()));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting 0..1; null when the download fails or
    /// is cancelled. The caller checks the SHA-256 before running it.
    /// </summary>
    public async Task<string?> DownloadInstallerAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"TorlaVel-Setup-{update.Version}.exe");
        try
        {
            progress.Report(0);
            // Off the caller's context, so its continuation is queued after the progress reports
            // rather than run before them.
            using var response = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using (var target = File.Create(path))
            {
                await Download.CopyAsync(response, target, progress, ct).ConfigureAwait(false);
            }

            return path;
        }
        catch
        {
            try { File.Delete(path); } catch { /* a partial file can stay */ }
            return null;
        }
    }

    /// <summary>
    /// Reads an update object (the API's answer or a live push): version, sha256 and url are
    /// required; the hash is lowercased.
    /// </summary>
    public static UpdateInfo? ParseUpdate(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object
            || Text(json, "version") is not { Length: > 0 } version
            || Text(json, "sha256") is not { Length: > 0 } sha256
            || Text(json, "url") is not { Length: > 0 } url)
        {
            return null;
        }

        var mandatory = json.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;
        return new UpdateInfo(version, mandatory, Text(json, "changelog"), sha256.ToLowerInvariant(), url);
    }

    private static string? Text(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public void Dispose() => _http.Dispose();
}
