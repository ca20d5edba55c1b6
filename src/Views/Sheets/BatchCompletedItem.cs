using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Ligne « déjà traitée » du panneau Export feuilles : nom, icône d'état et précision
/// moyenne. Un texte partiel (<see cref="PartialText" />), s'il est présent, remplace
/// la précision affichée.
///</summary>
public sealed class BatchCompletedItem
{
    public required string Name { get; init; }

    public double? AverageAccuracy { get; init; }

    public string? PartialText { get; init; }

    public required bool Success { get; init; }

    /// <summary>
    /// Keys name icon resources; a failed export always shows the cross.
    /// </summary>
    public string IconKey => Success ? "IconCheckmarkCircleFill" : "IconXmarkCircleFill";

    /// <summary>
    /// Looks up the theme brush on every read and falls back to gray if the key is missing.
    /// Requires Application.Current to be set.
    /// </summary>
    public IBrush GlyphBrush
        => Application.Current!.TryFindResource(Success ? "Success" : "Error", out var brush)
            ? (IBrush)brush!
            : Brushes.Gray;

    /// <summary>
    /// The cast truncates toward zero, so 87.9 shows as "87 %". No accuracy gives "—", and
    /// PartialText wins over both.
    /// </summary>
    public string AccuracyText
        => this.PartialText ?? (this.AverageAccuracy is { } accuracy
            ? ((int)accuracy).ToString(CultureInfo.InvariantCulture) + " %"
            : "—");
}
