/*
 * Unit tests for the launch-argument token reader, the saved user settings, map name lookup and
 * hotkey parsing, plus two folder watchers. The watcher tests run against a new temporary folder
 * for each test and write files into it after Start. Each raised event goes into a
 * BlockingCollection, so an assertion waits with a timeout for the watcher's thread instead of
 * sleeping for a fixed time. Log lines are built by one helper in the game log's pipe-separated
 * layout. The config test uses the real roaming data folder.
 */
using System.Collections.Concurrent;
using TorlaVel.Scanner;

namespace TorlaVel.Tests;

public sealed class LaunchAndConfigTests
{
    /// <summary>
    /// Tokens come back URL-decoded (%2B to +, %3D to =). The scheme matches in any case, and the
    /// token may follow other query parameters and keep a raw = inside it. Another scheme, a
    /// missing token or an unparsable URI gives null.
    /// </summary>
    [Theory]
    [InlineData("tarkalyzer://auth?token=abc%2Bd%3D&x=1", "abc+d=")]
    [InlineData("TARKALYZER://auth?x=1&token=a=b", "a=b")]
    [InlineData("https://auth?token=abc", null)]
    [InlineData("tarkalyzer://auth?nothing=1", null)]
    [InlineData("tarkalyzer://[bad", null)]
    public void ExtractTokenFromArgs_ReadsOnlyTheLaunchUri(string arg, string? expected)
    {
        Assert.Equal(expected, Program.ExtractTokenFromArgs([arg]));
        // The same valid URI placed after an --uninstall argument gives null.
        Assert.Null(Program.ExtractTokenFromArgs(["--uninstall", arg]));
    }

    [Fact]
    public void UserConfig_SavesLoadsAndClearsOnlyTheToken()
    {
        // This is the real config file, so it is deleted first to start from the unpaired
        // defaults, and deleted again at the end.
        var path = Path.Combine(AppSettings.RoamingDataDir, "config.json");
        File.Delete(path);
        Assert.False(UserConfig.Load().IsPaired);

        var config = new UserConfig { Token = "t1", SoundVolume = 40, GameFolder = "/games/logs" };
        config.Save();
        var loaded = UserConfig.Load();
        Assert.Equal(("t1", 40, "/games/logs"), (loaded.Token, loaded.SoundVolume, loaded.GameFolder));

        // Clear drops only the token: the volume of 40 survives the reload below.
        loaded.Clear();
        var cleared = UserConfig.Load();
        Assert.False(cleared.IsPaired);
        Assert.Equal(40, cleared.SoundVolume);

        // A file that is not JSON loads as defaults instead of throwing, and 100 is the default
        // volume.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(100, UserConfig.Load().SoundVolume);
        File.Delete(path);
    }

    [Fact]
    public void TarkovMaps_ResolvesBundlesIgnoringCase()
    {
        Assert.True(TarkovMaps.TryResolve("RezervBase", out var id, out var name));
        Assert.Equal(("5704e5fad2720bc05b8b4567", "Reserve"), (id, name));
        // On a miss both out values are empty strings, not null.
        Assert.False(TarkovMaps.TryResolve("moon", out id, out name));
        Assert.Equal(("", ""), (id, name));
    }

    /// <summary>
    /// Spaces around parts and around + are trimmed and names come out in their printed case. With
    /// two plain keys the last one wins, so "A+B" prints "B". Parsing the printed text again gives
    /// the same text.
    /// </summary>
    [Theory]
    [InlineData(" ctrl + shift+f5 ", "Ctrl+Shift+F5")]
    [InlineData("mousex1", "MouseX1")]
    [InlineData("Alt+MouseLeft", "Alt+MouseLeft")]
    [InlineData("A+B", "B")]
    public void Keybind_ParsesAndPrints(string text, string printed)
    {
        Assert.True(Keybind.TryParse(text, out var keybind));
        Assert.Equal(printed, keybind!.ToString());
        Assert.Equal(printed, Keybind.TryParse(printed, out var again) ? again!.ToString() : null);
    }

    /// <summary>
    /// These are refused: an unknown key name, the right mouse button, modifiers with no trigger, a
    /// mouse trigger followed by a key, and null. Each leaves the out value at Keybind.Default, and
    /// ParseOrDefault falls back to the middle mouse button.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Foo")]
    [InlineData("MouseRight")]
    [InlineData("Ctrl+Shift")]
    [InlineData("MouseMiddle+A")]
    [InlineData(null)]
    public void Keybind_RefusesUnusableTextAndFallsBackToMiddleClick(string? text)
    {
        Assert.False(Keybind.TryParse(text, out var keybind));
        Assert.Equal(Keybind.Default, keybind);
        Assert.Equal("MouseMiddle", Keybind.ParseOrDefault(text).ToString());
    }
}

public sealed class WatcherTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder. The constructor
    /// creates it and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "torlavel-test-" + Guid.NewGuid().ToString("N"));

    public WatcherTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ScreenshotFilename_GivesPositionAndHeading()
    {
        // The position x, y, z follows the first underscore and a rotation quaternion follows the
        // second. With y and w both about 0.7071 (sine and cosine of 45°), the quaternion is a 90°
        // turn. Negating y gives -90°, which is reported as 270. A name without this layout gives
        // null.
        var p = ScreenshotWatcher.TryParseFilename("2026-04-26[13-07]_123.5, 2.25, -40.1_0, 0.7071068, 0, 0.7071068 (0)");
        Assert.NotNull(p);
        Assert.Equal((123.5f, 2.25f, -40.1f), (p!.X, p.Y, p.Z));
        Assert.Equal(90f, p.Yaw, 2);
        Assert.Equal(270f, ScreenshotWatcher.TryParseFilename("2026-04-26[13-07]_1, 2, 3_0, -0.7071068, 0, 0.7071068")!.Yaw, 2);
        Assert.Null(ScreenshotWatcher.TryParseFilename("Screenshot 2026-04-26"));
    }

    [Fact]
    public void ScreenshotWatcher_ReportsANewScreenshotOnce()
    {
        var seen = new BlockingCollection<DetectedPosition>();
        using var watcher = new ScreenshotWatcher();
        watcher.PositionDetected += seen.Add;
        watcher.Start(_folder);

        // A file whose name does not parse is written first and must raise nothing, so the only
        // report comes from the second file.
        File.WriteAllText(Path.Combine(_folder, "holiday.png"), "x");
        var path = Path.Combine(_folder, "2026-04-26[13-07]_10, 20, 30_0, 0, 0, 1.png");
        File.WriteAllText(path, "x");

        Assert.True(seen.TryTake(out var detected, TimeSpan.FromSeconds(10)));
        Assert.Equal(path, detected!.ScreenshotPath);
        Assert.Equal(10f, detected.Position.X);
        // One more quiet second shows that the file was reported once, not once for each
        // file-system change.
        Assert.False(seen.TryTake(out _, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void LogWatcher_ReportsOnlyLinesWrittenAfterStart()
    {
        // Before Start, the log already holds a Regular session line and a completed task. The
        // first event must be that mode, reported as pvp, and the old task must never appear among
        // the later events.
        var log = Path.Combine(_folder, "2026.04.26_11-30-00_1.0.0 application.log");
        File.WriteAllText(log, Line("11:00:00.000", "Session mode: Regular") + Line("11:00:01.000", "{\"type\": 12, \"templateId\": \"aaaaaaaaaaaaaaaaaaaaaaaa\"}"));
        var events = new BlockingCollection<string>();
        using var watcher = new LogWatcher();
        watcher.TaskCompleted += id => events.Add("task " + id);
        watcher.GameModeDetected += mode => events.Add("mode " + mode);
        watcher.MapDetected += map => events.Add("map " + map);
        watcher.MatchFound += () => events.Add("match");
        watcher.RaidStarting += () => events.Add("starting");
        watcher.Start(_folder);
        Assert.True(events.TryTake(out var initial, TimeSpan.FromSeconds(5)));
        Assert.Equal("mode pvp", initial);
        // The pause separates the text that was already there from the lines appended next.
        Thread.Sleep(500);

        File.AppendAllText(log,
            Line("11:30:00.000", "Session mode: Pve")
            + Line("11:30:01.000", "{\"type\": 12, \"templateId\": \"5936d90786f7742b1420ba5b successMessageText\"}")
            + Line("11:34:40.000", "scene preset path:customs_preset.bundle")
            + Line("11:34:48.695", "MatchingCompleted: Player: matching, raid time(min):40.0, real:240,118")
            + Line("11:34:49.283", "TRACE-NetworkGameCreate profileStatus: 'RaidMode: Online, shortId: ABC123'")
            + Line("11:34:55.000", "GameStarting")
            + Line("11:35:10.000", "GameStarted"));

        var seen = new List<string>();
        while (seen.Count < 5 && events.TryTake(out var e, TimeSpan.FromSeconds(10))) seen.Add(e);
        // Expected order: Pve reported as pve, the task id cut from the text that follows it,
        // customs_preset mapped to bigmap, the completed matching, then one starting event.
        // GameStarting and GameStarted together give only that one starting event.
        Assert.Equal(new[] { "mode pve", "task 5936d90786f7742b1420ba5b", "map bigmap", "match", "starting" }, seen);
        // Four quiet seconds show that no event repeats.
        Assert.False(events.TryTake(out _, TimeSpan.FromSeconds(4)));
    }

    [Fact]
    public void LogWatcher_RejoinAndOfflineRaidsPlayNoMatchSound()
    {
        var log = Path.Combine(_folder, "application.log");
        File.WriteAllText(log, "");
        var events = new BlockingCollection<string>();
        using var watcher = new LogWatcher();
        watcher.MatchFound += () => events.Add("match");
        watcher.RaidStarting += () => events.Add("starting");
        watcher.Start(_folder);
        Thread.Sleep(1000);

        // Three raids. The first gives the only match event. The second repeats shortId RAID01 on
        // the same map as a rejoin, and the third is Offline; neither gives a match event. The two
        // GameStarted lines give a single starting event between them.
        File.AppendAllText(log,
            Line("12:00:00.000", "scene preset path:woods_preset")
            + Line("12:00:01.000", "MatchingCompleted: Player: matching, real:30.5")
            + Line("12:00:02.000", "TRACE-NetworkGameCreate profileStatus: 'RaidMode: Online, shortId: RAID01'")
            + Line("12:20:00.000", "scene preset path:woods_preset")
            + Line("12:20:01.000", "MatchingCompleted: Player: matching, real:12")
            + Line("12:20:02.000", "TRACE-NetworkGameCreate profileStatus: 'RaidMode: Online, shortId: RAID01'")
            + Line("12:20:09.000", "GameStarted")
            + Line("12:40:00.000", "scene preset path:factory_day_preset")
            + Line("12:40:02.000", "TRACE-NetworkGameCreate profileStatus: 'RaidMode: Offline, shortId: RAID02'")
            + Line("12:40:09.000", "GameStarted"));

        var seen = new List<string>();
        while (events.TryTake(out var e, TimeSpan.FromSeconds(6))) seen.Add(e);
        Assert.Equal(new[] { "match", "starting" }, seen);
    }

    /// <summary>
    /// Builds one log line: date and time, level, source and message, joined by pipes and ending in
    /// a newline.
    /// </summary>
    private static string Line(string time, string text) => $"2026-04-26 {time}|Info|application|{text}\n";
}
