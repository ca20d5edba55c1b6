/*
 * Shows the exercise library as a list of top-level lots, plus a "Hors lot" row for unfiled
 * entries, next to the exercises of the selected lot and a preview board. Reload rereads the
 * shared store, picks a lot (the saved setting if it still exists, otherwise the first top-level
 * folder), then Refresh rebuilds lot rows, exercise rows, buttons, batch bar and preview from the
 * same ordering in Ordered. Store changes and lot clicks are posted to the UI dispatcher and rerun
 * Refresh. StartSession turns solved exercises into a TrainingRequest, while unsolved ones go out
 * through OpenRequested. Pointer handlers arm a drag on press and start it past a threshold on
 * move, carrying exercise ids or a lot id that the lot rows' drag-over handlers accept or refuse.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using static Dallenex.Windows.Services.Library.StudiesStore;
using Dallenex.Windows.Views.Training;
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views.Exercises;

/// <summary>
/// Navigateur de la bibliothèque d'exercices, rangés par lots. « S'entraîner » lance un
/// entraînement Leitner sur les exercices résolus du lot. Les lignes sans solution ne
/// sont pas entraînées ; « Résoudre » s'occupe de ces exercices-là.
/// </summary>
public partial class ExercisesBrowserView : UserControl
{
    /// <summary>Retour accueil, remontée au shell.</summary>
    public event Action? HomeRequested;

    /// <summary>Demande de lancer un entraînement sur ces exercices.</summary>
    public event Action<TrainingRequest>? TrainingRequested;

    /// <summary>Ouvrir le fichier dans Exercices.</summary>
    public event Action<string>? OpenRequested;

    /// <summary>
    /// Static, so every instance reads and subscribes to one shared store; the handler is removed
    /// on detach so a hidden view stops refreshing.
    /// </summary>
    private static StudiesStore Store => LibraryService.Exercises;

    /// <summary>
    /// Both collections are bound once as ItemsSource and are cleared and refilled in place on each
    /// refresh, so the bindings never need resetting.
    /// </summary>
    private readonly ObservableCollection<LotRow> _lotRows = [];
    private readonly ObservableCollection<ExerciseRow> _rows = [];

    public ExercisesBrowserView()
    {
        InitializeComponent();
        this.FindControl<ListBox>("LotList")!.ItemsSource = _lotRows;
        this.FindControl<ListBox>("ExerciseList")!.ItemsSource = _rows;
        LotList.ItemTemplate = new FuncDataTemplate<LotRow>((_, _) => BuildLotRow());
        ExerciseList.ItemTemplate = ExerciseRowTemplate;
        Store.Changed += OnStoreChanged;
        // A view shown again listens to the store again; unsubscribing first keeps one handler.
        AttachedToVisualTree += (_, _) => { Store.Changed -= OnStoreChanged; Store.Changed += OnStoreChanged; };
        DetachedFromVisualTree += (_, _) => Store.Changed -= OnStoreChanged;
        // Runs in the constructor, so building the view already reads the library from disk.
        Reload();
    }

    /// <summary>
    /// Post queues the rebuild on the UI thread, so the bound collections are only touched there
    /// whatever thread raises Changed.
    /// </summary>
    private void OnStoreChanged() => Dispatcher.UIThread.Post(Refresh);

    /// <summary>Relit le disque et reconstruit les lignes.</summary>
    public void Reload()
    {
        // The store is reloaded first so the saved lot id below is checked against current
        // folders.
        Store.Reload();
        // The saved lot is restored only when nothing is selected and the id still names a folder;
        // writing the backing field skips the setter, which would only rewrite the same value. A
        // saved id of a deleted lot fails the Any check and falls through to the first folder.
        if (SelectedLot is null
            && Guid.TryParse(AppSettings.Current.ExercisesLot, out var retenu)
            && Store.Folders.Any(f => f.Id == retenu))
        {
            _selectedLotBacking = retenu;
        }
        // With no usable saved lot, the first top-level folder is taken; with no folders at all
        // the selection stays null, which is the "Hors lot" row.
        if (SelectedLot is null && Store.ChildFolders(null).FirstOrDefault() is { } first)
        {
            SelectedLot = first.Id;
        }
        Refresh();
    }

    /// <summary>Lot affiché, racine comprise : null sélectionne « Hors lot ».</summary>
    private Guid? SelectedLot
    {
        get => _selectedLotBacking;
        set
        {
            _selectedLotBacking = value;
            // Null is persisted as an empty string, which Guid.TryParse in Reload rejects.
            AppSettings.Current.ExercisesLot = value?.ToString() ?? "";
        }
    }

    private void Refresh()
    {
        // Order matters: RefreshButtons counts the rows RefreshList just built, and RefreshPreview
        // reads the exercise list's selection.
        RefreshLots();
        RefreshList();
        RefreshButtons();
        RefreshBatchBar();
        RefreshPreview();
    }

    /// <summary>Exercices sans lot, seuls répertoriés hors des dossiers.</summary>
    private int OrphanCount() => Store.Entries.Count(e => e.FolderId is null);

    /// <summary>Lots de premier niveau plus la colonne « Hors lot » quand elle existe.</summary>
    private void RefreshLots()
    {
        _lotRows.Clear();
        // The orphan row exists only when at least one entry has no folder, so it vanishes once
        // every exercise is filed.
        var orphans = OrphanCount();
        if (orphans > 0)
        {
            _lotRows.Add(new LotRow
            {
                LotId = null,
                Label = Loc.T("Exercices.HorsLot"),
                Count = orphans,
                IsSelected = SelectedLot is null
            });
        }
        foreach (var folder in Store.ChildFolders(null))
        {
            // Counts include subfolders, and Mastered loads the drill state of every entry in the
            // lot.
            var inFolder = Store.EntriesInFolderRecursive(folder.Id);
            _lotRows.Add(new LotRow
            {
                LotId = folder.Id,
                Label = folder.Name,
                Count = inFolder.Count,
                Mastered = inFolder.Count(MasteredEntry),
                IsSelected = SelectedLot == folder.Id
            });
        }
        var selectable = this.FindControl<ListBox>("LotList")!;
        // The flag makes OnLotSelected ignore the SelectionChanged raised by this assignment;
        // finally clears it even if the assignment throws. When no row matches, such as "Hors lot"
        // selected with no orphans, the selection is set to null.
        _syncingLots = true;
        try
        {
            selectable.SelectedItem = _lotRows.FirstOrDefault(r => r.LotId == SelectedLot);
        }
        finally
        {
            _syncingLots = false;
        }
    }

    /// <summary>Acquis pour l'utilisateur : déjà vu, et plus rien d'attendu aujourd'hui.</summary>
    private static bool MasteredEntry(StudyEntry entry)
    {
        // Both parts are needed: a never-seen exercise also has nothing due, so it counts as
        // mastered only once it has drill history.
        var state = DrillState.Load(entry.Id);
        return state.Count > 0 && state.DueCount() == 0;
    }

    /// <summary>
    /// Exercices du lot sélectionné, sous-dossiers compris, dans l'ordre de la liste :
    /// rang manuel d'abord, puis titre en ordre naturel.
    /// </summary>
    private List<StudyEntry> Ordered()
    {
        // A lot gives its entries including subfolders; null gives only entries with no folder at
        // all.
        var entries = SelectedLot is { } id
            ? Store.EntriesInFolderRecursive(id).ToList()
            : Store.Entries.Where(e => e.FolderId is null).ToList();
        // A missing SortIndex sorts as int.MaxValue, so ranked exercises come first by rank and
        // all unranked ones follow, ordered by title with the natural comparer.
        return entries
            .OrderBy(e => e.SortIndex ?? int.MaxValue)
            .ThenBy(e => e.Title, NaturalTitleComparer.Instance).ToList();
    }

    /// <summary>
    /// Lance l'entraînement : à partir d'un exercice, les suivants résolus dans l'ordre
    /// de la liste ; sinon les attendus d'abord, puis les jamais vus, puis les acquis.
    /// </summary>
    private void StartSession(Guid? startAt)
    {
        var ordered = Ordered();
        // Tests every exercise of the lot by reading its file.
        var solved = ordered.Where(e => HasSolution(ReadAllTextSafe(e.FilePath))).ToList();
        List<StudyEntry> block;
        if (startAt is { } id)
        {
            // An id not found in the list starts the block at the top of the list.
            var start = ordered.FindIndex(e => e.Id == id);
            if (start < 0)
            {
                start = 0;
            }
            // Skip runs before the solution filter, so the block is the next solved exercises
            // after the chosen one in list order, at most BlockSize of them.
            block = ordered.Skip(start)
                .Where(e => HasSolution(ReadAllTextSafe(e.FilePath)))
                .Take(BlockSize).ToList();
        }
        else
        {
            // Sort key 0 is an exercise with something due, 1 a never-seen one, 2 a seen one with
            // nothing due; ties go by rank. For due A, new B and mastered C the block is A, B, C.
            block = solved
                .OrderBy(e =>
                {
                    var state = DrillState.Load(e.Id);
                    if (state.Count == 0)
                    {
                        return 1;
                    }
                    return state.DueCount() <= 0 ? 2 : 0;
                })
                .ThenBy(e => e.SortIndex ?? int.MaxValue)
                .Take(BlockSize).ToList();
        }
        // Nothing to train: an empty lot gets one message, a lot whose exercises all lack a
        // solution gets the other.
        if (block.Count == 0)
        {
            ToastCenter.Error(ordered.Count == 0
                ? Loc.T("Exercices.LotVide")
                : Loc.T("Exercices.AucuneSolutionDansLot"));
            return;
        }
        var specs = block
            .Select(e => new TrainingStudySpec(e.FilePath, null, e.Id, SideOf(e), e.Title))
            .ToList();
        var label = SelectedLot is { } lot
            ? Store.FolderPathName(lot)
            : Loc.T("Exercices.HorsLot");
        // startAt.HasValue tells the request whether the session began from a chosen exercise
        // rather than from the due-first ordering.
        TrainingRequested?.Invoke(new TrainingRequest(
            specs, label, false, null, startAt.HasValue, true, null, false, false));
    }

    /// <summary>Camp entraîné, déduit du trait de la FEN de départ quand elle existe.</summary>
    private static TrainedSide? SideOf(StudyEntry entry)
    {
        // The side comes from the second FEN field: "… b KQkq - 0 1" gives Black, any other second
        // field gives White, and no FEN tag gives null.
        var fen = ExtractHeaderTag(ReadAllTextSafe(entry.FilePath), "FEN");
        if (string.IsNullOrWhiteSpace(fen))
        {
            return null;
        }
        var parts = fen.Split(' ');
        return parts.Length >= 2 && parts[1] == "b" ? TrainedSide.Black : TrainedSide.White;
    }

    private void RefreshList()
    {
        var ordered = Ordered();
        // Each row reads its file and drill state, so a refresh costs one file read per exercise
        // of the lot.
        _rows.Clear();
        foreach (var entry in ordered)
        {
            var pgn = ReadAllTextSafe(entry.FilePath);
            var state = DrillState.Load(entry.Id);
            _rows.Add(new ExerciseRow
            {
                Id = entry.Id,
                Title = entry.Title,
                FilePath = entry.FilePath,
                Theme = ExtractHeaderTag(pgn, "Theme") ?? string.Empty,
                HasSolution = HasSolution(pgn),
                Seen = state.Count > 0,
                Due = state.DueCount() > 0
            });
        }
        // Exactly one of the empty message and the list is visible.
        this.FindControl<TextBlock>("EmptyLabel")!.IsVisible = _rows.Count == 0;
        this.FindControl<ListBox>("ExerciseList")!.IsVisible = _rows.Count > 0;
    }

    private void RefreshButtons()
    {
        RefreshReviewButton();
        var unsolved = _rows.Count(r => !r.HasSolution);
        var trainable = _rows.Count(r => r.HasSolution);
        var solve = this.FindControl<Button>("SolveButton")!;
        // While solving, Solve is hidden and disabled, Train is disabled and the solving panel
        // shows instead.
        solve.IsEnabled = unsolved > 0 && !_solving;
        solve.IsVisible = !_solving;
        this.FindControl<TextBlock>("SolveLabel")!.Text =
            $"{Loc.T("Exercices.Resoudre")} ({unsolved})";
        ToolTip.SetTip(solve, unsolved == 0
            ? Loc.T("Exercices.ResoudreRien")
            : Loc.T("Exercices.ResoudreAide"));
        var train = this.FindControl<Button>("TrainButton")!;
        train.IsEnabled = trainable > 0 && !_solving;
        this.FindControl<TextBlock>("TrainLabel")!.Text =
            $"{Loc.T("Exercices.SEntrainer")} ({Math.Min(trainable, BlockSize)})";
        this.FindControl<StackPanel>("SolvingPanel")!.IsVisible = _solving;
    }

    /// <summary>
    /// Vrai si le PGN porte autre chose que ses tags et son résultat : le résultat seul
    /// ne vaut pas solution.
    /// </summary>
    private static bool HasSolution(string pgn)
    {
        if (string.IsNullOrWhiteSpace(pgn))
        {
            return false;
        }
        // Lines whose trimmed text starts with '[' are taken as tags; the rest is joined and the
        // result tokens are blanked. "[FEN …]\n\n*" leaves only spaces and returns false, while
        // "1. e4 e5 *" returns true.
        var lines = pgn.Split('\n');
        var moves = string.Join(" ", lines.Where(l => !l.TrimStart().StartsWith('['))).Replace("*", " ")
            .Replace("1-0", " ").Replace("0-1", " ").Replace("1/2-1/2", " ");
        return moves.Trim().Length > 0;
    }

    private static string ReadAllTextSafe(string path)
    {
        // Any read error gives an empty string, which HasSolution treats as unsolved.
        try { return File.ReadAllText(path); } catch { return string.Empty; }
    }

    private void OnLotSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by RefreshLots itself and selections that are not a lot row, such as
        // a cleared selection.
        if (_syncingLots || sender is not ListBox { SelectedItem: LotRow row })
        {
            return;
        }
        if (row.LotId == SelectedLot)
        {
            return;
        }
        SelectedLot = row.LotId;
        // The exercise rows are about to change, so the old selection, and with it the preview, is
        // dropped.
        this.FindControl<ListBox>("ExerciseList")!.SelectedItems?.Clear();
        // Posted, as OnStoreChanged does: the lot list is rebuilt once its own selection change is done.
        Dispatcher.UIThread.Post(Refresh);
    }

    /// <summary>
    /// Panneau d'aperçu à droite : titre, couleur à jouer, échiquier sur le thème de
    /// l'appli, avec un retournement purement visuel indépendant du réglage partagé.
    /// N'existe qu'avec exactement une ligne sélectionnée et se masque d'un clic.
    /// </summary>
    private void RefreshPreview()
    {
        var pane = this.FindControl<Border>("PreviewPane");
        var divider = this.FindControl<Border>("PreviewDivider");
        var toggle = this.FindControl<Button>("PreviewToggle");
        // Returns quietly when the template lacks any preview control.
        if (pane is null || divider is null || toggle is null)
        {
            return;
        }
        var visible = AppSettings.Current.ExercisesPreviewVisible;
        ToolTip.SetTip(toggle, Loc.T(visible ? "Exercices.ApercuMasquer" : "Exercices.ApercuAfficher"));
        var rows = SelectedRows();
        // Several selected rows, like none, give no preview.
        var row = rows.Count == 1 ? rows[0] : null;
        var show = visible && row is not null;
        pane.IsVisible = show;
        divider.IsVisible = show;
        if (!show || row is null)
        {
            return;
        }
        var fen = ExtractHeaderTag(ReadAllTextSafe(row.FilePath), "FEN")
            ?? "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
        var blackToMove = fen.Split(' ').ElementAtOrDefault(1) == "b";
        this.FindControl<TextBlock>("PreviewTitle")!.Text = row.Title;
        this.FindControl<TextBlock>("PreviewSide")!.Text = Loc.T(
            blackToMove ? "Exercices.NoirsJouent" : "Exercices.BlancsJouent");
        var board = this.FindControl<BoardControl>("PreviewBoard")!;
        board.BoardThemeId = AppSettings.Current.BoardTheme;
        board.Fen = fen;
        // The flip setting acts as an exclusive or on the side to move: black to move with the
        // setting off flips the board, and turning the setting on shows it from White.
        board.Flipped = blackToMove != AppSettings.Current.ExercisesPreviewFlipped;
    }

    private void OnTogglePreview(object? sender, RoutedEventArgs e)
    {
        AppSettings.Current.ExercisesPreviewVisible = !AppSettings.Current.ExercisesPreviewVisible;
        RefreshPreview();
    }

    private void OnFlipPreview(object? sender, RoutedEventArgs e)
    {
        AppSettings.Current.ExercisesPreviewFlipped = !AppSettings.Current.ExercisesPreviewFlipped;
        RefreshPreview();
    }

    private void OnHome(object? sender, RoutedEventArgs e) => HomeRequested?.Invoke();

    private void OnExerciseDoubleTapped(object? sender, TappedEventArgs e)
    {
        var row = SelectedRow();
        if (row is null)
        {
            return;
        }
        // A solved exercise starts a session from that row; an unsolved one is opened for solving
        // instead.
        if (row.HasSolution)
        {
            StartSession(row.Id);
        }
        else
        {
            OpenRequested?.Invoke(row.FilePath);
        }
    }

    private ExerciseRow? SelectedRow()
        => this.FindControl<ListBox>("ExerciseList")?.SelectedItem as ExerciseRow;

    /// <summary>Lignes sélectionnées de la liste d'exercices, dans l'ordre de la liste.</summary>
    private List<ExerciseRow> SelectedRows()
        => this.FindControl<ListBox>("ExerciseList")?.SelectedItems?.OfType<ExerciseRow>().ToList()
            ?? [];

    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: ExerciseRow row })
        {
            return;
        }
        // Only a left press arms a drag; the press event is kept because DoDragDropAsync needs it
        // as its trigger.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _dragOrigin = e.GetPosition(this);
        _dragCandidate = row;
        _dragTrigger = e;
    }

    private async void OnRowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragOrigin is not { } origin || _dragCandidate is not { } row
            || _dragTrigger is null)
        {
            return;
        }
        var position = e.GetPosition(this);
        // The drag starts once the pointer moves DragThreshold or more along either axis from the
        // press.
        if (Math.Abs(position.X - origin.X) < DragThreshold
            && Math.Abs(position.Y - origin.Y) < DragThreshold)
        {
            return;
        }
        var trigger = _dragTrigger;
        // Cleared before awaiting the drag so that moves during the drag cannot start a second
        // one.
        ResetDrag();

        // Un glisser emporte la sélection plurielle entière ; l'exercice saisi en
        // fait partie ou la ligne saisie s'isole.
        List<ExerciseRow> rows;
        if (this.FindControl<ListBox>("ExerciseList")?.SelectedItems is { } selected
            && selected.OfType<ExerciseRow>().Contains(row))
        {
            rows = selected.OfType<ExerciseRow>().ToList();
        }
        else
        {
            this.FindControl<ListBox>("ExerciseList")!.SelectedItem = row;
            rows = [row];
        }

        var data = new DataTransfer();
        // The first row's title is the display value; all selected ids travel newline-separated in
        // the second format.
        data.Add(DataTransferItem.Create(ExerciseDataFormat, rows[0].Title));
        data.Add(DataTransferItem.Create(ExerciseIdsFormat,
            string.Join('\n', rows.Select(r => r.Id.ToString()))));
        // Awaited inside an async void handler, so the drop's outcome is not reported back to the
        // caller.
        await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
    }

    private void OnRowPointerReleased(object? sender, PointerReleasedEventArgs e) => ResetDrag();

    private void ResetDrag()
    {
        _dragOrigin = null;
        _dragCandidate = null;
        _dragTrigger = null;
    }

    // ---------- Lots : sélection, gestion, réordonnancement glisser-déposer ----------

    /// <summary>Lot du dragué, si la source est bien une ligne de lot.</summary>
    private static Guid? LotFrom(DragEventArgs e)
        => e.DataTransfer?.TryGetValue(LotIdFormat) is { } s && Guid.TryParse(s, out var id) ? id : null;

    /// <summary>Identifiants d'exercices dragués, multiple saisi compris.</summary>
    private static IReadOnlyList<Guid> IdsFrom(DragEventArgs e)
        => e.DataTransfer?.TryGetValue(ExerciseIdsFormat) is not { } s ? Array.Empty<Guid>()
            : s.Split('\n').Select(v => Guid.TryParse(v, out var id) ? id : Guid.Empty)
                .Where(g => g != Guid.Empty).ToList();

    private void OnLotPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Rows not marked draggable never arm a lot drag.
        if (sender is not Control { DataContext: LotRow row } || !row.IsDraggable)
        {
            return;
        }
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _lotDragOrigin = e.GetPosition(this);
        _lotDragCandidate = row;
        _lotDragTrigger = e;
    }

    private void OnLotPointerReleased(object? sender, PointerReleasedEventArgs e)
        => ResetLotDrag();

    private void ResetLotDrag()
    {
        _lotDragOrigin = null;
        _lotDragCandidate = null;
        _lotDragTrigger = null;
    }

    private void OnLotDragOver(object? sender, DragEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }
        var row = border.DataContext as LotRow;
        // A lot id in the data means reordering lots; otherwise the data is treated as dragged
        // exercises.
        if (LotFrom(e) is { } source)
        {
            // Réordonnancement des lots : dépôt sur un autre lot, hors « Hors lot ».
            var drop = row?.LotId is { } target && target != source;
            // The "Hors lot" row has a null LotId and so never accepts a lot, nor does the dragged
            // lot itself.
            e.DragEffects = drop ? DragDropEffects.Move : DragDropEffects.None;
            if (drop)
            {
                border.Classes.Add("dropInsert");
            }
        }
        else
        {
            // Exercice déposé sur un lot ou la colonne : il y migre.
            var drop = IdsFrom(e).Count > 0;
            // Any parseable exercise id allows the move, including onto the "Hors lot" row.
            e.DragEffects = drop ? DragDropEffects.Move : DragDropEffects.None;
            if (drop)
            {
                border.Classes.Add("dropTarget");
            }
        }
        // Handled stops the event from reaching handlers further up the tree.
        e.Handled = true;
    }

    private void OnLotDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }
        // Both classes are removed because the leave event does not know which one DragOver added.
        border.Classes.Remove("dropInsert");
        border.Classes.Remove("dropTarget");
    }
}
