/*
 * Runs a stub HTTP server as a child dotnet process, shared by the tests in the "stub" collection,
 * which xUnit creates once and disposes after them. The constructor finds the stubs folder,
 * launches the server, gathers its output in a shared log, and polls a ping endpoint until it
 * succeeds. If the process exits or time runs out, it disposes and throws with that log.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;

namespace TorlaVel.Tests;

/// <summary>
/// Starts the built stub server (stubs/Server/bin/Debug/net10.0/Server.dll), serving the installer
/// stand-in as the update, on the port that TORLAVEL_SERVER names; waits until it answers, and
/// kills it when the tests are done.
/// </summary>
public sealed class StubServerFixture : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _log = new();

    public string Url { get; }

    public StubServerFixture()
    {
        // An unset or empty variable falls back to the local default; trimming the slash keeps one
        // slash in Url + "/companion/ping".
        Url = (Environment.GetEnvironmentVariable("TORLAVEL_SERVER") is { Length: > 0 } server ? server : "http://127.0.0.1:5091").TrimEnd('/');
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder; root becomes null past the filesystem root, which
        // triggers the throw below.
        while (root is not null && !Directory.Exists(Path.Combine(root.FullName, "stubs", "Server")))
        {
            root = root.Parent;
        }

        var stubs = Path.Combine(root?.FullName ?? throw new DirectoryNotFoundException("stubs/Server not found above the test folder"), "stubs");
        var dll = Path.Combine(stubs, "Server", "bin", "Debug", "net10.0", "Server.dll");
        var installer = Path.Combine(stubs, "Installer", "bin", "Debug", "net48", "Installer.exe");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {new Uri(Url).Port} --installer \"{installer}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Output events arrive on other threads, so appends lock _log, as does the read when
        // building the exception.
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                // Refused connections throw and are ignored; each attempt is capped at two
                // seconds, and the whole wait at thirty.
                if (http.GetAsync(Url + "/companion/ping").GetAwaiter().GetResult().IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch
            {
                // not listening yet
            }

            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                // A throwing constructor leaves no fixture for anyone to dispose, so the process
                // is killed here.
                Dispose();
                lock (_log) throw new InvalidOperationException($"stub server did not start ({dll}):\n{_log}");
            }

            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
        }
        catch
        {
            // already gone
        }

        _process.Dispose();
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServerFixture>
{
}
