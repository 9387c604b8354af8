using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace TorlaVel.Scanner;

/// <summary>
/// The overlay's thumbnail: the item's icon from assets.tarkov.dev, fetched as
/// the base image under the item's id. Cached on disk, then in memory, because
/// the overlay draws one per scan and the same handful of items keeps coming back.
///
/// Decoded with OpenCV like everything else WebP in this program —
/// System.Drawing has no WebP codec.
/// </summary>
internal sealed class ItemImages : IDisposable
{
    /// <summary>
    /// One client for the service's lifetime; the 20 second timeout surfaces as
    /// TaskCanceledException, which the fetch below treats as a missing icon.
    /// </summary>
    private readonly HttpClient _http = CreateClient();
    /// <summary>
    /// Ordinal keys: item ids are matched exactly. Only successful decodes are stored, so a failed
    /// fetch is retried on the next scan.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bitmap> _memory = new(StringComparer.Ordinal);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"dortezo_torlavel/{AppVersion.Current} (+https://companion.example)");
        return client;
    }

    public static string Folder => Path.Combine(AppSettings.LocalDataDir, "Argus", "icons");

    /// <summary>
    /// The icon, downloaded once and remembered. Null means the item has no
    /// image or the network is gone — the overlay copes with both.
    /// </summary>
    public async Task<Bitmap?> GetAsync(string itemId, CancellationToken ct = default)
    {
        // Two scans of the same item can both miss here and both fetch; the later write below
        // replaces the earlier bitmap in the dictionary.
        if (_memory.TryGetValue(itemId, out Bitmap? cached))
            return cached;

        Bitmap? image = null;
        try
        {
            string path = Path.Combine(Folder, itemId + ".webp");
            byte[]? bytes = File.Exists(path)
                ? await File.ReadAllBytesAsync(path, ct)
                : null;
            // The disk copy wins whenever it exists and decodes, so an icon is downloaded once per
            // folder.
            if (bytes is null)
            {
                bytes = await _http.GetByteArrayAsync($"{AppSettings.ItemIconUrl}/{itemId}-base-image.webp", ct);
                // The file is written only after the whole download arrived, so a dropped
                // connection leaves no partial file behind.
                Directory.CreateDirectory(Folder);
                await File.WriteAllBytesAsync(path, bytes, ct);
            }
            image = Decode(bytes);
            // A disk copy that does not decode (cut short by an interrupted write) is removed, so
            // the next scan downloads the icon again.
            if (image is null) File.Delete(path);
        }
        // A missing icon costs the overlay a placeholder and nothing else, so
        // every way of failing — no network, a 404, a file that will not
        // decode — must end the same way: null, the scan goes ahead.
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or OpenCVException)
        {
            // A cancellation the caller asked for still propagates; only the client's own timeout
            // is swallowed as a miss.
            if (ct.IsCancellationRequested) throw;
        }

        if (image is not null) _memory[itemId] = image;
        return image;
    }

    private static Bitmap? Decode(byte[] bytes)
    {
        using Mat source = Cv2.ImDecode(bytes, ImreadModes.Unchanged);
        // Bytes that are not an image give an empty Mat, not an exception, so this is the
        // decode-failure path.
        if (source.Empty()) return null;

        using var bgra = new Mat();
        // The bitmap below is 32bpp ARGB, whose byte order matches BGRA; every input is widened to
        // four channels first.
        switch (source.Channels())
        {
            case 4: source.CopyTo(bgra); break;
            case 3: Cv2.CvtColor(source, bgra, ColorConversionCodes.BGR2BGRA); break;
            default: Cv2.CvtColor(source, bgra, ColorConversionCodes.GRAY2BGRA); break;
        }

        // The pixels are copied row by row into memory the bitmap owns, so it
        // outlives the Mat.
        var bitmap = new Bitmap(bgra.Width, bgra.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
            new Rectangle(0, 0, bgra.Width, bgra.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // One row is Width * 4 bytes; stride may be padded, so each row goes to Scan0 + y *
            // Stride, not one block copy.
            byte[] row = new byte[bgra.Width * 4];
            for (int y = 0; y < bgra.Height; y++)
            {
                Marshal.Copy(bgra.Ptr(y), row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    public void Dispose()
    {
        _http.Dispose();
        // Bitmaps handed to the overlay are these same instances, so they stop being usable after
        // this.
        foreach (Bitmap b in _memory.Values) b?.Dispose();
        _memory.Clear();
    }
}
