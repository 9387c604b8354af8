namespace Albetro.Shared;

/// <summary>Fonts of the kit.</summary>
internal static class FontHelper
{
    /// <summary>
    /// The kit's display font. Bender itself is not shipped, so the system's sans-serif family
    /// stands in for it, a tenth smaller: its lines are taller than Bender's, and at full size a
    /// title no longer fits the label height the layouts were drawn for (Mono then drops the text).
    /// </summary>
    public static Font Bender(float size, FontStyle style = FontStyle.Regular) =>
        new(FontFamily.GenericSansSerif, size * 0.9f, style);
}
