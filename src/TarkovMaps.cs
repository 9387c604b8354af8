/*
 * Maps a map's bundle name, in any letter case, to a fixed ID string and a display name. The table
 * holds fourteen bundles, and each bundle has its own entry, so day and night Factory and the two
 * Ground Zero variants are separate.
 */
namespace TorlaVel;

internal static class TarkovMaps
{
    /// <summary>
    /// Keys are compared case-insensitively, so "BigMap" finds the same entry as "bigmap".
    /// </summary>
    private static readonly Dictionary<string, (string Id, string Name)> ByBundle = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bigmap"]           = ("56f40101d2720b2a4d8b45d6", "Customs"),
        ["factory4_day"]     = ("55f2d3fd4bdc2d5f408b4567", "Factory"),
        ["factory4_night"]   = ("59fc81d786f774390775787e", "Night Factory"),
        ["woods"]            = ("5704e3c2d2720bac5b8b4567", "Woods"),
        ["lighthouse"]       = ("5704e4dad2720bb55b8b4567", "Lighthouse"),
        ["shoreline"]        = ("5704e554d2720bac5b8b456e", "Shoreline"),
        ["rezervbase"]       = ("5704e5fad2720bc05b8b4567", "Reserve"),
        ["interchange"]      = ("5714dbc024597771384a510d", "Interchange"),
        ["tarkovstreets"]    = ("5714dc692459777137212e12", "Streets of Tarkov"),
        ["sandbox"]          = ("653e6760052c01c1c805532f", "Ground Zero"),
        ["sandbox_high"]     = ("65b8d6f5cdde2479cb2a3125", "Ground Zero 21+"),
        ["terminal"]         = ("65cc8f81a9aac3e77d0cfd3e", "Terminal"),
        ["labyrinth"]        = ("6733700029c367a3d40b02af", "The Labyrinth"),
        ["laboratory"]       = ("5b0fc42d86f7744a585f9105", "The Lab")
    };

    /// <summary>
    /// For example, "woods" returns true with the name "Woods".
    /// </summary>
    public static bool TryResolve(string bundleName, out string mapId, out string mapName)
    {
        if (ByBundle.TryGetValue(bundleName, out var m)) { mapId = m.Id; mapName = m.Name; return true; }
        // An unknown bundle gives false, and both outputs are set to empty strings, never left
        // null.
        mapId = mapName = string.Empty;
        return false;
    }
}
