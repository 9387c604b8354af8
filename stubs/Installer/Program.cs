// Stand-in for the maker's update installer, which is a separate program and not part of this
// project; the stub server serves this build as the update's file. It records its arguments in
// installer.log beside itself, waits for the app given by /pid to exit and records that it ran.
using System.Diagnostics;

var log = Path.Combine(AppContext.BaseDirectory, "installer.log");
File.AppendAllText(log, $"{DateTime.Now:s} started: {string.Join(" ", args)}{Environment.NewLine}");

var pidArgument = args.FirstOrDefault(a => a.StartsWith("/pid=", StringComparison.OrdinalIgnoreCase));
if (int.TryParse(pidArgument?.Substring("/pid=".Length), out var pid))
{
    try { Process.GetProcessById(pid).WaitForExit(); } catch (ArgumentException) { /* already gone */ }
}

File.AppendAllText(log, $"{DateTime.Now:s} installed (stand-in: nothing replaced){Environment.NewLine}");
