namespace Dallenex.Windows.Views.Settings;

/// <summary>
///  A keyboard shortcut: one non-modifier key plus a set of modifiers.
///
///  Keys are stored as Avalonia `Key.ToString()` lower-case names so
///  the persisted JSON is platform-stable. The display conversion is
///  what changes per platform (glyphs on Mac, "Ctrl" on Windows).
/// </summary>
public sealed class ShortcutBinding : System.IEquatable<ShortcutBinding>
{
    /// <summary>
    /// Single bits so they can be OR-ed together, e.g. Command+Shift = 4 | 1 = 5.
    /// </summary>
    public const int ShiftBit   = 1;
    public const int OptionBit  = 2; // Avalonia's KeyModifiers.Alt
    public const int CommandBit = 4; // Avalonia's KeyModifiers.Meta (macOS primary)
    public const int ControlBit = 8; // Avalonia's KeyModifiers.Control (Win/Linux primary)

    public ShortcutBinding(string key, int modifierMask)
    {
        Key = key;
        ModifierMask = modifierMask;
    }

    /// <summary>Lower-case Avalonia Key name (e.g. "left", "tab", "g").</summary>
    public string Key { get; }

    /// <summary>Bitmask of ShiftBit / OptionBit / CommandBit /
    ///  ControlBit. Empty when the binding is a naked key.</summary>
    public int ModifierMask { get; }

    public bool HasShift   => (ModifierMask & ShiftBit)   != 0;
    public bool HasOption  => (ModifierMask & OptionBit)  != 0;
    public bool HasCommand => (ModifierMask & CommandBit) != 0;
    public bool HasControl => (ModifierMask & ControlBit) != 0;

    /// <summary>Folds recorded modifier states down to the
    ///  ShortcutBinding mask; Ctrl is stored as the primary (Command) bit.
    ///  Returns null whenever the Windows key is held (rejected by the
    ///  recorder).</summary>
    public static int? RecordedMask(bool shift, bool alt, bool ctrl, bool windows)
    {
        // Any chord held with the Windows key gives null instead of a mask, so the caller can
        // reject it.
        if (windows) return null;
        int mask = 0;
        if (shift) mask |= ShiftBit;
        if (alt)   mask |= OptionBit;
        // Ctrl is stored in CommandBit, not ControlBit, so a binding recorded with Ctrl+Z equals
        // the factory default z + CommandBit.
        if (ctrl)  mask |= CommandBit;
        return mask;
    }

    /// <summary>Windows / Linux label. Both Command and Control show as
    ///  "Ctrl".</summary>
    public string DisplayString
    {
        get
        {
            string s = string.Empty;
            // Command and Control collapse into a single "Ctrl+" label, so two bindings that
            // differ only in those bits read the same here.
            if (HasCommand || HasControl) s += "Ctrl+";
            if (HasOption)  s += "Alt+";
            if (HasShift)   s += "Maj+";
            // An empty key with no modifiers yields an empty label.
            return s + KeyDisplay(Key);
        }
    }

    /// <summary>macOS-flavoured label. Order matches Apple's HIG: ⌃ ⌥ ⇧ ⌘.</summary>
    public string MacDisplayString
    {
        get
        {
            string s = string.Empty;
            if (HasControl) s += "⌃";
            if (HasOption)  s += "⌥";
            if (HasShift)   s += "⇧";
            if (HasCommand) s += "⌘";
            return s + KeyDisplay(Key);
        }
    }

    /// <summary>Maps Avalonia's Key.ToString() to the canonical glyph for
    ///  arrow keys etc. Other keys are shown upper-cased.</summary>
    public static string KeyDisplay(string key) => key switch
    {
        "left"   => "←",
        "right"  => "→",
        "up"     => "↑",
        "down"   => "↓",
        "tab"    => "Tab",
        "escape" => "Échap",
        "return" => "Retour",
        "delete" => "⌫",
        _        => key.ToUpperInvariant(),
    };

    /// <summary>
    /// Equality is ordinal on Key plus an exact mask match, so the same key with any other modifier
    /// bit set is a different binding.
    /// </summary>
    public bool Equals(ShortcutBinding? other) =>
        other is not null && other.Key == Key && other.ModifierMask == ModifierMask;

    public override bool Equals(object? obj) => Equals(obj as ShortcutBinding);
    public override int GetHashCode() => System.HashCode.Combine(Key, ModifierMask);
}
