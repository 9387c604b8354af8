using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TorlaVel;

/// <summary>
/// Watches the Escape from Tarkov logs for task completions, the game mode, the map and
/// raid lifecycle events.
///
/// Events are picked out of the log by pattern match as new lines are written.
/// </summary>
internal sealed class LogWatcher : IDisposable
{
    public event Action<string>? TaskCompleted;
    public event Action<string>? GameModeDetected;
    public event Action<string>? MapDetected;

    /// <summary>A raid queue has resolved into a real match.</summary>
    public event Action? MatchFound;

    /// <summary>The game has started loading the match.</summary>
    public event Action? RaidStarting;

    public event Action<string>? StatusChanged;

    public bool IsWatching { get; private set; }
    public string? WatchedFolder { get; private set; }
    public string? CurrentGameMode { get; private set; }

    /// <summary>
    /// Only log files touched this recently are watched.
    /// </summary>
    private static readonly TimeSpan RecentFileWindow = TimeSpan.FromHours(48);

    /// <summary>
    /// Matches a log object of type 12 and captures the 24-character hex templateId that follows
    /// within the same braces.
    /// </summary>
    private static readonly Regex TaskCompletedPattern = new Regex(
        @"""type"":\s*12\b[^}]*?""templateId""\s*:\s*""([a-f0-9]{24})",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// "Session mode" is logged with the kind of match being loaded.
    /// </summary>
    private static readonly Regex SessionModePattern = new Regex(
        @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3})\|[^\r\n]*?\|Session mode:\s*(?<mode>\w+)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// The map bundle of the raid being loaded, from the job log entry:
    ///   2026-04-26 13:07:43.545|Info|application|scene preset path:customs_preset.bundle
    /// </summary>
    private static readonly Regex MapBundlePattern = new Regex(
        @"application\|scene preset path:\s*(\S+?)(?:_preset)?(?:\.bundle)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Raid lifecycle events, from the job log entry:
    ///   2026-04-26 11:34:48.695|Info|application|MatchingCompleted: Player: matching, raid time(min):40.0, real:240,118
    ///   2026-04-26 11:34:49.283 … TRACE-NetworkGameCreate profileStatus …
    /// </summary>
    private static readonly Regex RaidFlowPattern = new Regex(
        @"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3})\|[^\r\n]*?\|application\|" +
        @"(?<event>scene preset path:|MatchingCompleted:|TRACE-NetworkGameCreate profileStatus|" +
        @"GameStarting|GameStarted|Network game matching (?:aborted|cancelled))" +
        @"(?<rest>[^\r\n]*)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex QueueTimePattern = new Regex(
        @"real:(?<seconds>[0-9.,]+)", RegexOptions.Compiled);

    private static readonly Regex RaidIdPattern = new Regex(
        @"shortId: (?<id>[A-Z0-9]{6})", RegexOptions.Compiled);

    private static readonly HashSet<string> KnownMapBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "bigmap", "factory4_day", "factory4_night", "laboratory", "Labyrinth",
        "Lighthouse", "RezervBase", "Sandbox", "Sandbox_high", "Interchange",
        "Shoreline", "TarkovStreets", "Woods", "Terminal"
    };

    private const int GameModeLookbackFiles = 20;

    public static string? GetDefaultLogsFolder()
    {
        foreach (var path in new[]
        {
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkov",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 3932890"
        })
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                var installLocation = key?.GetValue("InstallLocation")?.ToString();
                if (string.IsNullOrEmpty(installLocation)) continue;
                var logs = Path.Combine(installLocation, "Logs");
                // Some installs keep logs under "build\Logs" instead of "Logs".
                if (!Directory.Exists(logs)) logs = Path.Combine(installLocation, "build", "Logs");
                if (Directory.Exists(logs)) return logs;
            }
            catch { /* registry access can fail, fall through */ }
        }
        return null;
    }

    // File positions and tail buffers
    private readonly ConcurrentDictionary<string, long> _filePositions = new ConcurrentDictionary<string, long>();
    private readonly ConcurrentDictionary<string, string> _tails = new ConcurrentDictionary<string, string>();

    private const int TailLength = 4096;

    private FileSystemWatcher? _fsw;
    private System.Threading.Timer? _pollTimer;
    private CancellationTokenSource? _cts;

    // Dedup sets
    private readonly HashSet<string> _seenTaskCompletions = new HashSet<string>();

    private readonly object _scanLock = new object();

    private DateTime _recentSince;
    private DateTime _startedUtc;
    private bool _ready;

    private string? _lastDetectedMap;

    // Raid queue, match and load. Each log repeats these within a raid, so each must report once.
    private readonly HashSet<string> _raidIds = new HashSet<string>();
    private string _gameModeTimestamp = string.Empty;
    private float _queueSeconds;
    private bool _raidStartingSeen;
    private bool _raidReconnected;
    private readonly HashSet<string> _handledFlowLines = new HashSet<string>();
    private readonly Queue<string> _handledFlowOrder = new Queue<string>();
    private const int HandledFlowLinesKept = 500;

    public void Start(string logsFolder)
    {
        // Stopping first lets Start be called again with another folder without leaving an old
        // watcher or timer running.
        Stop();

        if (!Directory.Exists(logsFolder))
        {
            StatusChanged?.Invoke("Logs folder not found");
            return;
        }

        WatchedFolder = logsFolder;
        _cts = new CancellationTokenSource();
        _startedUtc = DateTime.UtcNow;
        _recentSince = _startedUtc - RecentFileWindow;
        _ready = false;

        try
        {
            _fsw = new FileSystemWatcher(logsFolder, "*.log")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = true,
                InternalBufferSize = 65536,
                EnableRaisingEvents = true
            };
            _fsw.Changed += OnFileChanged;
            _fsw.Created += OnFileChanged;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"FileSystemWatcher error: {ex.Message}");
        }

        // Safety net: every 3s, rescan log files touched in the last 48h,
        // in case the watcher misses a change.
        _pollTimer = new System.Threading.Timer(OnPollTick, null,
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));

        IsWatching = true;
        StatusChanged?.Invoke("Watching");

        // Record where existing logs end, and note the current game mode and map.
        var token = _cts.Token;

        Task.Run(() => Prepare(logsFolder, token), token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        if (_fsw != null)
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Changed -= OnFileChanged;
            _fsw.Created -= OnFileChanged;
            _fsw.Dispose();
            _fsw = null;
        }

        _pollTimer?.Dispose();
        _pollTimer = null;
        // Don't clear _seenTaskCompletions: a task that was already completed
        // should not be re-reported if the folder changes or the watcher restarts.
        _filePositions.Clear();
        _tails.Clear();

        IsWatching = false;
        WatchedFolder = null;
    }

    /// <summary>
    /// Establish where each existing log ends, so only new lines are reported, and pick up
    /// the game mode and map of the latest raid.
    /// </summary>
    private void Prepare(string logsFolder, CancellationToken ct)
    {
        try
        {
            var recent = RecentLogFiles(logsFolder, _recentSince);

            // never report the same thing twice
            foreach (var f in recent)
            {
                // Positions recorded here are file ends, so text already in these logs is never
                // reported as new.
                if (ct.IsCancellationRequested) return;
                var n = CurrentLength(f.FullName);
                if (n.HasValue) _filePositions[f.FullName] = n.Value;
            }

            // Which game mode the latest raid is in.
            var mode = recent
                .Select(f => LastGameModeIn(f.FullName))
                .Where(found => found != null)
                .OrderByDescending(found => found!.Value.Timestamp, StringComparer.Ordinal)
                .FirstOrDefault();

            // When no log from the last 48 hours names a mode, the 20 most recently touched logs
            // of any age are searched, newest first.
            if (mode == null)
            {
                mode = RecentLogFiles(logsFolder, DateTime.MinValue)
                    .OrderByDescending(LastTouchedUtc)
                    .Take(GameModeLookbackFiles)
                    .Select(f => LastGameModeIn(f.FullName))
                    .Where(found => found != null)
                    .FirstOrDefault();
            }

            if (mode != null && !ct.IsCancellationRequested)
                SetGameMode(mode.Value.Mode, mode.Value.Timestamp);

            // Files are checked newest first, and the first with a known map bundle decides the
            // map.
            var bundle = recent
                .OrderByDescending(LastTouchedUtc)
                .Select(f => LastMapBundleIn(f.FullName))
                .FirstOrDefault(found => found != null);

            if (bundle != null && !ct.IsCancellationRequested)
                SetMap(bundle);
        }
        catch
        {
            // Unreadable right now; later file changes are still scanned.
        }
        finally
        {
            // Set even on failure or cancellation; until then, watcher and poll events are ignored
            // so they cannot race the end positions recorded here.
            _ready = true;
        }
    }

    /// <summary>The last known map bundle a log mentions.</summary>
    private static string? LastMapBundleIn(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            var matches = MapBundlePattern.Matches(content);
            // Scanning matches from the end returns the latest known map; unknown bundle names are
            // skipped rather than ending the search.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                var name = NormaliseBundleName(matches[i].Groups[1].Value.Trim());
                if (KnownMapBundles.Contains(name))
                    return name;
            }
        }
        catch { }
        return null;
    }

    /// <summary>The last "Session mode" a log mentions, with the timestamp of that mention.</summary>
    private static (string Mode, string Timestamp)? LastGameModeIn(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            var matches = SessionModePattern.Matches(content);
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                var mode = MapGameMode(matches[i].Groups["mode"].Value);
                if (mode != null)
                    return (mode, matches[i].Groups["time"].Value);
            }
        }
        catch { }
        return null;
    }

    private static DateTime LastTouchedUtc(FileInfo file)
    {
        try
        {
            // The later of creation and last write time is used so a newly created but not yet
            // written file still counts as recent. DateTime.MinValue on error leaves it out of any
            // window.
            return file.CreationTimeUtc > file.LastWriteTimeUtc ? file.CreationTimeUtc : file.LastWriteTimeUtc;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>Current length of a file, or null if it isn't there any more.</summary>
    private static long? CurrentLength(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return stream.Length;
        }
        catch { return null; }
    }

    // Return log files that were touched in the given time window
    private static List<FileInfo> RecentLogFiles(string folder, DateTime since)
    {
        try
        {
            var dir = new DirectoryInfo(folder);
            return dir.EnumerateFiles("*.log", SearchOption.AllDirectories)
                .Where(file => LastTouchedUtc(file) >= since)
                .ToList();
        }
        catch
        {
            return new List<FileInfo>();
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        if (!_ready) return;
        ScanFile(e.FullPath);
    }

    private void OnPollTick(object? state)
    {
        // If FileSystemWatcher silently stops delivering (OS quirk/AV lock/thread pool jam), this catches the changes.
        var folder = WatchedFolder;
        if (!_ready || folder == null || _cts?.IsCancellationRequested == true) return;
        // Scanning in creation order handles older logs before newer ones.
        foreach (var f in RecentLogFiles(folder, _recentSince).OrderBy(file => file.CreationTimeUtc))
        {
            if (_cts?.IsCancellationRequested == true) return;
            ScanFile(f.FullName);
        }
    }

    private void ScanFile(string filePath)
    {
        // The watcher and the poll timer call this on different threads; the lock serialises
        // positions, tails and the dedup sets that ProcessContent touches.
        lock (_scanLock)
        {
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);

                long fileLen = stream.Length;

                // A file we have never seen that was created before we started is only positioned
                // at its end; one created since is read from the start.
                if (!_filePositions.ContainsKey(filePath) && File.GetCreationTimeUtc(filePath) < _startedUtc)
                {
                    _filePositions[filePath] = fileLen;
                    return;
                }

                long lastLen = _filePositions.GetValueOrDefault(filePath, 0L);

                // A length smaller than the stored position means the file was truncated or
                // replaced, so it is read again from the start and its old tail is dropped.
                if (lastLen > fileLen)
                {
                    // Truncated/rescanned: reset both position and the per-file tail buffer.
                    lastLen = 0L;
                    _tails.TryRemove(filePath, out _);
                }

                if (fileLen == lastLen) return;

                // Read only what was appended, by byte offset.
                var buffer = new byte[fileLen - lastLen];
                stream.Seek(lastLen, SeekOrigin.Begin);

                int read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }

                // Only whole lines. The game flushes mid-write, so cut back to the last
                // complete line and let the remainder be picked up next time.
                int lastNewline = Array.LastIndexOf(buffer, (byte)'\n', read - 1);
                if (lastNewline < 0) return;

                // The stored position stops just past the last newline, so a partial trailing line
                // is read again in full on the next scan rather than split across two reads.
                _filePositions[filePath] = lastLen + lastNewline + 1;

                string newContent = Encoding.UTF8.GetString(buffer, 0, lastNewline + 1);

                string tail = _tails.GetValueOrDefault(filePath, string.Empty);
                var combined = tail + newContent;
                // The tail keeps up to 4096 characters of earlier text so a pattern spanning the
                // previous read and this one still matches; repeated matches in that overlap are
                // absorbed by the task, mode and flow-line dedup, and maps are taken from the new
                // text only.
                _tails[filePath] = combined.Length > TailLength
                    ? combined[^TailLength..]
                    : combined;

                ProcessContent(combined, tail.Length);
            }
            catch
            {
                // File locked, gone or in an unreadable state; the next append re-triggers the scan.
            }
        }
    }

    private void ProcessContent(string content, int newFrom)
    {
        // Collect everything first, then report it in the order it appears in the log.
        var events = new List<(int, Action)>();

        foreach (Match match in SessionModePattern.Matches(content))
        {
            string? mode = MapGameMode(match.Groups["mode"].Value);
            string timestamp = match.Groups["time"].Value;
            if (mode == null) continue;
            events.Add((match.Index, () => SetGameMode(mode, timestamp)));
        }

        foreach (Match match in TaskCompletedPattern.Matches(content))
        {
            var taskId = match.Groups[1].Value;
            events.Add((match.Index, () =>
            {
                if (!_seenTaskCompletions.Add(taskId)) return; // already reported
                TaskCompleted?.Invoke(taskId);
            }));
        }

        foreach (Match match in MapBundlePattern.Matches(content))
        {
            var bundle = NormaliseBundleName(match.Groups[1].Value.Trim());
            // A map line in the retained tail was reported when it was new; taken again, two maps
            // there would be reported anew on every scan.
            if (match.Index >= newFrom && KnownMapBundles.Contains(bundle)) events.Add((match.Index, () => SetMap(bundle)));
        }

        foreach (Match match in RaidFlowPattern.Matches(content))
        {
            var line = match.Value;
            var flowEvent = match.Groups["event"].Value;
            var rest = match.Groups["rest"].Value;
            events.Add((match.Index, () => HandleRaidFlow(line, flowEvent, rest)));
        }

        // Sorting by match index keeps the log's order across the four patterns, so a "scene
        // preset path:" reset runs before the MatchingCompleted and NetworkGameCreate lines that
        // follow it.
        foreach (var (_, action) in events.OrderBy(e => e.Item1)) action();
    }

    /// <summary>
    /// The mode of the raid being loaded. A timestamp older than the last one seen is ignored,
    /// and the event fires only when the mode changes.
    /// </summary>
    private void SetGameMode(string mode, string timestamp)
    {
        // Timestamps are compared as strings; with the fixed "yyyy-MM-dd HH:mm:ss.fff" layout,
        // ordinal order equals time order, so "2026-04-26 11:34:48.695" sorts before "2026-04-26
        // 11:34:49.283". The timestamp is advanced even when the mode is unchanged.
        if (string.CompareOrdinal(timestamp, _gameModeTimestamp) < 0) return;
        _gameModeTimestamp = timestamp;
        if (mode == CurrentGameMode) return;
        CurrentGameMode = mode;
        GameModeDetected?.Invoke(mode);
    }

    private void HandleRaidFlow(string line, string flowEvent, string rest)
    {
        // Lines from the retained tail are processed again on every scan, so each raid flow line
        // is acted on once; only the latest 500 are remembered, the oldest being forgotten first.
        if (!_handledFlowLines.Add(line)) return;
        _handledFlowOrder.Enqueue(line);
        if (_handledFlowOrder.Count > HandledFlowLinesKept)
            _handledFlowLines.Remove(_handledFlowOrder.Dequeue());

        switch (flowEvent)
        {
            case "scene preset path:":
            case "Network game matching aborted":
            case "Network game matching cancelled":
                // A new raid load or an ended queue. Nothing from the previous one carries over.
                _queueSeconds = 0;
                _raidStartingSeen = false;
                _raidReconnected = false;
                break;

            case "MatchingCompleted:":
                var time = QueueTimePattern.Match(rest);
                if (time.Success &&
                    float.TryParse(time.Groups["seconds"].Value.Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    _queueSeconds = seconds;
                break;

            case "TRACE-NetworkGameCreate profileStatus":
                var raid = RaidIdPattern.Match(rest).Groups["id"].Value;
                // A raid ID seen before means a rejoin.
                _raidReconnected = raid.Length > 0 && !_raidIds.Add(raid);
                // MatchFound needs a queue time from MatchingCompleted in the same load; the scene
                // preset reset sets it to 0, so an offline or reloaded raid without matching
                // reports nothing.
                if (!_raidReconnected && rest.Contains("RaidMode: Online") && _queueSeconds > 0)
                    MatchFound?.Invoke();
                break;

            case "GameStarting":
                _raidStartingSeen = true;
                RaidStarting?.Invoke();
                break;

            case "GameStarted":
                // Reported only when GameStarting was not seen and this is not a rejoin.
                if (!_raidStartingSeen && !_raidReconnected) RaidStarting?.Invoke();
                break;
        }
    }

    private void SetMap(string bundle)
    {
        // The event fires only when the map differs from the last one reported, so another raid
        // on the same map does not repeat it.
        if (bundle == _lastDetectedMap) return;
        _lastDetectedMap = bundle;
        MapDetected?.Invoke(bundle);
    }

    /// <summary>
    /// "factory_day_preset" → "factory4_day".
    /// </summary>
    private static string NormaliseBundleName(string raw)
    {
        // The suffix is stripped before the lookup; names not listed are returned unchanged and
        // are then accepted only if already in KnownMapBundles.
        var bundle = raw.EndsWith("_preset", StringComparison.OrdinalIgnoreCase)
            ? raw[..^"_preset".Length]
            : raw;

        return bundle switch
        {
            "customs"      => "bigmap",
            "factory_day"  => "factory4_day",
            "factory_night"=> "factory4_night",
            "city"         => "TarkovStreets",
            "rezerv_base"  => "RezervBase",
            "sandbox"      => "Sandbox",
            "sandbox_high" => "Sandbox_high",
            "shopping_mall"=> "Interchange",
            "shoreline"    => "Shoreline",
            "woods"        => "Woods",
            "lighthouse"   => "Lighthouse",
            "laboratory"   => "laboratory",
            "labyrinth"    => "Labyrinth",
            "terminal"     => "Terminal",
            _              => bundle
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    private bool _disposed;

    /// <summary>
    /// Maps the log's session mode ("Regular", "Pve", "PvpSeason") to the mode name the rest of the app uses.
    /// </summary>
    public static string? MapGameMode(string sessionMode) => sessionMode switch
    {
        "Regular"   => "pvp",
        "Pve"       => "pve",
        "PvpSeason" => "seasonal",
        _           => null
    };
}
