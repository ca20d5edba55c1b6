using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Minimal INotifyPropertyChanged base for view models rendered in Avalonia
/// data templates, so that mutable properties can notify their bindings.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call Raise() bare;
    /// computed properties must be named explicitly, as IsExpanded's setter does.
    /// </summary>
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// ViewModel wrapper for a single collapsible opening row in the repertoire table.
/// </summary>
public sealed class OpeningRowVm : Observable
{
    public string RowId { get; init; } = "";
    public string Title { get; init; } = "";
    public bool IsFamily { get; init; }
    public bool HasVariants { get; init; }
    /// <summary>
    /// Depends on IsExpanded, so its setter raises a change for this name; rows without variants
    /// always show a dash whatever IsExpanded holds.
    /// </summary>
    public string ChevronGlyph => HasVariants ? (IsExpanded ? "▾" : "▸") : "–";
    public string VariantCountText { get; init; } = "";
    public IBrush ChevronBrush { get; init; } = Brushes.Gray;
    public string Eco { get; init; } = "";
    public string GamesText { get; init; } = "";
    public string WinsText { get; init; } = "";
    public string DrawsText { get; init; } = "";
    public string LossesText { get; init; } = "";
    public string VerdictText { get; init; } = "";
    public IBrush VerdictBrush { get; init; } = Brushes.Gray;
    public IBrush VerdictFill { get; init; } = Brushes.Transparent;
    public string AccuracyText { get; init; } = "";
    public IBrush AccuracyBrush { get; init; } = Brushes.Gray;
    /// <summary>
    /// Defaults to a dash rather than empty, unlike the other text properties.
    /// </summary>
    public string EpText { get; init; } = "—";
    public IBrush EpBrush { get; init; } = Brushes.Gray;
    /// <summary>
    /// Each row gets its own default request instance rather than a shared one.
    /// </summary>
    public OpenGamesRequest Request { get; init; } = new();
    public double MetricsWidth { get; init; } = 118;
    public bool ShowVerdict { get; init; }
    public double AccuracyFontSize { get; init; } = 12;
    public FontWeight AccuracyFontWeight { get; init; } = FontWeight.SemiBold;
    /// <summary>
    /// VariantsVisible reads its count when IsExpanded changes; a plain List raises nothing, so
    /// adding variants after binding will not refresh it.
    /// </summary>
    public List<OpeningRowVm> Variants { get; init; } = new();

    // Settable so a two-way binding can write the expanded state back;
    // notifies the properties that depend on it.
    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // Returning early on an unchanged value keeps a two-way binding from raising the same
            // three notifications again after it writes back.
            if (_expanded == value) return;
            _expanded = value;
            Raise(nameof(IsExpanded));
            Raise(nameof(ChevronGlyph));
            // VariantsVisible also depends on Variants.Count, which cannot change notifications
            // here, so only IsExpanded triggers this.
            Raise(nameof(VariantsVisible));
        }
    }
    private bool _expanded;
    /// <summary>
    /// Variants show only when there are two or more; a family with a single variant stays flat
    /// even when expanded, though the chevron still turns.
    /// </summary>
    public bool VariantsVisible => IsExpanded && Variants.Count > 1;
}

/// <summary>
/// ViewModel wrapper for a column of opening rows in the repertoire table.
/// </summary>
public sealed class OpeningColumnVm
{
    public string Title { get; init; } = "";
    public IBrush DotBrush { get; init; } = Brushes.White;
    public bool IsEmpty { get; init; }
    public List<OpeningRowVm> Rows { get; init; } = new();
}

/// <summary>
/// ViewModel wrapper for a time-class card in the performance-by-context section.
/// </summary>
public sealed class TimeClassCardVm
{
    public string Label { get; init; } = "";
    public string TotalGamesText { get; init; } = "";
    public string DeltaText { get; init; } = "";
    public IBrush DeltaBrush { get; init; } = Brushes.Gray;
    public bool ShowDelta { get; init; }
    public bool ShowWhite { get; init; }
    public string WhiteAccuracyText { get; init; } = "";
    public double WhiteAccuracy { get; init; }
    public bool ShowBlack { get; init; }
    public string BlackAccuracyText { get; init; } = "";
    public double BlackAccuracy { get; init; }
    public string WinsText { get; init; } = "";
    public string DrawsText { get; init; } = "";
    public string LossesText { get; init; } = "";
    public string WinRateText { get; init; } = "";
    public IBrush WinRateBrush { get; init; } = Brushes.Gray;
    /// <summary>
    /// Opacity is in the range 0 to 1; 1.0 renders the card fully opaque by default.
    /// </summary>
    public double CardOpacity { get; init; } = 1.0;
}

/// <summary>
/// ViewModel wrapper for an Elo rating threshold row in the performance-by-Elo section.
/// </summary>
public sealed class EloRowVm
{
    public string Label { get; init; } = "";
    public string GamesText { get; init; } = "";
    public string WinsText { get; init; } = "";
    public string DrawsText { get; init; } = "";
    public string LossesText { get; init; } = "";
    public string WinRateText { get; init; } = "";
    public IBrush WinRateBrush { get; init; } = Brushes.Gray;
    public string AccuracyText { get; init; } = "";
    public IBrush AccuracyBrush { get; init; } = Brushes.Gray;
    public double RowOpacity { get; init; } = 1.0;
}

/// <summary>
/// ViewModel wrapper for a donut legend entry (dot + label + count/share).
/// </summary>
public sealed class DonutLegendVm
{
    public IBrush Dot { get; init; } = Brushes.Gray;
    public string Label { get; init; } = "";
    public string CountText { get; init; } = "";
    public string ShareText { get; init; } = "";
}

/// <summary>
/// ViewModel wrapper for a weak-branch bar item.
/// </summary>
public sealed class WeakBranchVm
{
    public Guid RootNodeId { get; init; }
    public string Label { get; init; } = "";
    public string MasteryText { get; init; } = "";
    public IBrush MasteryBrush { get; init; } = Brushes.Gray;
}

/// <summary>
/// ViewModel wrapper for a priority position item.
/// </summary>
public sealed class PriorityPositionVm
{
    public string PathSan { get; init; } = "";
    public string Detail { get; init; } = "";
}
