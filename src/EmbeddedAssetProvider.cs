/*
 * Indexes every manifest resource in this assembly under a normalized, case-insensitive path, so
 * callers can ask for "Resources/x.png" or "Resources\x.png" alike. Open is the single lookup that
 * the text, icon and image readers build on. ExtractFolders copies whole resource prefixes to a
 * temp folder named after the app version.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TorlaVel;

internal static class EmbeddedAssetProvider
{
    private static readonly Assembly Assembly = typeof(EmbeddedAssetProvider).Assembly;
    /// <summary>
    /// The version in the path stops one build's extracted files from being reused by another.
    /// </summary>
    private static readonly string CacheRoot = Path.Combine(
        Path.GetTempPath(), "TorlaVel", AppVersion.Current);
    /// <summary>
    /// Keys that collide after normalization and case-folding make ToDictionary throw, which fails
    /// the first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Resources =
        Assembly.GetManifestResourceNames().ToDictionary(Normalize, static name => name,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null rather than throwing for an unknown path. The caller owns and must dispose the
    /// stream.
    /// </summary>
    public static Stream? Open(string virtualPath) =>
        Resources.TryGetValue(Normalize(virtualPath), out var name) ? Assembly.GetManifestResourceStream(name) : null;

    public static string ReadAllText(string virtualPath)
    {
        using var stream = Open(virtualPath)
            ?? throw new FileNotFoundException($"Embedded asset '{virtualPath}' was not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static Icon? LoadIcon(string virtualPath)
    {
        using var stream = Open(virtualPath);
        return stream is null ? null : new Icon(stream);
    }

    public static Image? LoadImage(string virtualPath)
    {
        using var stream = Open(virtualPath);
        if (stream is null)
        {
            return null;
        }

        // Keep a stable in-memory copy so the image survives stream disposal.
        using var source = Image.FromStream(stream);
        return new Bitmap(source);
    }

    /// <summary>
    /// Appending "/" keeps folder "Fonts" from matching "FontsExtra/a.ttf". Existing files are
    /// overwritten, and CacheRoot is returned even when nothing matched.
    /// </summary>
    public static string ExtractFolders(params string[] folders)
    {
        var roots = folders.Select(folder => folder.TrimEnd('/') + "/").ToArray();
        foreach (var path in Resources.Keys.Where(path =>
            roots.Any(root => path.StartsWith(root, StringComparison.OrdinalIgnoreCase))))
        {
            var target = Path.Combine(CacheRoot, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var source = Open(path)!;
            using var output = File.Create(target);
            source.CopyTo(output);
        }

        return CacheRoot;
    }

    /// <summary>
    /// For example, "\Resources\favicon.ico" becomes "Resources/favicon.ico".
    /// </summary>
    private static string Normalize(string virtualPath) =>
        virtualPath.Replace('\\', '/').TrimStart('/');
}
