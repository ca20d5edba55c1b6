using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Analysis;
using Dallenex.Windows.Views.Dialogs;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Studies;
using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    private async Task StartOpeningDrillOnGamesAsync(
        IReadOnlyList<LibraryGameRecord> parties, string titreDuLieu)
    {
        // Games with an empty or whitespace PGN are ignored before counting.
        var pgns = parties.Select(g => g.Pgn).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // A drill needs at least two usable games. With fewer, the method reports an error and
        // stops.
        if (pgns.Count < 2) { ToastCenter.Error(Loc.T("Bibliotheque.DrillDeuxParties")); return; }
        ToastCenter.Info(string.Format(Loc.T("Bibliotheque.DrillConstruction"), pgns.Count));
        string? arbre;
        // Any failure from the drill builder is treated the same as an empty tree.
        try { arbre = await CoreClient.OpeningDrillAsync(pgns); }
        catch { arbre = null; }
        if (string.IsNullOrEmpty(arbre))
        {
            ToastCenter.Error(Loc.T("Bibliotheque.DrillAucuneOuverture"));
            return;
        }
        var titre = string.Format(Loc.T("Bibliotheque.DrillTitre"), titreDuLieu);
        var spec = new TrainingStudySpec(null, arbre, null, null, titre);
        // OpenGame may return null, in which case no training is shown.
        var hote = OpenGame(arbre, titre);
        hote?.ShowTraining(new TrainingRequest(new[] { spec }, titre, false));
    }

    private async Task CreateFolder()
    {
        var name = await PromptText(Loc.T("Fenetre.NouveauDossier"), Loc.T("Fenetre.NomDossier"), "");
        // A blank or cancelled name creates nothing. Names are stored trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        await LibraryService.Store.CreateFolderAsync(name.Trim());
        await SwitchLibraryMode(_libraryMode);
    }

    /// Feuille de tag en mode création (nom vide) ou renommage (nom pré-rempli), mêmes contrôles
    /// dans les deux cas. Null = annulé.
    private Task<(string Name, TagColorKind Kind)?> ShowTagEditor(
        string titre, Action<TagEditorSheet> configurer)
    {
        var tcs = new TaskCompletionSource<(string, TagColorKind)?>();
        var s = new TagEditorSheet(); configurer(s);
        // TrySetResult makes the first of cancel or confirm win. A later call leaves the result
        // unchanged.
        var voile = Voiler(s);
        s.Cancelled += () => { Devoiler(voile); tcs.TrySetResult(null); };
        s.Confirmed += (n, kind) => { Devoiler(voile); tcs.TrySetResult((n, kind)); };
        s.FocusName();
        return tcs.Task;
    }

    // Deux enums parallèles aux noms identiques : on passe de l'un à l'autre par le nom.
    private static TagColorKey VersMagasin(TagColorKind k) =>
        Enum.TryParse<TagColorKey>(k.ToString(), true, out var v) ? v : TagColorKey.Gray;
    private static TagColorKind VersVue(TagColorKey k) =>
        Enum.TryParse<TagColorKind>(k.ToString(), true, out var v) ? v : TagColorKind.Gray;

    private async Task CreateTag()
    {
        var r = await ShowTagEditor(Loc.T("Fenetre.NouveauTag"), s => s.ConfigureCreate());
        // A null result means the sheet was cancelled, and nothing is stored.
        if (r is not var (name, kind)) return;
        LibraryService.Tags.Add(name, VersMagasin(kind));
        await SwitchLibraryMode(_libraryMode);
    }

    private async Task RenameTag(Guid id)
    {
        var tag = LibraryService.Tags.Get(id);
        if (tag is null) return;
        var r = await ShowTagEditor(Loc.T("Feuilles.RenommerTag"), s => s.ConfigureRename(tag.Name, VersVue(tag.Color)));
        if (r is not var (name, kind)) return;
        LibraryService.Tags.Rename(id, name); // d'abord le nom
        LibraryService.Tags.SetColor(id, VersMagasin(kind)); // puis la couleur
        await SwitchLibraryMode(_libraryMode);
    }

    private async Task RenamePlace(BrowserPlace place, string nomActuel)
    {
        if (place.Kind == BrowserPlaceKind.Tag)
        {
            // Tags go through the tag sheet, so the colour can be changed together with the name.
            await RenameTag(place.Id); // dialogue propre : nom + couleur
            return;
        }
        var name = await PromptText(Loc.T("Bibliotheque.Renommer"), Loc.T("Bibliotheque.NouveauNom"), nomActuel);
        if (string.IsNullOrWhiteSpace(name)) return;
        switch (place.Kind)
        {
            case BrowserPlaceKind.Folder:
                await LibraryService.Store.RenameFolderAsync(place.Id, name.Trim()); break;
            case BrowserPlaceKind.SavedView:
                LibraryService.Store.SmartFolders.Rename(place.Id, name.Trim()); break;
            // Any other place kind is left unchanged and skips the refresh.
            default: return;
        }
        await SwitchLibraryMode(_libraryMode);
    }

    /// <summary>Suppression confirmée d'un dossier, d'une vue ou d'un tag.</summary>
    private async Task DeletePlace(BrowserPlace place, string nom)
    {
        var (titre, corps) = place.Kind switch
        {
            BrowserPlaceKind.Folder => (Loc.T("Bibliotheque.SupprimerDossierTitre", nom), Loc.T("Bibliotheque.SupprimerDossierCorps")),
            BrowserPlaceKind.SavedView => (Loc.T("Bibliotheque.SupprimerVueTitre", nom), Loc.T("Bibliotheque.SupprimerVueCorps")),
            BrowserPlaceKind.Tag => (Loc.T("Bibliotheque.SupprimerTagTitre", nom), Loc.T("Bibliotheque.SupprimerTagCorps")),
            _ => ((string?)null, (string?)null)
        };
        // An unknown place kind returns without showing a dialog.
        if (titre is null) return;
        if (!await ConfirmDialog.Ask(this, titre, corps!, "Supprimer")) return;
        string? residus = null;
        switch (place.Kind)
        {
            case BrowserPlaceKind.Folder:
                await LibraryService.Store.DeleteFolderAsync(place.Id); break;
            case BrowserPlaceKind.SavedView:
                LibraryService.Store.SmartFolders.Delete(place.Id); break;
            case BrowserPlaceKind.Tag:
                // Tout retirer, parties ET études.
                var bilan = await Dallenex.Windows.Services.Library.SuppressionDeTag.ExecuterAsync(
                    place.Id, LibraryService.Store, LibraryService.Studies, LibraryService.Exercises,
                    LibraryService.Tags);
                // The tag deletion runs to the end even when some items fail. Those failures are
                // joined into the error toast instead of the success message.
                if (bilan.Echecs.Count > 0)
                    residus = string.Join(" · ", bilan.Echecs);
                break;
        }
        if (residus is null)
            ToastCenter.Info(Loc.T("Bibliotheque.LieuSupprime", nom));
        else
            ToastCenter.Error(Loc.T("Bibliotheque.TagSupprimeMalgreEchec", nom, residus));
        // If the deleted place was the one being shown, the view falls back to All so it does not
        // display a place that no longer exists.
        if (_place == place)
        {
            _place = BrowserPlace.All;
            _clearSelectionOnNextPaint = true; // repassage à une autre liste : voir SwitchLibraryMode
        }
        await SwitchLibraryMode(_libraryMode);
    }

    /// Recharge l'aperçu pour la sélection courante, seulement s'il est affiché et qu'une
    /// seule partie est sélectionnée.
    private async Task RefreshLibraryPreview()
    {
        if (_library is not { PreviewShowing: true }) return;
        if (_librarySelection.Count != 1) return;
        var index = _librarySelection[0];
        if (index < 0 || index >= _visible.Count) return;
        var game = _visible[index];
        var pane = _library.PreviewPane;
        pane.ShowGame(game.White + " — " + game.Black, game.Result ?? "");
        // The previous preview load is cancelled so a slower, older result cannot overwrite the
        // current game.
        _previewCancel?.Cancel();
        var cancel = new CancellationTokenSource();
        _previewCancel = cancel;
        try
        {
            var parsed = await new CoreClient().ParseAsync(game.Pgn, cancel.Token);
            // After each await, the result is discarded if this load was superseded or the
            // selection no longer holds exactly the same single index.
            if (cancel.IsCancellationRequested) return;
            if (_librarySelection is not { Count: 1 } sel || sel[0] != index) return;
            var moves = parsed.Moves;
            // With no moves there is no last move, so the start position is shown without a from
            // or to square.
            var last = moves.Count > 0 ? moves[^1] : null;
            var caption = moves.Count == 0
                ? Loc.T("Bibliotheque.PositionDepart")
                : Loc.T("Bibliotheque.PositionFinaleCoups", (moves.Count + 1) / 2);
            pane.ShowPosition(last?.Fen ?? parsed.StartFen, last?.From, last?.To, caption);
            // A non-empty stored key is used as is. An empty or null key is recomputed from the
            // start position and the SAN moves.
            var key = game.AnalysisCacheKey is { Length: > 0 } k
                ? k
                : AnalysisResultsCache.ComputeKey(parsed.StartFen,
                    moves.Select(m => m.San));
            // La clé propre à la partie prime ; sinon elle est recalculée depuis les coups.
            var origin = DocumentOrigin.FromStartFen(parsed.StartFen);
            // Le cache d'analyse sur disque est consulté d'abord.
            var record = await Task.Run(() => LibraryService.Cache.Load(key), cancel.Token);
            if (cancel.IsCancellationRequested) return;
            if (_librarySelection is not { Count: 1 } expected || expected[0] != index) return;
            if (record is not null)
            {
                pane.ShowAnalysis(
                    AnalysisResultsCache.ComputeAccuracyPair(record, origin),
                    record.EvalHistory,
                    AnalysisResultsCache.Breakdown(record, origin),
                    null);
                return;
            }
            // Pas d'enregistrement : l'index rend au moins les précisions et les coups notables
            // (position de départ standard seulement).
            if (origin.Equals(DocumentOrigin.Standard))
            {
                var t = LibraryService.Cache.IndexEntry(key);
                if (t is not null)
                {
                    pane.ShowAnalysis(
                        (t.WhiteAccuracy, t.BlackAccuracy), null, null,
                        (t.Brilliant, t.Excellent));
                    return;
                }
            }
            // Neither source had data, so the pane is explicitly cleared of analysis from a
            // previously shown game.
            pane.ShowAnalysis(null, null, null, null);
        }
        catch (OperationCanceledException) { /* sélection changée entre-temps */ }
        catch { /* l'aperçu reste sans analyse, c'est non bloquant */ }
    }

    /// <summary>Plus ancien mois demandé sur le réseau (page N = N × 3 mois).</summary>
    private YearMonth OldestRequestedMonth()
    {
        var month = YearMonth.CurrentMonth();
        // The loop steps back page × 3 − 1 times from the current month, so the window covers page
        // × 3 months including this one. For example, page 1 gives the current month plus 2
        // earlier ones, and page 2 steps back 5 months.
        for (var i = 1; i < _onlinePage * OnlineMonthsPerPage; i++) month = month.Previous();
        return month;
    }

    /// <summary>Clé de regroupement d'un compte (plateforme + pseudo). Deux comptes
    /// ne fusionnent que si LES DEUX correspondent.</summary>
    private static string AccountKey(string platform, string username) =>
        UnifiedComposition.AccountKey(platform, username);

    /// <summary>Clés des comptes actuellement actifs (réglages puis session) : sert aux sites
    /// d'écriture pour proposer les comptes à fusionner dans une sauvegarde.</summary>
    internal static List<string> ClesDesComptesActifs()
    {
        var res = new List<string>();
        // Settings accounts come first, then session accounts of the open window, if there is one.
        // Duplicates are not removed here.
        foreach (var a in AppSettings.Current.Accounts.Where(x => x.IsActive))
            res.Add(AccountKey(a.Platform == OnlinePlatform.Chesscom ? "chesscom" : "lichess", a.Username));
        if (Instance is { } m)
            foreach (var a in m._sessionAccounts.Where(x => x.IsActive))
                res.Add(AccountKey(a.Platform == LibraryPlatform.Chesscom ? "chesscom" : "lichess", a.Username));
        return res;
    }

    /// <summary>Sonde de diagnostic : ajoute une ligne au fichier de trace, seulement si un
    /// chemin de trace est configuré.</summary>
    private void Trace(string line)
    {
        var path = UnifiedTracePath;
        // A null or empty path disables tracing. Write errors are swallowed so diagnostics never
        // interrupt the caller.
        if (path is null or "") return;
        try { File.AppendAllText(path, line + Environment.NewLine); } catch { }
    }

    /// La liste AFFICHÉE, une ligne par rangée visible (20 au plus), avec l'id et
    /// l'origine : c'est cette liste, pas _onlineByAccount, qui porte les doublons.
    private void TraceRows(string moment)
    {
        var path = UnifiedTracePath;
        if (path is null or "") return;
        Trace("LIGNES [" + moment + "] " + _visible.Count + " rangees");
        // At most the first 20 visible rows are written. Each row is labelled online when its id
        // is ephemeral, and store otherwise.
        for (int i = 0; i < _visible.Count && i < 20; i++)
        {
            var g = _visible[i];
            Trace("  #" + i + " id=" + g.Id + (_ephemeralIds.Contains(g.Id) ? " enLigne" : " magasin")
                + " dedup=" + g.DedupeKey + " " + g.White + "-" + g.Black);
        }
    }

    /// <summary>Comptes actifs (réglages puis session) avec leur jeton Lichess le cas échéant.</summary>
    private List<(string Platform, string Username, string? Token)> ActiveOnlineAccounts()
    {
        var res = new List<(string Platform, string Username, string? Token)>();
        foreach (var a in AppSettings.Current.Accounts.Where(x => x.IsActive))
        {
            var platform = a.Platform == OnlinePlatform.Chesscom ? "chesscom" : "lichess";
            res.Add((platform, a.Username,
                platform == "lichess" && AppSettings.Current.HasLichessToken ? AppSettings.Current.LichessToken : null));
        }
        foreach (var a in _sessionAccounts.Where(x => x.IsActive))
        {
            var platform = a.Platform == LibraryPlatform.Chesscom ? "chesscom" : "lichess";
            // Session accounts use the session token for Lichess, regardless of the token held in
            // settings.
            res.Add((platform, a.Username, platform == "lichess" ? _sessionToken : null));
        }
        // Le même pseudo peut exister deux fois (réglages ET session, ou deux entrées identiques) :
        // sans dédoublonnage les parties apparaîtraient deux fois.
        return res.GroupBy(t => AccountKey(t.Platform, t.Username), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
    }

    /// <summary>Récupère les parties en ligne de chaque compte actif pas encore chargé. Les comptes
    /// déjà chargés ne sont pas ré-interrogés ; <paramref name="force"/> ré-interroge tout (Rafraîchir).</summary>
    private async Task EnsureOnlineGamesAsync(bool force = false)
    {
        // A fetch already running is left to finish: a forced refresh does not empty the buckets it fills.
        if (_library is null || _unifiedFetching) return;
        if (force)
        {
            _onlineByAccount.Clear();
            _onlineFetched.Clear();
        }
        // Seuls les comptes pas encore chargés vont au réseau.
        var pending = ActiveOnlineAccounts().Where(a => !_onlineFetched.Contains(AccountKey(a.Platform, a.Username))).ToList();
        // Nothing happens if no account is pending. The running flag is raised right after this
        // check, so a second call made during a fetch returns at the top.
        if (pending.Count == 0) return;
        _unifiedFetching = true;
        _library.SetLoading(true);
        var beforeCount = _onlineByAccount.Values.Sum(v => v.Count);
        try
        {
            var since = OldestRequestedMonth();
            foreach (var (platform, username, token) in pending)
            {
                var key = AccountKey(platform, username);
                // The bucket for an account persists across pages, so a later page adds to earlier
                // results instead of replacing them.
                var bucket = _onlineByAccount.TryGetValue(key, out var b) ? b : (_onlineByAccount[key] = new());
                var seen = bucket.Select(g => g.GameId).ToHashSet(StringComparer.Ordinal);
                var core = new CoreClient();
                // On ne recompose que toutes les 25 parties reçues, plus une fois par compte
                // à la fin du chargement.
                var sinceLastPaint = 0;
                // The handler may fire off the UI thread, so each game is posted to the dispatcher
                // before it touches the bucket, the seen set or the counter, at the priority of the
                // await's continuation (Normal), so every game is in the bucket before it resumes.
                core.OnlineGameReceived += dto => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Game ids already in the bucket, from an earlier page or a repeat in the
                    // stream, are dropped so a game is counted once.
                    if (!seen.Add(dto.GameId)) return;
                    bucket.Add(dto);
                    // This redraws only on every 25th new game to limit recomposes. The remainder
                    // is drawn by the per-account recompose after the fetch.
                    if (++sinceLastPaint < 25) return;
                    sinceLastPaint = 0;
                    RecomposeLibrary();
                }, Avalonia.Threading.DispatcherPriority.Normal);
                try
                {
                    _onlineFetchCalls++;
                    Trace("RESEAU appel #" + _onlineFetchCalls + " " + key
                        + " page=" + _onlinePage + " max=" + (OnlinePageSize * _onlinePage)
                        + " since=" + since.Year.ToString("D4") + "-" + since.Month.ToString("D2"));
                    string? echec = null;
                    core.Failed += message => echec = message;
                    await core.FetchOnlineGamesAsync(platform, username,
                        OnlinePageSize * _onlinePage, since.Year.ToString("D4") + "-" + since.Month.ToString("D2"), token);
                    if (echec is not null) throw new InvalidOperationException(echec);
                    // An account is marked fetched only when the call succeeds. A failed account
                    // stays pending and is queried again on the next call.
                    _onlineFetched.Add(key);
                    Trace("RESEAU fin   #" + _onlineFetchCalls + " " + key + " -> " + bucket.Count + " parties en cache");
                }
                catch (Exception ex)
                {
                    // A failure is reported for that account only, and the loop goes on to the
                    // remaining accounts.
                    ToastCenter.Error(username + " — " + ex.Message);
                }
                await RecomposeLibrary(); // un rendu par compte
            }
        }
        finally
        {
            _unifiedFetching = false;
            var afterCount = _onlineByAccount.Values.Sum(v => v.Count);
            // Une page qui n'apporte rien (tout déjà connu) ou un plafond atteint : l'historique
            // est considéré comme épuisé.
            if (_onlinePage > 1 && afterCount == beforeCount) _onlineHistoryExhausted = true;
            // Fetching also stops once the requested span reaches OnlineMaxMonths. For example,
            // with a cap of 12, page 4 covers 12 months and ends the history.
            if (_onlinePage * OnlineMonthsPerPage >= OnlineMaxMonths) _onlineHistoryExhausted = true;
            _library?.SetLoading(false);
            await RecomposeLibrary();
        }
    }

    /// <summary>Page suivante de l'historique en ligne : tous les comptes actifs sont
    /// ré-interrogés sur une période plus longue.</summary>
    private async Task LoadMoreOnlineAsync()
    {
        if (_unifiedFetching || _onlineHistoryExhausted) return;
        _onlinePage++;
        // Clearing the fetched set makes every active account pending again, so each is queried
        // with the larger maximum and the older starting month.
        _onlineFetched.Clear();
        await EnsureOnlineGamesAsync();
    }

    /// <summary>
    /// Loading more is offered only while history remains and at least one account is active.
    /// </summary>
    private bool CanLoadMoreOnline() =>
        !_onlineHistoryExhausted && ActiveOnlineAccounts().Count > 0;

    /// <summary>Oublie les parties chargées d'un compte.</summary>
    private void ForgetOnlineAccount(string platform, string username)
    {
        var key = AccountKey(platform, username);
        // This also drops the fetched mark, so the account is queried again if it becomes active
        // later.
        _onlineByAccount.Remove(key);
        _onlineFetched.Remove(key);
    }

    /// <summary>"Rafraîchir" de la bibliothèque unifiée : revient à la page 1 (les parties les plus
    /// récentes), recompose la liste puis ré-interroge tous les comptes.</summary>
    private async Task RefreshUnified()
    {
        // Page and exhaustion are reset before recomposing, so the list and the "load more" state
        // reflect page 1 before the forced refetch.
        _onlinePage = 1;
        _onlineHistoryExhausted = false;
        await RecomposeLibrary();
        await EnsureOnlineGamesAsync(force: true);
    }

    /// <summary>Décocher/recocher un compte : recompose la liste puis charge les comptes
    /// nouvellement actifs.</summary>
    private async Task ToggleAccountAndRefill()
    {
        await RecomposeLibrary();
        await EnsureOnlineGamesAsync();
    }

    /// <summary>Recompose la bibliothèque dans le mode courant.</summary>
    private Task RecomposeLibrary() => SwitchLibraryMode(_libraryMode);
}
