using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// Le vrai navigateur des études : un arbre de dossiers (imbriqués,
/// renommables, déplaçables, supprimables) et la liste des études du dossier
/// sélectionné. Gère l'import, la création, la recherche et les tris.
/// </summary>
public partial class StudiesBrowserView : UserControl
{
    /// <summary>
    /// Sort order for the study list; the checked state of the three sort menu items must mirror
    /// the current value (see RefreshSortChecks).
    /// </summary>
    private enum SortKey { Recent, Title, Color }

    // --- Folder actions ------------------------------------------------------

    private async Task CreateFolder(Guid? parent)
    {
        var name = await PromptText(
            (parent is { } p && Store.Folders.FirstOrDefault(f => f.Id == p) is { } pf)
                ? $"Nouveau sous-dossier dans « {pf.Name} »"
                : Loc.T("Etudes.NouveauDossierEtudes"),
            Loc.T("Etudes.NomDossier"), string.Empty);
        // Blank or cancelled input creates nothing; the name is trimmed before storing.
        if (string.IsNullOrWhiteSpace(name)) return;
        Store.CreateFolder(name.Trim(), parent);
        // Expand the parent so the new subfolder is visible right away.
        if (parent is { } pid) _collapsed.Remove(pid);
        Refresh();
    }

    /// <summary>Menu contextuel d'un dossier : réviser, créer un sous-dossier, renommer,
    /// déplacer, exporter, supprimer.</summary>
    private void OnFolderContext(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control c || RowOf(sender) is not { FolderId: { } fid }) return;
        if (Store.Folders.FirstOrDefault(f => f.Id == fid) is not { } folder) return;

        var menu = new ContextMenu();
        menu.Items.Add(Item("Réviser ce dossier", () => TrainFolder(folder)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Nouveau sous-dossier…", () => CreateFolder(fid)));
        menu.Items.Add(Item("Renommer…", () => RenameFolder(folder)));

        // Déplacer : toute destination sauf soi-même, ses descendants, ou le parent actuel.
        var forbidden = Store.FolderIdsIncludingDescendants(fid);
        // The current parent is excluded because moving there changes nothing, and the folder
        // itself and its descendants are excluded so the tree cannot form a cycle.
        var targets = Store.Folders
            .Where(f => !forbidden.Contains(f.Id) && f.Id != folder.ParentId)
            .Select(f => (f.Id, Path: Store.FolderPathName(f.Id)))
            .OrderBy(t => t.Path, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var move = new MenuItem { Header = "Déplacer vers" };
        // "Racine" is offered only to nested folders; a root folder already sits there.
        if (folder.ParentId is not null)
        {
            move.Items.Add(Item("Racine", () => { Store.SetFolderParent(fid, null); Refresh(); }));
            if (targets.Count > 0) move.Items.Add(new Separator());
        }
        foreach (var (id, path) in targets)
            move.Items.Add(Item(path, () => { Store.SetFolderParent(fid, id); Refresh(); }));
        // With no valid destination (for example a root folder when every other folder is its
        // descendant), the submenu is shown disabled rather than hidden.
        move.IsEnabled = move.Items.Count > 0;
        menu.Items.Add(move);

        menu.Items.Add(Item(Loc.T("Etudes.ExporterDossier"), () => _ = ExportFolder(folder)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("Etudes.SupprimerDossier"), () => _ = DeleteFolder(folder)));
        menu.Open(c);
        e.Handled = true;
    }

    private async Task RenameFolder(StudyFolderRecord folder)
    {
        var name = await PromptText(Loc.T("Etudes.RenommerDossier"), Loc.T("Etudes.NomDossier"), folder.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        Store.RenameFolder(folder.Id, name.Trim());
        Refresh();
    }

    private async Task DeleteFolder(StudyFolderRecord folder)
    {
        // The confirmation text only predicts where contents go; the actual reparenting is done by
        // Store.DeleteFolder.
        var detail = folder.ParentId is null
            ? "Ses études et sous-dossiers seront déplacés vers la racine."
            : "Ses études et sous-dossiers remonteront dans le dossier parent.";
        if (!await Confirm($"Supprimer le dossier « {folder.Name} » ?", detail, "Supprimer")) return;
        Store.DeleteFolder(folder.Id);
        // Clearing the selection here keeps the view from pointing at a folder id that no longer
        // exists; the orphan flag is reset with it so the view falls back to the root.
        if (_selectedFolder == folder.Id) { _selectedFolder = null; _orphanSelected = false; }
        Refresh();
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        _search = SearchBox.Text ?? string.Empty;
        ClearSearch.IsVisible = _search.Length > 0;
        RefreshList();
        RefreshSelectionChrome();
        LoadMetadataAsync();
    }

    private void OnClearSearch(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SearchBox.Text = string.Empty;

    private void OnSortRecent(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ApplySort(SortKey.Recent);
    private void OnSortTitle(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ApplySort(SortKey.Title);
    private void OnSortColor(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ApplySort(SortKey.Color);

    private void ApplySort(SortKey key)
    {
        _sort = key;
        RefreshSortChecks();
        RefreshList();
        RefreshSelectionChrome();
        LoadMetadataAsync();
    }

    private void RefreshSortChecks()
    {
        SortRecentItem.IsChecked = _sort == SortKey.Recent;
        SortTitleItem.IsChecked = _sort == SortKey.Title;
        SortColorItem.IsChecked = _sort == SortKey.Color;
    }

    private void OnNewStudy(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = CreateStudy();

    public void CreerUneEtude() => _ = CreateStudy();

    /// <summary>Crée une étude vide (titre demandé) et l'ouvre dans l'éditeur standard.</summary>
    private async Task CreateStudy()
    {
        var title = await PromptText(Loc.T("Etudes.NouvelleEtude"), Loc.T("Etudes.TitreExNeoCatalane"), string.Empty);
        // Null means the prompt was cancelled; an empty or blank title still creates a study,
        // under a default name.
        if (title is null) return;
        var t = title.Trim();
        if (t.Length == 0) t = "Étude sans titre";
        // Une étude vide : ni coup, ni commentaire — l'utilisateur construit à partir d'ici.
        var content = "[Event \"" + t.Replace("\"", "'") + "\"]\n" +
                      "[Site \"Régence\"]\n" +
                      "[Result \"*\"]\n\n*\n";
        string path;
        // A failed write stops here, so the editor is never asked to open a path that was not
        // saved.
        try { path = Store.Save(content, t, null); }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Etudes.EcritureImpossible") + ex.Message);
            return;
        }
        // Reload before Refresh so the new file appears in Store.Entries before the list is
        // rebuilt and the editor is opened.
        Store.Reload();
        Refresh();
        StudyOpenRequested?.Invoke(path, t);
    }

    /// <summary>Ouvre le sélecteur PGN et importe les études.</summary>
    private void OnImportPgnStudies(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = ImportStudies();

    /// <summary>Demande d'import d'une étude depuis Lichess.</summary>
    public event EventHandler? ImportLichessRequested;

    private void OnImportLichess(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ImportLichessRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Recharge depuis le disque et sélectionne le dossier visé s'il existe
    /// encore (sinon la racine).</summary>
    public void ReloadFocusing(Guid? folderId)
    {
        Store.Reload();
        // A folder id that vanished during the reload falls back to the root instead of leaving a
        // dangling selection.
        _selectedFolder = folderId is { } fid && Store.Folders.Any(f => f.Id == fid) ? fid : null;
        _orphanSelected = false;
        // Row indexes refer to the old list, so the selection is cleared before the rebuild.
        Rows.Selection.Clear();
        Refresh();
    }

    public void ImportStudiesFromPicker()
    {
        // Posted at background priority so the picker opens after the current UI work has
        // finished, instead of from inside it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ImportStudies(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    // --- Selection -----------------------------------------------------------

    private List<StudyRow> SelectedRows() =>
        Rows.Selection.SelectedIndexes
            .OrderBy(i => i)
            .Where(i => i >= 0 && i < _rows.Count)
            .Select(i => _rows[i])
            .ToList();

    /// <summary>
    /// Null when the row's study is no longer in the store, for example after a reload; callers
    /// skip such rows.
    /// </summary>
    private Dallenex.Windows.Services.StudyEntry? EntryOf(StudyRow row) =>
        Store.Entries.FirstOrDefault(e => e.Id == row.Id);

    /// <summary>La sélection a changé (ou la liste a été reconstruite) : on remet le
    /// chrome à niveau — panneau de détail, bandeau « N sélectionnée », menu Déplacer.</summary>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        RefreshSelectionChrome();
    }

    /// <summary>Barre de sélection et volet d'aperçu — visibles seulement quand une
    /// étude est sélectionnée. Le clic droit passe par le menu contextuel ; ici on
    /// montre l'ensemble et les actions rapides.</summary>
    private void RefreshSelectionChrome()
    {
        var selected = SelectedRows();
        var n = selected.Count;
        // « Ouvrir » exige exactement une sélection.
        OpenDivider.IsVisible = n == 1;
        OpenButton.IsVisible = n == 1;
        SelectionDivider.IsVisible = n > 0;
        SelectionActions.IsVisible = n > 0;
        SelectionCount.Text = $"{n} sélectionnée{(n > 1 ? "s" : "")}";

        DetailPane.IsVisible = n == 1;
        DetailDivider.IsVisible = n == 1;
        if (n == 1) RefreshDetail();
        // The move flyout is rebuilt on every selection change so it lists the current folders.
        BuildMoveMenu();
    }

    /// <summary>Menu « Déplacer vers » : racine, puis les dossiers par chemin complet
    /// (les dossiers imbriqués n'ont pas le même nom, on les distingue par leur chemin).</summary>
    private void BuildMoveMenu()
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Item(Loc.T("Etudes.AucunDossier"), () => MoveSelected(null)));
        var paths = Store.Folders
            .Select(f => (f.Id, Path: Store.FolderPathName(f.Id)))
            .OrderBy(t => t.Path, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (paths.Count > 0) menu.Items.Add(new Separator());
        foreach (var (id, path) in paths)
            menu.Items.Add(Item(path, () => MoveSelected(id)));
        MoveButton.Flyout = menu;
    }

    private void MoveSelected(Guid? folderId)
    {
        // Each study is moved one by one; the selection is then cleared because Refresh rebuilds
        // the rows and their indexes.
        foreach (var row in SelectedRows())
            Store.SetFolderId(row.Id, folderId);
        Rows.Selection.Clear();
        Refresh();
    }

    private void OnClearSelection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Rows.Selection.Clear();

    /// <summary>Double-clic sur une étude : on l'ouvre dans l'éditeur.</summary>
    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        var item = v.FindAncestorOfType<Avalonia.Controls.ListBoxItem>(true);
        if (item is null) return;
        var i = Rows.IndexFromContainer(item);
        if (i >= 0 && i < _rows.Count) Open(_rows[i]);
    }

    /// <summary>Ouvre l'étude sélectionnée — bouton visible, pour ne pas devoir
    /// découvrir le double-clic.</summary>
    private void OnOpenSelected(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var selected = SelectedRows();
        // Only a single selection opens; with zero or several the click does nothing, matching the
        // button being shown only when n == 1.
        if (selected is [var row]) Open(row);
    }

    private void Open(StudyRow row)
    {
        StudyOpenRequested?.Invoke(row.FilePath, row.Title);
    }

    // --- Selection (volet d'aperçu) -----------------------------------------

    private void OnExportSelected(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = ExportStudies(SelectedRows(), "Etudes", null);

    private void OnDetailExport(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedRows() is [var row])
            _ = ExportStudies(new List<StudyRow> { row }, row.Title, null);
    }

    private void OnDetailSnapshots(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (SelectedRows() is not [var row]) return;
        if (EntryOf(row) is { } entry) SnapshotsRequested?.Invoke(entry);
    }

    private void OnDeleteSelected(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = DeleteStudies(SelectedRows());

    private async Task DeleteStudies(IReadOnlyList<StudyRow> rows)
    {
        // An empty selection returns before any confirmation is shown.
        if (rows.Count == 0) return;
        var msg = rows.Count == 1
            ? $"Supprimer l'étude « {rows[0].Title} » ?"
            : $"Supprimer {rows.Count} études ?";
        if (!await Confirm(msg, Loc.T("Etudes.ActionIrreversible"), "Supprimer")) return;

        int deleted = 0;
        var failures = new List<string>();
        foreach (var row in rows)
        {
            var entry = EntryOf(row);
            // Studies that have already vanished from the store are skipped silently and count
            // neither as deleted nor as failed.
            if (entry is null) continue;
            if (Store.Delete(entry)) deleted++;
            else failures.Add(entry.Title);
        }
        Rows.Selection.Clear();
        Store.Reload();
        Refresh();

        // A success toast appears only when nothing failed; on partial failure only the error
        // toast lists the failed titles, and if nothing was deleted or failed, no toast appears.
        if (deleted > 0 && failures.Count == 0)
            ToastCenter.Info(deleted == 1 ? Loc.T("Etudes.EtudeSupprimee")
                : $"{deleted}{Loc.T("Etudes.EtudesSupprimees")}");
        else if (failures.Count > 0)
            ToastCenter.Error(Loc.T("Etudes.EchecSuppression") + string.Join(", ", failures));
    }

    /// <summary>Chemin relatif du dossier d'origine d'une étude : relatif à
    /// <paramref name="root"/> s'il est fourni, sinon relatif à la racine lorsque
    /// plusieurs études sont exportées ; null dans les autres cas.</summary>
    private string? ExportFolderPath(StudyRow row, StudyFolderRecord? root, int count)
    {
        // Studies outside any folder export without a subfolder.
        if (EntryOf(row)?.FolderId is not { } fid) return null;
        if (root is not null)
            return Store.FolderRelativePath(fid, root.Id);
        // Guid.Empty stands for the root here, so with two or more studies the folder tree is
        // rebuilt relative to the root, while a single study exports flat.
        return count >= 2 ? Store.FolderRelativePath(fid, Guid.Empty) : null;
    }

    /// <summary>Exporte les études dans un seul fichier PGN ; chaque partie porte les
    /// balises de son dossier (relatives à <paramref name="root"/> s'il est fourni).</summary>
    private async Task ExportStudies(IReadOnlyList<StudyRow> rows, string? suggested = null, StudyFolderRecord? root = null)
    {
        if (rows.Count == 0) return;
        var file = await TopLevelWindow().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Etudes.ExporterEtude"),
            SuggestedFileName = StudiesStore.SanitizeFileName(suggested ?? "Etudes") + ".pgn",
            DefaultExtension = "pgn",
            FileTypeChoices = [new FilePickerFileType("Études PGN") { Patterns = ["*.pgn"] }],
        });
        if (file is null) return;
        try
        {
            var blocks = rows.Select(r => LichessStudyWriter.WithFolderTags(
                PgnText.Read(r.FilePath).TrimEnd(), root?.Name!, ExportFolderPath(r, root, rows.Count)!).TrimEnd()).ToList();
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(string.Join("\n\n", blocks) + "\n");
            ToastCenter.Info(rows.Count == 1 ? "Étude exportée" : rows.Count + " études exportées");
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Etudes.EcritureImpossible") + ex.Message); }
    }

    /// <summary>Exporte récursivement un dossier : toutes les études qu'il contient,
    /// sous-dossiers compris.</summary>
    private async Task ExportFolder(StudyFolderRecord folder)
    {
        var entries = Store.EntriesInFolderRecursive(folder.Id)
            .OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // An empty folder tree reports an error instead of opening an empty export.
        if (entries.Count == 0)
        {
            ToastCenter.Error(Loc.T("Etudes.DossierContientAucuneEtude"));
            return;
        }
        // Rows are built straight from store entries because the folder's studies need not be in
        // the visible list.
        var rows = entries.Select(e => new StudyRow
        {
            Id = e.Id, Title = e.Title, FilePath = e.FilePath, ModifiedAt = e.ModifiedAt,
        }).ToList();
        // Passing the folder as the root makes exported paths relative to it, so its subfolders
        // keep their layout.
        await ExportStudies(rows, folder.Name, folder);
    }

    /// <summary>Menu contextuel d'une ligne d'étude : ouvrir, déplacer, exporter, supprimer
    /// (s'applique à la sélection si la ligne fait partie des cases cochées).</summary>
    private void OnRowContext(object? sender, ContextRequestedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        var item = v.FindAncestorOfType<Avalonia.Controls.ListBoxItem>(true);
        if (item is null) return;
        var i = Rows.IndexFromContainer(item);
        if (i < 0 || i >= _rows.Count) return;

        // Clic droit qui n'est pas sur une étude cochée : il la sélectionne (repli
        // sur cette ligne) plutôt que d'agir sur le voisinage. Le bandeau de
        // sélection et le volet d'aperçu suivent déjà via OnSelectionChanged.
        var indexes = Rows.Selection.SelectedIndexes.ToList();
        // A right click on an unchecked row replaces the selection with that row; on a checked row
        // the whole selection is kept and the menu acts on all of it.
        if (!indexes.Contains(i))
        {
            Rows.Selection.Clear();
            Rows.Selection.Select(i);
            indexes = [i];
        }
        // The same bounds check as SelectedRows, since a selected index may outlast a rebuilt
        // _rows.
        var selected = indexes
            .Where(ix => ix >= 0 && ix < _rows.Count)
            .Select(ix => _rows[ix])
            .ToList();

        BuildStudyMenu(_rows[i], selected).Open(item);
        e.Handled = true;
    }
}
