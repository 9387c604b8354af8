using System.Diagnostics;
using System.Drawing;
using Argus;
using Argus.Ocr;
using TorlaVel.Hotkeys;
using Timer = System.Windows.Forms.Timer;

namespace TorlaVel.Scanner;

/// <summary>
/// Reported in this order by StartAsync; Downloading and Prices carry a fraction, Loading and Ready
/// none.
/// </summary>
internal enum ScannerPhase { Downloading, Loading, Prices, Ready }

internal sealed record ScannerProgress(ScannerPhase Phase, double? Fraction);

/// <summary>
/// Hold the scan key, the grid under the cursor is recognised and the price
/// is shown. Argus does the recognition.
///
/// The capture and recognition run on a worker thread under
/// <see cref="_scanning"/> so overlapping triggers are ignored; the result is
/// posted back to the UI thread to be presented.
/// </summary>
internal sealed class ItemScannerService : IDisposable
{
    private static readonly TimeSpan TooltipWait = TimeSpan.FromMilliseconds(1800);
    private static readonly TimeSpan TooltipPoll = TimeSpan.FromMilliseconds(250);

    private readonly Func<UserConfig> _config;
    private readonly Func<string> _gameMode;
    private readonly SynchronizationContext _ui;
    private readonly ArgusPackManager _pack;
    private ArgusPack? _argus;
    private EvidenceScanner? _scanner;
    private InputHook? _hook;
    private MinimalOverlayForm? _minimal;
    private LargeOverlayWindow? _large;
    /// <summary>
    /// Set by Interlocked.Exchange only; a trigger that finds 1 is dropped, not queued.
    /// </summary>
    private int _scanning; // 0: idle, 1: a scan is running
    private int _clientHeight;
    private readonly PriceService _prices = new();
    private readonly ItemImages _images = new();

    /// <summary>Below this it is a guess, and guesses belong to the large overlay.</summary>
    private const double GuessSimilarity = 0.4;

    public ItemScannerService(
        Func<UserConfig> config,
        Func<string> gameMode,
        SynchronizationContext ui)
    {
        _config = config;
        _gameMode = gameMode;
        _ui = ui;
        _pack = new ArgusPackManager(() => _config().Token);
    }

    public bool IsRunning => _scanner is not null;

    /// <summary>
    /// Loads the pack (downloading it first if it is not on disk) and the
    /// price service — then starts watching.
    /// </summary>
    public async Task StartAsync(IProgress<ScannerProgress> progress, CancellationToken ct)
    {
        // A second start while running is a no-op rather than a second hook and pair of overlays.
        if (IsRunning) return;

        PackSource source = await _pack.EnsureAsync(
            new Progress<double>(f => progress.Report(new ScannerProgress(ScannerPhase.Downloading, f))), ct);

        progress.Report(new ScannerProgress(ScannerPhase.Loading, null));
        (ArgusPack argus, EvidenceScanner scanner) = await Task.Run(() =>
        {
            var loaded = ArgusPack.Load(source.Path, source.Key, new EmbeddingOptions(true, 0, 0));
            return (loaded, loaded.CreateScanner(new WindowsTooltipReader(), null, null));
        }, ct);

        // If the prices fail, dispose what this run built before the error
        // moves on, or it outlives the service that should have owned it.
        try
        {
            // Reported before the call so the phase shows even if the prices are already loaded
            // and no progress follows.
            progress.Report(new ScannerProgress(ScannerPhase.Prices, 0));
            await _prices.EnsureAsync(PriceService.GameTypeFor(_gameMode()),
                new Progress<double>(f => progress.Report(new ScannerProgress(ScannerPhase.Prices, f))), ct);
        }
        catch
        {
            scanner.Dispose();
            argus.Dispose();
            throw;
        }

        // Fields are assigned only after everything that can fail, so IsRunning never reports a
        // half-built run.
        _argus = argus;
        _scanner = scanner;
        // The banner is created under per-monitor DPI so its coordinates match the captured screen
        // bounds it is placed on.
        using (PerMonitorDpi.Enter())
        {
            _minimal = new MinimalOverlayForm();
        }
        _large = new LargeOverlayWindow();
        _hook = new InputHook();
        _hook.Triggered += (_, _) => OnTriggered();
        // A scroll moves the page under the banner.
        _hook.Scrolled += (_, _) => _minimal?.Dismiss();
        ApplyConfig();

        progress.Report(new ScannerProgress(ScannerPhase.Ready, null));
    }

    /// <summary>
    /// Detaches the hook and disposes the engine, synchronously. The service
    /// can be started again afterwards (all engine state is per-run).
    /// </summary>
    public void Stop()
    {
        _hook?.Dispose();
        _hook = null;
        _minimal?.Dispose();
        _minimal = null;
        _large?.Dispose();
        _large = null;
        // A scan running on the worker thread still uses the scanner and pack; they are disposed
        // once it ends, and a trigger after the exchange finds no scanner.
        EvidenceScanner? scanner = Interlocked.Exchange(ref _scanner, null);
        SpinWait.SpinUntil(() => Volatile.Read(ref _scanning) == 0);
        scanner?.Dispose();
        _argus?.Dispose();
        _argus = null;
    }

    /// <summary>
    /// Picks up configuration changes: the hotkey, the overlay window's
    /// topmost state, and overlay type switches. Safe while stopped.
    /// </summary>
    public void ApplyConfig()
    {
        UserConfig config = _config();

        if (_hook is not null) _hook.Keybind = Keybind.ParseOrDefault(config.ScanKeybind);
        if (_large is not null)
        {
            _large.TopMost = config.OverlayAlwaysOnTop;
            if (config.OverlayType != "large" && _large.Visible) _large.Hide();
        }
        if (config.OverlayType == "large") _minimal?.Dismiss();
    }

    /// <summary>
    /// Called when the game mode changes: makes sure the prices for the new
    /// mode are loaded. Safe while stopped.
    /// </summary>
    public void OnGameModeChanged(string gameMode)
    {
        if (!IsRunning) return;
        string gameType = PriceService.GameTypeFor(gameMode);
        // Fire and forget: the empty continuation observes any failure so it is not left
        // unobserved; the next scan falls back to whatever prices exist.
        _ = _prices.EnsureAsync(gameType, null, default)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }

    private void OnTriggered()
    {
        // A scan stays exclusive until its finally resets the flag, even if Scan throws.
        if (_scanner is null
            || Interlocked.Exchange(ref _scanning, 1) == 1) return;

        _ = Task.Run(() =>
        {
            try { Scan(); }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref _scanning, 0); }
        });
    }

    private void Scan()
    {
        // Read once into a local: Stop may null the field from the UI thread mid-scan.
        EvidenceScanner? scanner = _scanner;
        if (scanner is null) return;
        UserConfig config = _config();
        bool accurate = config.ScanMode == "accurate";
        Recognition recognition;
        Rectangle area;
        string overlay;
        string language;
        using (PerMonitorDpi.Enter())
        {
            Rectangle? client = GameWindow.ForegroundClient();
            if (client is not { } game) return;
            Point cursor = GameWindow.CursorPosition();
            if (!game.Contains(cursor)) return;

            // A changed client height means a new resolution, so calibration from the old grid
            // size is discarded. The first scan (height 0) resets too.
            if (game.Height != _clientHeight)
            {
                _clientHeight = game.Height;
                scanner.ResetCalibration();
            }
            scanner.ExpectedPitch = GridGeometry.PitchForClientHeight(game.Height);
            // The calibrated pitch, once learned, replaces the estimate for sizing the capture
            // area.
            double pitch = scanner.CalibratedPitch ?? GridGeometry.PitchForClientHeight(game.Height);
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                area = ScreenGrabber.Area(game, cursor, pitch);
                PixelFrame frame = ScreenGrabber.Grab(area);
                recognition = scanner.Recognize(frame, cursor.X - area.X, cursor.Y - area.Y,
                    accurate ? ScanMode.Accurate : ScanMode.Grid);
                // Accurate's evidence is the tooltip: while it is not yet
                // anchored, wait it out rather than fixing the first guess —
                // capped, and abandoned on movement.
                bool settled = !accurate || recognition.Tooltip is { Anchored: true };
                // Grid mode settles on the first pass. Accurate polls every 250 ms for at most
                // 1800 ms, about seven tries, or stops as soon as the cursor moves.
                if (settled || waited.Elapsed >= TooltipWait || GameWindow.CursorPosition() != cursor) break;
                Thread.Sleep(TooltipPoll);
            }
            language = config.Language;
            overlay = config.OverlayType;
            // Config values are captured here so Present shows this scan with the settings it was
            // taken under.
            _ui.Post(_ => Present(recognition, area, overlay, language), null);
        }
    }

    /// <summary>
    /// On the UI thread: resolves the recognised item (or, for the large
    /// overlay, a confident enough guess), looks up its price and icon and
    /// shows it on the configured overlay.
    /// </summary>
    private async Task Present(Recognition recognition, Rectangle area, string overlay, string language)
    {
        // The post may land after Stop; then there is nothing to present on.
        if (_scanner is null) return;

        string? itemId = recognition.ItemId ?? recognition.ItemIds.FirstOrDefault();
        ItemInfo? item = itemId is not null
            ? _argus?.Items.FirstOrDefault(info => info.Id == itemId)
            : null;
        ImageRect? bounds = recognition.Best?.Bounds;
        RecognitionStatus status = recognition.Status;

        // NotFound discards the primary match entirely; only the large overlay may show an
        // embedding guess, and only at similarity 0.4 or above.
        if (status == RecognitionStatus.NotFound)
        {
            item = null;
            if (overlay == "large"
                && recognition.Embedding is { } guess
                && guess.ItemIds is { Count: > 0 }
                && guess.Similarity >= GuessSimilarity)
            {
                item = _argus?.Items.FirstOrDefault(info => info.Id == guess.ItemIds[0]);
                bounds = guess.Bounds;
            }
        }

        if (item is null || bounds is not { } found)
        {
            _minimal?.Dismiss();
            if (overlay == "large")
                _large?.Present(null, null, Localization.T("scanner.not_recognized"), language);
            return;
        }

        string gameType = PriceService.GameTypeFor(_gameMode());
        PriceSnapshot? prices = _prices.Current(gameType);
        // The current snapshot is shown now; a refresh only affects later scans.
        _prices.RefreshInBackground(gameType);

        // Bounds come relative to the captured area, so they are offset by its origin, e.g. area
        // at 100,200 and found at 10,20 gives 110,220.
        var screenBounds = new Rectangle(area.X + found.X, area.Y + found.Y, found.Width, found.Height);
        var view = new ScanView(item, screenBounds, prices?.Find(item.Id), prices?.LoadedAt, status);
        Bitmap? icon = await _images.GetAsync(item.Id);

        // Checked again after the icon await, which can span a download during which the service
        // was stopped.
        if (_scanner is null) return;
        if (overlay == "large")
            _large?.Present(view, icon, "", language);
        else
            _minimal?.Present(screenBounds, icon, view.BestPriceText(language), view.BestSourceText());
    }

    public void Dispose()
    {
        Stop();
        _prices.Dispose();
        _pack.Dispose();
        _images.Dispose();
    }
}
