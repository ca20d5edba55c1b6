using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Insights;

/// <summary>État du tableau de bord (portée, compte, granularité) et remplissage depuis le rapport.</summary>
public partial class InsightsView
{
    /// <summary>
    /// These setters only redraw the header. The request events never change state here; the owner
    /// sets the property back.
    /// </summary>
    private DashboardScope _scope = DashboardScope.Me;
    private string? _accountFilter;
    private List<string> _usernames = new();
    private InsightsReport? _report;
    private string _ratingClass = "";
    private string? _granularity;
    private bool _wired;

    public event EventHandler? ReturnToHubRequested;
    public event EventHandler<DashboardScope>? ScopeChangeRequested;
    public event EventHandler<string?>? AccountFilterChangeRequested;
    public event EventHandler<string?>? TimelineGranularityChangeRequested;
    public event EventHandler? OpenAccountSettingsRequested;
    public event EventHandler<OpenGamesRequest>? OpenGamesRequested;

    public DashboardScope Scope
    {
        get => _scope;
        set { _scope = value; RefreshHeader(); }
    }

    public string? AccountFilter
    {
        get => _accountFilter;
        set { _accountFilter = value; RefreshHeader(); }
    }

    /// <summary>"auto" (ou null), "day", "week" ou "month".</summary>
    public string? TimelineGranularityChoice
    {
        get => _granularity;
        set { _granularity = value; RefreshHeader(); }
    }

    public bool IsRecomputing
    {
        get => RecomputeSpinner.IsVisible;
        set => RecomputeSpinner.IsVisible = value;
    }

    public void SetUsernames(IReadOnlyList<string> usernames)
    {
        _usernames = usernames.ToList();
        RefreshHeader();
    }

    /// <summary>Null : rien à montrer encore ; un rapport sans partie montre l'état vide.</summary>
    public void SetReport(InsightsReport? report)
    {
        // Runs first, so the list templates and Elo wiring are in place before the Build calls
        // below run.
        EnsureWired();
        _report = report;
        // A null report gives false, so it hides both the empty state and the body. A report with
        // zero games shows only the empty state.
        bool has = report is { TotalGames: > 0 };
        EmptyState.IsVisible = report != null && !has;
        Body.IsVisible = has;
        // With nothing to show, the body keeps its previous content but stays hidden.
        if (!has) return;
        var r = report!;
        GamesCountText.Text = $"{r.TotalGames} parties · {r.AnalyzedGames} analysées";
        FillHighlight(r.StrongestOpening, true, StrongCard, StrongKicker, StrongDot, StrongTitle,
            StrongSubtitle, StrongMetrics, StrongFooter, StrongUnreliable);
        FillHighlight(r.WeakestOpening, false, WeakCard, WeakKicker, WeakDot, WeakTitle,
            WeakSubtitle, WeakMetrics, WeakFooter, WeakUnreliable);
        BuildOpeningColumns(r);
        BuildTimeClasses(r);
        BuildTimeline(r);
        BuildActivity(r);
        BuildClassifications(r);
        BuildEloRanges(r);
    }

    /// <summary>Gabarits des listes bâtis en code, et relevé Elo, posés une seule fois.</summary>
    private void EnsureWired()
    {
        // Set before the work, so any later call returns here without adding templates or Elo
        // wiring a second time.
        if (_wired) return;
        _wired = true;
        // Each list gets its own template instance.
        WhiteFamilies.ItemTemplate = CreateOpeningRowTemplate();
        BlackFamilies.ItemTemplate = CreateOpeningRowTemplate();
        WhiteDonutLegend.ItemTemplate = DonutLegendTemplate;
        BlackDonutLegend.ItemTemplate = DonutLegendTemplate;
        EloRows.ItemTemplate = EloRowTemplate;
        WireElo();
    }

    private void RefreshHeader()
    {
        ScopeMeButton.Classes.Set("accent", _scope == DashboardScope.Me);
        ScopeAllButton.Classes.Set("accent", _scope == DashboardScope.All);
        // The account menu appears only for my own scope with at least two accounts, since one
        // account leaves nothing to choose.
        AccountMenuButton.IsVisible = _scope == DashboardScope.Me && _usernames.Count > 1;
        // A null or empty filter means every account.
        AccountLabel.Text = string.IsNullOrEmpty(_accountFilter) ? "Tous mes comptes" : _accountFilter;
        // Null, "auto" and any unknown value all read as automatic.
        GranularityLabel.Text = _granularity switch
        {
            "day" => "Par jour", "week" => "Par semaine", "month" => "Par mois", _ => "Automatique",
        };
        // My scope with no account yet shows the hint pointing to the account settings.
        NoAccountHint.IsVisible = _scope == DashboardScope.Me && _usernames.Count == 0;
    }

    private void OnBackClick(object? sender, RoutedEventArgs e) => ReturnToHubRequested?.Invoke(this, EventArgs.Empty);
    private void OnScopeMeClick(object? sender, RoutedEventArgs e) => ScopeChangeRequested?.Invoke(this, DashboardScope.Me);
    private void OnScopeAllClick(object? sender, RoutedEventArgs e) => ScopeChangeRequested?.Invoke(this, DashboardScope.All);
    private void OnAccountSettingsClick(object? sender, RoutedEventArgs e) => OpenAccountSettingsRequested?.Invoke(this, EventArgs.Empty);

    private void OnAccountMenuClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control anchor) return;
        var menu = new ContextMenu();
        // Null is prepended so the first entry is every account; choosing it raises the filter
        // event with null.
        foreach (var name in new string?[] { null }.Concat(_usernames))
        {
            var item = new MenuItem { Header = name ?? "Tous mes comptes" };
            // Each loop pass has its own name variable, so each item raises its own account.
            item.Click += (_, _) => AccountFilterChangeRequested?.Invoke(this, name);
            menu.Items.Add(item);
        }
        menu.Open(anchor);
    }

    private void OnGranularityMenuClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control anchor) return;
        var menu = new ContextMenu();
        // "auto" is sent as a string, not null. The property accepts either for the automatic
        // choice.
        foreach (var (id, label) in new[] { ("auto", "Automatique"), ("day", "Par jour"), ("week", "Par semaine"), ("month", "Par mois") })
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => TimelineGranularityChangeRequested?.Invoke(this, id);
            menu.Items.Add(item);
        }
        menu.Open(anchor);
    }

    /// <summary>Teinte la carte : fond léger et bord de la couleur donnée.</summary>
    private static void Tint(Border card, IBrush color, double opacity)
    {
        card.BorderBrush = InsightsPalette.Tinted(color, opacity);
        // The fill uses a quarter of the border opacity, e.g. a 0.4 border gives a 0.1 fill.
        card.Background = InsightsPalette.Tinted(color, opacity / 4);
    }

    /// <summary>Ligne d'une famille (ou d'une variante) : chevron, titre, bilan, verdict,
    /// précision, perte en ouverture, bouton des parties ; les variantes se déplient dessous.</summary>
    private Control BuildOpeningRow(OpeningRowVm row)
    {
        // Columns are chevron (20 px), title (fills), verdict, metrics, then the games button in
        // column 5.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("20,*,Auto,Auto,Auto,Auto"), ColumnSpacing = 8 };
        var chevron = new Button { Content = row.ChevronGlyph, Foreground = row.ChevronBrush, Padding = new Thickness(0) };
        chevron.Classes.Add("chevron");
        // The binding replaces the initial content and resolves against the panel's DataContext,
        // so the glyph follows expand and collapse.
        chevron.Bind(ContentControl.ContentProperty, new Binding(nameof(OpeningRowVm.ChevronGlyph)));
        chevron.Click += OnChevronClick;
        grid.Children.Add(chevron);

        var title = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { Text = row.Title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = row.IsFamily ? FontWeight.SemiBold : FontWeight.Normal });
        var tally = new TextBlock { Text = $"{row.GamesText} · {row.WinsText}/{row.DrawsText}/{row.LossesText}" + (row.HasVariants ? " · " + row.VariantCountText : "") };
        tally.Classes.Add("caption");
        title.Children.Add(tally);
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        var pill = new Border { IsVisible = row.ShowVerdict, Background = row.VerdictFill, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = row.VerdictText, Foreground = row.VerdictBrush, FontSize = 10 } };
        Grid.SetColumn(pill, 2);
        grid.Children.Add(pill);

        var metrics = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Width = row.MetricsWidth, VerticalAlignment = VerticalAlignment.Center };
        metrics.Children.Add(new TextBlock { Text = row.AccuracyText, Foreground = row.AccuracyBrush, FontSize = row.AccuracyFontSize, FontWeight = row.AccuracyFontWeight });
        metrics.Children.Add(new TextBlock { Text = row.EpText, Foreground = row.EpBrush, FontSize = row.AccuracyFontSize });
        Grid.SetColumn(metrics, 3);
        grid.Children.Add(metrics);

        var open = new Button { Content = "›", Padding = new Thickness(6, 0) };
        open.Classes.Add("rowAction");
        ToolTip.SetTip(open, Dallenex.Windows.Localization.Loc.T("Statistiques.VoirCesPartiesToutes"));
        open.Click += OnOpenGamesClick;
        Grid.SetColumn(open, 5);
        grid.Children.Add(open);

        // Variants are indented 24 px under their family.
        var border = new Border { Child = grid, Padding = new Thickness(row.IsFamily ? 4 : 24, 4, 4, 4) };
        border.Classes.Add("familyRow");
        // The row is the DataContext for everything inside, including the chevron and variant
        // bindings.
        var panel = new StackPanel { DataContext = row };
        panel.Children.Add(border);
        // A single variant is not repeated under its family; sub-rows appear only from two
        // variants up.
        if (row.Variants.Count > 1)
        {
            // The same template nests, so variant rows get the same layout as families.
            var variants = new ItemsControl { ItemsSource = row.Variants, ItemTemplate = CreateOpeningRowTemplate() };
            // Visibility follows the row, so toggling needs no rebuild.
            variants.Bind(Visual.IsVisibleProperty, new Binding(nameof(OpeningRowVm.VariantsVisible)));
            panel.Children.Add(variants);
        }
        return panel;
    }

    /// <summary>Ligne d'une tranche Elo : libellé, parties, bilan, taux de gain, précision.</summary>
    private static Control BuildEloRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,48,80,48,56"), Margin = new Thickness(0, 2) };
        grid.Bind(Visual.OpacityProperty, new Binding(nameof(EloRowVm.RowOpacity)));
        // Adds a cell to the grid and binds its text and, if given, its brush. Column 0 is
        // left-aligned and the numbers are right-aligned.
        TextBlock Cell(int col, string path, string? brushPath = null)
        {
            var t = new TextBlock { HorizontalAlignment = col == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right };
            t.Bind(TextBlock.TextProperty, new Binding(path));
            if (brushPath != null) t.Bind(TextBlock.ForegroundProperty, new Binding(brushPath));
            Grid.SetColumn(t, col);
            grid.Children.Add(t);
            return t;
        }
        Cell(0, nameof(EloRowVm.Label));
        Cell(1, nameof(EloRowVm.GamesText));
        var tally = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        // Shows wins, draws and losses as e.g. "5/2/3".
        tally.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}/{1}/{2}",
            Bindings = { new Binding(nameof(EloRowVm.WinsText)), new Binding(nameof(EloRowVm.DrawsText)), new Binding(nameof(EloRowVm.LossesText)) },
        });
        Grid.SetColumn(tally, 2);
        grid.Children.Add(tally);
        Cell(3, nameof(EloRowVm.WinRateText), nameof(EloRowVm.WinRateBrush));
        Cell(4, nameof(EloRowVm.AccuracyText), nameof(EloRowVm.AccuracyBrush));
        return grid;
    }
}
