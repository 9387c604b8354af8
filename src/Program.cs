using System.Diagnostics;

namespace TorlaVel;

internal static class Program
{
    public const string UninstallArgument = "--uninstall";
    public static readonly string PendingUninstallFile = Path.Combine(
        AppSettings.RoamingDataDir, "pending_uninstall");

    [STAThread]
    static void Main(string[] args)
    {
        // The flag is matched case-insensitively and may be in any position among the arguments.
        bool uninstall = Array.Exists(args, arg =>
            string.Equals(arg, UninstallArgument, StringComparison.OrdinalIgnoreCase));
        // An uninstall run skips this, so it does not write the protocol key again.
        if (!uninstall) RegisterProtocolHandler();

        // Mutex-based single instance
        using var mutex = new Mutex(true, AppSettings.MutexName, out bool first);
        // The mutex is already owned, so another copy is running.
        if (!first)
        {
            // Forward un-install request / token to running instance
            Directory.CreateDirectory(AppSettings.RoamingDataDir);
            if (uninstall)
            {
                // Only the file's existence is the signal, so its content is left empty.
                File.WriteAllText(PendingUninstallFile, string.Empty);
                return;
            }
            // Only the first argument is checked, and any other argument from a second launch is
            // dropped.
            if (args.Length > 0 && args[0].StartsWith("tarkalyzer://", StringComparison.OrdinalIgnoreCase))
            {
                // Leave the launch URI in a file for the running instance to pick up
                File.WriteAllText(Path.Combine(AppSettings.RoamingDataDir, "pending_auth.txt"), args[0]);
            }
            return;
        }

        // This must run before any form is created.
        ApplicationConfiguration.Initialize();

        if (uninstall)
        {
            // The uninstall form gets the token saved in the user config, not one from the launch
            // arguments.
            using var u = new UninstallForm(UserConfig.Load().Token);
            Application.Run(u);
            return;
        }

        Application.Run(new TrayApplicationContext(ExtractTokenFromArgs(args)));
    }

    /// <summary>Pulls <c>token=...</c> out of a <c>tarkalyzer://auth?token=...</c> launch URI.</summary>
    internal static string? ExtractTokenFromArgs(string[] args)
    {
        if (args.Length == 0) return null;
        var arg = args[0];
        if (!arg.StartsWith("tarkalyzer://", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var uri = new Uri(arg);
            foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // The split keeps any later '=' inside the value, and the key must match "token"
                // exactly, with case.
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0] == "token")
                    return Uri.UnescapeDataString(kv[1]);
            }
        }
        catch { }
        return null;
    }

    static void RegisterProtocolHandler()
    {
        try
        {
            // If ProcessPath is null, the main module file name is used instead.
            var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\tarkalyzer");
            key.SetValue("", "TorlaVel");
            // This empty value is what marks the key as a URL scheme handler.
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exePath}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // Windows replaces %1 with the whole URI, which then reaches Main as args[0].
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch { }
    }
}
