/*
 * Shows the lines of a detected opening as rows of move tokens and turns pointer input into events
 * for the host. SetInfo rebuilds the rows only when a content signature changes, then scrolls the
 * active line into view. Row and move hover handlers share _hoveredLineIndex and _hoveredStep to
 * decide which move the preview popup shows; listeners of PreviewRequested draw the board in
 * PreviewBoardHost. A left click activates a move, a double click explores from it, and a right
 * click opens a menu built from the tree last passed to SetStudies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// Fantôme : lignes d'un opening détecté. La ligne en cours
/// est surlignée ; survoler un coup
/// affiche l'échiquier correspondant dans un popup ; cliquer un coup
/// demande l'affichage de ce coup.
/// </summary>
public partial class GhostPanel : UserControl
{
    /// <summary>
    /// The line index raised here already includes ReviewLineOffset; the step index is the move's
    /// position within its line.
    /// </summary>
    public event Action<int, int>? MoveActivated;                      // (lineIndex, stepIndex)
    public event Action<IReadOnlyList<string>, int>? PreviewRequested; // (coups, index du coup)
    public event Action? PreviewClosed;
    public event Action<string, IReadOnlyList<string>, int>? AddToStudyRequested; // (studyId, moves, stepIndex)
    public event Action<IReadOnlyList<string>, int>? ExploreRequested;  // explorer depuis ce coup

    /// <summary>
    /// Décalage ajouté à l'index de ligne lors de l'activation d'un coup.
    /// </summary>
    public int ReviewLineOffset { get; set; }

    /// <summary>Hôte du mini-échiquier affiché au survol.</summary>
    public ContentControl PreviewBoardHost => BoardHost;

    /// <summary>
    /// Row Index always equals its position in this collection, which RowAt relies on.
    /// </summary>
    private readonly ObservableCollection<GhostLineRow> _rows = new();
    private IReadOnlyList<StudyMenuNode> _studies = Array.Empty<StudyMenuNode>();
    /// <summary>
    /// -1 means no line is active; ScrollActiveLineIntoView ignores any index outside the rows.
    /// </summary>
    private int _activeLineIndex = -1;
    /// <summary>
    /// Null means no particular move is hovered, so the preview falls back to the line's last move.
    /// </summary>
    private int? _hoveredStep;
    private int _hoveredLineIndex = -1;
    /// <summary>
    /// Empty means nothing has been shown yet or Clear ran, so the next SetInfo always rebuilds.
    /// </summary>
    private string _infoSignature = "";

    public GhostPanel()
    {
        InitializeComponent();
        // Bound once; later updates go through Clear and Add on the same collection.
        LinesItems.ItemsSource = _rows;
    }

    public void SetInfo(string sourceLabel, IReadOnlyList<GhostLineItem> lines,
                         int activeLineIndex, int activeStepIndex)
    {
        // Ne reconstruire que si le contenu change vraiment : ignorer un appel identique.
        var sb = new System.Text.StringBuilder();
        sb.Append(sourceLabel).Append('\x01').Append(activeLineIndex).Append('/').Append(activeStepIndex).Append('\x01');
        foreach (var l in lines)
        {
            foreach (var m in l.Moves) sb.Append(m).Append(' ');
            sb.Append('|').Append(l.Score).Append('|').Append(l.Badge).Append('\x01');
        }
        var signature = sb.ToString();
        if (signature == _infoSignature) return;
        _infoSignature = signature;
        SourceLabel.Text = sourceLabel;
        _activeLineIndex = activeLineIndex;
        _rows.Clear();
        for (int l = 0; l < lines.Count; l++)
        {
            var item = lines[l];
            var active = (l == activeLineIndex);
            // Inactive lines get -1, so none of their tokens is marked as the current step.
            var step = active ? activeStepIndex : -1;
            var tokens = new List<GhostMoveToken>(item.Moves.Count);
            for (int s = 0; s < item.Moves.Count; s++)
                tokens.Add(new GhostMoveToken
                {
                    Text = item.Moves[s],
                    LineIndex = l,
                    StepIndex = s,
                    IsStep = active && s == step,
                    IsActiveLine = active,
                    RawMoves = item.RawMoves
                });
            _rows.Add(new GhostLineRow
            {
                Index = l,
                // Numéro affiché : rang de la ligne à partir de 1.
                Number = (l + 1).ToString(CultureInfo.InvariantCulture),
                NumberBrush = new SolidColorBrush(MoveListPalette.Fallback.OptionTint(l)) { Opacity = active ? 1.0 : 0.65 },
                Score = item.Score,
                ScoreBrush = item.ScoreBrush,
                Badge = item.Badge,
                BadgeIcon = item.BadgeIcon,
                Moves = tokens,
                RawMoves = item.RawMoves,
                IsActive = active
            });
        }
        ScrollActiveLineIntoView();
    }

    public void SetStudies(IReadOnlyList<StudyMenuNode> roots)
    {
        _studies = roots;
    }

    /// <summary>Déclenché par la flèche ↗ : bascule les flèches du corpus sur l'échiquier.</summary>
    public event Action? ArrowsToggleRequested;

    /// <summary>Met à jour l'état visible du bouton ↗ (actif = flèches affichées).</summary>
    public void SetArrowsOn(bool on)
    {
        // When the theme has no matching resource, fixed blue or gray brushes are used instead.
        ArrowsToggleGlyph.Foreground = BrushRes(on ? "Accent" : "TextMuted",
            on ? Brushes.DodgerBlue : Brushes.Gray);
    }

    private IBrush BrushRes(string cle, IBrush repli)
    {
        return this.TryFindResource(cle, out var v) && v is IBrush b ? b : repli;
    }

    private void OnArrowsToggleClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ArrowsToggleRequested?.Invoke();
    }

    public void Clear()
    {
        _rows.Clear();
        SourceLabel.Text = string.Empty;
        // Without this reset, a later SetInfo with the same content as before the clear would be
        // skipped and leave the panel empty.
        _infoSignature = "";
        ClosePreview();
    }

    /// <summary>Fait défiler le panneau pour rendre visible la ligne jouée (si elle existe).</summary>
    private void ScrollActiveLineIntoView()
    {
        if (_activeLineIndex < 0 || _activeLineIndex >= _rows.Count)
            return;
        var index = _activeLineIndex;
        // Posted at Loaded priority so the item containers exist after the rows were regenerated;
        // the index is captured because _activeLineIndex may change before the callback runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (LinesItems.ContainerFromIndex(index) is Control container)
                container.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void OnRowEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Control c || c.Tag is not GhostLineRow row) return;
        // A move of this row raises its Entered first: the step it has just set is kept.
        if (_hoveredLineIndex != row.Index) _hoveredStep = null;
        _hoveredLineIndex = row.Index;
        OpenPreview(c, row);
    }

    private void OnRowExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Control c || c.Tag is not GhostLineRow row) return;
        // If another row's Entered has already run, this late Exited must not clear the new hover
        // or close its preview.
        if (_hoveredLineIndex != row.Index) return;
        _hoveredLineIndex = -1;
        _hoveredStep = null;
        ClosePreview();
    }

    private void OnMoveEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Control c || c.Tag is not GhostMoveToken token) return;
        _hoveredLineIndex = token.LineIndex;
        _hoveredStep = token.StepIndex;
        var row = RowAt(token.LineIndex);
        if (row != null)
            UpdatePreview(row, c);
    }

    private void OnMoveExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Control c || c.Tag is not GhostMoveToken token) return;
        // Clears only if this token is still the hovered step, so entering a neighbouring move
        // first keeps its step.
        if (_hoveredStep != token.StepIndex) return;
        _hoveredStep = null;
        var row = RowAt(token.LineIndex);
        if (row != null)
            UpdatePreview(row, null);
    }

    private void OnMovePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not GhostMoveToken token) return;
        var point = e.GetCurrentPoint(c);
        // The right button is tested first, so a right press never activates or explores.
        if (point.Properties.IsRightButtonPressed)
        {
            ShowStudyMenu(c, token);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        // On a double click the first press has already raised MoveActivated; the second press
        // raises ExploreRequested.
        if (e.ClickCount >= 2)
        {
            ExploreRequested?.Invoke(token.RawMoves, token.StepIndex);
            e.Handled = true;
            return;
        }
        MoveActivated?.Invoke(token.LineIndex + ReviewLineOffset, token.StepIndex);
        e.Handled = true;
    }

    private void ShowStudyMenu(Control target, GhostMoveToken token)
    {
        var menu = new MenuFlyout();
        var explore = new MenuItem { Header = Loc.T("Inspecteur.ExplorerVariante") };
        explore.Click += (_, _) => ExploreRequested?.Invoke(token.RawMoves, token.StepIndex);
        menu.Items.Add(explore);
        menu.Items.Add(new Separator());
        // An empty tree yields a single disabled entry instead of the add submenu.
        if (_studies.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = Loc.T("Inspecteur.AucuneEtudeCreezDepuis"), IsEnabled = false });
        }
        else
        {
            // Les dossiers deviennent des sous-menus, les études des entrées cliquables.
            var groupe = new MenuItem { Header = Loc.T("Inspecteur.AjouterRepertoire") };
            foreach (var item in BuildStudyItems(_studies, token))
                groupe.Items.Add(item);
            menu.Items.Add(groupe);
        }
        menu.ShowAt(target, true);
    }

    private IEnumerable<MenuItem> BuildStudyItems(
        IReadOnlyList<StudyMenuNode> nodes, GhostMoveToken token)
    {
        // Nodes without an Id are folders and are listed first at each level, recursing into their
        // children; nodes with an Id follow as clickable studies.
        foreach (var node in nodes.Where(n => n.Id == null))
        {
            var branch = new MenuItem { Header = node.Name };
            foreach (var child in BuildStudyItems(node.Children, token))
                branch.Items.Add(child);
            yield return branch;
        }
        foreach (var node in nodes.Where(n => n.Id != null))
        {
            // Copied to a local so each Click handler keeps its own study id.
            var id = node.Id!;
            var item = new MenuItem { Header = node.Name };
            item.Click += (_, _) => AddToStudyRequested?.Invoke(id, token.RawMoves, token.StepIndex);
            yield return item;
        }
    }

    private void OpenPreview(Control anchor, GhostLineRow row)
    {
        PreviewPopup.PlacementTarget = anchor;
        PreviewPopup.IsOpen = true;
        // Remplir l'aperçu et notifier immédiatement le coup survolé
        UpdatePreview(row, anchor);
    }

    private void UpdatePreview(GhostLineRow row, Control? anchor)
    {
        // When a move is entered while no row popup is open, the popup is opened at that move.
        if (anchor != null && !PreviewPopup.IsOpen)
        {
            // Popup fermé : l'ouvrir face au coup survolé.
            PreviewPopup.PlacementTarget = anchor;
            PreviewPopup.IsOpen = true;
        }

        // An empty row leaves the text and the board as they were.
        var last = row.Moves.Count - 1;
        if (last < 0) return;
        // For example, with six moves and no hovered move the step is 5 and the whole line counts
        // as played; hovering move 2 shows moves 0 to 2 in the primary colour and moves 3 to 5
        // muted.
        var step = Math.Min(_hoveredStep ?? last, last);

        // Texte sous le schéma : coups joués puis coups restants estompés
        var playedInline = new Avalonia.Controls.Documents.Run(string.Join(" ", row.Moves.Take(step + 1).Select(m => m.Text)))
        {
            Foreground = PanelBrushes.Find(this, "TextPrimary", "#FFFFFF")
        };
        var remaining = string.Join(" ", row.Moves.Skip(step + 1).Select(m => m.Text));
        if (PreviewMoves.Inlines is { } inlines)
        {
            inlines.Clear();
            inlines.Add(playedInline);

            if (remaining.Length > 0)
            {
                var remainingRun = new Avalonia.Controls.Documents.Run(" " + remaining)
                {
                    Foreground = PanelBrushes.Find(this, "TextMuted", "#888899")
                };
                inlines.Add(remainingRun);
            }
        }

        // The step is computed from the display tokens but is sent with the row's raw moves.
        PreviewRequested?.Invoke(row.RawMoves, step);
    }

    private void ClosePreview()
    {
        PreviewPopup.IsOpen = false;
        // PreviewClosed is raised even when the popup was already closed.
        PreviewClosed?.Invoke();
    }

    private GhostLineRow? RowAt(int index)
    {
        // Guards token indices that point past rows replaced by a later SetInfo or Clear.
        if (index < 0 || index >= _rows.Count) return null;
        return _rows[index];
    }
}
