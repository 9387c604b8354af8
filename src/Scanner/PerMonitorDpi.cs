using System.Runtime.InteropServices;

namespace TorlaVel.Scanner;

/// <summary>
/// Per-monitor DPI awareness (v2) for the calling thread, so window and capture coordinates are
/// physical pixels on every monitor.
/// </summary>
internal static class PerMonitorDpi
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    /// <summary>Switches the thread over until the result is disposed; a no-op where Windows lacks the call.</summary>
    public static IDisposable Enter()
    {
        try
        {
            return new Scope(SetThreadDpiAwarenessContext(PerMonitorAwareV2));
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return new Scope(IntPtr.Zero);
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly IntPtr _previous;

        public Scope(IntPtr previous)
        {
            _previous = previous;
        }

        // Zero: the switch failed or was unavailable, so there is nothing to restore.
        public void Dispose()
        {
            if (_previous != IntPtr.Zero) SetThreadDpiAwarenessContext(_previous);
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
}
