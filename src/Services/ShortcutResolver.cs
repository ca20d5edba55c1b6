/*
 * Maps an Avalonia key press to a configured ShortcutAction. The key is first turned into a
 * catalog name, then the shortcut rows in AppSettings are scanned for the first exact match on
 * that name and on the modifiers.
 */
using Avalonia.Input;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Services;

public static class ShortcutResolver
{
    /// <summary>
    /// Letters and digits become one lowercase character, so Key.C gives "c" and Key.D7 gives "7";
    /// keys not listed give null, and Resolve then matches nothing.
    /// </summary>
    public static string? CatalogKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z    => ((char)('a' + (key - Key.A))).ToString(),
        >= Key.D0 and <= Key.D9  => ((char)('0' + (key - Key.D0))).ToString(),
        Key.Left => "left",   Key.Right => "right",
        Key.Up   => "up",     Key.Down  => "down",
        Key.Tab  => "tab",    Key.Escape => "escape",
        Key.Enter => "return", Key.Back => "delete",
        _ => null,
    };

    public static ShortcutAction? Resolve(KeyEventArgs e) => Resolve(e.Key, e.KeyModifiers);

    public static ShortcutAction? Resolve(Key key, KeyModifiers modifiers)
    {
        var code = CatalogKey(key);
        if (code is null) return null;
        bool command = modifiers.HasFlag(KeyModifiers.Control);
        bool option = modifiers.HasFlag(KeyModifiers.Alt);
        bool shift = modifiers.HasFlag(KeyModifiers.Shift);
        foreach (var row in AppSettings.Current.Shortcuts)
        {
            var b = row.Binding;
            if (b.Key != code) continue;
            // Ctrl matches a binding flagged with either command or control. Option and shift must
            // agree exactly, and the first matching row in list order wins.
            if ((b.HasCommand || b.HasControl) != command || b.HasOption != option || b.HasShift != shift)
                continue;
            return row.Action;
        }
        return null;
    }
}
