/*
 * Plain data holders for an insights page: each class carries preformatted text, brushes and flags
 * ready for a view to bind to, and most brush properties start as gray until a value is assigned.
 * The Elo and time-class types hold rows and cards of game results, LigneCompteElo groups PuceElo
 * entries under one account, and HeadlineCard is an immutable record.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.Core;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.Insights;

public class EloRowVm
{
    /// <summary>
    /// Starts fully opaque at 1.0; a lower value between 0 and 1 fades the whole row.
    /// </summary>
    public double RowOpacity { get; set; } = 1.0;
    public string Label { get; set; } = "";
    public string GamesText { get; set; } = "";
    public string WinsText { get; set; } = "";
    public string DrawsText { get; set; } = "";
    public string LossesText { get; set; } = "";
    public string WinRateText { get; set; } = "";
    public IBrush? WinRateBrush { get; set; } = Brushes.Gray;
    public string AccuracyText { get; set; } = "";
    public IBrush? AccuracyBrush { get; set; } = Brushes.Gray;
}

/// <summary>
/// As a positional record, it compares by value and its properties are init-only, so a changed card
/// means building a new instance.
/// </summary>
public record HeadlineCard(
    IBrush? Fill, IBrush? Stroke, string Kicker, string Value,
    IBrush? Tint, string Sub1, string Sub2, bool HasSub2,
    string Footnote, bool HasFootnote);

public class LigneCompteElo
{
    public string Plateforme { get; init; } = "";
    public bool EstChesscom { get; init; }
    public string Pseudo { get; init; } = "";
    public bool ADesNotes { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so an account with no entries still enumerates as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<PuceElo> Puces { get; init; } = [];
}

public class PuceElo
{
    public string Cadence { get; set; } = "";
    public string Note { get; set; } = "";
}

public class TimeClassCardVm
{
    public string DeltaText { get; set; } = "";
    /// <summary>
    /// Kept apart from DeltaText, so it has to be set alongside it.
    /// </summary>
    public bool ShowDelta { get; set; }
    public IBrush? DeltaBrush { get; set; } = Brushes.Gray;
    public string TotalGamesText { get; set; } = "";
    public bool ShowWhite { get; set; }
    public string WhiteAccuracyText { get; set; } = "";
    /// <summary>
    /// The numeric accuracy sits next to its formatted text, and both have to be updated together
    /// to stay in agreement.
    /// </summary>
    public double WhiteAccuracy { get; set; }
    public bool ShowBlack { get; set; }
    public string BlackAccuracyText { get; set; } = "";
    public double BlackAccuracy { get; set; }
    public string WinsText { get; set; } = "";
    public string DrawsText { get; set; } = "";
    public string LossesText { get; set; } = "";
    public string WinRateText { get; set; } = "";
    public IBrush? WinRateBrush { get; set; } = Brushes.Gray;
}

public class DonutLegendVm
{
    public IBrush Dot { get; set; } = Brushes.Gray;
    public string Label { get; set; } = "";
    public string CountText { get; set; } = "";
    public string ShareText { get; set; } = "";
}

public class WeakBranchVm
{
    public string Label { get; set; } = "";
    public string MasteryText { get; set; } = "";
    public IBrush? MasteryBrush { get; set; } = Brushes.Gray;
}

public class PriorityPositionVm
{
    public string PathSan { get; set; } = "";
    public string Detail { get; set; } = "";
}
