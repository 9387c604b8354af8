namespace TorlaVel;

/// <summary>What the .NET 6+ generator writes for a WinForms app; net48 has to have it by hand.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
