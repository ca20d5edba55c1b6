/*
 * Shows a repertoire's study statistics. A loading panel stays up until stats arrive, then
 * mastery, weak branches, priority positions and recent activity appear. SetStats swaps the panels
 * and rebuilds every list from the given stats. It keeps the last stats so a theme change can run
 * it again and recompute the brushes. Buttons raise CloseRequested, or DrillRequested with the
 * clicked weak branch's root node id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Insights;

public partial class RepertoireStatsView : UserControl
{
    /// <summary>
    /// Last stats passed to SetStats; null means the loading panel is showing, and a theme change
    /// then redraws nothing.
    /// </summary>
    private RepertoireStudyStats? _stats;

    public event EventHandler? CloseRequested;

    /// <summary>Lance un entraînement ciblé sur une branche faible.</summary>
    public event EventHandler<Guid>? DrillRequested;

    public RepertoireStatsView()
    {
        InitializeComponent();
        ActualThemeVariantChanged += (_, _) =>
        {
            if (_stats is not null)
                SetStats(_stats);
        };
    }

    public void SetStudyTitle(string studyTitle) =>
        HeaderTitle.Text = Loc.T("Statistiques.TitreEtude", studyTitle);

    public void SetProgressMessage(string message) =>
        LoadingLabel.Text = message ?? Loc.T("Statistiques.CalculStatistiques");

    public void SetStats(RepertoireStudyStats? stats)
    {
        _stats = stats;

        if (stats is null)
        {
            LoadingPanel.IsVisible = true;
            StatsScroll.IsVisible = false;
            return;
        }

        LoadingPanel.IsVisible = false;
        StatsScroll.IsVisible = true;

        var masteryBrush = InsightsPalette.MasteryBrush(this, stats.MasteryPercent);
        MasteryValue.Text = InsightsFormat.Pct0(stats.MasteryPercent);
        MasteryValue.Foreground = masteryBrush;
        // The bar is clamped to 0–100, while the text shows the raw percent (104 fills the bar but
        // prints as formatted).
        MasteryBar.Value = Math.Clamp(stats.MasteryPercent, 0, 100);
        MasteryBar.Foreground = masteryBrush;
        MasteryDetail.Text = $"{stats.MovesFromDrills + stats.MovesFromGames} coups (drills + parties)";

        // The placeholder and the list use opposite conditions, so exactly one of them is visible.
        WeakEmpty.IsVisible = stats.WeakBranches.Count == 0;
        WeakBranches.IsVisible = stats.WeakBranches.Count > 0;
        WeakBranches.ItemsSource = stats.WeakBranches.Select(b => new WeakBranchVm
        {
            RootNodeId = b.RootNodeId,
            Label = b.Label,
            MasteryText = InsightsFormat.Pct0(b.MasteryPercent),
            MasteryBrush = InsightsPalette.MasteryBrush(this, b.MasteryPercent),
        }).ToList();

        PriorityEmpty.IsVisible = stats.PriorityPositions.Count == 0;
        PriorityPositions.IsVisible = stats.PriorityPositions.Count > 0;
        // The detail format gets total plays, misses and box; 3 hits and 2 misses in box 1 give 5,
        // 2, 1.
        PriorityPositions.ItemsSource = stats.PriorityPositions.Select(p => new PriorityPositionVm
        {
            PathSan = p.PathSan,
            Detail = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Loc.T("Statistiques.JoueRateBox"),
                p.Hits + p.Misses,
                p.Misses,
                p.Box),
        }).ToList();

        ActivityBars.SetCounts(stats.RecentActivity);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void OnDrillClick(object? sender, RoutedEventArgs e)
    {
        // Only controls bound to a WeakBranchVm raise the event; other senders are ignored.
        if (sender is Control { DataContext: WeakBranchVm vm })
            DrillRequested?.Invoke(this, vm.RootNodeId);
    }
}
