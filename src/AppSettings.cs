namespace TorlaVel;

/// <summary>
/// Where the app keeps its data and which servers it talks to. "live" unless TORLAVEL_ENV names
/// another environment; every other environment talks to the one server TORLAVEL_SERVER names.
/// </summary>
internal static class AppSettings
{
    public static string EnvName { get; } =
        Environment.GetEnvironmentVariable("TORLAVEL_ENV") is { Length: > 0 } env ? env.ToLowerInvariant() : "live";

    public static bool IsLive => EnvName == "live";

    public static string MutexName => IsLive ? "TorlaVel.SingleInstance" : $"TorlaVel.SingleInstance.{EnvName}";

    public static string RoamingDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVel");

    public static string LocalDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaVel");

    private static string Server =>
        (Environment.GetEnvironmentVariable("TORLAVEL_SERVER") is { Length: > 0 } server ? server : "http://127.0.0.1:5080").TrimEnd('/');

    /// <summary>The companion website: pairing, profile, task sync.</summary>
    public static string WebsiteUrl => IsLive ? "https://tarkalyzer.example" : Server;

    /// <summary>The API: health, updates, live tickets, scanner data.</summary>
    public static string ApiUrl => IsLive ? "https://gamestats.example" : Server;

    /// <summary>The maker's account site, where a session is revoked on uninstall.</summary>
    public static string AccountUrl => IsLive ? "https://albetro.example" : Server;

    /// <summary>Where the scanner's item icons are fetched from.</summary>
    public static string ItemIconUrl => IsLive ? "https://assets.tarkov.dev" : Server;

    /// <summary>The live WebSocket endpoint.</summary>
    public static string LiveSocketUrl => IsLive ? "wss://api.gamestats.example/live" : "ws" + Server.Substring(4) + "/live";
}
