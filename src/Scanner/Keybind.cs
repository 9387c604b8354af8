namespace TorlaVel.Scanner;

/// A single in-game key combo: modifiers plus either a keyboard key or a mouse button.
/// Immutable.
internal sealed record Keybind(
    bool Ctrl,
    bool Alt,
    bool Shift,
    int VirtualKey,
    MouseKey Mouse)
{
    /// <summary>
    /// A bare middle click passes IsUsable, since only left and right need a modifier.
    /// </summary>
    public static readonly Keybind Default = new(false, false, false, 0, MouseKey.Middle);

    public bool IsMouse => Mouse != MouseKey.None;

    public bool HasModifier => Ctrl || Alt || Shift;

    /// Usable as a scan trigger: some trigger key is set, and a plain left or right
    /// click needs a modifier so it can't fire on normal play.
    public bool IsUsable
        => (IsMouse || VirtualKey != 0)
           && (HasModifier || Mouse is not (MouseKey.Left or MouseKey.Right));

    /// Parses "Ctrl+Shift+F5" / "MouseX1" / "Ctrl+MouseLeft". Null or bad text falls
    /// back to the default.
    public static Keybind ParseOrDefault(string? text)
        => TryParse(text, out var keybind) ? keybind! : Default;

    public static bool TryParse(string? text, out Keybind? keybind)
    {
        // Set before any early return, so a caller that ignores the result still gets the
        // middle-button default rather than null.
        keybind = Default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var ctrl = false;
        var alt = false;
        var shift = false;
        var vk = 0;
        var mouse = MouseKey.None;

        foreach (var part in text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "mouseleft": mouse = MouseKey.Left; break;
                case "mouseright": mouse = MouseKey.Right; break;
                case "mousemiddle": mouse = MouseKey.Middle; break;
                case "mousex1": mouse = MouseKey.X1; break;
                case "mousex2": mouse = MouseKey.X2; break;
                default:
                    // Any unknown token rejects the whole text, so "Ctrl+Foo" falls back to the
                    // default instead of binding Ctrl alone.
                    if (!KeysByName.TryGetValue(part.ToUpperInvariant(), out var code))
                        return false;
                    // A later key replaces an earlier one, so "A+B" binds B; a repeated mouse
                    // token likewise keeps the last.
                    vk = code;
                    break;
            }
        }

        // One trigger only - a mouse button and a key can't both fire.
        if (mouse != MouseKey.None && vk != 0) return false;

        var parsed = new Keybind(ctrl, alt, shift, vk, mouse);
        // Rejects modifier-only text such as "Ctrl+Shift" (no trigger) and a bare MouseLeft or
        // MouseRight.
        if (!parsed.IsUsable) return false;
        keybind = parsed;
        return true;
    }

    public override string ToString()
    {
        var parts = new List<string>(4);
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        // With no mouse button, the name comes from Keys; a code not in the table gives a default
        // tuple whose Name is null, printed as "?".
        parts.Add(Mouse == MouseKey.None
            ? Keys.FirstOrDefault(key => key.VirtualKey == VirtualKey).Name ?? "?"
            : $"Mouse{Mouse}");
        return string.Join('+', parts);
    }

    // Keyboard names usable as the trigger key. Modifiers are handled above and
    // mouse buttons live in MouseKey.
    private static readonly (string Name, int VirtualKey)[] Keys = BuildKeys();
    /// <summary>
    /// Upper-cased names make lookup case-insensitive; duplicate names would make this initializer
    /// throw.
    /// </summary>
    private static readonly Dictionary<string, int> KeysByName =
        Keys.ToDictionary(key => key.Name.ToUpperInvariant(), key => key.VirtualKey);

    private static (string Name, int VirtualKey)[] BuildKeys()
    {
        var keys = new List<(string, int)>();
        // Letters and digits use their own character code as the key code, e.g. 'A' is 0x41.
        for (var c = 'A'; c <= 'Z'; c++) keys.Add((c.ToString(), c));
        for (var c = '0'; c <= '9'; c++) keys.Add((c.ToString(), c));
        // F1 is 0x70, so F24 is 0x70 + 23 = 0x87.
        for (var i = 1; i <= 24; i++) keys.Add(($"F{i}", 0x70 + i - 1));
        for (var i = 0; i <= 9; i++) keys.Add(($"Num{i}", 0x60 + i));   // numpad digits
        keys.AddRange(new[]
        {
            ("Space", 0x20), ("Tab", 0x09), ("Enter", 0x0D), ("Backspace", 0x08),
            ("Insert", 0x2D), ("Delete", 0x2E), ("Home", 0x24), ("End", 0x23),
            ("PageUp", 0x21), ("PageDown", 0x22), ("Up", 0x26), ("Down", 0x28),
            ("Left", 0x25), ("Right", 0x27), ("CapsLock", 0x14), ("Pause", 0x13),
            ("ScrollLock", 0x91), ("PrintScreen", 0x2C),
            ("NumAdd", 0x6B), ("NumSubtract", 0x6D), ("NumMultiply", 0x6A),
            ("NumDivide", 0x6F), ("NumDecimal", 0x6E),
            ("Semicolon", 0xBA), ("Equal", 0xBB), ("Comma", 0xBC), ("Minus", 0xBD),
            ("Period", 0xBE), ("Slash", 0xBF), ("Backquote", 0xC0), ("BracketLeft", 0xDB),
            ("Backslash", 0xDC), ("BracketRight", 0xDD), ("Quote", 0xDE),
        });
        return keys.ToArray();
    }
}
