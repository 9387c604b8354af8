namespace Albetro.Shared;

/// <summary>The dark theme's colours, shared by every form of the kit.</summary>
internal static class Palette
{
    public static readonly Color Background = Color.FromArgb(17, 19, 22);
    public static readonly Color Surface = Color.FromArgb(28, 31, 36);
    public static readonly Color Border = Color.FromArgb(52, 56, 63);
    public static readonly Color Text = Color.FromArgb(232, 230, 223);
    public static readonly Color Muted = Color.FromArgb(138, 141, 148);
    public static readonly Color Gold = Color.FromArgb(201, 168, 92);
    public static readonly Color Danger = Color.FromArgb(224, 92, 80);
    public static readonly Color Success = Color.FromArgb(52, 211, 153);
}
