/*
 * Tests the item scanner, from input matching and price display to the parts that need the server:
 * pack download and reuse, decryption with the served key, pixel recognition, icon caching and
 * prices per game type. The server tests share a fixture, and most of them sign in first through
 * the nonce and authorize endpoints, taking the token from the redirect. Several tests delete the
 * pack or icon folder to start clean. Progress is reported synchronously and posted callbacks run
 * inline, so each list of reports is complete when the awaited call returns.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Argus;
using TorlaVel.Hotkeys;
using TorlaVel.Scanner;

namespace TorlaVel.Tests;

public sealed class ScannerRuleTests
{
    /// <summary>
    /// Columns: binding text, Ctrl, Alt and Shift held, key code, mouse button, and whether it
    /// fires. The F5 binding fires for 0x74 but not for 0x75.
    /// </summary>
    [Theory]
    [InlineData("MouseMiddle", false, false, false, 0, "Middle", true)]
    [InlineData("MouseMiddle", true, false, false, 0, "Middle", false)]  // an extra modifier is another combo
    [InlineData("MouseMiddle", false, false, false, 0, "Left", false)]
    [InlineData("Ctrl+Shift+F5", true, false, true, 0x74, "None", true)]
    [InlineData("Ctrl+Shift+F5", true, false, false, 0x74, "None", false)]  // a bound modifier missing
    [InlineData("Ctrl+Shift+F5", true, false, true, 0x75, "None", false)]
    public void InputHook_FiresOnlyForTheTriggerWithExactlyTheBoundModifiers(
        string bind, bool ctrl, bool alt, bool shift, int vk, string mouse, bool fires)
        => Assert.Equal(fires, InputHook.Matches(Keybind.ParseOrDefault(bind), ctrl, alt, shift, vk,
            (MouseKey)Enum.Parse(typeof(MouseKey), mouse)));

    /// <summary>
    /// One fixed item for the price-view tests.
    /// </summary>
    private static readonly ItemInfo Chain = new("5734758f24597738025ee253", "Golden neck chain");

    /// <summary>
    /// Builds a found scan with a 63x63 box. When neither a flea price nor any trader offer is
    /// given, it passes no price at all instead of an empty one.
    /// </summary>
    private static ScanView View(long? flea, params TraderOffer[] traders)
        => new(Chain, new Rectangle(1, 2, 63, 63), flea is null && traders.Length == 0 ? null : new ItemPrice(flea, traders),
            DateTime.UtcNow, RecognitionStatus.Found);

    [Fact]
    public void ScanView_ShowsTheHighestOfferInTheLanguagesNumberFormat()
    {
        // The best offer is the highest across the flea market and the traders. A flea price of
        // 45,000 beats Therapist's 30,000, so the source shown is the flea-market label.
        ScanView flea = View(45000, new TraderOffer("Therapist", 30000));
        Assert.Equal("45,000 ₽", flea.BestPriceText("en"));
        // Russian groups digits with a (non-breaking) space.
        Assert.Equal("45 000 ₽", flea.BestPriceText("ru").Replace('\u00A0', ' ').Replace('\u202F', ' '));
        Assert.Equal(Localization.T("scanner.flea_market"), flea.BestSourceText());

        // Here Therapist's 45,000 beats the flea's 33,000. Offers lists every source from highest
        // to lowest: 45,000, 33,000, 24,000.
        ScanView trader = View(33000, new TraderOffer("Jaeger", 24000), new TraderOffer("Therapist", 45000));
        Assert.Equal(("45,000 ₽", "Therapist"), (trader.BestPriceText("en"), trader.BestSourceText()));
        Assert.Equal(new[] { "Therapist", Localization.T("scanner.flea_market"), "Jaeger" }, trader.Offers.Select(o => o.Source));

        // Not on the flea market: the trader's offer alone.
        Assert.Equal("Therapist", View(null, new TraderOffer("Therapist", 12600)).BestSourceText());
    }

    [Fact]
    public void ScanView_WithoutPricesSaysSo()
    {
        // With no price, the view shows the localised no-price text and an empty source.
        ScanView none = View(null);
        Assert.Equal(Localization.T("scanner.no_price"), none.BestPriceText("en"));
        Assert.Equal("", none.BestSourceText());
    }
}

[Collection("stub")]
public sealed class ScannerServerTests(StubServerFixture server)
{
    /// <summary>
    /// The pack names this id "Graphics card". The recognition and icon tests both expect its
    /// colour #2E8B57.
    /// </summary>
    private const string GraphicsCard = "57347ca924597744596b4e71";

    private async Task<string> SignInAsync()
    {
        // Redirects are not followed, so the token stays readable in the authorize reply's
        // Location. The split takes everything after "token=" as it is, without URL-decoding.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var nonce = JsonDocument.Parse(await (await http.PostAsync(server.Url + "/companion/nonce", null)).Content.ReadAsStringAsync())
            .RootElement.GetProperty("nonce").GetString();
        var reply = await http.GetAsync($"{server.Url}/companion/authorize?nonce={nonce}&device_name=tests");
        return reply.Headers.Location!.OriginalString.Split(new[] { "token=" }, StringSplitOptions.None)[1];
    }

    private static string PackPath => Path.Combine(ArgusPackManager.Folder, "items.pack");

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        // The dashed hex form is only compared with itself, so its format does not matter.
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// Builds a frame with four bytes per pixel in B, G, R, A order, row by row. It is filled dark
    /// grey, with one rectangle in the given colour.
    /// </summary>
    private static PixelFrame Frame(int width, int height, Rectangle patch, Color colour)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            Color c = patch.Contains(x, y) ? colour : Color.FromArgb(40, 40, 40);
            // For example, pixel x=2, y=1 in a 300-wide frame starts at byte (1*300+2)*4 = 1208.
            int o = (y * width + x) * 4;
            (pixels[o], pixels[o + 1], pixels[o + 2], pixels[o + 3]) = (c.B, c.G, c.R, 255);
        }
        return new PixelFrame(width, height, pixels);
    }

    [Fact]
    public async Task Scanner_StartsThroughDownloadLoadingAndPricesAndStops()
    {
        // An empty pack folder forces the full path: download, load, prices.
        if (Directory.Exists(ArgusPackManager.Folder)) Directory.Delete(ArgusPackManager.Folder, true);
        var config = new UserConfig { Token = await SignInAsync() };
        // Runs posted callbacks at once, so every progress report is in the list when StartAsync returns.
        var inline = new InlineContext();
        // The context is set as current and is also handed to the service, so callbacks posted
        // either way run before StartAsync returns.
        SynchronizationContext.SetSynchronizationContext(inline);
        using var service = new ItemScannerService(() => config, () => "pve", inline);
        var phases = new List<ScannerProgress>();
        await service.StartAsync(new SyncProgress<ScannerProgress>(phases.Add), default);

        Assert.True(service.IsRunning);
        Assert.Contains(phases, p => p.Phase == ScannerPhase.Downloading && p.Fraction > 0);
        // After Distinct, the phases must appear in exactly this order. At least one download
        // report must carry a fraction above zero.
        Assert.Equal("Downloading Loading Prices Ready", string.Join(" ", phases.Select(p => p.Phase).Distinct()));
        Assert.True(File.Exists(PackPath));
        service.Stop();
        Assert.False(service.IsRunning);
    }

    [Fact]
    public async Task Pack_IsLoadedWithItsKeyAndRecognisesAnItemByItsPixels()
    {
        string token = await SignInAsync();
        using var manager = new ArgusPackManager(() => token);
        // EnsureAsync returns the local pack path and the key the server handed out. The pack is
        // decrypted with that key.
        PackSource source = await manager.EnsureAsync(new SyncProgress<double>(_ => { }), default);
        using ArgusPack pack = ArgusPack.Load(source.Path, source.Key, new EmbeddingOptions(true, 0, 0));
        Assert.Contains(pack.Items, i => i.Id == GraphicsCard && i.Name == "Graphics card");

        using EvidenceScanner scanner = pack.CreateScanner(new Argus.Ocr.WindowsTooltipReader(), null, null);
        // A pitch of 63 matches the cell size the frame is drawn with, so the 126x63 patch is a
        // 2x1 item.
        scanner.ExpectedPitch = 63;
        // A 2x1 item of the graphics card's colour (#2E8B57) at 40,50.
        PixelFrame frame = Frame(300, 200, new Rectangle(40, 50, 126, 63), Color.FromArgb(0x2E, 0x8B, 0x57));
        // The point 100,80 lies inside the patch (x 40..165, y 50..112), so the item is found with
        // exactly the patch's bounds.
        Recognition found = scanner.Recognize(frame, 100, 80, ScanMode.Grid);
        Assert.Equal((RecognitionStatus.Found, GraphicsCard), (found.Status, found.ItemId));
        Assert.Equal(new ImageRect(40, 50, 126, 63), found.Best!.Bounds);

        // The point 250,150 is plain background, so nothing is found and there is no best match.
        Recognition empty = scanner.Recognize(frame, 250, 150, ScanMode.Grid);
        Assert.Equal((RecognitionStatus.NotFound, null), (empty.Status, empty.ItemId));
        Assert.Null(empty.Best);
    }

    [Fact]
    public async Task Pack_OnDiskIsReusedWhenItMatchesAndReplacedWhenNot()
    {
        string token = await SignInAsync();
        using var manager = new ArgusPackManager(() => token);
        await manager.EnsureAsync(new SyncProgress<double>(_ => { }), default);
        // The first call downloads the pack. Its hash becomes the reference, and its write time is
        // set back so that any rewrite would show.
        string expected = Sha256(PackPath);
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(PackPath, old);

        await manager.EnsureAsync(new SyncProgress<double>(_ => { }), default);
        // A pack that matches the server's offer is kept. The unchanged write time proves it was
        // not downloaded again.
        Assert.Equal(old, File.GetLastWriteTimeUtc(PackPath));

        // Other bytes no longer match the offer's SHA-256, so the next call replaces the file with
        // the served pack.
        File.WriteAllText(PackPath, "stale pack");
        await manager.EnsureAsync(new SyncProgress<double>(_ => { }), default);
        Assert.Equal(expected, Sha256(PackPath));
    }

    [Fact]
    public async Task Pack_WhoseSha256DoesNotMatchIsRefusedAndNotKept()
    {
        if (Directory.Exists(ArgusPackManager.Folder)) Directory.Delete(ArgusPackManager.Folder, true);
        string token = await SignInAsync();
        using var admin = new HttpClient();
        using var manager = new ArgusPackManager(() => token);
        (await admin.PostAsync(server.Url + "/admin/scanner/corrupt?on=true", null)).EnsureSuccessStatusCode();
        // With corruption on, the server serves the file with its last byte flipped while the
        // offer keeps the true hash. The check must throw and leave no file in the emptied folder.
        try
        {
            await Assert.ThrowsAsync<ScannerDataUnavailableException>(() => manager.EnsureAsync(new SyncProgress<double>(_ => { }), default));
            Assert.Empty(Directory.GetFiles(ArgusPackManager.Folder));
        }
        finally
        {
            // Corruption is switched off in finally, so later tests get a good pack even when an
            // assertion fails.
            await admin.PostAsync(server.Url + "/admin/scanner/corrupt?on=false", null);
        }
    }

    /// <summary>
    /// The server's pack endpoints answer Unauthorized to no token or to one it never issued, and
    /// the manager turns that into this exception.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not-a-token")]
    public async Task Pack_WithoutAValidTokenIsUnavailable(string? token)
    {
        using var manager = new ArgusPackManager(() => token);
        await Assert.ThrowsAsync<ScannerDataUnavailableException>(() => manager.EnsureAsync(new SyncProgress<double>(_ => { }), default));
    }

    [Fact]
    public async Task ItemIcon_IsFetchedDecodedAndCachedAndAMissingOneIsNull()
    {
        // An empty cache forces a fetch from the icon host. The WebP file is decoded, one pixel is
        // checked against the item's colour, and the file is cached under its id.
        if (Directory.Exists(ItemImages.Folder)) Directory.Delete(ItemImages.Folder, true);
        using var images = new ItemImages();
        Bitmap? icon = await images.GetAsync(GraphicsCard);
        Assert.Equal(Color.FromArgb(0x2E, 0x8B, 0x57).ToArgb(), icon!.GetPixel(10, 10).ToArgb());
        Assert.True(File.Exists(Path.Combine(ItemImages.Folder, GraphicsCard + ".webp")));
        // The server answers 404 for an id without an icon file, which comes back here as null.
        Assert.Null(await images.GetAsync("000000000000000000000000"));
    }

    [Fact]
    public async Task Prices_AreLoadedPerGameType()
    {
        using var prices = new PriceService();
        // Nothing is loaded before EnsureAsync, so Current is null.
        Assert.Null(prices.Current("pve"));
        await prices.EnsureAsync("pve", null, default);
        await prices.EnsureAsync("regular", null, default);
        // Each game type keeps its own table. The same item is 52,000 in pve and 33,000 in
        // regular, and an item priced only in regular is absent from pve.
        Assert.Equal(52000, prices.Current("pve")!.Find("5734758f24597738025ee253")!.Flea);
        Assert.Equal(33000, prices.Current("regular")!.Find("5734758f24597738025ee253")!.Flea);
        Assert.Equal("Therapist", prices.Current("regular")!.Find("544fb45d4bdc2dee738b4568")!.Traders[0].Name);
        Assert.Null(prices.Current("pve")!.Find("544fb45d4bdc2dee738b4568"));
        // The server accepts only regular and pve. Any other game type gets BadRequest, which
        // comes out as the same exception as an unavailable pack.
        await Assert.ThrowsAsync<ScannerDataUnavailableException>(() => prices.EnsureAsync("arena", null, default));
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;, so the list is complete when the call returns.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private sealed class InlineContext : SynchronizationContext
    {
        /// <summary>
        /// Each posted callback runs at once on the posting thread instead of being queued.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }
}
