// Stand-in for the maker's uninstaller, which is a separate program and not part of this project.
// It records its arguments in uninstall.log beside itself, waits for the app given by /pid to exit
// and, when /remove-data is given, removes the /roaming= and /local= folders. It removes no program
// files.
using System.Diagnostics;

var log = Path.Combine(AppContext.BaseDirectory, "uninstall.log");
File.AppendAllText(log, $"{DateTime.Now:s} started: {string.Join(" ", args)}{Environment.NewLine}");

string? Value(string name) =>
    args.FirstOrDefault(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase))?.Substring(name.Length);

if (int.TryParse(Value("/pid="), out var pid))
{
    try { Process.GetProcessById(pid).WaitForExit(); } catch (ArgumentException) { /* already gone */ }
}

if (args.Contains("/remove-data", StringComparer.OrdinalIgnoreCase))
{
    foreach (var folder in new[] { Value("/roaming="), Value("/local=") })
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
        Directory.Delete(folder, true);
        File.AppendAllText(log, $"removed {folder}{Environment.NewLine}");
    }
}

File.AppendAllText(log, $"{DateTime.Now:s} done{Environment.NewLine}");
