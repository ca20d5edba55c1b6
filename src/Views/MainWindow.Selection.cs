/*
 * Runs the library tab's actions on game-table rows: deleting, moving to a folder, tagging,
 * copying a URL, importing online games and queuing analysis. Row indexes are resolved against
 * `_visible`, and `_ephemeralIds` splits them in two. `RecordsAt` keeps only stored records, while
 * online rows are gathered with `EphemeralAt` and go through `ImportEphemeral`. Stored records are
 * sent to the shared `BatchAnalysisQueue`, and its change handler redraws row states, the status
 * bar and the progress sheet if it is open. The account and progress sheets are overlays added to
 * `Veil`, and each is removed again by its own events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.Dialogs;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Insights;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------
    // Onglet Bibliothèque : orchestration vue ↔ services
    // ------------------------------------------------------------------

    private System.Threading.Tasks.Task<bool> ConfirmerSuppressionParties(int nombre) =>
        Dallenex.Windows.Views.Dialogs.ConfirmDialog.Ask(this, nombre > 1 ? $"Supprimer {nombre} parties ?" : "Supprimer cette partie ?",
        "Cette action est irréversible.", "Supprimer");

    /// <summary>
    /// An empty selection does nothing. `RecordsAt` drops online rows, so the count shown in the
    /// confirmation and the ids sent to the store cover stored games only.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteSelection()
    {if (_librarySelection.Count == 0) { return;
        }var        ids = RecordsAt(_librarySelection).Select(r => r.Id).ToList();
        // If the dialog is refused, the method returns before the store is touched.
        if (!await ConfirmerSuppressionParties(ids.Count)) { return;
        }int        removed = await LibraryService.Store.RemoveGamesAsync(ids);
        // The toast uses the number the store reports as removed, not `ids.Count`, and no toast
        // appears when that number is zero. For 3 it shows "3" followed by the localized plural
        // suffix, and for 1 it shows the fixed singular text.
        if (removed > 0) ToastCenter.Info(removed + (removed > 1
            ? Loc.T("Fenetre.PartiesSupprimees") : " partie supprimée"));
    }

    /// <summary>
    /// Does nothing until the library view exists. Otherwise the button replaces whatever currently
    /// sits in the toolbar's trailing slot.
    /// </summary>
    private void OfferDesktopImport(IReadOnlyList<LibraryScanner.ScannedGame> found)
    {
        if (_library is null) return;
        // The count in the label is the number of scanned files, not the number of games they
        // contain.
        var button = new Button { Content = "Importer « Parties PGN » (" + found.Count + ")" };
        button.Classes.Add("quiet");
        WireScanImport(button, found);
        _library.ToolbarTrailingContent = button;
    }

    /// Relit chaque fichier trouvé ; un enregistrement par partie de chaque fichier lisible,
    /// les fichiers illisibles sont comptés et journalisés.
    private static (List<LibraryGameRecord> records, int failed) RelirePourImport(IReadOnlyList<LibraryScanner.ScannedGame> found)
    {var        records = new List<LibraryGameRecord>(found.Count);
        int        failed = 0;
        foreach (var g in found) { string text;
            // A read failure only increments `failed` and logs an incident, and the loop moves on
            // to the next file.
            try { text = PgnText.Read(g.FilePath);
            } catch (Exception ex) { failed++;
                Journal.Incident($"import du Bureau : fichier illisible", ex);
                continue;
            }
            // Each game text returned by `SplitGames` becomes its own record, so a file holding
            // three games adds three records.
            records.AddRange(PgnText.SplitGames(text).Select(p => LibraryService.RecordFromPgn(p)));
        }
        // Every file in found ends up either as its games in records or in failed.
        return (records, failed);
    }

        /// Replace la barre d'outils de Mes parties pour la sélection courante.
        private void RefreshLibraryToolbar()
        {
            if (_library is null) return;
            // With no online row selected, the slot is cleared only if it still holds this panel,
            // so another control placed there, such as the desktop import button, is left alone.
            if (!SelectionHasEphemeral()) {
                if (_library.ToolbarTrailingContent == _onlineImportPanel)
                    _library.ToolbarTrailingContent = null;
                _onlineImportPanel = null;
                return;
            }
            // The panel is rebuilt on every refresh, and the new instance replaces the previous
            // one.
            var barreTake = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            };
            var plainButton = new Button { Content = "Importer dans Mes parties" };
            plainButton.Classes.Add("quiet");
            // Both buttons call `ImportOnlineSelection`. This one passes `false` (import only),
            // and the primary button passes `true` (import and analyze).
            plainButton.Click += async (_, __) => { await ImportOnlineSelection(false); return; };
            var boutonTake = new Button { Content = "Importer + analyser" };
            boutonTake.Classes.Add("primary");
            boutonTake.Click += async (_, __) => { await ImportOnlineSelection(true); return; };
            barreTake.Children.Add(plainButton);
            barreTake.Children.Add(boutonTake);
            // The panel is remembered so that a later refresh can tell whether the trailing slot
            // still holds it.
            _onlineImportPanel = barreTake;
            _library.ToolbarTrailingContent = barreTake;
        }

        /// Importe les parties en ligne sélectionnées ; sans sélection en ligne,
        /// toutes les parties en ligne affichées.
        private Task ImportOnlineSelection(bool analyze, Guid? folderId = null)
        {
            // If the selection holds only local rows, `r` is empty and the fallback imports every
            // visible row whose Id is in `_ephemeralIds`.
            var r = EphemeralAt(_librarySelection);
            if (r.Count == 0) {
                r = _visible.Where(r => _ephemeralIds.Contains(r.Id)).ToList();
            }
            return ImportEphemeral(r, analyze, folderId);
        }

        /// Ouvre les préférences comptes liés.
        private void OpenAccountSettings()
        {
            // The active tab is set before `ShowSettings` runs, so the settings open on the
            // accounts page.
            AppSettings.Current.ActiveTab = SettingsTab.Accounts;
            ShowSettings();
        }

        /// Ouvre la feuille de compte ; <paramref name="preselect"/> aiguille la plateforme.
        private void ShowAccountSheet(OnlinePlatform? preselect = null)
        {
            // A black layer at 45% opacity dims the window behind the centered sheet.
            var veil = new Avalonia.Controls.Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 0.45),
            };

            var sheet = new AccountSheet();
            // The platform is set only when a value was passed. Otherwise the sheet keeps its own
            // default.
            if (preselect is { } plateforme) {
                sheet.SetPlatform(plateforme);
            }

            // The validator maps the platform to a service identifier string. Any platform other
            // than Lichess is sent as "chesscom".
            sheet.Validator = async (platform, username, token) =>
            {
                var client = new CoreClient();
                return await client.ValidateAccountAsync(platform == OnlinePlatform.Lichess ? "lichess" : "chesscom", username, token);
            };

            veil.Child = new Avalonia.Controls.Border
            {
                Child = sheet,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            // The overlay is added once, and each of the three sheet events below removes it
            // first.
            Veil.Children.Add(veil);

            sheet.Cancelled += () =>
            {
                Veil.Children.Remove(veil);
            };
            // Consulting creates a session-only account marked `IsEphemeral`. It goes into
            // `_sessionAccounts`, not into the saved settings.
            sheet.Consulted += (platform, username, token) =>
            {
                Veil.Children.Remove(veil);
                TraceAccounts("avant consulter " + username);
                var pill = new LibraryAccount
                {
                    Id = Guid.NewGuid(),
                    Username = username,
                    Platform = platform == OnlinePlatform.Lichess ? LibraryPlatform.Lichess : LibraryPlatform.Chesscom,
                    IsEphemeral = true
                };
                // Any earlier session entry with the same platform and a username equal ignoring
                // case is removed, so consulting the same account twice leaves a single entry.
                _sessionAccounts.RemoveAll(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && a.Platform == pill.Platform);
                _sessionAccounts.Add(pill);
                // Only one session token is kept, and each consult overwrites it.
                _sessionToken = token;
                RefreshLibraryAccounts();
                TraceAccounts("après consulter " + username);
                ToggleAccountAndRefill();
            };
            // Connecting writes to `AppSettings.Current.Accounts`, unlike consulting, which stays
            // in the session list.
            sheet.Confirmed += (platform, username, token) =>
            {
                Veil.Children.Remove(veil);
                TraceAccounts("avant connecter " + username);
                var existing = AppSettings.Current.Accounts
                    .FirstOrDefault(a => a.Platform == platform && a.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
                // A matching saved account, compared by platform and case-insensitive username, is
                // reactivated instead of being added a second time.
                if (existing != null)
                {
                    existing.IsActive = true;
                }
                else
                {
                    var account = new OnlineAccount(platform, username);
                    // The first account added to an empty list becomes the primary one.
                    if (AppSettings.Current.Accounts.Count == 0) account.IsPrimary = true;
                    AppSettings.Current.Accounts.Add(account);
                }
                // A non-null token is stored as `LichessToken` whatever platform was chosen.
                if (token != null) AppSettings.Current.LichessToken = token;

                ToastCenter.Info(Loc.T("Fenetre.Compte") + username + Loc.T("Fenetre.Connecte"));
                RefreshLibraryAccounts();
                TraceAccounts("après connecter " + username);
                // Here the refill runs only when the library view exists, whereas the consult
                // handler calls it without that check.
                if (_library is not null) ToggleAccountAndRefill();
            };
        }

        /// Affiche les actions de lot selon la nature de la sélection.
        private void RefreshBatchBarShape()
        {
            if (_library is null) return;
            // Online batch actions appear as soon as any selected row is an online game.
            _library.BatchOnlineActionsVisible = SelectionHasEphemeral();
            // Local actions stay visible with an empty selection as well as when a stored game is
            // selected.
            _library.BatchLocalActionsVisible = SelectionHasLocal() || _librarySelection.Count == 0;
            // The toolbar depends on the same selection, so it is refreshed together with the
            // batch bar.
            RefreshLibraryToolbar();
        }

        /// Enregistrements locaux aux lignes données (index de ligne du GameTable) ;
        /// les parties en ligne sont écartées.
        private List<LibraryGameRecord> RecordsAt(IReadOnlyList<int> indexes) =>
            indexes
                .Where(i => i >= 0 && i < _visible.Count)
                .Select(i => _visible[i])
                .Where(r => !_ephemeralIds.Contains(r.Id))
                .ToList();

        /// Analyse des lignes sélectionnées du GameTable.
        private System.Threading.Tasks.Task AnalyzeSelection(bool force = false) => AnalyzeRows(_librarySelection, force);

        /// <summary>
        /// Indexes outside `_visible` are skipped by both `EphemeralAt` and `RecordsAt`, and the
        /// trace lists only the valid ones.
        /// </summary>
        private async System.Threading.Tasks.Task AnalyzeRows(IReadOnlyList<int> indexes, bool force = false)
        {
            TraceRows("avant analyse");
            // Parties en ligne : importées d'abord, avec analyse.
            var online = EphemeralAt(indexes);
            var records = RecordsAt(indexes);
            Trace("ANALYSE demandee sur " + indexes.Count + " rangee(s) : "
                + string.Join(",", indexes.Where(i => i >= 0 && i < _visible.Count).Select(i => "#" + i + "=" + _visible[i].Id))
                + " ; enLigne=" + online.Count + " magasin=" + records.Count);
            // Online games are imported with analysis first, and this is awaited before any stored
            // record is queued.
            if (online.Count > 0) await ImportEphemeral(online, analyze: true);
            // With no stored record, a toast appears only if nothing at all was selected. If
            // online games were imported, the selection is released instead.
            if (records.Count == 0)
            {
                if (online.Count == 0) ToastCenter.Info(Loc.T("Fenetre.AucunePartieSelectionnee"));
                else ReleaseSelectionAfterAnalyze();
                return;
            }
            if (force)
            {
                // Relance forcée : le cache d'analyse de chaque partie est purgé
                // avant de la confier à la file.
                foreach (var record in records)
                {
                    // A record without a cache key has nothing to purge and is queued unchanged.
                    var key = record.AnalysisCacheKey;
                    if (key is not null) LibraryService.Cache.Purge(key);
                }
            }
            // The `force` flag also goes to the queue, along with the purge done above.
            BatchAnalysisQueue.Shared.Enqueue(records, force);
            ReleaseSelectionAfterAnalyze();
        }

        /// La sélection est consommée : on la relâche.
        private void ReleaseSelectionAfterAnalyze()
        {
            // Clearing the table selection is what "releases" it. Nothing happens if the library
            // view is absent.
            _library?.GamesTable.ClearSelection();
        }

        private void OnBatchQueueChanged()
        {
            var q = BatchAnalysisQueue.Shared;
            // Progress is computed once and shared by the status bar and the engine label. For
            // example, 0.456 becomes "46 %".
            var progress = BatchProgressSheet.OverallProgress(q.DoneCount, q.Total, q.IsRunning, q.CurrentProgress);
            _library?.SetQueue(q.IsRunning, q.DoneCount, q.Total);
            Status.SetBatch(q.IsRunning, q.DoneCount, q.Total, q.CurrentName, progress);
            Status.SetEngineStatus(q.IsRunning ? "Analyse globale · " + $"{(int)Math.Round(progress * 100)} %" : "Stockfish");
            ApplyBatchStateToRows();
            // The sheet is updated only while it is open, because `_batchSheet` is null otherwise.
            _batchSheet?.SetState(BuildBatchState(q));
        }

        private void OnBatchQueueFinished(int done, bool stopped)
        {
            // Nothing is shown when no game finished, even if the queue was stopped.
            if (done == 0) return;
            var noun = done.ToString() + (done > 1 ? Loc.T("Fenetre.Parties") : Loc.T("Fenetre.Partie"));
            // A stopped queue gets an informational toast, and a finished one gets a success
            // toast, each with the count and a singular or plural noun.
            if (stopped) ToastCenter.Info(Loc.T("Fenetre.FileArreteeApres") + noun);
            else ToastCenter.Success(Loc.T("Fenetre.AnalyseTerminee") + noun);
        }

        /// État de file de chaque ligne : en cours, en attente, ou analysée —
        /// dans ce dernier cas, les chiffres viennent du cache d'analyse.
        private void ApplyBatchStateToRows()
        {
            if (_library is null) return;
            var q = BatchAnalysisQueue.Shared;
            Trace("FILE enCours=" + (q.CurrentId?.ToString() ?? "-") + " prog=" + q.CurrentProgress.ToString("0.00") + " attente=[" + string.Join(",", q.Pending.Select(e => e.Id)) + "] rangeesVisibles=" + _library.GamesTable.Games.Count + " porteuse=" + (q.CurrentId is Guid cid && _library.GamesTable.Games.Any(g => g.Key == cid.ToString()) ? "OUI" : "NON"));
            foreach (var row in _library.GamesTable.Games)
            {
                // Rows whose key is missing or not a Guid keep their current state.
                if (row.Key is null || !Guid.TryParse(row.Key, out var id)) continue;
                // The current game is checked first, so a row that is also in the pending list
                // shows as Analyzing.
                if (q.CurrentId == id)
                {
                    row.AnalysisState = AnalysisRowState.Analyzing;
                    row.Progress = q.CurrentProgress;
                    continue;
                }
                var pendingPosition = q.PendingPositionOf(id);
                // A negative position means the game is not pending. Otherwise the position is
                // shown on the row.
                if (pendingPosition >= 0)
                {
                    row.AnalysisState = AnalysisRowState.Queued;
                    row.QueuePosition = pendingPosition;
                    continue;
                }
                // Only successful completions are marked Analyzed, and a failed completion leaves
                // the row's state as it was.
                if (q.CompletedOf(id) is { Success: true })
                {
                    row.AnalysisState = AnalysisRowState.Analyzed;
                    var recordId = row.Key is not null ? Guid.Parse(row.Key) : (Guid?)null;
                    // The cache key comes from the matching visible record. If there is no such
                    // record or it has no key, the row is marked Analyzed without figures.
                    var cacheKey = recordId.HasValue ? _visible.FirstOrDefault(r => r.Id == recordId.Value)?.AnalysisCacheKey : null;
                    // `First` finds the record here, because a non-null key implies the lookup
                    // above matched it.
                    if (cacheKey is not null) PoserChiffresDAnalyse(row, cacheKey, DocumentOrigin.FromPgn(_visible.First(r => r.Id == recordId!.Value).Pgn));
                }
            }
            TraceQueueRows();
        }

        /// Trace l'état calculé des rangées en attente ou en cours d'analyse.
        private void TraceQueueRows()
        {
            // Tracing is skipped entirely when no trace path is set.
            if (_library is null || string.IsNullOrEmpty(UnifiedTracePath)) return;
            var games = _library.GamesTable.Games;
            for (var i = 0; i < games.Count; i++)
            {
                if (games[i].AnalysisState is not (AnalysisRowState.Queued or AnalysisRowState.Analyzing)) continue;
                Trace("  rangee #" + i + " id=" + games[i].Key + " etat=" + games[i].AnalysisState + " prog=" + games[i].Progress.ToString("0.00"));
            }
        }

        /// <summary>
        /// Copies the queue's state into the sheet's model. The completed items keep their name,
        /// success flag, accuracy and partial text.
        /// </summary>
        private static Dallenex.Windows.Views.Sheets.BatchProgressSheet.BatchProgressState BuildBatchState(BatchAnalysisQueue q) =>
            new()
            {
                Total = q.Total,
                IsRunning = q.IsRunning,
                CurrentName = q.CurrentName,
                CurrentProgress = q.CurrentProgress,
                StopRequested = q.StopRequested,
                Completed = q.Completed.Select(c => new BatchCompletedItem
                {
                    Name = c.Name, Success = c.Success, AverageAccuracy = c.Accuracy, PartialText = c.PartialText,
                }).ToList(),
                PendingAfterCurrent = q.Pending.Where(e => e.Id != q.CurrentId).Select(e => new BatchPendingItem { Name = e.Name }).ToList(),
            };

        private void ShowBatchProgressSheet()
        {
            // A second call focuses the open sheet instead of stacking another overlay.
            if (_batchSheetVeil is not null) { _batchSheet?.Focus(); return; }
            var sheet = new BatchProgressSheet();
            sheet.SetState(BuildBatchState(BatchAnalysisQueue.Shared));
            var veil = new Border
            {
                Background = new SolidColorBrush(Colors.Black, 0.45),
                Child = new Border { Child = sheet, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            Veil.Children.Add(veil);
            // Both fields are set so that `OnBatchQueueChanged` can push updates to this sheet,
            // and so the guard above can detect it.
            _batchSheet = sheet; _batchSheetVeil = veil;
            // Closing clears both fields, which allows the sheet to be opened again later.
            sheet.Closed += () => { Veil.Children.Remove(veil); _batchSheet = null; _batchSheetVeil = null; };
            // After the stop request, the views are refreshed at once so the sheet reflects
            // `StopRequested`.
            sheet.CancelRequested += () => { BatchAnalysisQueue.Shared.RequestStop(); OnBatchQueueChanged(); };
        }

        // ------------------------------------------------------------------
        // Actions sur des lignes du GameTable
        // ------------------------------------------------------------------
        private async System.Threading.Tasks.Task DeleteRows(IReadOnlyList<int> indexes)
        {
            // Unlike `DeleteSelection`, this returns before any confirmation when the rows hold no
            // stored game.
            var ids = RecordsAt(indexes).Select(r => r.Id).ToList();
            if (ids.Count == 0) return;
            if (!await ConfirmerSuppressionParties(ids.Count)) return;
            var removed = await LibraryService.Store.RemoveGamesAsync(ids);
            if (removed > 0) ToastCenter.Info(removed + (removed > 1
                ? Loc.T("Fenetre.PartiesSupprimees") : " partie supprimée"));
        }

        private async System.Threading.Tasks.Task MoveRowsToFolder(IReadOnlyList<int> indexes, Guid? folderId)
        {
            var records = RecordsAt(indexes);
            // The move is requested even with an empty id list, and only the toast is skipped in
            // that case.
            await LibraryService.Store.MoveGamesAsync(records.Select(r => r.Id).ToList(), folderId);
            if (records.Count == 0) return;
            string where;
            if (folderId is { } id)
            {
                // The folder name is looked up afterwards, and an unknown id falls back to generic
                // text.
                var all = await LibraryService.Store.GetFoldersAsync();
                where = all.FirstOrDefault(f => f.Id == id)?.Name ?? "un dossier";
            }
            else where = "la racine";
            ToastCenter.Success(records.Count + (records.Count > 1 ? " parties rangées dans " : " partie rangée dans ") + where);
        }

        private async System.Threading.Tasks.Task ApplyTagToRows(IReadOnlyList<int> indexes, Guid tagId, bool toggle = false)
        {
            var records = RecordsAt(indexes);
            if (records.Count == 0) return;
            // In toggle mode the tag is removed only if every record already has it. With 3
            // records of which 2 are tagged, it is added to all three.
            var allHave = toggle && records.All(r => r.TagIds.Contains(tagId));
            foreach (var r in records)
            {
                if (allHave) await LibraryService.Store.RemoveTagAsync(tagId, r.Id);
                else await LibraryService.Store.AddTagAsync(tagId, r.Id);
            }
            // An unknown tag gives an empty name in the toast.
            var name = LibraryService.Tags.Get(tagId)?.Name ?? "";
            ToastCenter.Success(allHave ? $"Tag « {name} » retiré de {records.Count} partie(s)" : $"Tag « {name} » ajouté à {records.Count} partie(s)");
        }

        private void CopyRowUrl(int index)
        {
            // An index outside `_visible` is treated the same as a row without a URL.
            var url = index >= 0 && index < _visible.Count ? _visible[index].Url : null;
            if (string.IsNullOrEmpty(url)) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                // The copy is not awaited, so the toast appears before the clipboard write
                // completes.
                _ = clipboard.SetTextAsync(url);
                ToastCenter.Info(Loc.T("Fenetre.UrlCopiee"));
            }
        }

        /// <summary>
        /// Imports only what `EphemeralAt` returns for these rows, without analysis, into the given
        /// folder.
        /// </summary>
        private Task ImportOnlineRows(IReadOnlyList<int> indexes, Guid? folderId) => ImportEphemeral(EphemeralAt(indexes), analyze: false, folderId: folderId);
}
