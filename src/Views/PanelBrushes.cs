using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// <summary>Pinceaux du thème lus depuis un élément, avec une couleur de repli hors thème.</summary>
public static class PanelBrushes
{
    public static IBrush Find(StyledElement host, string key, string fallbackHex)
        => host.TryFindResource(key, host.ActualThemeVariant, out var v) && v is IBrush b ? b : new SolidColorBrush(Color.Parse(fallbackHex));

    public static Color FindColor(StyledElement host, string key, string fallbackHex)
        => host.TryFindResource(key, host.ActualThemeVariant, out var v)
            ? v switch { Color c => c, ISolidColorBrush s => s.Color, _ => Color.Parse(fallbackHex) }
            : Color.Parse(fallbackHex);
}
