/*
 * Drives the session view's explorer pane: it picks the source, queries it for the displayed
 * position, and turns the reply into move rows, a summary and a status message. RefreshExplorer is
 * the entry point. It sends the Library and Studies sources to their own async refreshes and every
 * other source with a database to FetchExplorerAsync. A "source|fen" key skips repeat queries, and
 * the shared _explorerSeq counter lets only the newest reply reach the pane. Activating a source
 * row opens a local game, a study or an online game, depending on how its identifier parses. The
 * rest restores the ghost board's sources from settings and infers its collection player, which is
 * stored as newline-separated "key=name" lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Explorer;
using Avalonia.Threading;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{
    // Parties sources d'un coup de la bibliothèque (douze au plus) : une ligne par partie retrouvée.
    private static async Task<IReadOnlyList<ExplorerSourceItem>> SourcesDeAsync(MoveStat m)
    {
        // The sources are awaited one at a time. Games no longer in the store are skipped, so the
        // list can be shorter than the twelve taken.
        var sortie = new List<ExplorerSourceItem>();
        foreach (var source in m.Sources.Take(12))
        {
            var record = await LibraryService.Store.GetGameAsync(source.GameId).ConfigureAwait(true);
            if (record == null)
                continue;
            sortie.Add(new ExplorerSourceItem
            {
                Id = $"{source.GameId}#{source.Ply}",
                Title = record.DisplayTitle,
                Trailing = record.Result ?? string.Empty,
                Kind = ExplorerSourceRowKind.Game,
            });
        }
        return sortie;
    }

    private void BrancherSourcesExplorateur()
    {
        // Each call subscribes again, so calling this twice would handle every activation and
        // scope choice twice.
        Explorer.SourceActivated += id =>
        {
            // The row identifier is parsed into a target; kinds other than the three below do
            // nothing.
            var cible = ExplorerPresentation.LireCible(id);
            switch (cible.Kind)
            {
                case ExplorerCibleKind.PartieEnLigne:
                    _ = OpenOnlineGameAsync(cible.BaseLichess, cible.IdEnLigne);
                    break;
                case ExplorerCibleKind.Etude:
                    OuvrirEtudeDepuisExplorateur(cible.Id);
                    break;
                case ExplorerCibleKind.PartieLocale:
                    _ = OuvrirSourceAsync(cible.Id, cible.Ply);
                    break;
            }
        };
        Explorer.ScopeSelected += id =>
        {
            // A null or non-Guid id becomes a null scope, which EtudesDuPerimetre treats as all
            // studies. Choosing the scope already active returns before anything is re-queried.
            var choix = Guid.TryParse(id, out var folderId) ? (Guid?)folderId : null;
            if (choix == _explorerStudyFolder)
                return;
            _explorerStudyFolder = choix;
            // The raw id is persisted, or an empty string when none was given.
            AppSettings.Current.ExplorerStudyFolder = id ?? string.Empty;
            // Clearing the key makes the refresh below run even though the position is unchanged.
            _explorerKey = null;
            RefreshExplorer();
        };
    }

    // Ouvre la source d'un coup Library : l'identifiant de ligne "gameId#ply", qui retrouve sa partie en bibliothèque.
    private static async Task OuvrirSourceAsync(Guid gameId, int ply)
    {
        var record = await Dallenex.Windows.Services.LibraryService.Store.GetGameAsync(gameId).ConfigureAwait(true);
        if (record == null)
            return;
        MainWindow.Instance?.OpenLibraryGame(record, ply);
    }

    private void RefreshExplorer()
    {
        var source = _explorerSource;
        Explorer.SetSourceLabel(MenuLabelOf(source));
        // Réduit, l'explorateur ne consomme rien : la clef curseur+source est oubliée, de sorte qu'au prochain
        // déploiement le rafraîchissement reprenne même si la position n'a pas changé.
        if (Explorer.IsCollapsed)
        {
            _explorerKey = null;
            return;
        }
        // Sources with no database name are handled locally: Library, Studies, or an empty pane
        // for anything else.
        var db = LichessDatabaseOf(source);
        if (db == null)
        {
            if (source == SourceLibrary)
            {
                // Incrementing the sequence makes replies still in flight from earlier queries
                // find a mismatch and drop themselves. Library and Studies skip the key check and
                // re-query on every refresh.
                _ = QueryLibraryAsync(DisplayFen, ++_explorerSeq);
                return;
            }
            if (source == SourceStudies)
            {
                _ = RafraichirExplorateurEtudesAsync(DisplayFen, ++_explorerSeq);
                return;
            }
            _explorerKey = null;
            Explorer.ClearStats();
            Explorer.SetMoves(Array.Empty<ExplorerMoveItem>());
            ApplyVerdict(ExplorerVerdict.StudiesNoStudies);
            return;
        }
        var fen = DisplayFen;
        // With no position nothing changes, and the key is left as it was.
        if (string.IsNullOrEmpty(fen))
            return;
        // The same key means the same source and position were already queried or are in flight,
        // so repeated calls cost nothing.
        var key = source + "|" + fen;
        if (_explorerKey == key)
            return;
        _explorerKey = key;

        // The previous request is cancelled before it is replaced. Its FetchExplorerAsync then
        // catches OperationCanceledException and leaves the pane alone.
        _explorerCancel?.Cancel();
        _explorerCancel?.Dispose();
        var cancel = _explorerCancel = new CancellationTokenSource();
        var seq = ++_explorerSeq;

        // La liste reste vide jusqu'à réponse : on ne montre jamais le coup d'avant comme si c'était le bon.
        Explorer.SetMoves(Array.Empty<ExplorerMoveItem>());
        ApplyVerdict(ExplorerVerdict.Loading);
        _ = FetchExplorerAsync(seq, source, db, fen, cancel.Token);
    }

    private async Task FetchExplorerAsync(int seq, string source, string db, string fen, CancellationToken cancel)
    {
        // The token is read when the request is made, so a token changed in settings applies from
        // the next query.
        var token = AppSettings.Current.LichessToken;
        ExplorerReply reply;
        try
        {
            reply = await _client.OpeningExplorerAsync(fen, db, token, cancel).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled request has been superseded by a newer one, so nothing is shown.
            return;
        }
        catch (Exception)
        {
            // La base peut ne pas répondre : pas de plantage.
            reply = ExplorerReply.Failed;
        }
        // Even when not cancelled, the reply is dropped if another refresh bumped the sequence or
        // the source was switched meanwhile.
        if (seq != _explorerSeq || source != _explorerSource)
            return;

        // The reply state is turned into the names ForLichess takes; any state not listed counts
        // as "failed".
        var state = reply.State switch
        {
            ExplorerReplyState.Success => "success",
            ExplorerReplyState.NotFound => "notFound",
            ExplorerReplyState.NeedsToken => "needsToken",
            _ => "failed",
        };
        // Any verdict other than Data empties the list and shows the matching message instead.
        var verdict = ExplorerPresentation.ForLichess(state, reply.Moves.Count);
        if (verdict != ExplorerVerdict.Data)
        {
            Explorer.SetMoves(Array.Empty<ExplorerMoveItem>());
            ApplyVerdict(verdict);
            return;
        }

        var items = new List<ExplorerMoveItem>(reply.Moves.Count);
        foreach (var m in reply.Moves)
        {
            var total = m.Total;
            // Source rows drop games with an empty id, and a null game list gives no rows. The
            // trailing text joins only non-empty parts, so year "2019", no cadence and result
            // "1-0" give "2019 · 1-0".
            items.Add(new ExplorerMoveItem
            {
                San = m.San,
                Games = total,
                WhitePercent = ExplorerPresentation.Percent(m.WhiteWins, total),
                DrawPercent = ExplorerPresentation.Percent(m.Draws, total),
                BlackPercent = ExplorerPresentation.Percent(m.BlackWins, total),
                WhiteWins = m.WhiteWins,
                Draws = m.Draws,
                BlackWins = m.BlackWins,
                // Les parties du coup : identifiant "base:gameId" (masters, lichess).
                Sources = (m.Parties ?? System.Array.Empty<ExplorerGameRef>())
                    .Where(p => p.GameId.Length > 0)
                    .Select(p => new ExplorerSourceItem
                    {
                        Id = db + ":" + p.GameId,
                        Kind = ExplorerSourceRowKind.Game,
                        Title = p.Joueurs,
                        Trailing = string.Join(" · ", new[] { p.Annee, p.Cadence, p.Resultat }
                            .Where(x => !string.IsNullOrEmpty(x))),
                    }).ToList(),
            });
        }
        Explorer.SetMoves(items);
        // The summary uses the reply's overall game total, not the sum of the rows.
        Explorer.SetSummary(reply.TotalGames, ExplorerSourceKind.Lichess);
        Explorer.SetState(ExplorerState.Data);
        RemeasureInspectorPanes();
    }

    private void ApplyVerdict(ExplorerVerdict verdict)
    {
        switch (verdict)
        {
            case ExplorerVerdict.Loading:
                // The loading text follows the current source. Library loading goes through
                // LibraryIndexBuilding instead.
                Explorer.SetState(ExplorerState.Loading, _explorerSource == SourceStudies ? ExplorerPanel.LoadingStudies : ExplorerPanel.LoadingLichess);
                break;
            case ExplorerVerdict.LibraryNoGames:
                Explorer.SetState(ExplorerState.Empty, ExplorerPanel.EmptyLibraryNoGames);
                break;
            case ExplorerVerdict.LibraryIndexBuilding:
                Explorer.SetState(ExplorerState.Loading, ExplorerPanel.LoadingLibraryIndex);
                break;
            case ExplorerVerdict.LibraryNoMatch:
                Explorer.SetState(ExplorerState.Empty, ExplorerPanel.EmptyLibraryNoMatch);
                break;
            case ExplorerVerdict.StudiesNoStudies:
                Explorer.SetState(ExplorerState.Empty, ExplorerPanel.EmptyStudiesNoStudies);
                break;
            case ExplorerVerdict.StudiesNoMatch:
                Explorer.SetState(ExplorerState.Empty, ExplorerPanel.EmptyStudiesNoMatch);
                break;
            case ExplorerVerdict.LichessNeedsToken:
                Explorer.SetState(ExplorerState.Empty, ExplorerPanel.EmptyLichessNeedsToken);
                break;
            case ExplorerVerdict.LichessNotFound:
                Explorer.SetState(ExplorerState.Empty, ExplorerPanel.EmptyLichessNotFound);
                break;
            case ExplorerVerdict.LichessFailed:
                Explorer.SetState(ExplorerState.Error, ExplorerPanel.ErrorLichessFailed);
                break;
            case ExplorerVerdict.Data:
                Explorer.SetState(ExplorerState.Data);
                break;
        }
        // Libellé inséré ou retiré : l'explorateur change de hauteur, on réapparie haut et bas pour qu'ils restent alignés.
        RemeasureInspectorPanes();
    }

    /// <summary>
    /// Any source not matched here, Library included, gets the library label.
    /// </summary>
    private static string MenuLabelOf(string source) => source switch
    {
        SourceStudies => ExplorerPanel.MenuLabelStudies,
        SourceLichessMasters => ExplorerPanel.MenuLabelLichessMasters,
        SourceLichessAllPlayers => ExplorerPanel.MenuLabelLichessAllPlayers,
        _ => ExplorerPanel.MenuLabelLibrary,
    };

    // Études du périmètre choisi : sans dossier, ou si le dossier n'existe plus, toutes les études.
    private static IReadOnlyList<StudyEntry> EtudesDuPerimetre(Guid? dossier)
    {
        var magasin = LibraryService.Studies;
        if (dossier is not Guid id)
            return magasin.Entries;
        if (!magasin.Folders.Any(f => f.Id == id))
            return magasin.Entries;
        // The recursive query also counts studies in subfolders.
        return magasin.EntriesInFolderRecursive(id);
    }

    // Liste des dossiers d'études proposés comme périmètre, avec le nombre d'études de chacun.
    private void MettreAJourPerimetreEtudes()
    {
        // For any other source the scope picker is emptied.
        if (_explorerSource != SourceStudies)
        {
            Explorer.SetScopeOptions(ExplorerSourceKind.Studies, Array.Empty<ExplorerPickerItem>(), null);
            return;
        }
        var magasin = LibraryService.Studies;
        // Folders are sorted by path name, ignoring case in the current culture. A folder whose
        // path name is P and which holds 7 studies, subfolders included, shows as "P (7)".
        var options = magasin.Folders
            .Select(f => (Id: f.Id, Nom: magasin.FolderPathName(f.Id)))
            .OrderBy(f => f.Nom, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new ExplorerPickerItem
            {
                Id = f.Id.ToString(),
                Label = $"{f.Nom} ({magasin.EntriesInFolderRecursive(f.Id).Count})",
            })
            .ToList();
        // The selected id is null when no folder is chosen, which leaves the picker on all
        // studies.
        Explorer.SetScopeOptions(ExplorerSourceKind.Studies, options, _explorerStudyFolder?.ToString());
    }

    private async Task RafraichirExplorateurEtudesAsync(string fen, int seq)
    {
        // The study path never sets a key. Clearing it makes the next database refresh run even if
        // it asks for the same position as before.
        _explorerKey = null;
        Explorer.ClearStats();
        MettreAJourPerimetreEtudes();
        var perimetre = EtudesDuPerimetre(_explorerStudyFolder);
        // An empty scope shows the no-studies message even when there is no position to look up.
        if (perimetre.Count == 0)
        {
            Explorer.SetMoves(Array.Empty<ExplorerMoveItem>());
            ApplyVerdict(ExplorerVerdict.StudiesNoStudies);
            return;
        }
        if (string.IsNullOrEmpty(fen))
            return;
        Explorer.SetMoves(Array.Empty<ExplorerMoveItem>());
        ApplyVerdict(ExplorerVerdict.Loading);
        CoreClient.StudyExplorerReply reply;
        try
        {
            // The core gets (id, path) pairs for the scope. The call is not cancellable; stale
            // replies are filtered by the sequence check afterwards.
            reply = await _client.StudyExplorerAsync(
                fen,
                perimetre.Select(e => (e.Id.ToString(), e.FilePath)).ToList(),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // A failure is treated as an empty reply, so ForStudies decides the message from zero
            // moves.
            reply = CoreClient.StudyExplorerReply.Empty;
        }
        if (seq != _explorerSeq || _explorerSource != SourceStudies)
            return;

        var verdict = ExplorerPresentation.ForStudies(perimetre.Count, true, reply.Moves.Count);
        if (verdict != ExplorerVerdict.Data)
        {
            Explorer.SetMoves(Array.Empty<ExplorerMoveItem>());
            ApplyVerdict(verdict);
            return;
        }

        // Study ids in the reply that are not in the scope are dropped below. ToDictionary throws
        // on duplicate keys, so ids in the scope are expected to be unique.
        var parId = perimetre.ToDictionary(e => e.Id.ToString(), e => e);
        var magasin = LibraryService.Studies;
        var items = new List<ExplorerMoveItem>(reply.Moves.Count);
        foreach (var m in reply.Moves)
        {
            items.Add(new ExplorerMoveItem
            {
                San = m.San,
                Games = m.Count,
                // Les études ne portent pas de résultat par coup.
                WhitePercent = 0,
                DrawPercent = 0,
                BlackPercent = 0,
                WhiteWins = 0,
                Draws = 0,
                BlackWins = 0,
                Sources = m.StudyIds
                    .Where(parId.ContainsKey)
                    .Select(id => parId[id])
                    .Select(e => new ExplorerSourceItem
                    {
                        Id = e.Id.ToString(),
                        Kind = ExplorerSourceRowKind.Study,
                        Title = e.Title,
                        Trailing = e.FolderId is Guid dossier ? magasin.FolderPathName(dossier) : string.Empty,
                    }).ToList(),
            });
        }
        Explorer.SetMoves(items);
        // The summary counts matched studies, not games.
        Explorer.SetSummary(reply.MatchedStudies, ExplorerSourceKind.Studies);
        Explorer.SetState(ExplorerState.Data);
        RemeasureInspectorPanes();
    }

    // Quand l'index de l'historique change d'état : on rafraîchit la bibliothèque affichée, section réduite exclue.
    internal void OnIndexRebuildStateChanged(bool success)
    {
        // The work is posted to the UI thread before any field or control is touched.
        Dispatcher.UIThread.Post(() =>
        {
            if (_explorerSource != SourceLibrary || Explorer.IsCollapsed)
                return;
            // Clearing the key forces a re-query of the same position against the new index state.
            _explorerKey = null;
            RefreshExplorer();
        });
    }

    private static void OuvrirEtudeDepuisExplorateur(Guid id)
    {
        var entry = LibraryService.Studies.Entries.FirstOrDefault(e => e.Id == id);
        // An id no longer in the study list does nothing.
        if (entry == null)
            return;
        try
        {
            MainWindow.Instance?.OpenGame(PgnText.Read(entry.FilePath), entry.Title, entry.FilePath);
        }
        catch (Exception ex)
        {
            // Read or open errors show a toast made of the localized message followed by the
            // exception text.
            ToastCenter.Error(Loc.T("Fenetre.EtudeIllisible") + ex.Message);
        }
    }

    // Joue le coup choisi dans l'explorateur s'il est légal dans la position affichée.
    private async Task PlayExplorerMoveAsync(string san)
    {
        IReadOnlyList<LegalMove> legal;
        try
        {
            // Any failure, including cancellation, ends silently.
            legal = await _client.LegalMovesAsync(DisplayFen, _cancel.Token);
        }
        catch { return; }
        // The move is matched by its exact SAN string; if nothing matches, no move is played.
        var move = legal.FirstOrDefault(m => m.San == san);
        if (move != null)
            ApplyUserMove(move, false, false);
    }

    // Joueur des variations de l'échiquier fantôme d'une collection : lu dans les réglages s'il y est, sinon induit
    // à l'arrière-plan du joueur majoritaire de la collection.
    private void LoadGhostCollectionPlayer()
    {
        if (_ghostPrimary.Kind != GhostKind.Collection)
        {
            _ghostCollectionPlayer = null;
            return;
        }
        // A stored entry wins even when its value is empty. That gives a null player and skips
        // inference, so a collection can be pinned to no player.
        if (TryGetCollectionPlayer(_ghostPrimary.Key, out var stored))
        {
            _ghostCollectionPlayer = stored;
            return;
        }
        _ghostCollectionPlayer = null;
        // The inference runs in the background; its result arrives later through a post to the UI
        // thread.
        _ = InduireJoueurPreponderantAsync(_ghostPrimary.Key);
    }

    private async Task InduireJoueurPreponderantAsync(string key)
    {
        // Only keys that parse as folder Guids can be inferred.
        if (!Guid.TryParse(key, out var folderId))
            return;
        try
        {
            var games = await Dallenex.Windows.Services.LibraryService.Store.GetGamesInFolderAsync(folderId);
            // With fewer than five games, no player is inferred.
            if (games.Count < 5)
                return;
            // Names are counted case-insensitively, and the first spelling seen is kept for
            // display. Both sides of every game are counted, while empty names and "?" are
            // skipped.
            var compte = new Dictionary<string, (int n, string nom)>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
                foreach (var nom in new[] { g.White, g.Black })
                {
                    if (string.IsNullOrEmpty(nom) || nom == "?")
                        continue;
                    compte[nom] = compte.TryGetValue(nom, out var c) ? (c.n + 1, c.nom) : (1, nom);
                }
            var gagnant = compte.Values.OrderByDescending(c => c.n).FirstOrDefault();
            // The threshold is 90% of the game count: 20 games need at least 18 appearances. With
            // no names at all, the default entry has n = 0 and stops here.
            if (gagnant.n < games.Count * 0.9)
                return; // pas de joueur nettement majoritaire : le fantôme reste neutre.
            Dispatcher.UIThread.Post(() =>
            {
                // By the time this runs the ghost may have moved to another source, so its kind
                // and key are checked again before the player is set.
                if (_ghostPrimary.Kind != GhostKind.Collection || _ghostPrimary.Key != key)
                    return;
                _ghostCollectionPlayer = gagnant.nom;
                // InvalidateRepertoire runs after the player is set, so the new player is picked
                // up.
                InvalidateRepertoire();
            });
        }
        catch
        {
        }
    }

    // Joueur retenu par collection : une ligne "clef=nom" par collection dans les réglages.
    private static bool TryGetCollectionPlayer(string key, out string? name)
    {
        // Lines without '=' or starting with '=' are skipped; keys compare case-insensitively and
        // the first match wins. An empty value returns true with a null name.
        var markers = AppSettings.Current.GhostCollectionPlayers.Split('\n');
        foreach (var marker in markers)
        {
            var eq = marker.IndexOf('=');
            if (eq <= 0)
                continue;
            if (!string.Equals(marker.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                continue;
            var value = marker.Substring(eq + 1);
            name = value.Length == 0 ? null : value;
            return true;
        }
        name = null;
        return false;
    }

    private static void SetCollectionPlayerFor(string key, string name)
    {
        // Every line for this key is removed, along with any line without a valid key, and the new
        // pair goes at the end. For example, "A=x\nB=y" with B set to z becomes "A=x\nB=z".
        var kept = AppSettings.Current.GhostCollectionPlayers
            .Split('\n')
            .Where(p => { var eq = p.IndexOf('='); return eq > 0 && !string.Equals(p.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase); })
            .ToList();
        kept.Add(key + "=" + name);
        AppSettings.Current.GhostCollectionPlayers = string.Join('\n', kept.Where(p => p.Length > 0));
    }

    // Charge les études si elles ne le sont pas encore.
    private static void EnsureStudiesLoaded()
    {
        // Reload runs only when the list is empty, so a store that has no studies reloads on every
        // call.
        if (LibraryService.Studies.Entries.Count == 0)
            LibraryService.Studies.Reload();
    }

    private async Task RestoreGhostSourcesAsync()
    {
        // The flag is set before the first await, so a second call returns at once and the restore
        // runs only once per view, even if it fails.
        if (_ghostSourcesRestored)
            return;
        _ghostSourcesRestored = true;

        var memoPrimaire = GhostSourceMemory.RestoredPrimary(AppSettings.Current.GhostPrimarySource);
        var memoCumuls = GhostSourceMemory.RestoredExtras(AppSettings.Current.GhostExtraSources);
        // A plain engine primary with no extras needs no loading at all.
        if (memoPrimaire == "engine" && memoCumuls.Count == 0)
            return; // Rien de notable : l'échiquier fantôme reste sur le moteur.

        EnsureStudiesLoaded();
        IReadOnlyList<GameFolderRecord> hintFolders = Array.Empty<GameFolderRecord>();
        // Library folders are loaded only when some remembered reference starts with
        // "collection:". On failure an empty folder list is passed on.
        if (memoCumuls.Concat(new[] { memoPrimaire }).Any(c => c.StartsWith("collection:", StringComparison.Ordinal)))
        {
            try
            {
                // Les collections se résolvent par leurs dossiers : charge l'arbre s'il ne l'est pas déjà.
                await LibraryService.EnsureLoadedAsync();
                hintFolders = await LibraryService.Store.GetFoldersAsync();
            }
            catch
            {
                hintFolders = Array.Empty<GameFolderRecord>();
            }
        }
        if (_ghostPrimary.Kind != GhostKind.Engine || _ghostExtras.Count > 0)
            return; // un choix manuel est intervenu pendant le chargement : il fait foi

        // A null result leaves the engine as primary.
        var primaire = ResolveGhostSource(memoPrimaire, hintFolders);
        if (primaire != null)
        {
            _ghostPrimary = primaire;
            LoadGhostCollectionPlayer();
        }
        foreach (var ref_ in memoCumuls)
        {
            var source = ResolveGhostSource(ref_, hintFolders);
            // Extras keep their remembered order and skip the primary and any duplicates.
            if (source != null && source != _ghostPrimary && !_ghostExtras.Contains(source))
                _ghostExtras.Add(source);
        }
        // When nothing resolved, the UI is not updated.
        if (_ghostPrimary.Kind == GhostKind.Engine && _ghostExtras.Count == 0)
            return;
        // UpdateGhostUi is posted to the UI thread because this runs after awaits.
        Dispatcher.UIThread.Post(UpdateGhostUi);
    }

}
