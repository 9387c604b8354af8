// Stand-in for the Argus scanner (see ArgusPack.cs): it finds an item by the colour of the pixels
// around the given point, so what it reports comes only from the frame it is handed.
namespace Argus;

public enum ScanMode { Grid, Accurate }

public enum RecognitionStatus { Found, NotFound }

/// <summary>A rectangle in frame pixels.</summary>
public readonly record struct ImageRect(int X, int Y, int Width, int Height);

/// <summary>A captured image: <paramref name="width"/> x <paramref name="height"/> pixels, 4 bytes each (B, G, R, A), rows packed.</summary>
public sealed class PixelFrame(int width, int height, byte[] bgra)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Bgra { get; } = bgra;
}

/// <summary>The matched item and where it lies in the frame.</summary>
public sealed record Match(string ItemId, ImageRect Bounds);

/// <summary>The nearest item when nothing matched for certain; Similarity 0..1.</summary>
public sealed record EmbeddingGuess(IReadOnlyList<string> ItemIds, double Similarity, ImageRect? Bounds);

/// <summary>Accurate mode's evidence: whether the tooltip was found for the item.</summary>
public sealed record TooltipEvidence(bool Anchored);

public sealed record Recognition(RecognitionStatus Status, Match? Best, EmbeddingGuess? Embedding, TooltipEvidence? Tooltip)
{
    public string? ItemId => Status == RecognitionStatus.Found ? Best?.ItemId : null;

    public IReadOnlyList<string> ItemIds => Best is null ? Array.Empty<string>() : new[] { Best.ItemId };
}

public sealed class EvidenceScanner : IDisposable
{
    /// <summary>Largest per-channel difference from an item's colour that still counts as that item.</summary>
    private const int Tolerance = 12;
    /// <summary>Up to this difference the nearest item is offered as a guess.</summary>
    private const int GuessTolerance = 48;
    /// <summary>The point and this many pixels around it are tried, nearest colour wins.</summary>
    private const int Reach = 2;

    private readonly List<(ItemInfo Item, int R, int G, int B)> _colours;
    private readonly bool _guesses;

    internal EvidenceScanner(List<(ItemInfo, int, int, int)> colours, bool guesses)
    {
        _colours = colours;
        _guesses = guesses;
    }

    /// <summary>The grid cell size the caller expects, in pixels.</summary>
    public double ExpectedPitch { get; set; }

    /// <summary>The cell size measured from the last found item, null until one is found.</summary>
    public double? CalibratedPitch { get; private set; }

    public void ResetCalibration() => CalibratedPitch = null;

    public Recognition Recognize(PixelFrame frame, int x, int y, ScanMode mode)
    {
        int best = -1, distance = int.MaxValue, seedX = x, seedY = y;
        for (int py = y - Reach; py <= y + Reach; py++)
        for (int px = x - Reach; px <= x + Reach; px++)
        {
            if (px < 0 || py < 0 || px >= frame.Width || py >= frame.Height) continue;
            for (int i = 0; i < _colours.Count; i++)
            {
                int d = Distance(frame, px, py, i);
                if (d < distance) (best, distance, seedX, seedY) = (i, d, px, py);
            }
        }

        bool accurate = mode == ScanMode.Accurate;
        if (best >= 0 && distance <= Tolerance)
        {
            ImageRect bounds = Region(frame, seedX, seedY, best, Tolerance);
            if (ExpectedPitch > 0)
                CalibratedPitch = bounds.Height / Math.Max(1, Math.Round(bounds.Height / ExpectedPitch));
            string id = _colours[best].Item.Id;
            return new Recognition(RecognitionStatus.Found, new Match(id, bounds),
                new EmbeddingGuess(new[] { id }, 1 - distance / 255.0, bounds),
                accurate ? new TooltipEvidence(true) : null);
        }

        EmbeddingGuess? guess = _guesses && best >= 0 && distance <= GuessTolerance
            ? new EmbeddingGuess(new[] { _colours[best].Item.Id }, 1 - distance / (2.0 * GuessTolerance),
                Region(frame, seedX, seedY, best, GuessTolerance))
            : null;
        return new Recognition(RecognitionStatus.NotFound, null, guess, accurate ? new TooltipEvidence(false) : null);
    }

    public void Dispose() { }

    private int Distance(PixelFrame frame, int x, int y, int item)
    {
        int o = (y * frame.Width + x) * 4;
        var c = _colours[item];
        return Math.Max(Math.Abs(frame.Bgra[o + 2] - c.R),
            Math.Max(Math.Abs(frame.Bgra[o + 1] - c.G), Math.Abs(frame.Bgra[o] - c.B)));
    }

    /// <summary>Bounding box of the connected pixels within <paramref name="tolerance"/> of the item's colour.</summary>
    private ImageRect Region(PixelFrame frame, int x, int y, int item, int tolerance)
    {
        var seen = new bool[frame.Width * frame.Height];
        var todo = new Stack<(int X, int Y)>();
        todo.Push((x, y));
        int left = x, top = y, right = x, bottom = y;
        while (todo.Count > 0)
        {
            var (px, py) = todo.Pop();
            if (px < 0 || py < 0 || px >= frame.Width || py >= frame.Height || seen[py * frame.Width + px]) continue;
            seen[py * frame.Width + px] = true;
            if (Distance(frame, px, py, item) > tolerance) continue;
            left = Math.Min(left, px); right = Math.Max(right, px);
            top = Math.Min(top, py); bottom = Math.Max(bottom, py);
            todo.Push((px + 1, py)); todo.Push((px - 1, py)); todo.Push((px, py + 1)); todo.Push((px, py - 1));
        }
        return new ImageRect(left, top, right - left + 1, bottom - top + 1);
    }
}
