/*
 * Loads "app" and "web" string catalogs for English and Russian from embedded JSON when the class
 * is first used. Nested JSON objects are flattened into dotted keys. T resolves UI strings by
 * trying the current language, then English, then the key itself. GetWebTranslations produces a
 * full merged map instead. A missing or malformed catalog throws during type initialization, so
 * every later call fails.
 */
using System.Text.Json;

namespace TorlaVel;

internal static class Localization
{
    public static string CurrentLanguage { get; set; } = "en";

    /// <summary>
    /// If "ru" lacks "login.title", the English value is used, and if that is missing too, the
    /// literal "login.title" is returned. Placeholders are filled only when args are passed, so
    /// braces in text called without args stay as written.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var translated = Find(AppTranslations, CurrentLanguage, key)
            ?? Find(AppTranslations, DefaultLanguage, key)
            ?? key;
        return args.Length == 0 ? translated : string.Format(translated, args);
    }

    /// <summary>
    /// Builds a new dictionary on each call: English entries go in first, and the current language
    /// overwrites them key by key. Keys missing from the current language therefore keep their
    /// English text.
    /// </summary>
    public static Dictionary<string, string> GetWebTranslations()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (WebTranslations.TryGetValue(DefaultLanguage, out var defaults))
        {
            foreach (var (key, value) in defaults)
            {
                result[key] = value;
            }
        }

        if (WebTranslations.TryGetValue(CurrentLanguage, out var overrides))
        {
            foreach (var (key, value) in overrides)
            {
                result[key] = value;
            }
        }

        return result;
    }

    private const string DefaultLanguage = "en";
    /// <summary>
    /// These fields are initialized in textual order during type initialization. DefaultLanguage is
    /// a const, so it is already set.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> AppTranslations = LoadCatalogs("app");
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> WebTranslations = LoadCatalogs("web");

    /// <summary>
    /// Language codes match case-insensitively ("RU" finds "ru"). Any other language only ever gets
    /// the English fallback.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadCatalogs(string surface) =>
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            [DefaultLanguage] = LoadCatalog($"Localization/{DefaultLanguage}/{surface}.json"),
            ["ru"] = LoadCatalog($"Localization/ru/{surface}.json")
        };

    private static IReadOnlyDictionary<string, string> LoadCatalog(string virtualPath)
    {
        using var document = JsonDocument.Parse(EmbeddedAssetProvider.ReadAllText(virtualPath));
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Flatten(document.RootElement, null, result);
        return result;
    }

    /// <summary>
    /// {"login":{"title":"…"}} yields key "login.title". The element must be an object, and any
    /// number, array, bool or null leaf throws. A repeated key keeps the last value seen.
    /// </summary>
    private static void Flatten(JsonElement element, string? prefix, Dictionary<string, string> result)
    {
        foreach (var property in element.EnumerateObject())
        {
            var key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                Flatten(property.Value, key, result);
            }
            else if (property.Value.ValueKind == JsonValueKind.String)
            {
                result[key] = property.Value.GetString()!;
            }
            else
            {
                throw new InvalidOperationException($"Translation '{key}' must be a string.");
            }
        }
    }

    private static string? Find(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> catalogs,
        string language,
        string key) =>
        catalogs.TryGetValue(language, out var catalog) && catalog.TryGetValue(key, out var value)
            ? value
            : null;
}
