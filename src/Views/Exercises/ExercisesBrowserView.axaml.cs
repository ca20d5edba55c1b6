/*
 * Lists practice problems grouped into lots, which are folders kept by Store, and turns each user
 * action into a Store call followed by Reload or Refresh to rebuild the lists. Lots can be
 * reordered by dragging one onto another, and exercises can be dragged onto a lot to file them or
 * onto another exercise to reorder them. Selecting exercises shows a batch bar for classifying or
 * deleting several at once, and context menus expose renaming, theming, exporting and deleting.
 * Dialogs are built in code: PromptText returns the typed text or null, PromptThree returns 0, 1
 * or 2, and Confirm is PromptThree reduced to a yes/no.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Dialogs;

namespace Dallenex.Windows.Views.Exercises;

/// <summary>The project's exercises browser: practice problems sorted into lots.</summary>
public partial class ExercisesBrowserView : UserControl
{
    /// <summary>Raised by the New button; carries the selected lot, when there is one.</summary>
    public event Action<Guid?>? NewExerciseRequested;

    /// <summary>
    /// Files a brand-new practice problem set up from the given FEN in the given lot;
    /// the side to move is the solver.
    /// </summary>
    public void CreateFromFen(string fen, string title, Guid? lot)
    {
        var parts = fen.Split(' ');
        // The second FEN field is the side to move, so "... b - - 0 1" gives "Noirs", while any
        // other value, or a FEN with a single field, gives "Blancs".
        var solver = parts.Length >= 2 && parts[1] == "b" ? "Noirs" : "Blancs";
        var name = string.IsNullOrWhiteSpace(title) ? "Nouvel exercice" : title.Trim();
        // The SetUp and FEN headers make the problem start from the given position, and the
        // movetext is only the open result "*".
        var pgn = $"[Event \"{name}\"]\n[Site \"Régence\"]\n[Result \"*\"]\n" +
                  $"[Type \"Study\"]\n[SetUp \"1\"]\n[FEN \"{fen}\"]\n[Solver \"{solver}\"]\n\n*\n";
        try
        {
            // Save returns a path, which is matched against FilePath below to find the new entry's
            // Id before filing it in the lot.
            var saved = Store.Save(pgn, name);
            if (lot is { } target)
            {
                var entry = Store.Entries.FirstOrDefault(x => x.FilePath == saved);
                if (entry is not null) Store.SetFolderId(entry.Id, target);
            }
        }
        catch (Exception x) { ToastCenter.Error(x.Message); return; }
        Reload();
    }

    /// <summary>
    /// SelectedLot is null when no lot is selected, so the listener gets null.
    /// </summary>
    private void OnNewExercise(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => NewExerciseRequested?.Invoke(SelectedLot);

    // ----- markers ----------------------------------------------------------
    internal static string WithoutHeader(string pgn, string key)
        => string.Join("\n", pgn.Split('\n').Where(l =>
            !l.TrimStart().StartsWith("[" + key + " ", StringComparison.Ordinal)));

    /// <summary>
    /// One drop target serves two payloads: a dragged lot is reordered among the top-level lots,
    /// and otherwise dragged exercise ids are filed into the row's lot.
    /// </summary>
    private void OnLotDrop(object? sender, DragEventArgs e)
    {
        if (sender is not Control { DataContext: LotRow row }) return;
        // The markers are cleared before anything returns, so even an ignored drop leaves no frame
        // behind.
        ClearLotMarkers();
        // A dropped lot lands in front of the one it was let go over.
        if (LotFrom(e) is { } movedLot)
        {
            // Dropping on a row with a null LotId, or on the lot itself, changes nothing.
            if (row.LotId is not { } hoveredLot || hoveredLot == movedLot) return;
            // Example with order [A,B,C]: dropping C on A removes C to give [A,B], finds A at 0
            // and yields [C,A,B]. Dropping A on C gives [B,C] and then [B,A,C].
            var ids = Store.ChildFolders(null).Select(f => f.Id).ToList();
            // A lot that is not among the top-level folders is not reordered.
            if (!ids.Remove(movedLot)) return;
            var at = ids.IndexOf(hoveredLot);
            if (at < 0) at = ids.Count;
            ids.Insert(at, movedLot);
            Store.SetFolderOrder(ids);
            e.Handled = true;
            Reload();
            return;
        }
        // Exercises.
        var dragged = IdsFrom(e);
        if (dragged.Count == 0) return;
        // When the row's LotId is null, the exercises are taken out of any lot.
        foreach (var id in dragged) Store.SetFolderId(id, row.LotId);
        e.Handled = true;
        Reload();
    }

    /// <summary>
    /// The drag-over marker does not survive a reload of the lots: if the drop
    /// rebuilds them while the pointer is still over a row, the border that was
    /// marked is gone and the new one carries nothing, which would leave the
    /// frame stranded until the view is reopened.
    /// </summary>
    private void ClearLotMarkers()
    {
        var list = this.FindControl<ListBox>("LotList");
        if (list is null) return;
        foreach (var border in list.GetVisualDescendants().OfType<Border>())
        {
            border.Classes.Remove("dropInsert");
            border.Classes.Remove("dropTarget");
            border.Classes.Remove("dragging");
        }
    }

    // ----- exercise drag ----------------------------------------------------
    private void OnExerciseDragOver(object? sender, DragEventArgs e)
    {
        // Move is offered only when the payload carries at least one exercise id, so other drags
        // show a no-drop cursor.
        e.DragEffects = IdsFrom(e).Count > 0 ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnExerciseDrop(object? sender, DragEventArgs e)
    {
        if (sender is not Control { DataContext: ExerciseRow target }) return;
        var ids = IdsFrom(e).ToHashSet();
        // Dropping onto one of the dragged rows is ignored, because that row would be removed
        // before the insertion point is looked up.
        if (ids.Count == 0 || ids.Contains(target.Id)) return;
        var ordered = Ordered().Select(x => x.Id).ToList();
        // The moved block keeps the current list order, not the order of the selection.
        var moved = ordered.Where(ids.Contains).ToList();
        if (moved.Count == 0) return;
        ordered.RemoveAll(ids.Contains);
        var at = ordered.IndexOf(target.Id);
        if (at < 0) at = ordered.Count;
        // Example: ordered [1,2,3,4,5], dragging {2,4} onto 5 leaves [1,3,5], so at is 2 and the
        // result is [1,3,2,4,5].
        ordered.InsertRange(at, moved);
        Store.SetManualOrder(ordered);
        e.Handled = true;
        Reload();
    }

    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Back and Delete are handled, and only when rows are selected, so other keys reach
        // the list.
        if (e.Key != Key.Back && e.Key != Key.Delete) return;
        var picked = SelectedRows();
        if (picked.Count == 0) return;
        e.Handled = true;
        // The deletion task is started, not awaited, and the confirmation runs on its own.
        DeleteExercises(picked);
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        RefreshBatchBar();
        RefreshPreview();
    }

    private void RefreshBatchBar()
    {
        var picked = SelectedRows();
        // If the bar is not found, the labels are not updated either.
        if (this.FindControl<Border>("BatchBar") is not { } bar) return;
        bar.IsVisible = picked.Count > 0;
        if (this.FindControl<TextBlock>("BatchLabel") is { } count)
            count.Text = $"{picked.Count}";
        // The singular key is used for a count of 0 or 1 and the plural key above 1.
        if (this.FindControl<TextBlock>("BatchWord") is { } word)
            word.Text = Localization.Loc.T(picked.Count > 1 ? "Exercices.Selectionnes" : "Exercices.Selectionne");
    }

    private void OnClearSelection(object? sender, RoutedEventArgs e)
        => this.FindControl<ListBox>("ExerciseList")!.SelectedItems?.Clear();

    // ----- batch operations -------------------------------------------------
    /// <summary>
    /// Classifying several problems is a single pick of the lot; deleting them
    /// goes through one confirmation for all of them.
    /// </summary>
    private void OnBatchClassify(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control anchor) return;
        // The rows are captured when the menu opens, so a pick applies to that snapshot even if
        // the selection changes meanwhile.
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        var menu = new ContextMenu();
        menu.Items.Add(Item(Localization.Loc.T("Exercices.AucunLot"), () =>
        {
            foreach (var id in rows) Store.SetFolderId(id.Id, null);
            Reload();
        }));
        // Only top-level lots are offered, matching the lot list.
        foreach (var lot in Store.ChildFolders(null))
        {
            // Each menu item's closure holds its own lot id.
            var id = lot.Id;
            menu.Items.Add(Item(lot.Name, () =>
            {
                foreach (var row in rows) Store.SetFolderId(row.Id, id);
                Reload();
            }));
        }
        menu.Open(anchor);
    }

    private void OnBatchDelete(object? sender, RoutedEventArgs e)
        => DeleteExercises(SelectedRows());

    private async void OnNewLot(object? sender, RoutedEventArgs e)
    {
        var name = await PromptText(Localization.Loc.T("Exercices.NouveauLot"),
            Localization.Loc.T("Exercices.NomLot"), string.Empty);
        // A cancelled dialog (null) or a blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // A new lot is selected right away.
        var folder = Store.CreateFolder(name.Trim(), null);
        SelectedLot = folder.Id;
        Refresh();
    }

    // ----- context ----------------------------------------------------------
    private void OnLotContext(object? sender, ContextRequestedEventArgs e)
    {
        // A row with a null LotId gets no menu, and the event is left unhandled.
        if (sender is not Control { DataContext: LotRow row } anchor || row.LotId is not { } lotId) return;
        var menu = new ContextMenu();
        // The menu actions start the async rename, export and delete without awaiting them.
        menu.Items.Add(Item(Localization.Loc.T("Exercices.Renommer"), () => RenameLot(lotId, row.Label)));
        menu.Items.Add(Item(Localization.Loc.T("Exercices.ExporterLot"), () => ExportLot(lotId, row.Label)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Localization.Loc.T("Exercices.SupprimerLot"), () => DeleteLot(lotId, row.Label)));
        menu.Open(anchor);
        e.Handled = true;
    }

    private async Task RenameLot(Guid id, string current)
    {
        var name = await PromptText(Localization.Loc.T("Exercices.Renommer"),
            Localization.Loc.T("Exercices.NomLot"), current);
        if (string.IsNullOrWhiteSpace(name)) return;
        Store.RenameFolder(id, name.Trim());
        Refresh();
    }

    private async Task DeleteLot(Guid id, string name)
    {
        // The count is recursive, so entries in nested folders also prevent the silent delete.
        var contained = Store.EntriesInFolderRecursive(id).ToList();
        if (contained.Count == 0)
        {
            Store.DeleteFolder(id);
            if (SelectedLot == id) SelectedLot = null;
            Refresh();
            return;
        }
        var choice = await PromptThree(
            $"{Localization.Loc.T("Exercices.SupprimerLot")} « {name} » ?",
            Localization.Loc.T("Exercices.SupprimerIrreversible"),
            Localization.Loc.T("Exercices.SupprimerLotEtExercices"),
            Localization.Loc.T("Exercices.SupprimerLotSeul"));
        // 0 is cancel, 1 deletes the contained exercises and then the lot, and 2 deletes only the
        // lot.
        if (choice == 0) return;
        if (choice == 1) foreach (var x in contained) Store.Delete(x);
        Store.DeleteFolder(id);
        if (SelectedLot == id) SelectedLot = null;
        Reload();
    }

    private void OnExerciseContext(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control { DataContext: ExerciseRow row } anchor) return;
        var menu = new ContextMenu();
        menu.Items.Add(Item(Localization.Loc.T("Exercices.OuvrirEchiquier"),
            () => OpenRequested?.Invoke(row.FilePath)));
        // An exercise without a solution offers solving, and one with a solution offers a training
        // session from this row.
        if (!row.HasSolution)
            menu.Items.Add(Item(Localization.Loc.T("Exercices.ResoudreCelui"),
                () => SolveAsync([row])));
        else
            menu.Items.Add(Item(Localization.Loc.T("Exercices.SEntrainerIci"),
                () => StartSession(row.Id)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Localization.Loc.T("Exercices.Renommer"), () => RenameExercise(row)));
        menu.Items.Add(Item(Localization.Loc.T("Exercices.Theme"), () => EditTheme(row)));
        var move = new MenuItem { Header = Localization.Loc.T("Exercices.ClasserDans") };
        var lots = new List<MenuItem>
        {
            Item(Localization.Loc.T("Exercices.AucunLot"), () => Move(row, null)),
        };
        lots.AddRange(Store.ChildFolders(null).Select(f =>
            Item(f.Name, () => Move(row, f.Id))));
        // The "move to" submenu is filled through ItemsSource, with the no-lot entry first.
        move.ItemsSource = lots;
        menu.Items.Add(move);
        var selection = SelectedRows();
        // The whole selection is exported only when the clicked row belongs to a selection of two
        // or more; otherwise only the clicked row is exported.
        var whole = selection.Count > 1 && selection.Any(r => r.Id == row.Id);
        menu.Items.Add(new Separator());
        menu.Items.Add(whole
            ? Item(Localization.Loc.T("Exercices.ExporterSelection", selection.Count),
                () => ExportExercises(selection, Localization.Loc.T("Exercices.Titre")))
            : Item(Localization.Loc.T("Exercices.ExporterExercice"),
                () => ExportExercises([row], row.Title)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Localization.Loc.T("Exercices.Supprimer"), () => DeleteExercises([row])));
        menu.Open(anchor);
        e.Handled = true;
    }

    private void Move(ExerciseRow row, Guid? lot)
    {
        Store.SetFolderId(row.Id, lot);
        Refresh();
    }

    private async Task RenameExercise(ExerciseRow row)
    {
        var title = await PromptText(Localization.Loc.T("Exercices.Renommer"), row.Title, row.Title);
        // A cancelled dialog, a blank title or an unchanged trimmed title leaves the file
        // untouched.
        if (string.IsNullOrWhiteSpace(title) || title.Trim() == row.Title) return;
        var entry = Store.Entries.FirstOrDefault(x => x.Id == row.Id);
        if (entry is null) return;
        // The Event header is rewritten so the PGN title follows the new name before the Store
        // records the rename.
        var pgn = WithHeader(ReadAllTextSafe(entry.FilePath), "Event", title.Trim());
        Store.Rename(entry, title.Trim(), pgn);
        Reload();
    }

    private async Task EditTheme(ExerciseRow row)
    {
        var theme = await PromptText(Localization.Loc.T("Exercices.ThemeTitre"),
            Localization.Loc.T("Exercices.ThemeAide"), row.Theme);
        // Only cancel (null) aborts; an empty string reaches the removal branch.
        if (theme is null) return;
        var entry = Store.Entries.FirstOrDefault(x => x.Id == row.Id);
        if (entry is null) return;
        var pgn = ReadAllTextSafe(entry.FilePath);
        var wanted = theme.Trim();
        // The marker is removed, not left empty, when the field is blanked.
        var edited = wanted.Length == 0 ? WithoutHeader(pgn, "Theme") : WithHeader(pgn, "Theme", wanted);
        // The file is written directly, not through the Store, and a write error skips the reload.
        try { System.IO.File.WriteAllText(entry.FilePath, edited); }
        catch (Exception x) { ToastCenter.Error(x.Message); return; }
        Reload();
    }

    private async Task DeleteExercises(IReadOnlyList<ExerciseRow> rows)
    {
        if (rows.Count == 0) return;
        // One row is named in the title, and several rows are counted.
        var title = rows.Count == 1
            ? $"{Localization.Loc.T("Exercices.Supprimer")} « {rows[0].Title} » ?"
            : $"{Localization.Loc.T("Exercices.Supprimer")} {rows.Count} ?";
        if (!await Confirm(title, Localization.Loc.T("Exercices.SupprimerIrreversible"),
                Localization.Loc.T("Exercices.Supprimer"))) return;
        foreach (var row in rows)
        {
            // Entries are looked up again by Id, and rows whose entry is already gone are skipped.
            var entry = Store.Entries.FirstOrDefault(x => x.Id == row.Id);
            if (entry is not null) Store.Delete(entry);
        }
        Reload();
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // The click handler ignores its arguments and only runs the action.
        item.Click += (_, _) => action();
        return item;
    }

    private async Task<string?> PromptText(string title, string? watermark, string? initial)
    {
        // A null initial value is shown as an empty box.
        var box = new TextBox { Text = initial ?? "", Watermark = watermark };
        var dialog = new DialogBox(title, box);
        await dialog.ShowDialog((Window)TopLevel.GetTopLevel(this)!);
        // Anything but Ok, including closing the dialog, yields null.
        return dialog.Result == DialogResult.Ok ? box.Text : null;
    }

    /// <summary>Annuler (0), premier choix (1) ou second choix (2, bouton absent si null).</summary>
    private async Task<int> PromptThree(string title, string body, string first, string? second)
    {
        // This stays 0 if the window is closed without a button, so closing counts as cancel.
        var choice = 0;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Application.Current?.FindResource("BackgroundPrimary") as IBrush,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
                    buttons,
                },
            },
        };
        void Add(string label, int value, bool primary)
        {
            // With IsCancel on the cancel button, Escape cancels, and with IsDefault on the
            // primary button, Enter confirms.
            var b = new Button { Content = label, IsCancel = value == 0, IsDefault = primary };
            if (primary) b.Classes.Add("primary");
            b.Click += (_, _) => { choice = value; dialog.Close(); };
            buttons.Children.Add(b);
        }
        // The buttons are added left to right as cancel, optional second choice, then the primary
        // choice on the far right.
        Add("Annuler", 0, false);
        if (second is not null) Add(second, 2, false);
        Add(first, 1, true);
        await dialog.ShowDialog((Window)TopLevel.GetTopLevel(this)!);
        return choice;
    }

    private async Task<bool> Confirm(string title, string body, string confirmLabel)
        => await PromptThree(title, body, confirmLabel, null) == 1;

    /// <summary>
    /// Matches a leading number of one to three digits followed by an em dash, en dash or hyphen
    /// with any surrounding spaces, for example "12 – " in "12 – Mat en deux".
    /// </summary>
    private static readonly Regex RangEnTete = new(@"^\s*\d{1,3}\s*[—–-]\s*",
        RegexOptions.Compiled);
    /// <summary>
    /// Application-specific string formats that name the drag payloads: exercise ids, exercise
    /// data, and a lot id.
    /// </summary>
    private static readonly DataFormat<string> ExerciseIdsFormat = DataFormat.CreateStringApplicationFormat("dallenex-exercise-ids");
    private static readonly DataFormat<string> ExerciseDataFormat = DataFormat.CreateStringApplicationFormat("dallenex-exercise");
    private static readonly DataFormat<string> LotIdFormat = DataFormat.CreateStringApplicationFormat("dallenex-lot-id");

    /// <summary>
    /// Both sides are nullable, so a null SelectedLot matches the row whose LotId is null.
    /// </summary>
    private bool IsSelectedLot(LotRow row) => row.LotId == SelectedLot;
}
