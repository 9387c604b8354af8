using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace TorlaVel;

/// <summary>Watches the Tarkov screenshots folder for new files and parses the position out of the filename.</summary>
internal sealed class ScreenshotWatcher : IDisposable
{
    private FileSystemWatcher? _fsw;
    private bool _disposed;

    public event Action<DetectedPosition>? PositionDetected;

    public string? WatchedFolder { get; private set; }
    public bool IsWatching { get; private set; }

    // Single regex that does the whole job:
    //   "YYYY-MM-DD[HH-MM]_X,Y,Z_RX,RY,RZ,RW"
    //   - timestamp "YYYY-MM-DD[HH-MM]" is matched but not captured
    //   - X, Y, Z is captured
    //   - RX, RY, RZ, RW is captured (rotation quaternion, drives the heading)
    private static readonly Regex PositionRegex = new(
        @"^\d{4}-\d{2}-\d{2}\[\d{2}-\d{2}\]" // TIMESTAMP matched but not captured
        + @"_(?<x>-?[\d.]+),\s*(?<y>-?[\d.]+),\s*(?<z>-?[\d.]+)" // X, Y, Z. Tarkov uses ", " as separators.
        + @"_(?<rx>-?[\d.]+),\s*(?<ry>-?[\d.]+),\s*(?<rz>-?[\d.]+),\s*(?<rw>-?[\d.]+)", // RX, RY, RZ, RW. Tarkov uses ", " as separators.
        RegexOptions.Compiled);

    /// <summary>Default Tarkov screenshots folder on Windows.</summary>
    public static string GetDefaultScreenshotsFolder()
    {
        var myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(myDocs, "Escape From Tarkov", "Screenshots");
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Start(string folder)
    {
        Stop();
        try
        {
            // Creating the folder first lets watching start before the game has ever saved a
            // screenshot; any failure leaves the watcher stopped with no folder.
            Directory.CreateDirectory(folder);  // ensure it exists (tracker hasn't been launched yet)
            WatchedFolder = folder;
            _fsw = new FileSystemWatcher(folder, "*.png")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
                IncludeSubdirectories = false,
                InternalBufferSize = 64 * 1024,
            };
            _fsw.Created += OnFileCreated;
            // Renames are handled too, so a file saved under a temporary name and then renamed to
            // its final name is still picked up.
            _fsw.Renamed += OnFileCreated;
            _fsw.Error += OnWatcherError;
            _fsw.EnableRaisingEvents = true;
            IsWatching = true;
        }
        catch
        {
            IsWatching = false;
            WatchedFolder = null;
        }
    }

    /// <summary>
    /// The restart uses the folder captured before the delay, because Start begins with Stop, which
    /// clears WatchedFolder.
    /// </summary>
    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // The OS kills FSW after buffer overflow / folder delete-and-recreate. Restart on the same folder 1s later.
        var folder = WatchedFolder;
        if (_disposed || folder is null) return;
        _ = Task.Run(async () => {
            await Task.Delay(1000);
            // Start runs on a pool thread here; Start and Stop lock this instance, so the restart
            // waits for a Start or Stop from another thread, and one after Dispose is skipped.
            lock (this) { if (!_disposed) Start(folder); }
        });
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Stop()
    {
        if (_fsw is not null)
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Created -= OnFileCreated;
            _fsw.Renamed -= OnFileCreated;
            _fsw.Error -= OnWatcherError;
            _fsw.Dispose();
            _fsw = null;
        }
        IsWatching = false;
        WatchedFolder = null;
    }

    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

    private void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        var filename = Path.GetFileNameWithoutExtension(e.Name ?? string.Empty);
        if (string.IsNullOrEmpty(filename)) return;

        var pos = TryParseFilename(filename);
        if (pos is null) return;
        // Renamed and Created can both fire for the same file, so the full path is recorded once;
        // the lock is needed because watcher events arrive on pool threads. The set only grows.
        lock (_seen) { if (!_seen.Add(e.FullPath)) return; }

        PositionDetected?.Invoke(new DetectedPosition(pos, e.FullPath));
    }

    /// <summary>
    /// Parses "YYYY-MM-DD[HH-MM]_X,Y,Z_RX,RY,RZ,RW" (where 'X' is a number).
    /// The rotation quaternion (RX,RY,RZ,RW) is turned into a heading in degrees for <c>PositionData.Yaw</c>.
    /// </summary>
    public static PositionData? TryParseFilename(string filename)
    {
        // The pattern is anchored only at the start, so trailing text after the quaternion is
        // allowed.
        var match = PositionRegex.Match(filename);
        if (!match.Success) return null;

        // Parse each XYZ coordinate, and each RX RY RZ RW quaternion component.
        if (!float.TryParse(match.Groups["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return null;
        if (!float.TryParse(match.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return null;
        if (!float.TryParse(match.Groups["z"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return null;
        if (!float.TryParse(match.Groups["rx"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rx)) return null;
        if (!float.TryParse(match.Groups["ry"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ry)) return null;
        if (!float.TryParse(match.Groups["rz"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rz)) return null;
        if (!float.TryParse(match.Groups["rw"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rw)) return null;

        // Calculate heading (yaw) around the vertical axis.
        float yaw = QuaternionToYawDegrees(rx, ry, rz, rw);

        return new PositionData(x, y, z, yaw);
    }

    /// <summary>
    /// Converts the rotation quaternion into a heading around the vertical axis, in degrees 0-360.
    /// </summary>
    private static float QuaternionToYawDegrees(float rx, float ry, float rz, float rw)
    {
        // This is the standard yaw extraction for a Y-up quaternion: atan2(2(wy + xz), 1 - 2(y² +
        // z²)). For the identity quaternion (0,0,0,1) it gives 0°, and for (0, 0.7071, 0, 0.7071)
        // it gives 90°.
        float sinYaw = 2f * (rw * ry + rx * rz);
        float cosYaw = 1f - 2f * (ry * ry + rz * rz);
        // The constant is 180/π and converts radians to degrees. Atan2 returns -180 to 180, so -90
        // becomes 270 below.
        float degrees = (float)(Math.Atan2(sinYaw, cosYaw) * 57.29577951308232);
        if (degrees < 0f)
            degrees += 360f;   // wrap negative angles into 0-360
        return degrees;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag before Stop makes a pending error-restart task skip its Start.
        _disposed = true;
        Stop();
    }
}

internal record PositionData(float X, float Y, float Z, float Yaw);
internal record DetectedPosition(PositionData Position, string ScreenshotPath);
