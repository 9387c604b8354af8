using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace TorlaVel.Scanner;

/// <summary>A trader's buy-back price for an item, in roubles.</summary>
internal sealed record TraderOffer(string Name, long Price);

/// <summary>An item's prices in roubles: the flea market's (null when it cannot be sold there) and the traders'.</summary>
internal sealed record ItemPrice(long? Flea, IReadOnlyList<TraderOffer> Traders);

/// <summary>One game type's prices as loaded at <see cref="LoadedAt"/>.</summary>
internal sealed class PriceSnapshot
{
    private readonly IReadOnlyDictionary<string, ItemPrice> _items;

    public PriceSnapshot(DateTime loadedAt, IReadOnlyDictionary<string, ItemPrice> items)
    {
        LoadedAt = loadedAt;
        _items = items;
    }

    public DateTime LoadedAt { get; }

    public ItemPrice? Find(string itemId) => _items.TryGetValue(itemId, out ItemPrice? price) ? price : null;
}

/// <summary>
/// Item prices per game type ("regular" or "pve": PvE has its own market), from the API's
/// /api/scanner/prices. Each type is loaded once and refreshed when older than
/// <see cref="StaleAfter"/>.
/// </summary>
internal sealed class PriceService : IDisposable
{
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ConcurrentDictionary<string, PriceSnapshot> _snapshots = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _refreshing = new(StringComparer.Ordinal);

    /// <summary>The price list a game mode trades on: PvE its own, every other mode (PvP, unknown, none) the regular one.</summary>
    public static string GameTypeFor(string? gameMode)
        => string.Equals(gameMode, "pve", StringComparison.OrdinalIgnoreCase) ? "pve" : "regular";

    /// <summary>Loads the game type's prices unless they are loaded already.</summary>
    public async Task EnsureAsync(string gameType, IProgress<double>? progress, CancellationToken ct)
    {
        if (_snapshots.ContainsKey(gameType)) return;
        _snapshots[gameType] = await LoadAsync(gameType, progress, ct);
    }

    public PriceSnapshot? Current(string gameType) => _snapshots.TryGetValue(gameType, out PriceSnapshot? s) ? s : null;

    /// <summary>
    /// Starts a reload when the game type's prices are stale or missing, one at a time per type;
    /// a failed reload keeps the old prices.
    /// </summary>
    public void RefreshInBackground(string gameType)
    {
        if (Current(gameType) is { } current && DateTime.UtcNow - current.LoadedAt < StaleAfter) return;
        if (!_refreshing.TryAdd(gameType, true)) return;
        _ = Task.Run(async () =>
        {
            try { _snapshots[gameType] = await LoadAsync(gameType, null, CancellationToken.None); }
            catch (ScannerDataUnavailableException) { }
            finally { _refreshing.TryRemove(gameType, out _); }
        });
    }

    private async Task<PriceSnapshot> LoadAsync(string gameType, IProgress<double>? progress, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                $"{AppSettings.ApiUrl}/api/scanner/prices?gameType={Uri.EscapeDataString(gameType)}",
                HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var body = new MemoryStream();
            await Download.CopyAsync(response, body, progress, ct);
            body.Position = 0;
            PriceList list = JsonSerializer.Deserialize<PriceList>(body, Json) ?? new PriceList();
            return new PriceSnapshot(DateTime.UtcNow, list.Items.ToDictionary(
                i => i.Id, i => new ItemPrice(i.Flea, i.Traders), StringComparer.Ordinal));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException or JsonException or ArgumentException)
        {
            throw new ScannerDataUnavailableException($"The {gameType} prices could not be loaded.", ex);
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed class PriceList
    {
        public List<PriceEntry> Items { get; set; } = new();
    }

    private sealed class PriceEntry
    {
        public string Id { get; set; } = "";
        public long? Flea { get; set; }
        public List<TraderOffer> Traders { get; set; } = new();
    }
}
