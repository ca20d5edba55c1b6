/*
 * Installs prepared pack items one by one, in list order. Items marked "skip" are only counted.
 * Games go into the game library under a folder chain that is found or created level by level.
 * Studies and exercises are either rewritten in place, when an "update" matches an existing local
 * file, or saved as new files and then filed and tagged. A failure on one item is caught and
 * recorded with its message, and the loop moves on; cancellation ends the whole run.
 */
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

/// <summary>Bilan d'une installation de paquet.</summary>
public sealed record PackInstallResult(int Installed, int Updated, int Skipped, IReadOnlyList<string> Failed);

/// <summary>
/// Installe les éléments d'un paquet (préparés par le service, action « install », « update »
/// ou « skip ») : études et exercices dans leurs magasins, parties dans la bibliothèque, chacun
/// dans son dossier et avec ses tags.
/// </summary>
public static class PackInstaller
{
    public static async Task<PackInstallResult> InstallAsync(IReadOnlyList<PackReadyItem> items, CancellationToken cancel = default)
    {
        int installed = 0, updated = 0, skipped = 0;
        var failed = new List<string>();
        foreach (var item in items)
        {
            // Cancellation is checked only between items, and the catch below lets
            // OperationCanceledException through, so a cancelled run returns no partial counts.
            cancel.ThrowIfCancellationRequested();
            try
            {
                if (item.Action == "skip") { skipped++; continue; }
                // Tags with a blank name are dropped. A colour name that fails to parse
                // (case-insensitive) becomes null. Only the Id that Tags.Add returns is kept.
                var tags = item.Tags.Where(t => !string.IsNullOrWhiteSpace(t.Item1))
                    .Select(t => LibraryService.Tags.Add(t.Item1,
                        Enum.TryParse<TagColorKey>(t.Item2, true, out var c) ? c : null).Id)
                    .ToList();
                // "Openings/Sicilian/" gives ["Openings", "Sicilian"], and a null path gives an
                // empty array, which means the root.
                var parts = (item.FolderPath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (item.Kind == "game")
                {
                    var record = LibraryService.RecordFromPgn(item.Pgn);
                    record.FolderId = await GameFolderAsync(parts).ConfigureAwait(false);
                    record.TagIds = tags;
                    // A null result from AddGameAsync is counted as skipped, not as installed.
                    if (await LibraryService.Store.AddGameAsync(record, cancel).ConfigureAwait(false) is null) skipped++;
                    else installed++;
                    continue;
                }
                var store = item.Kind == "exercise" ? LibraryService.Exercises : LibraryService.Studies;
                var pgn = AvecCouleur(item.Pgn, item.StudyColor);
                var existant = string.IsNullOrEmpty(item.LocalPath) ? null : store.Entries.FirstOrDefault(e =>
                    string.Equals(e.FilePath, item.LocalPath, StringComparison.OrdinalIgnoreCase));
                // An "update" whose local path isn't found in the store falls through and is saved
                // as a new entry.
                if (item.Action == "update" && existant != null)
                {
                    store.Rename(existant, item.Title, pgn);
                    updated++;
                    continue;
                }
                var path = store.Save(pgn, item.Title);
                // The new entry is found by exact path. If it isn't found, no folder or tags are
                // set, but the item still counts as installed.
                if (store.Entries.FirstOrDefault(e => e.FilePath == path) is { } entry)
                {
                    if (store.EnsureFolderPath(parts, null) is { } dossier) store.SetFolderId(entry.Id, dossier);
                    if (tags.Count > 0) store.SetTagIds(entry.Id, tags);
                }
                installed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Recorded as "Title (message)" so the caller can show which item failed and why.
                failed.Add(item.Title + " (" + ex.Message + ")");
            }
        }
        return new PackInstallResult(installed, updated, skipped, failed);
    }

    // Le camp de l'étude va dans sa balise StudyColor, si le PGN n'en porte pas déjà une.
    private static string AvecCouleur(string pgn, string? couleur)
        => couleur is "white" or "black" && StudiesStore.ExtractHeaderTag(pgn, "StudyColor") is null
            ? $"[StudyColor \"{(couleur == "white" ? "White" : "Black")}\"]\n" + pgn
            : pgn;

    // Trouve ou crée la chaîne de dossiers de parties ; null à la racine.
    private static async Task<Guid?> GameFolderAsync(string[] parts)
    {
        // Each trimmed name is matched case-insensitively among the children of the previous
        // level, and a missing level is created. Folders are fetched again at every step, so a
        // level created just before can be found.
        Guid? courant = null;
        foreach (var part in parts.Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            var dossiers = await LibraryService.Store.GetFoldersAsync().ConfigureAwait(false);
            courant = dossiers.FirstOrDefault(f => f.ParentId == courant
                    && string.Equals(f.Name, part, StringComparison.CurrentCultureIgnoreCase))?.Id
                ?? (await LibraryService.Store.CreateFolderAsync(part, courant).ConfigureAwait(false)).Id;
        }
        return courant;
    }
}
