// Stand-in for Argus.Ocr, the real engine's tooltip reader (Windows OCR). It reads nothing.
namespace Argus.Ocr;

/// <summary>Reads the item tooltip text in a region of a frame.</summary>
public interface ITooltipReader
{
    string? Read(PixelFrame frame, ImageRect region);
}

/// <summary>The Windows OCR reader; the stand-in has no OCR and returns no text.</summary>
public sealed class WindowsTooltipReader : ITooltipReader
{
    public string? Read(PixelFrame frame, ImageRect region) => null;
}
