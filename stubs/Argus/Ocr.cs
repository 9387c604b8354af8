// Stand-in for Argus.Ocr, the real engine's tooltip reader (Windows OCR). It reads nothing.
namespace Argus.Ocr;

/// <summary>Reads the item tooltip text for the scanner.</summary>
public interface ITooltipReader
{
}

/// <summary>The Windows OCR reader; the stand-in has no OCR.</summary>
public sealed class WindowsTooltipReader : ITooltipReader
{
}
