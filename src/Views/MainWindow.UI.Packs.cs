/*
 * Manages the library's ephemeral online games, the study import sheet, opening games from URLs,
 * and reading and writing study packs. Ephemeral games are records whose ids are in _ephemeralIds;
 * they become stored games through ImportEphemeral, and ResolveOnlineAnalysisAsync attaches any
 * analysis already known for them. The study sheet and the URL sheet each keep their control and
 * overlay in paired fields, and a non-null overlay means the sheet is open. Every dialog is a
 * dimmed Border added to the Veil panel and removed on close. Pack import reads a plan from the
 * core, shows it, and applies it only on confirmation; pack creation goes from a composer to an
 * identity dialog and then to CreerPaquetAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Packs;
using Dallenex.Windows.Views.Sheets;

namespace Dallenex.Windows.Views;

// Import et exportation des paquets d'études
// (doc/specifications-packs-d-etudes.md) : l'ouverture d'un paquet demande
// une acceptation explicite, et n'importe jamais en silence.

public partial class MainWindow
{
    /// <summary>
    /// Looks up existing analysis for visible ephemeral games that have no cache key. Local records
    /// supply a map from DedupeKey to cache key; if two local records share a DedupeKey, the later
    /// one in allLocal wins. The resolver gets a parse delegate and a function that finds the
    /// active account for each record, and then matching library rows are updated on the UI thread.
    /// </summary>
    private async Task ResolveOnlineAnalysisAsync(IReadOnlyList<LibraryGameRecord> shown,
        IReadOnlyList<LibraryGameRecord> allLocal)
    {
        var pending = shown
            .Where(r => _ephemeralIds.Contains(r.Id) && string.IsNullOrEmpty(r.AnalysisCacheKey))
            .ToList();
        if (pending.Count == 0) return;

        var knownKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var local in allLocal)
        {
            if (local.AnalysisCacheKey is { Length: > 0 } key)
                knownKeys[local.DedupeKey] = key;
        }

        var client = new CoreClient();
        // Any parse failure, and any game with no moves, comes back as null, so the resolver sees
        // a game that cannot be used instead of an exception.
        OnlineAnalysisResolver.ParseGame parse = async (pgn, cancel) =>
        {
            try
            {
                var parsed = await client.ParseAsync(pgn, cancel).ConfigureAwait(false);
                if (parsed.Moves.Count == 0) return null;
                IReadOnlyList<string> sans = parsed.Moves.Select(m => m.San).ToList();
                return (parsed.StartFen, sans);
            }
            catch
            {
                return null;
            }
        };
        var comptes = ClesDesComptesActifs();
        var outcome = await OnlineAnalysisResolver.ResolveAsync(pending, knownKeys, OnlineKeys, parse,
            r => PartiesVisibles.CompteDe(r.Platform, r.White, r.Black, comptes),
            CancellationToken.None);
        Trace("EN LIGNE analyses retrouvees=" + outcome.Resolved + " sur " + pending.Count
            + " sans cle ; parses=" + outcome.Parsed + " ; memoire=" + OnlineKeys.Count);
        // Nothing is touched on the UI thread when no key was found or no library view exists.
        if (outcome.Resolved == 0 || _library == null) return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Rows are keyed by their Key, with null keys mapped to "", so they can be matched
            // against record ids in string form.
            var rows = _library.GamesTable.Games.ToDictionary(g => g.Key ?? "", g => g);
            foreach (var game in pending)
            {
                // Pending records all had an empty key when they were filtered, so a non-empty key
                // here was set after the filter, during resolution.
                if (game.AnalysisCacheKey is { Length: > 0 } key
                    && rows.TryGetValue(game.Id.ToString(), out var row))
                {
                    row.AnalysisState = AnalysisRowState.Analyzed;
                    PoserChiffresDAnalyse(row, key, DocumentOrigin.FromPgn(game.Pgn));
                }
            }
        });
    }

    /// <summary>
    /// Out-of-range indexes are dropped without error, and local records are filtered out. For
    /// example, with three visible rows and indexes [0, 5, 2], only rows 0 and 2 are kept, and only
    /// if they are ephemeral.
    /// </summary>
    private List<LibraryGameRecord> EphemeralAt(IReadOnlyList<int> indexes) =>
        indexes
            .Where(i => i >= 0 && i < _visible.Count)
            .Select(i => _visible[i])
            .Where(r => _ephemeralIds.Contains(r.Id))
            .ToList();

    private bool SelectionHasEphemeral() => EphemeralAt(_librarySelection).Count > 0;

    /// <summary>
    /// Returns true if at least one valid selected index points to a row whose id is not ephemeral.
    /// </summary>
    private bool SelectionHasLocal() =>
        _librarySelection.Any(i => i >= 0 && i < _visible.Count
            && !_ephemeralIds.Contains(_visible[i].Id));

    /// <summary>
    /// Builds a fresh record from each source's PGN and then copies the player, rating and result
    /// fields. For the optional header fields, the ?? keeps the value parsed from the PGN when the
    /// source has none. UnifiedIdentity then sets the identity before storing.
    /// </summary>
    private async Task<List<LibraryGameRecord>> ImportEphemeral(
        IReadOnlyList<LibraryGameRecord> picked, bool analyze = false, Guid? folderId = null)
    {
        if (picked.Count == 0)
        {
            ToastCenter.Info(Loc.T("Fenetre.AucunePartieLigneSelection"));
            return new List<LibraryGameRecord>();
        }
        var imported = new List<LibraryGameRecord>();
        foreach (var source in picked)
        {
            var copie = LibraryService.RecordFromPgn(source.Pgn, source.Platform, source.Url);
            copie.White = source.White;
            copie.Black = source.Black;
            copie.WhiteElo = source.WhiteElo;
            copie.BlackElo = source.BlackElo;
            copie.Result = source.Result;
            copie.TimeControl = source.TimeControl ?? copie.TimeControl;
            copie.EcoCode = source.EcoCode ?? copie.EcoCode;
            copie.EcoName = source.EcoName ?? copie.EcoName;
            copie.Date = source.Date ?? copie.Date;
            copie.FolderId = folderId;
            UnifiedIdentity.AdoptRowIdentity(copie);
            Trace("IMPORT eph=" + source.Id + " -> magasin=" + copie.Id + " dedup=" + copie.DedupeKey);
            var added = await LibraryService.Store.AddGameAsync(copie, CancellationToken.None);
            // A null from AddGameAsync is counted as already present, and such a game is never
            // queued for analysis.
            if (added != null)
            {
                imported.Add(added);
                if (analyze)
                    BatchAnalysisQueue.Shared.Enqueue(new[] { added }, false);
            }
        }
        // The toast reports imported and skipped counts. For example, picking 3 games with 1 added
        // gives "1 partie importée (2 déjà présentes)".
        ToastCenter.Success(imported.Count
            + (imported.Count > 1 ? Loc.T("Fenetre.PartiesImportees") : " partie importée")
            + (picked.Count > imported.Count
                ? " (" + (picked.Count - imported.Count) + " déjà présentes)"
                : ""));
        RefreshStatus();
        await RecomposeLibrary();
        return imported;
    }

    /// <summary>
    /// The offline state is refreshed on every call, but the network handler is attached only once,
    /// guarded by _reseauSurveille. The event can arrive off the UI thread, so the update is posted
    /// to the dispatcher and goes to whatever _library holds at that moment.
    /// </summary>
    private void SurveillerLeReseau(LibraryView library)
    {
        library.SetOffline(!NetworkReachability.IsOnline);
        if (_reseauSurveille) return;
        _reseauSurveille = true;
        NetworkChange.NetworkAvailabilityChanged += (_, _) =>
            Dispatcher.UIThread.Post(() => _library?.SetOffline(!NetworkReachability.IsOnline));
    }

    /// <summary>
    /// Turns a file's games into preview chapters under new Guids. The same Guid is the key in
    /// _studyChapters and the item Id, so the sheet's choices can be mapped back to PGN text. A
    /// title comes from the Event tag unless that tag is empty or "?"; for the third game of
    /// "Ouvertures" the fallback title is "Ouvertures — 3".
    /// </summary>
    public void ShowImportStudiesFromFileSheet(string nomEtude, IReadOnlyList<string> parties)
    {
        if (parties.Count == 0) return;
        ShowImportLichessStudySheet();
        var sheet = _studySheet;
        if (sheet == null) return;
        // The sheet is opened before the name is set, because opening a new sheet resets
        // _studyName to empty.
        _studyName = nomEtude;
        _studyChapters.Clear();
        var items = new List<StudyChapterItem>();
        foreach (var (pgn, index) in parties.Select((p, i) => (p, i)))
        {
            var id = Guid.NewGuid();
            var evenement = StudiesStore.ExtractHeaderTag(pgn, "Event");
            var titre = evenement is { Length: > 0 } && evenement != "?"
                ? evenement
                : $"{nomEtude} — {index + 1}";
            var couleur = StudiesStore.ExtractHeaderTag(pgn, "StudyColor");
            var dossier = StudiesStore.ExtractHeaderTag(pgn, "StudyFolder");
            _studyChapters[id] = new LichessStudyChapter(titre, couleur, pgn, dossier);
            items.Add(new StudyChapterItem
            {
                Id = id,
                Title = titre,
                DetectedColor = couleur?.ToLowerInvariant() switch
                {
                    "white" => StudyChapterColor.White,
                    "black" => StudyChapterColor.Black,
                    _ => null,
                },
            });
        }
        sheet.SetFileImportPreview(nomEtude, items);
    }

    /// <summary>
    /// If the sheet is already open, it only gets focus back, and its state and handlers stay as
    /// they are. A new sheet starts with cleared chapters, name, imported folder and count.
    /// </summary>
    public void ShowImportLichessStudySheet()
    {
        if (_studySheetVeil != null)
        {
            _studySheet?.FocusField();
            return;
        }
        var sheet = new ImportLichessStudySheet();
        var veil = Voiler(sheet);
        _studySheet = sheet;
        _studySheetVeil = veil;
        _studyChapters.Clear();
        _studyName = string.Empty;
        _importedFolder = null;
        _importedCount = 0;
        sheet.Closed += FinishImportLichessStudy;
        sheet.BackRequested += ClearStudyChapters;
        sheet.PasteRequested += () => OnStudySheetPaste(sheet);
        WireLichessStudySheet(sheet);
        sheet.ImportRequested += chapters => ImportSelectedStudyChapters(sheet, chapters);
        sheet.FocusField();
    }

    /// <summary>
    /// Runs the sheet without user input: it loads the input, then polls every 500 ms. Once the
    /// sheet is in Preview and at least pauseMs has passed since the start, it imports, closes
    /// after pauseMs, and opens the first imported study after another pauseMs. With pauseMs of
    /// 1200, the import fires on the third tick, at 1500 ms. Polling stops after 60 seconds if
    /// Preview is never reached.
    /// </summary>
    internal void AutoImportLichessStudy(string input, bool alsoImport, int pauseMs)
    {
        ShowImportLichessStudySheet();
        var sheet = _studySheet;
        if (sheet == null) return;
        sheet.SetInput(input);
        sheet.RequestLoad();
        if (!alsoImport) return;

        var waited = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            waited += 500;
            if (sheet.CurrentPhase == ImportLichessStudySheet.Phase.Preview)
            {
                if (waited < pauseMs) return;
                timer.Stop();
                sheet.RequestImport();
                DispatcherTimer.RunOnce(() =>
                {
                    sheet.RequestClose();
                    DispatcherTimer.RunOnce(OpenFirstImportedStudy, TimeSpan.FromMilliseconds(pauseMs));
                }, TimeSpan.FromMilliseconds(pauseMs));
                return;
            }
            if (waited > 60000) timer.Stop();
        };
        timer.Start();
    }

    /// <summary>
    /// Inside the imported folder, an entry whose title does not contain "Introduction" is
    /// preferred, with the folder's first entry as the fallback. Without a folder, the most
    /// recently modified study is opened.
    /// </summary>
    private void OpenFirstImportedStudy()
    {
        var studies = LibraryService.Studies;
        StudyEntry? entry;
        if (_importedFolder is Guid folder)
        {
            entry = studies.EntriesInFolderRecursive(folder)
                        .FirstOrDefault(e => !e.Title.Contains("Introduction", StringComparison.OrdinalIgnoreCase))
                    ?? studies.EntriesInFolderRecursive(folder).FirstOrDefault();
        }
        else
        {
            entry = studies.Entries.OrderByDescending(e => e.ModifiedAt).FirstOrDefault();
        }
        if (entry == null) return;
        try
        {
            // A study file that cannot be read or opened shows an error toast instead of throwing
            // out of the timer callback.
            OpenGame(PgnText.Read(entry.FilePath), entry.Title, entry.FilePath, false, null, null);
        }
        catch (Exception error)
        {
            ToastCenter.Error(Loc.T("Fenetre.EtudeIllisible") + error.Message);
        }
    }

    /// <summary>
    /// Returns whether a sheet was open. Only the chapters are cleared here; the study name and
    /// import counters wait for the next open.
    /// </summary>
    private bool CloseImportLichessStudySheet()
    {
        if (_studySheetVeil == null) return false;
        Veil.Children.Remove(_studySheetVeil);
        _studySheetVeil = null;
        _studySheet = null;
        _studyChapters.Clear();
        return true;
    }

    private void NewGame()
    {
        OpenGame(SessionView.NewGamePgn(), Loc.T("Fenetre.NouvellePartie"), null, true, null, null);
    }

    /// <summary>
    /// Same open-once guard as the study sheet. After the wiring, a paste is tried right away so
    /// the field can be filled from the clipboard.
    /// </summary>
    private void ShowOpenUrlSheet()
    {
        if (_urlSheetVeil != null)
        {
            _urlSheet?.FocusField();
            return;
        }
        var sheet = new OpenGameUrlSheet();
        var veil = Voiler(sheet);
        _urlSheet = sheet;
        _urlSheetVeil = veil;
        sheet.Cancelled += () => CloseOpenUrlSheet();
        sheet.PasteRequested += () => OnUrlSheetPaste(sheet);
        sheet.OpenRequested += url => OnUrlSheetOpen(sheet, url);
        sheet.FocusField();
        OnUrlSheetPaste(sheet);
    }

    private bool CloseOpenUrlSheet()
    {
        if (_urlSheetVeil == null) return false;
        Veil.Children.Remove(_urlSheetVeil);
        _urlSheetVeil = null;
        _urlSheet = null;
        return true;
    }

    private void OpenUrlGame(UrlGame game)
    {
        // The title uses the players' names unless both are "?", in which case a generic
        // online-game label is used.
        var titre = game.White != "?" || game.Black != "?"
            ? game.White + " – " + game.Black
            : Loc.T("Accueil.PartieEnLigne");
        var window = OpenGame(game.Pgn, titre, null, false, null, null);
        if (window == null) return;
        // The window is detached from any library game, and the URL is recorded among the recent
        // online games.
        window.LibraryGameId = null;
        RecentGames.AddOnline(game.Url, game.White, game.Black, game.Platform);
    }

    /// <summary>Importe un paquet choisi par l'utilisateur. L'analyse
    /// du noyau précède l'affichage du contenu : un paquet se lit d'abord,
    /// il ne s'applique que sur accord.</summary>
    private async Task InstallPackAsync()
    {
        var picker = new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Loc.T("Paquet.DialogueImport"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType(Loc.T("Paquet.TypeFichier"))
                {
                    Patterns = new[] { "*.dallenex" },
                },
            },
        };
        var picked = await StorageProvider.OpenFilePickerAsync(picker);
        if (picked.Count == 0) return;
        // A file with no local path is passed on as an empty string, not as null.
        await OpenPackAsync(Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(picked[0]) ?? "");
    }

    /// <summary>Ouvre un paquet déjà situé (fichier en argument,
    /// double-clic).</summary>
    internal async Task OpenPackAsync(string chemin)
    {
        PackPlan plan;
        // If planning the pack fails, the error message is shown and no install view appears.
        try { plan = await CoreClient.PackPlanAsync(chemin); }
        catch (Exception error) { ToastCenter.Error(error.Message); return; }
        ShowPackInstall(plan, chemin);
    }

    /// <summary>
    /// The overlay is built inline with the same layout as Voiler. On confirmation, it is removed
    /// before ApplyPackAsync runs, so the apply step is not covered by the dialog.
    /// </summary>
    private void ShowPackInstall(PackPlan plan, string chemin)
    {
        var view = new Packs.PackInstallView();
        view.SetPlan(plan);

        var veil = new Border
        {
            Background = new SolidColorBrush(Colors.Black, 0.45),
            Child = new Border
            {
                Child = view,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Veil.Children.Add(veil);

        view.Cancelled += () =>
        {
            Veil.Children.Remove(veil);
        };
        view.Confirmed += async choix =>
        {
            Veil.Children.Remove(veil);
            await ApplyPackAsync(chemin, choix);
        };
    }

    /// <summary>
    /// Takes snapshots of studies, exercises, stored games and folders up front. The same lists are
    /// handed on to the identity step, so the ids picked in the composer are resolved against
    /// exactly what was shown. Stored folders serve as the places for games.
    /// </summary>
    private async Task CreatePackAsync()
    {
        var etudes = LibraryService.Studies.Entries;
        var exercices = LibraryService.Exercises.Entries;
        var parties = await LibraryService.Store.GetGamesAsync();
        var dossiers = await LibraryService.Store.GetFoldersAsync();
        if (etudes.Count == 0 && exercices.Count == 0 && parties.Count == 0)
        {
            ToastCenter.Error("Rien à mettre dans un paquet");
            return;
        }
        var view = new Packs.PackComposerView();
        view.SetContents(
            LieuxEtudes(LibraryService.Studies), ElementsEtudes(etudes, LibraryService.Studies),
            LieuxEtudes(LibraryService.Exercises), ElementsEtudes(exercices, LibraryService.Exercises),
            dossiers.Select(d => new Packs.PackComposerPlace(d.Id.ToString(), d.Name)).ToList(),
            parties.Select(ElementPartie).ToList());
        var veil = Voiler(view);
        view.Cancelled += () => Devoiler(veil);
        view.Confirmed += choix =>
        {
            Devoiler(veil);
            ShowPackIdentity(choix, etudes, exercices, parties);
        };
    }

    /// <summary>Choix du format et de l'auteur, puis écriture du paquet
    /// par le noyau. Les chiffres des parties ne partent
    /// jamais.</summary>
    private void ShowPackIdentity(PackComposerSelection choix,
        IReadOnlyList<StudyEntry> etudes, IReadOnlyList<StudyEntry> exercices,
        IReadOnlyList<LibraryGameRecord> parties)
    {
        // Games are matched by the string form of their Guid, which is the form the composer items
        // carry.
        var retenuesEtudes = Retenir(etudes, choix.StudyIds);
        var retenusExercices = Retenir(exercices, choix.ExerciseIds);
        var retenuesParties = parties
            .Where(p => choix.GameIds.Contains(p.Id.ToString()))
            .ToList();
        var view = new Packs.PackExportView();
        view.ConfigureCreate(AppSettings.Current.PackAuthor);
        view.SetContents(retenuesEtudes.Count, retenusExercices.Count,
            retenuesParties.Count);
        var veil = Voiler(view);
        view.Cancelled += () => Devoiler(veil);
        view.Confirmed += demande =>
        {
            Devoiler(veil);
            // Fire-and-forget: errors inside CreerPaquetAsync surface as toasts, not to this
            // handler.
            _ = CreerPaquetAsync(retenuesEtudes, retenusExercices, retenuesParties, demande);
        };
        view.FocusName();
    }

    /// <summary>
    /// Wraps content in a half-transparent overlay centred in the Veil panel. The returned Border
    /// is the only handle for removing it, so callers keep it for Devoiler or Veil.Children.Remove.
    /// </summary>
    private Border Voiler(Control contenu)
    {
        var voile = new Border
        {
            Background = new SolidColorBrush(Colors.Black, 0.45),
            Child = new Border
            {
                Child = contenu,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Veil.Children.Add(voile);
        return voile;
    }
}
