using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVel.Scanner;

/// <summary>
/// Gets the Argus pack the API currently offers: the copy on disk when its SHA-256 matches the
/// offer, else a fresh download that must match before it replaces it; and the pack's key, which
/// is never stored.
/// </summary>
internal sealed class ArgusPackManager : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Func<string?> _token;

    public ArgusPackManager(Func<string?> token)
    {
        _token = token;
    }

    public static string Folder => Path.Combine(AppSettings.LocalDataDir, "Argus");

    private static string PackPath => Path.Combine(Folder, "items.pack");

    /// <summary>
    /// The pack and its key. Signed out, the API unreachable or refusing, or a download that does
    /// not match the offer: <see cref="ScannerDataUnavailableException"/>.
    /// </summary>
    public async Task<PackSource> EnsureAsync(IProgress<double> progress, CancellationToken ct)
    {
        string? bearer = _token();
        if (string.IsNullOrWhiteSpace(bearer)) throw new ScannerDataUnavailableException("Not signed in.");
        try
        {
            PackOffer offer = await GetJsonAsync<PackOffer>("/api/scanner/pack", bearer!, ct);
            if (!File.Exists(PackPath) || !string.Equals(Sha256Of(PackPath), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                await DownloadAsync(offer, bearer!, progress, ct);
            else
                progress.Report(1.0);
            KeyReply reply = await GetJsonAsync<KeyReply>("/api/scanner/pack/key", bearer!, ct);
            return new PackSource(PackPath, Convert.FromBase64String(reply.Key));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException or JsonException or FormatException)
        {
            throw new ScannerDataUnavailableException("The scanner pack is not available.", ex);
        }
    }

    private async Task DownloadAsync(PackOffer offer, string bearer, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        string temp = PackPath + ".download";
        try
        {
            using (HttpResponseMessage response = await SendAsync("/api/scanner/pack/file", bearer, ct))
            using (FileStream file = File.Create(temp))
                await Download.CopyAsync(response, file, progress, ct, offer.Size);
            if (!string.Equals(Sha256Of(temp), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ScannerDataUnavailableException("The downloaded pack does not match its SHA-256.");
            File.Delete(PackPath);
            File.Move(temp, PackPath);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    private async Task<T> GetJsonAsync<T>(string path, string bearer, CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsync(path, bearer, ct);
        string body = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new JsonException($"Empty reply from {path}.");
    }

    /// <summary>A successful response with the body still to read; anything else (401 included) throws.</summary>
    private async Task<HttpResponseMessage> SendAsync(string path, string bearer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, AppSettings.ApiUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new HttpRequestException($"{path} answered {(int)response.StatusCode}.");
    }

    private static string Sha256Of(string path)
    {
        using FileStream file = File.OpenRead(path);
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(file));
    }

    public void Dispose() => _http.Dispose();

    private sealed record KeyReply(string Key);
}
