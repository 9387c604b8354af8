using System.Runtime.CompilerServices;

namespace TorlaVel.Tests;

internal static class WinFormsFirst
{
    // Mono's WinForms initialises GTK 2; once OpenCV has loaded GTK 3 that aborts the process, so bring WinForms up first, as the app does.
    [ModuleInitializer]
    internal static void Initialize() => _ = new Control().Handle;
}
