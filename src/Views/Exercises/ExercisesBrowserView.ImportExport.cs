/*
 * Moves exercises in and out of the panel as PGN text and starts the drag of exercise folders.
 * Export reads each chosen row's PGN, tags it with its folder through
 * LichessStudyWriter.WithFolderTags, and writes every game into one file picked by the user.
 * Folder import creates a new folder named after the chosen directory, saves each PGN through
 * Store and attaches the saved entry to that folder. The folder drag relies on _lotDragOrigin,
 * _lotDragCandidate and _lotDragTrigger being set earlier, and clears them once the drag starts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Studies;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dallenex.Windows.Views.Exercises;

/// <summary>Panneau des exercices : export des exercices choisis en PGN, import d'un fichier ou d'un dossier de PGN, glisser-déposer des dossiers.</summary>
public partial class ExercisesBrowserView : UserControl
{
    /// <summary>Exporte les exercices choisis dans un seul fichier PGN, chaque partie portant les balises de son dossier.</summary>
    private async Task ExportExercises(IReadOnlyList<ExerciseRow> rows, string suggested, Guid? rootLot = null)
    {
        // An empty selection never opens the picker, and without a top-level window there is no
        // storage provider to ask.
        if (rows.Count == 0) return;
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        IStorageFile? file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Exercices.ExporterTitre"),
            SuggestedFileName = StudiesStore.SanitizeFileName(suggested) + ".pgn",
            DefaultExtension = "pgn",
            FileTypeChoices = [new FilePickerFileType(Loc.T("Exercices.ExercicesPgn")) { Patterns = ["*.pgn"] }],
        });
        // A null file means the save dialog was cancelled.
        if (file is null) return;

        try
        {
            // The folder name is only looked up when rootLot is given; an id matching no folder
            // also gives null.
            string? lotName = rootLot is { } id ? Store.Folders.FirstOrDefault(f => f.Id == id)?.Name : null;
            var blocks = new List<string>();
            foreach (ExerciseRow row in rows)
            {
                string pgn = PgnText.Read(row.FilePath).TrimEnd();
                // Every block is trimmed so that joining with a blank line leaves exactly one
                // empty line between games.
                blocks.Add(LichessStudyWriter.WithFolderTags(pgn, lotName, ExportLotPath(row, rootLot, rows.Count)).TrimEnd());
            }

            await using Stream stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            // Three games A, B and C are written as "A\n\nB\n\nC\n".
            await writer.WriteAsync(string.Join("\n\n", blocks) + "\n");
            ToastCenter.Info(rows.Count == 1
                ? Loc.T("Exercices.ExerciceExporte")
                : rows.Count + Loc.T("Exercices.ExercicesExportes"));
        }
        catch (Exception ex)
        {
            // Any read or write failure ends in this single toast, which carries the exception
            // message.
            ToastCenter.Error(Loc.T("Exercices.ExportImpossible") + ex.Message);
        }
    }

    private void OnImportFolder(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ImportFolder();

    /// <summary>Importe tous les PGN d'un dossier choisi dans un nouveau dossier d'exercices du même nom ; les fichiers refusés sont notés au journal.</summary>
    private async void ImportFolder()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        IReadOnlyList<IStorageFolder> folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Exercices.ImporterDossier"),
            AllowMultiple = false,
        });
        // A cancelled picker gives an empty list, and a folder without a local path gives null;
        // both stop the import.
        string? path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;

        // Only the directory's own .pgn files are taken, not those in subfolders, sorted
        // case-insensitively so "a.pgn" and "B.pgn" keep alphabetical order.
        List<string> files = Directory.GetFiles(path, "*.pgn").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // The check comes before CreateFolder, so a directory without PGN files leaves no empty
        // folder behind.
        if (files.Count == 0)
        {
            ToastCenter.Error(Loc.T("Exercices.AucunPgnDansDossier"));
            return;
        }

        string folderName = new DirectoryInfo(path).Name;
        StudyFolderRecord folder = Store.CreateFolder(folderName, null);
        int imported = 0;
        int rejected = 0;
        foreach (string filePath in files)
        {
            string text = ReadAllTextSafe(filePath);
            // ReadAllTextSafe returning empty text counts as a rejection.
            if (text.Length == 0)
            {
                rejected++;
                Journal.Ecrire("import d'exercices", $"« {Path.GetFileName(filePath)} » refusé : fichier vide ou illisible");
                continue;
            }

            // The Event tag becomes the title, and the file name is used when that tag is missing.
            string title = StudiesStore.ExtractHeaderTag(text, "Event") ?? Path.GetFileNameWithoutExtension(filePath);
            try
            {
                string saved = Store.Save(text, title, null);
                // The entry is found by the path Save returned; if none matches, the file still
                // counts as imported but stays outside the new folder.
                StudyEntry? entry = Store.Entries.FirstOrDefault(x => x.FilePath == saved);
                if (entry != null) Store.SetFolderId(entry.Id, folder.Id);
                imported++;
            }
            catch (Exception ex)
            {
                // A failing file is logged and skipped, and the loop carries on with the rest.
                rejected++;
                Journal.Ecrire("import d'exercices", $"« {title} » refusé : {ex.GetType().Name} — {ex.Message}");
            }
        }

        ToastImport(folderName, imported, rejected);
        // The new folder is selected before Reload, so the reloaded list shows it.
        SelectedLot = folder.Id;
        Reload();
    }

    /// <summary>Importe un seul fichier PGN choisi par l'utilisateur.</summary>
    private async void ImportFile()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        IReadOnlyList<IStorageFile> files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Exercices.ImporterFichier"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PGN") { Patterns = ["*.pgn"] }],
        });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;

        ImportPgnFile(path);
    }

    /// <summary>Démarre le glisser d'un dossier d'exercices dès que le pointeur, bouton gauche tenu, s'écarte de plus de six pixels du point de départ.</summary>
    private async void OnLotPointerMoved(object? sender, PointerEventArgs e)
    {
        // The drag only goes ahead when all pending drag state is set and the candidate has a
        // folder id.
        if (_lotDragOrigin is not { } origin
            || _lotDragCandidate is not { } candidate
            || _lotDragTrigger is not { } trigger
            || candidate.LotId is not { } lotId)
            return;

        PointerPoint point = e.GetCurrentPoint(this);
        // Releasing the button before the threshold is reached drops the pending drag.
        if (!point.Properties.IsLeftButtonPressed)
        {
            ResetLotDrag();
            return;
        }

        Point delta = point.Position - origin;
        // Moving past the threshold on either axis is enough to start the drag.
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold) return;

        var item = new DataTransferItem();
        item.Set(LotIdFormat, lotId.ToString());
        var data = new DataTransfer();
        data.Add(item);
        // The state is cleared before awaiting the drag, so later pointer moves fail the first
        // check and cannot start a second drag.
        ResetLotDrag();

        if (sender is Border border) border.Classes.Add("dragging");

        using var ghost = DragGhost.Montrer(this, candidate.Label, 1, "▤");
        try
        {
            await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
        }
        finally
        {
            // Markers are cleared even if the drag throws, and the ghost is disposed once this
            // block ends.
            ClearLotMarkers();
        }
    }
}
