using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Explorer;

/// <summary>
/// L'explorateur d'ouvertures de la session : source, périmètre, coups joués
/// depuis la position et leurs résultats ; repliable sous l'analyse.
/// </summary>
public partial class ExplorerPanel : UserControl
{
    public const string MenuLabelLibrary = "Mes parties";
    public const string MenuLabelStudies = "Mes études";
    public const string MenuLabelLichessMasters = "Lichess · Maîtres";
    public const string MenuLabelLichessAllPlayers = "Lichess · Tous les joueurs";
    public const string LoadingLibraryIndex = "Indexation de la bibliothèque…";
    public const string LoadingStudies = "Lecture des études…";
    public const string LoadingLichess = "Interrogation de Lichess…";
    public const string EmptyLibraryNoGames = "Aucune partie dans la bibliothèque.";
    public const string EmptyLibraryNoMatch = "Aucune de vos parties n'atteint cette position.";
    public const string EmptyStudiesNoStudies = "Aucune étude dans ce périmètre.";
    public const string EmptyStudiesNoMatch = "Aucune étude n'atteint cette position.";
    public const string EmptyLichessNeedsToken = "Connectez un compte Lichess dans les réglages pour interroger Lichess.";
    public const string EmptyLichessNotFound = "Lichess ne connaît pas cette position.";
    public const string ErrorLichessFailed = "Lichess ne répond pas.";

    /// <summary>Les sources proposées, dans l'ordre du menu.</summary>
    public static readonly IReadOnlyList<ExplorerPickerItem> DefaultSources = new[]
    {
        new ExplorerPickerItem { Id = "library", Label = MenuLabelLibrary },
        new ExplorerPickerItem { Id = "studies", Label = MenuLabelStudies },
        new ExplorerPickerItem { Id = "lichessMasters", Label = MenuLabelLichessMasters },
        new ExplorerPickerItem { Id = "lichessAllPlayers", Label = MenuLabelLichessAllPlayers },
    };

    private readonly Button _toggle = new() { Padding = new Thickness(4, 2), Background = Brushes.Transparent };
    private readonly Button _source = new() { Padding = new Thickness(6, 2) };
    private readonly Button _scope = new() { Padding = new Thickness(6, 2), IsVisible = false };
    private readonly Button _search = new() { Content = "⌕", Padding = new Thickness(6, 2) };
    private readonly TextBlock _summary = new() { Margin = new Thickness(12, 2), FontSize = 11 };
    private readonly TextBlock _message = new() { Margin = new Thickness(12, 8), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _rows = new();
    private readonly ScrollViewer _scroll;
    private readonly DockPanel _body = new();
    private bool _collapsed;

    public ExplorerPanel()
    {
        _toggle.Classes.Add("quiet");
        _source.Classes.Add("quiet");
        _scope.Classes.Add("quiet");
        _search.Classes.Add("quiet");
        ToolTip.SetTip(_search, "Chercher cette position dans mes parties");
        _toggle.Click += (_, _) =>
        {
            IsCollapsed = !IsCollapsed;
            CollapsedChanged?.Invoke(IsCollapsed);
        };
        _search.Click += (_, _) => SearchPositionRequested?.Invoke();
        var header = new DockPanel { Margin = new Thickness(8, 4) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        right.Children.Add(_scope);
        right.Children.Add(_source);
        right.Children.Add(_search);
        DockPanel.SetDock(right, Dock.Right);
        header.Children.Add(right);
        header.Children.Add(_toggle);
        _scroll = new ScrollViewer { Content = _rows };
        DockPanel.SetDock(_summary, Dock.Top);
        DockPanel.SetDock(_message, Dock.Top);
        _body.Children.Add(_summary);
        _body.Children.Add(_message);
        _body.Children.Add(_scroll);
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_body);
        Content = root;
        Bind(_summary, TextBlock.ForegroundProperty, "TextMuted");
        Bind(_message, TextBlock.ForegroundProperty, "TextSecondary");
        UpdateToggle();
    }

    /// <summary>Replié : seule l'en-tête reste.</summary>
    public bool IsCollapsed
    {
        get => _collapsed;
        set
        {
            _collapsed = value;
            _body.IsVisible = !value;
            UpdateToggle();
        }
    }

    public event Action<bool>? CollapsedChanged;
    public event Action<string>? MoveClicked;
    public event Action? SearchPositionRequested;
    public event Action<string>? SourceSelected;
    public event Action<string>? SourceActivated;
    public event Action<string?>? ScopeSelected;

    public void SetSourceLabel(string label) => _source.Content = label + " ▾";

    public void SetSourceOptions(IReadOnlyList<ExplorerPickerItem> sources, string? selectedId)
        => _source.Flyout = Menu(sources, selectedId, id => SourceSelected?.Invoke(id!));

    /// <summary>Le périmètre de la source (dossier d'études) ; aucun choix, aucun bouton.</summary>
    public void SetScopeOptions(ExplorerSourceKind kind, IReadOnlyList<ExplorerPickerItem> options, string? selectedId)
    {
        _scope.IsVisible = options.Count > 0;
        if (options.Count == 0) return;
        var all = new List<ExplorerPickerItem> { new() { Id = "", Label = "Toutes les études" } };
        all.AddRange(options);
        _scope.Content = (all.FirstOrDefault(o => o.Id == (selectedId ?? ""))?.Label ?? all[0].Label) + " ▾";
        _scope.Flyout = Menu(all, selectedId ?? "", id => ScopeSelected?.Invoke(string.IsNullOrEmpty(id) ? null : id));
    }

    public void SetSummary(int total, ExplorerSourceKind kind)
        => _summary.Text = total.ToString("N0", CultureInfo.CurrentCulture) + kind switch
        {
            ExplorerSourceKind.Studies => total > 1 ? " études" : " étude",
            _ => total > 1 ? " parties" : " partie",
        };

    public void ClearStats() => _summary.Text = "";

    /// <summary>L'état de la liste ; le message s'affiche hors de l'état Données.</summary>
    public void SetState(ExplorerState state, string? message = null)
    {
        _message.Text = message ?? "";
        _message.IsVisible = state != ExplorerState.Data && !string.IsNullOrEmpty(message);
        _scroll.IsVisible = state == ExplorerState.Data;
        if (state != ExplorerState.Data) _summary.Text = "";
    }

    /// <summary>Une rangée par coup : coup, nombre de parties, barre des résultats ; ses sources se déplient.</summary>
    public void SetMoves(IReadOnlyList<ExplorerMoveItem> moves)
    {
        _rows.Children.Clear();
        foreach (var m in moves)
        {
            var sources = new StackPanel { IsVisible = false, Margin = new Thickness(28, 0, 8, 4) };
            foreach (var s in m.Sources)
            {
                var b = new Button
                {
                    Content = (s.Kind == ExplorerSourceRowKind.Study ? "▣  " : "♟  ") + s.Title
                              + (s.Trailing.Length > 0 ? "   " + s.Trailing : ""),
                    HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(4, 1),
                };
                b.Classes.Add("quiet");
                b.Click += (_, _) => SourceActivated?.Invoke(s.Id);
                sources.Children.Add(b);
            }
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("16,64,64,*"), Margin = new Thickness(8, 1) };
            var glyph = new Button { Content = m.Sources.Count > 0 ? "▸" : "", Padding = new Thickness(0), Background = Brushes.Transparent };
            glyph.Classes.Add("quiet");
            glyph.Click += (_, _) =>
            {
                sources.IsVisible = !sources.IsVisible;
                glyph.Content = sources.IsVisible ? "▾" : "▸";
            };
            var san = new Button { Content = Notation.Styled(m.San), Padding = new Thickness(4, 1), FontWeight = FontWeight.SemiBold };
            san.Classes.Add("quiet");
            san.Click += (_, _) => MoveClicked?.Invoke(m.San);
            var games = new TextBlock
            {
                Text = m.Games.ToString("N0", CultureInfo.CurrentCulture), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0),
            };
            var bar = new Grid
            {
                Height = 12, VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions =
                {
                    new ColumnDefinition(Math.Max(0, m.WhitePercent), GridUnitType.Star),
                    new ColumnDefinition(Math.Max(0, m.DrawPercent), GridUnitType.Star),
                    new ColumnDefinition(Math.Max(0, m.BlackPercent), GridUnitType.Star),
                },
            };
            AddPart(bar, 0, Color.FromRgb(0xEE, 0xEE, 0xEE), m.WhitePercent);
            AddPart(bar, 1, Color.FromRgb(0x9A, 0x9A, 0x9A), m.DrawPercent);
            AddPart(bar, 2, Color.FromRgb(0x30, 0x30, 0x30), m.BlackPercent);
            ToolTip.SetTip(bar, $"Blancs {m.WhitePercent:0}% · Nulles {m.DrawPercent:0}% · Noirs {m.BlackPercent:0}%");
            Grid.SetColumn(san, 1);
            Grid.SetColumn(games, 2);
            Grid.SetColumn(bar, 3);
            row.Children.Add(glyph);
            row.Children.Add(san);
            row.Children.Add(games);
            row.Children.Add(bar);
            _rows.Children.Add(row);
            _rows.Children.Add(sources);
        }
    }

    private static void AddPart(Grid bar, int column, Color color, double percent)
    {
        var part = new Border { Background = new SolidColorBrush(color) };
        if (percent >= 12)
            part.Child = new TextBlock
            {
                Text = percent.ToString("0", CultureInfo.InvariantCulture) + "%", FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = column == 2 ? Brushes.White : Brushes.Black,
            };
        Grid.SetColumn(part, column);
        bar.Children.Add(part);
    }

    private static MenuFlyout Menu(IReadOnlyList<ExplorerPickerItem> items, string? selectedId, Action<string?> choose)
    {
        var menu = new MenuFlyout();
        foreach (var it in items)
        {
            var item = new MenuItem { Header = (it.Id == selectedId ? "✓  " : "     ") + it.Label };
            item.Click += (_, _) => choose(it.Id);
            menu.Items.Add(item);
        }
        return menu;
    }

    private void UpdateToggle() => _toggle.Content = (_collapsed ? "▸  " : "▾  ") + "Explorateur";

    private static void Bind(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
