/*
 * Holds the user's settings and session token, read from and written to config.json in the roaming
 * data directory as JSON.
 */
namespace TorlaVel;

using System.Text.Json;

internal sealed class UserConfig
{
    public string? Token { get; set; }

    public string Language { get; set; } = "en";

    public bool AutoSyncTasks { get; set; } = true;

    public bool AutoDeleteScreenshots { get; set; } = false;

    public bool AutoMapTracking { get; set; } = true;

    public bool SoundMatchFound { get; set; } = true;

    public bool SoundRaidStarting { get; set; } = true;

    public int SoundVolume { get; set; } = 100;

    public string ScanMode { get; set; } = "fast";

    public string OverlayType { get; set; } = "minimal";

    public string ScanKeybind { get; set; } = "MouseMiddle";

    public string? GameFolder { get; set; }

    public bool ItemScannerEnabled { get; set; } = false;

    public bool OverlayAlwaysOnTop { get; set; } = false;

    /// <summary>
    /// Pairing depends only on the token, and a whitespace-only token counts as unpaired; as a
    /// public read-only property it is written to the file but ignored on load.
    /// </summary>
    public bool IsPaired => !string.IsNullOrWhiteSpace(this.Token);

    private static readonly string ConfigDir = AppSettings.RoamingDataDir;
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");

    public static UserConfig Load()
    {
        // A missing file, unreadable or malformed JSON, or a literal null all yield a fresh
        // instance with the defaults above.
        if (!File.Exists(ConfigPath))
        {
            return new UserConfig();
        }

        try
        {
            var raw = File.ReadAllText(ConfigPath);
            // Case-insensitive matching accepts keys in any casing, including the PascalCase names
            // Save writes.
            return JsonSerializer.Deserialize<UserConfig>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new UserConfig();
        }
        catch
        {
            return new UserConfig();
        }
    }

    public void Save()
    {
        // Creates the directory first so the first save succeeds; write errors are not caught
        // here, unlike in Load.
        Directory.CreateDirectory(ConfigDir);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }

    public void Clear()
    {
        // Forgets the session and persists at once, keeping every other setting.
        this.Token = null;
        this.Save();
    }
}
