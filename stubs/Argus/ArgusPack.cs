// Stand-in for the maker's Argus recognition engine (closed, Windows-only). It keeps Argus's
// surface as TorlaVel calls it and recognises items the plain way: a pack (IV + AES-256-CBC of
// UTF-8 JSON, as the stub server serves it) lists each item with a colour, and an item is found
// where the pixels under the cursor have that colour.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Argus;

/// <summary>An item the pack knows.</summary>
public sealed record ItemInfo(string Id, string Name);

/// <summary>
/// How the embedding guess runs. The stand-in honours <paramref name="Enabled"/> (no guesses when
/// false); the sizes are the real engine's (0: its defaults) and are ignored here.
/// </summary>
public sealed record EmbeddingOptions(bool Enabled, int Dimensions, int CacheSize);

/// <summary>A loaded pack: its items and what the scanner needs to find them.</summary>
public sealed class ArgusPack : IDisposable
{
    private readonly List<(ItemInfo Item, int R, int G, int B)> _colours;
    private readonly EmbeddingOptions _options;

    private ArgusPack(List<(ItemInfo, int, int, int)> colours, EmbeddingOptions options)
    {
        _colours = colours;
        _options = options;
        Items = colours.Select(c => c.Item1).ToList();
    }

    public IReadOnlyList<ItemInfo> Items { get; }

    /// <summary>
    /// Reads and decrypts the pack. A wrong key or damaged file throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static ArgusPack Load(string path, byte[] key, EmbeddingOptions options)
    {
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.IV = bytes.Take(16).ToArray();
            using ICryptoTransform decryptor = aes.CreateDecryptor();
            byte[] json = decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16);
            var items = JsonSerializer.Deserialize<PackJson>(json)?.Items ?? throw new InvalidDataException("Empty pack.");
            return new ArgusPack(items.Select(i => (new ItemInfo(i.Id, i.Name),
                Convert.ToInt32(i.Color.Substring(1, 2), 16), Convert.ToInt32(i.Color.Substring(3, 2), 16),
                Convert.ToInt32(i.Color.Substring(5, 2), 16))).ToList(), options);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException or FormatException)
        {
            throw new InvalidDataException("The pack cannot be read with this key.", ex);
        }
    }

    /// <summary>
    /// A scanner over this pack. The two trailing arguments are the real engine's optional model
    /// overrides; the stand-in has none and ignores them.
    /// </summary>
    public EvidenceScanner CreateScanner(Ocr.ITooltipReader? tooltipReader, object? tooltipModel, object? gridModel)
        => new(_colours, _options.Enabled);

    public void Dispose() { }

    private sealed class PackJson
    {
        [JsonPropertyName("items")] public List<ItemJson>? Items { get; set; }
    }

    private sealed class ItemJson
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("color")] public string Color { get; set; } = "#000000";
    }
}
