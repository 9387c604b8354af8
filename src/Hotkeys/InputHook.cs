using System.Runtime.InteropServices;
using TorlaVel.Scanner;

namespace TorlaVel.Hotkeys;

/// <summary>
/// Global low-level keyboard and mouse hooks. They live on a thread of their own, because Windows
/// delivers low-level hook calls through the installing thread's message loop. Events are raised on
/// the synchronization context the hook was created on (the UI thread), or on the hook thread when
/// there is none.
/// </summary>
internal sealed class InputHook : IDisposable
{
    private const int WhKeyboardLl = 13, WhMouseLl = 14;
    private const int WmQuit = 0x12, WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105;
    private const int WmLButtonDown = 0x201, WmRButtonDown = 0x204, WmMButtonDown = 0x207, WmMouseWheel = 0x20A,
        WmXButtonDown = 0x20B;

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _started = new();
    // Held in fields: the native side calls these delegates for as long as the hooks are installed.
    private readonly HookProc _keyboardProc, _mouseProc;
    private readonly HashSet<int> _keysDown = new();
    private int _threadId;
    private Exception? _failure;
    private volatile Keybind _keybind = Keybind.Default;

    public InputHook()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
        _thread = new Thread(Run) { IsBackground = true, Name = "InputHook" };
        _thread.Start();
        _started.Wait();
        if (_failure is not null) throw new InvalidOperationException("The input hooks could not be installed.", _failure);
    }

    public Keybind Keybind { get => _keybind; set => _keybind = value; }

    /// <summary>The bound combo went down.</summary>
    public event EventHandler? Triggered;

    /// <summary>The mouse wheel turned.</summary>
    public event EventHandler? Scrolled;

    /// <summary>
    /// The matching rule: the trigger (the bound key, or the bound button) goes down while exactly
    /// the bound modifiers are held; an extra modifier means another combo, so it does not fire.
    /// </summary>
    public static bool Matches(Keybind bind, bool ctrl, bool alt, bool shift, int virtualKey, MouseKey mouse)
        => (bind.IsMouse ? mouse == bind.Mouse && virtualKey == 0 : mouse == MouseKey.None && virtualKey == bind.VirtualKey && virtualKey != 0)
           && ctrl == bind.Ctrl && alt == bind.Alt && shift == bind.Shift;

    private void Run()
    {
#pragma warning disable CS0618 // the OS thread id PostThreadMessage needs; stable here, the thread has no fibers
        _threadId = AppDomain.GetCurrentThreadId();
#pragma warning restore CS0618
        IntPtr keyboard = IntPtr.Zero, mouse = IntPtr.Zero;
        try
        {
            IntPtr module = Marshal.GetHINSTANCE(typeof(InputHook).Module);
            keyboard = SetWindowsHookExW(WhKeyboardLl, _keyboardProc, module, 0);
            mouse = SetWindowsHookExW(WhMouseLl, _mouseProc, module, 0);
            if (keyboard == IntPtr.Zero || mouse == IntPtr.Zero) throw new InvalidOperationException("SetWindowsHookEx failed.");
        }
        catch (Exception ex)
        {
            // Handed to the constructor, which throws it on the creating thread.
            _failure = ex;
        }
        _started.Set();
        try
        {
            if (_failure is not null) return;
            // GetMessage returns 0 on WM_QUIT and -1 on failure; hook calls arrive inside it.
            while (GetMessageW(out _, IntPtr.Zero, 0, 0) > 0) { }
        }
        finally
        {
            if (keyboard != IntPtr.Zero) UnhookWindowsHookEx(keyboard);
            if (mouse != IntPtr.Zero) UnhookWindowsHookEx(mouse);
        }
    }

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            int vk = Marshal.ReadInt32(data); // KBDLLHOOKSTRUCT.vkCode
            int kind = message.ToInt32();
            if (kind is WmKeyDown or WmSysKeyDown)
            {
                // Auto-repeat sends more downs while the key is held; only the first one counts.
                if (_keysDown.Add(vk)) Check(vk, MouseKey.None);
            }
            else if (kind is WmKeyUp or WmSysKeyUp)
            {
                _keysDown.Remove(vk);
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            switch (message.ToInt32())
            {
                case WmLButtonDown: Check(0, MouseKey.Left); break;
                case WmRButtonDown: Check(0, MouseKey.Right); break;
                case WmMButtonDown: Check(0, MouseKey.Middle); break;
                // MSLLHOOKSTRUCT.mouseData (after the 8-byte point): XBUTTON1 or 2 in its high word.
                case WmXButtonDown:
                    Check(0, (Marshal.ReadInt32(data, 8) >> 16) == 1 ? MouseKey.X1 : MouseKey.X2);
                    break;
                case WmMouseWheel: Raise(Scrolled); break;
            }
        }
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private void Check(int virtualKey, MouseKey mouse)
    {
        bool ctrl = Held(0x11, 0xA2, 0xA3), alt = Held(0x12, 0xA4, 0xA5), shift = Held(0x10, 0xA0, 0xA1);
        if (Matches(_keybind, ctrl, alt, shift, virtualKey, mouse)) Raise(Triggered);
    }

    private bool Held(int either, int left, int right)
        => _keysDown.Contains(either) || _keysDown.Contains(left) || _keysDown.Contains(right);

    private void Raise(EventHandler? handler)
    {
        if (handler is null) return;
        // Posted, so the hook call returns at once: Windows drops hooks that keep input waiting.
        if (_context is null) handler(this, EventArgs.Empty);
        else _context.Post(_ => handler(this, EventArgs.Empty), null);
    }

    public void Dispose()
    {
        if (!_thread.IsAlive) return;
        PostThreadMessageW(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
        _started.Dispose();
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam, LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookExW(int hook, HookProc proc, IntPtr module, int threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Msg message, IntPtr window, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessageW(int threadId, int message, IntPtr wParam, IntPtr lParam);
}
