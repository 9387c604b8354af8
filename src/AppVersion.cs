namespace TorlaVel;

internal static class AppVersion
{
    /// <summary>The assembly version as "major.minor.build", set by Version in the project file.</summary>
    public static string Current { get; } = typeof(AppVersion).Assembly.GetName().Version!.ToString(3);
}
