/*
 * Helper members of the session view: they build explorer rows for studies, ghost repertoire lines
 * with their cached scores, inspector inputs for sibling and branch moves, modal confirm and text
 * dialogs, clipboard copy, tree diagnostics logging, and the step and finish of the analysis
 * column's show or hide animation. The ghost helpers share _repertoireLines, the _ghostLeaves and
 * _ghostScores lookups and the _ghostExtras set. The column helpers pass the moves column's pixel
 * width from a hide to the next show through _largeurCoupsAvantRepli.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Explorer;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{
    // --- Explorateur ---

    private static ExplorerSourceItem StudySourceItem(StudiesStore magasin, StudyEntry e) => new()
    {
        Id = e.Id.ToString(),
        Title = e.Title,
        Trailing = e.FolderId is Guid dossier ? magasin.FolderPathName(dossier) : string.Empty,
        Kind = ExplorerSourceRowKind.Study,
    };

    // --- Lignes fantômes ---

    private void AddRepertoireLines(List<GhostTabLine> list, bool[] taken, Func<GhostSourceLine, bool> predicate,
        bool isTree = false, string? zoneDeLaSource = null)
    {
        // taken runs parallel to _repertoireLines and must be at least as long. Lines claimed by
        // an earlier call are skipped, so successive predicates never add the same repertoire line
        // twice.
        for (int i = 0; i < _repertoireLines.Count; i++)
        {
            if (taken[i]) continue;
            var line = _repertoireLines[i];
            if (!predicate(line)) continue;
            // The line is marked before it is added, so a later call with a broader predicate
            // cannot claim it again.
            taken[i] = true;
            list.Add(new GhostTabLine(line.Moves, BadgeFor(line), IconFor(line.Kind), false, false, isTree,
                GhostZoneKeys.ZoneOfLine(ZoneKeyOf(line), zoneDeLaSource)));
        }
    }

    /// <summary>
    /// The first tuple item is ignored. Engine lines always get the gear icon, the second flag set
    /// to true, and no zone.
    /// </summary>
    private GhostTabLine EngineTabLine((string, IReadOnlyList<string>) l) =>
        new(l.Item2, EngineBadge(), "⚙", false, true, false, null);

    private bool IsCurrentGhostLine((int, GhostTabLine) v) => v.Item1 == _ghostLineIndex;

    private GhostLineItem GhostLineItemOf((int, GhostTabLine) v, string? baseFen)
    {
        (string, Color)? score = null;
        // The score is found in two steps: the key "fen|moves joined by spaces" gives a leaf, and
        // the leaf gives a score. For example, baseFen "F" with moves e4 e5 looks up "F|e4 e5". A
        // null baseFen, or a miss at either step, leaves both Score and ScoreBrush null.
        if (baseFen != null
            && _ghostLeaves.TryGetValue(baseFen + "|" + string.Join(" ", v.Item2.Moves), out var feuille)
            && _ghostScores.TryGetValue(feuille, out var trouve))
            score = trouve;

        return new GhostLineItem
        {
            Badge = v.Item2.Badge,
            BadgeIcon = v.Item2.BadgeIcon,
            Moves = v.Item2.Moves.Select(Notation.Styled).ToList(),
            RawMoves = v.Item2.Moves,
            Score = score?.Item1,
            ScoreBrush = score is { } s ? new SolidColorBrush(s.Item2) : null,
        };
    }

    /// <summary>
    /// An empty line never counts as unscored. A null baseFen is not guarded here; it concatenates
    /// as an empty string, so the lookup key becomes "|e4 e5".
    /// </summary>
    private bool IsGhostLineUnscored((int, GhostTabLine) v, string? baseFen) =>
        v.Item2.Moves.Count > 0
        && (!_ghostLeaves.TryGetValue(baseFen + "|" + string.Join(" ", v.Item2.Moves), out var feuille)
            || !_ghostScores.ContainsKey(feuille));

    /// <summary>
    /// The closure captures the player name. It sets the current player, records it for the primary
    /// source's key, then rebuilds the repertoire view.
    /// </summary>
    private EventHandler<RoutedEventArgs> CollectionPlayerHandler(string nom) => (_, _) =>
    {
        _ghostCollectionPlayer = nom;
        SetCollectionPlayerFor(_ghostPrimary.Key, nom);
        InvalidateRepertoire();
    };

    /// <summary>
    /// Clicks on the primary source or on a study source do nothing. Any other source is toggled:
    /// Remove returns false when the source is absent, and it is then added.
    /// </summary>
    private EventHandler<RoutedEventArgs> GhostSourceToggleHandler(GhostSourceSel source, bool isPrimary) => (_, _) =>
    {
        if (isPrimary) return;
        if (source.Kind == GhostKind.Study) return;
        if (!_ghostExtras.Remove(source))
            _ghostExtras.Add(source);
        RememberGhostSources();
        // Ghost mode is engaged only while at least one extra source remains. Removing the last
        // one does not disengage it here.
        if (_ghostExtras.Count > 0)
            EngageGhost();
        InvalidateRepertoire();
    };

    // --- Inspecteur ---

    private static SiblingInput SiblingInputOf(HalfMove s, HalfMove head) => new()
    {
        Id = IdOf(s),
        Label = CompactLabel(s),
        Name = s.Name,
        IsCurrent = ReferenceEquals(s, head),
    };

    /// <summary>
    /// When prospective is true, the current branch is the one matching _designated rather than
    /// head.
    /// </summary>
    private BranchInput BranchInputOf(HalfMove b, HalfMove head, bool prospective) => new()
    {
        Id = IdOf(b),
        Label = CompactLabel(b),
        Classification = DisplayClassificationKeyOf(b),
        Nag = b.Nag is { } nag ? MoveNagInfo.Symbol(nag) : null,
        Name = b.Name,
        Comment = b.Comment,
        Preview = PreviewOf(b),
        IsCurrent = ReferenceEquals(b, prospective ? _designated : head),
    };

    private static bool IsSan(LegalMove m, string san) => m.San == san;

    // --- Dialogues ---

    private sealed class TextPrompt
    {
        /// <summary>
        /// Result stays null when the dialog is cancelled or closed, which tells that case apart
        /// from an empty validated entry.
        /// </summary>
        public string? Result;
        public TextBox Box = null!;
        public Window Dialog = null!;

        public void OnValidate(object? sender, RoutedEventArgs e)
        {
            // A null Text is stored as an empty string, so validating always yields a non-null
            // Result.
            Result = Box.Text ?? "";
            Dialog.Close();
        }

        public void OnCancel(object? sender, RoutedEventArgs e) => Dialog.Close();
    }

    private async Task<bool> ConfirmDeleteAsync(bool isVariation, int count)
    {
        // Without an owning window no dialog can be shown, and the deletion counts as refused.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return false;

        var message = isVariation
            ? $"La variante sélectionnée contient {count} coups et sera supprimée. " + "Vous pouvez annuler cette action."
            : $"Le sous-arbre sélectionné contient {count} coups et sera supprimé. " + "Vous pouvez annuler cette action.";

        var supprimer = new Button { Content = "Supprimer" };
        supprimer.Classes.Add("primary");
        supprimer.IsDefault = true;
        var annuler = new Button { Content = "Annuler", IsCancel = true };

        var dialog = new Window
        {
            Title = $"Supprimer {count} coups ?",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The theme's BackgroundPrimary brush is used when it resolves to a brush; otherwise the
        // background is black.
        dialog.Background = this.TryFindResource("BackgroundPrimary", out var fond) && fond is IBrush brush
            ? brush
            : new SolidColorBrush(Colors.Black);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = $"Supprimer {count} coups ?",
                    FontSize = EchelleDeTexte.Taille("FontSizeBody", 13),
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    Text = message,
                    FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { annuler, supprimer },
                },
            },
        };

        // Only the Supprimer click sets this flag. Escape, handled through IsCancel, or closing
        // the window leaves it false.
        var confirmed = false;
        supprimer.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        annuler.Click += (_, _) => dialog.Close();

        // Execution resumes only after the dialog closes, so confirmed holds the final choice.
        await dialog.ShowDialog(owner);
        return confirmed;
    }

    private async Task CopyUrlAsync(string url)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // With no clipboard available the method returns silently, and no toast is shown.
        if (clipboard == null) return;
        await clipboard.SetTextAsync(url);
        ToastCenter.Success(Loc.T("Fenetre.UrlCopiee"));
    }

    // --- Diagnostic de l'arbre ---

    private string LastPgnLine()
    {
        // Trim drops a trailing newline first, so the last real line is returned. An empty _pgn
        // splits into one empty element and yields an empty string.
        var lignes = _pgn.Trim().Split('\n');
        return lignes[lignes.Length - 1];
    }

    /// <summary>
    /// This picks the node with the lowest NodeId that is off the main line and is not its parent's
    /// Next, meaning the first move of a side branch rather than a continuation inside one.
    /// </summary>
    private HalfMove? FirstVariationNode() =>
        _tree.ByNodeId.Values
            .OrderBy(n => n.NodeId)
            .FirstOrDefault(n => !n.IsMainLineNode && n.Parent is { } parent && !ReferenceEquals(parent.Next, n));

    private void LogStates(StringBuilder log, string when)
    {
        log.AppendLine("  états après " + when + " :");
        log.AppendLine("    ligne principale : " + (_mainline.Count == 0
            ? "(vide)"
            : string.Join(" ", _mainline.Select(m => $"{m.Ply}:{m.San}[{AnalysisOf(m)?.Classification ?? "—"}]"))));
        log.AppendLine($"    verdicts={_analyzedByNode.Count} nœuds={_tree.ByNodeId.Count} "
            + $"longueur-ligne={_mainline.Count} clé-cache={ShortenKey(_cacheKey)}");
        // These are variation nodes that carry an analysis verdict.
        var enVariante = _tree.ByNodeId.Values
            .Where(n => !n.IsMainLineNode && AnalysisOf(n) != null)
            .Select(n => n.San + "[" + AnalysisOf(n)!.Classification + "]")
            .ToList();
        log.AppendLine("    verdicts EN VARIANTE : " + (enVariante.Count == 0 ? "(aucun)" : string.Join(" ", enVariante)));
    }

    // --- Colonne d'analyse ---

    private void AnimateAnalysisColumnStep(ColumnDefinition col, double v, double full)
    {
        // One animation step sets the pixel width and fades the column in proportion to it. For
        // example, v=150 with full=300 gives opacity 0.5.
        col.Width = new GridLength(v, GridUnitType.Pixel);
        AnalysisColumn.Opacity = v / full;
    }

    private void FinishAnalysisColumnAnimation(ColumnDefinition col, bool showing)
    {
        _analysisColumnAnimating = false;
        // A NaN width puts the column back to automatic sizing after the fixed widths used during
        // the animation.
        AnalysisColumn.Width = double.NaN;
        AnalysisColumn.HorizontalAlignment = HorizontalAlignment.Stretch;
        AnalysisColumn.Opacity = 1;
        var coups = InspectorGrid.ColumnDefinitions[0];
        if (showing)
        {
            col.MinWidth = MinimumColonneAnalyse;
            col.Width = new GridLength(1, GridUnitType.Star);
            // The moves column gets back the pixel width saved when the analysis column was
            // hidden, or a star width if none was saved. The saved value is then cleared.
            coups.Width = _largeurCoupsAvantRepli is double largeur
                ? new GridLength(largeur, GridUnitType.Pixel)
                : new GridLength(1, GridUnitType.Star);
            _largeurCoupsAvantRepli = null;
        }
        else
        {
            AnalysisColumn.IsVisible = false;
            ColumnDivider.IsVisible = false;
            col.MinWidth = 0;
            col.Width = new GridLength(0);
            // Only an absolute width is saved. It is switched to star so the moves column fills
            // the space left by the hidden analysis column.
            if (coups.Width.IsAbsolute)
            {
                _largeurCoupsAvantRepli = coups.Width.Value;
                coups.Width = new GridLength(1, GridUnitType.Star);
            }
        }
        // The tooltip names the action the button will perform next.
        ToolTip.SetTip(AnalysisColumnButton, showing ? "Masquer l'analyse" : "Afficher l'analyse");
    }
}
