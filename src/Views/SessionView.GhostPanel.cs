/*
 * Drives the preview ("Aperçu") panel of the session view. A bench mode reads preview sources from
 * a semicolon-separated script and key actions from a comma-separated one, and appends a
 * diagnostic snapshot to a log after each action. RefreshGhostPanel rebuilds the panel from the
 * unified line list, keeps only repertoire rows and records in _ghostPanelMap which unified index
 * each row came from. The panel's events read that map to turn a clicked row back into
 * _ghostLineIndex. Visible lines are scored in the background through caches and a sequence
 * counter, and panel requests play a line on the board, graft it into a study, paint a mini board
 * or toggle arrows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.InspectorPanels;

namespace Dallenex.Windows.Views;

public partial class SessionView
{
    /// <summary>
    /// Applique les sources d'Aperçu scriptées du banc d'essai (« livre », « moteur », « etude: »,
    /// « collection: », « dossier: » ; préfixe + = panneau additionnel).
    /// </summary>
    private async Task ApplyBenchGhostSources(string script)
    {
        // Study and library data are loaded before any token is read, because the "etude:",
        // "collection:" and "dossier:" lookups search these collections.
        EnsureStudiesLoaded();

        await LibraryService.EnsureLoadedAsync();
        var folders = await LibraryService.Store.GetFoldersAsync();
        var studies = LibraryService.Studies;

        // Empty entries are dropped and each token is trimmed; a leading + sends the source to the
        // extra panels instead of the primary one. Example: "livre; +etude:Sicil" makes Book the
        // primary source and adds the first study whose title contains "Sicil", ignoring case.
        foreach (var raw in script.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim();
            var plus = token.StartsWith('+');
            if (plus) token = token[1..].Trim();

            GhostSourceSel? sel = null;
            if (token.Equals("livre", StringComparison.OrdinalIgnoreCase))
                sel = GhostSourceSel.Book;
            else if (token.Equals("moteur", StringComparison.OrdinalIgnoreCase))
                sel = GhostSourceSel.Engine;
            else if (token.StartsWith("etude:", StringComparison.OrdinalIgnoreCase))
            {
                // The slice skips the six characters of "etude:". The first entry whose title
                // contains the rest wins; with no match sel stays null and the token is logged as
                // unknown.
                var needle = token[6..];
                if (studies.Entries.FirstOrDefault(e => e.Title.Contains(needle, StringComparison.OrdinalIgnoreCase)) is { } entry)
                    sel = new GhostSourceSel(GhostKind.Study, entry.FilePath, entry.Title);
            }
            else if (token.StartsWith("collection:", StringComparison.OrdinalIgnoreCase))
            {
                var needle = token[11..];
                // "*" or nothing after the prefix selects the whole library. Otherwise the first
                // library folder whose name contains the text is used; with no match the
                // collection count is logged here and the unknown-source line is also logged
                // below.
                if (needle is "*" or "")
                    sel = new GhostSourceSel(GhostKind.Collection, "*", Loc.T("Session.Bibliotheque"));
                else if (folders.FirstOrDefault(f => f.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)) is { } folder)
                    sel = CollectionSel(folder);
                else
                    GhostLog($"banc : {folders.Count} collection(s) en bibliothèque");
            }
            else if (token.StartsWith("dossier:", StringComparison.OrdinalIgnoreCase))
            {
                var needle = token[8..];
                if (studies.Folders.FirstOrDefault(f => f.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)) is { } folder)
                {
                    // The label is the folder's full path name when one exists, otherwise its bare
                    // name.
                    var path = studies.FolderPathName(folder.Id);
                    sel = new GhostSourceSel(GhostKind.Folder, folder.Id.ToString(), string.IsNullOrEmpty(path) ? folder.Name : path);
                }
            }

            if (sel is null)
                GhostLog("banc : source inconnue « " + token + " »");
            else if (plus)
            {
                // An extra already in the list is not added again. For the primary source, each
                // plain token overwrites the previous one, so the last one wins.
                if (!_ghostExtras.Contains(sel))
                    _ghostExtras.Add(sel);
            }
            else
                _ghostPrimary = sel;
        }

        // The preview is switched on and the repertoire invalidated once, after every token has
        // been handled.
        _ghostActive = true;
        _ghostSourcesRestored = true;   // script délibéré
        InvalidateRepertoire();
    }

    /// <summary>Mode banc d'essai : sources et touches scriptées, instantané du diagnostic après chacune.</summary>
    private async Task RunGhostBenchAsync(string script, string logPath)
    {
        // Sources from this variable are applied and the repertoire lines refreshed first, so the
        // entry snapshot already shows them.
        var ghostSrc = Banc.Variable("DALLENEX_AUTO_GHOSTSRC");
        if (ghostSrc is { Length: > 0 })
        {
            await ApplyBenchGhostSources(ghostSrc);
            await RefreshRepertoireLinesAsync();
        }

        if (logPath is { Length: > 0 })
            DumpGhostState(logPath, "à l'entrée en Aperçu");

        // "tab" moves to the next zone, "bas" to the next line in the zone and "droite" calls
        // Forward; an integer n calls GhostStep(+1) n times. Any other token is skipped without a
        // snapshot, and tokens are compared without trimming. Example: "tab,2" cycles the zone,
        // logs "après Tab", steps twice, then logs "après ⇧→ ×2".
        foreach (var raw in script.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw == "tab")
                GhostCycleZone(+1);
            else if (raw == "bas")
                GhostCycleLineInZone(+1);
            else if (raw == "droite")
                Forward();
            else if (int.TryParse(raw, out var shift))
                for (var i = 0; i < shift; i++) GhostStep(+1);
            else
                continue;

            if (logPath is { Length: > 0 })
                DumpGhostState(logPath, raw switch { "tab" => "après Tab", "bas" => "après ↓", "droite" => "après →", _ => "après ⇧→ ×" + raw });
        }
    }

    /// <summary>Ajoute au fichier le diagnostic de ligne, de zone, de surlignage, d'origines et de la liste unifiée.</summary>
    private void DumpGhostState(string path, string step)
    {
        // Each call writes one block: a titled header, the preview, highlight and choice state,
        // then one row per unified line.
        var b = new StringBuilder();
        b.AppendLine($"===== {step} =====");
        b.AppendLine($"actif={_ghostActive}  ligne={_ghostLineIndex}  coup={_ghostStepIndex}");
        b.AppendLine($"zone suivie     : {_ghostZone ?? "(aucune)"}");
        var (panelLine, panelStep, hasLines) = Analysis.SurlignageApercu;
        b.AppendLine($"surlignage panneau : ligne={panelLine?.ToString() ?? "(aucune)"}  pas={panelStep?.ToString() ?? "(aucun)"}  lignes reçues={hasLines}  lignes moteur={_pv.Count}  début bloc moteur={GhostEngineBlockStart()?.ToString() ?? "(aucun)"}");
        b.AppendLine($"suite désignée  : {_designated?.San ?? "(aucune)"}  rang={TreeChoiceRankOrNull()?.ToString() ?? "-"}  suites={VariationChoices.Count}");
        b.AppendLine($"position réelle : {Trace()}");
        b.AppendLine($"en-tête panneau : {GhostHeaderLabel()}");
        b.AppendLine($"barre d'outils  : {GhostToolbarLabel()}");
        b.AppendLine($"origines distinctes : {GhostDistinctOrigins()}");
        b.AppendLine($"base de projection  : {GhostBaseFen()}");
        var ligTabl = GhostTabLines();
        b.AppendLine($"liste unifiée — {ligTabl.Count} ligne(s) :");
        for (var i = 0; i < ligTabl.Count; i++)
        {
            var l = ligTabl[i];
            // The arrow marks the row at _ghostLineIndex, so the log shows which line the preview
            // currently follows.
            var cur = i == _ghostLineIndex ? "→" : " ";
            var badge = l.Badge ?? "(sans badge)";
            // The negative widths left-align zone and badge in fixed columns so the move lists
            // line up.
            b.AppendLine($" {cur} [{i}] zone={GhostZoneKey(l),-14} {badge,-24} {string.Join(" ", l.Moves)}");
        }
        b.AppendLine();

        // A failed write is ignored, so the bench run goes on without the snapshot.
        try { File.AppendAllText(path, b.ToString()); }
        catch { }
    }

    private void RefreshGhostPanel()
    {
        if (Ghost is null)
            return;

        // Pas de source d'Aperçu : le panneau se replie.
        if (!HasRepertoireSource)
        {
            Ghost.Clear();
            Ghost.IsVisible = false;
            return;
        }

        // The loop starts at this offset, so unified entries before it never reach the panel.
        var reviewOffset = ReviewOffsetInUnifiedList();

        var all = GhostTabLines();
        // Le panneau ne porte ni les lignes du moteur ni celles de l'arbre.
        var visible = new List<(int FullIndex, GhostTabLine Line)>();
        for (var i = reviewOffset; i < all.Count; i++)
            if (!all[i].IsEngine && !all[i].IsTree)
                visible.Add((i, all[i]));

        if (visible.Count == 0)
        {
            _ghostPanelMap = null;
            Ghost.Clear();
            Ghost.IsVisible = false;
            return;
        }

        // Row k of the panel maps to unified index _ghostPanelMap[k]. Example: unified [review,
        // book A, engine, book B] with offset 1 gives rows [A, B] and the map [1, 3].
        _ghostPanelMap = visible.Select(v => v.FullIndex).ToList();

        // The offset is zero because the rows handed over below already exclude the leading
        // entries.
        Ghost.ReviewLineOffset = 0;

        // The result is -1 when the followed line is not among the rows (an engine or tree line,
        // for instance), and then the panel highlights no row.
        var localInspected = visible.FindIndex(v => v.FullIndex == _ghostLineIndex);

        var baseFen = GhostBaseFen();
        Ghost.SetInfo(GhostHeaderLabel(), visible.Select(v => GhostLineItemOf(v, baseFen)).ToList(), localInspected, _ghostStepIndex);
        Ghost.IsVisible = true;

        // Scoring starts only with a known base position and at least one non-empty line. The
        // counter is raised before the call, so this round carries the newest sequence number and
        // any older round in flight stops at its check.
        if (baseFen is not null && visible.Any(v => v.Line.Moves.Count > 0))
        {
            var paths = visible.Select(v => v.Line.Moves).ToList();
            _ = ScoreGhostLinesAsync(baseFen, paths, ++_ghostScoreSeq);
        }
    }

    /// <summary>Joue sur l'échiquier les coups de la ligne d'Aperçu jusqu'au coup <paramref name="upTo"/>.</summary>
    private async Task ExplorerLigneApercuAsync(IReadOnlyList<string> sans, int upTo)
    {
        if (sans.Count == 0)
            return;

        var baseFen = GhostBaseFen();
        if (baseFen is null)
            return;

        // En revue : remonte d'un demi-coup avant de jouer la ligne.
        if (ReviewSelected && _currentNode?.Parent is { } parent)
            GoToNode(parent);

        var appliquees = baseFen;
        // Moves 0 to upTo are played, capped at the line's length: with upTo = 5 and three moves,
        // all three are played. Each SAN is looked up among the legal moves of the running
        // position. The loop stops at the first move not found or at any error, and the position
        // advances through each move's Fen.
        for (var i = 0; i <= Math.Min(upTo, sans.Count - 1); i++)
        {
            try
            {
                var move = (await _client.LegalMovesAsync(appliquees)).FirstOrDefault(m => m.San == sans[i]);
                if (move is null)
                    break;

                ApplyUserMove(move, autoEngine: false, notifyGhost: true);
                appliquees = move.Fen;
            }
            catch { break; }
        }
    }

    /// <summary>
    /// Évalue à profondeur 12 la feuille de chaque ligne d'Aperçu puis rafraîchit le panneau.
    /// </summary>
    private async Task ScoreGhostLinesAsync(string baseFen, IReadOnlyList<IReadOnlyList<string>> lignes, int seq)
    {
        var aEvaluer = new List<string>();
        foreach (var ligne in lignes)
        {
            if (ligne.Count == 0)
                continue;
            // The cache key joins the base position and the moves; the cached value is the
            // position after the last expanded step.
            var cle = baseFen + "|" + string.Join(" ", ligne);
            try
            {
                if (!_ghostLeaves.TryGetValue(cle, out var leaf))
                {
                    var steps = await _client.ExpandLineAsync(baseFen, ligne);
                    if (steps.Count == 0)
                        continue;
                    leaf = steps[^1].Fen;
                    // When the cache holds more than 512 leaves it is emptied completely before
                    // the new one is stored.
                    if (_ghostLeaves.Count > 512)   // cache borné
                        _ghostLeaves.Clear();
                    _ghostLeaves[cle] = leaf;
                }
                // A leaf is queued only if it has no cached score, is not already queued in this
                // round and is not awaiting a result from an earlier round.
                if (!_ghostScores.ContainsKey(leaf) && !aEvaluer.Contains(leaf) && !_ghostScorePending.Contains(leaf))
                    aEvaluer.Add(leaf);
            }
            catch { }
        }

        // This is checked after the awaits above: a newer refresh supersedes this round and its
        // leaves are dropped.
        if (seq != _ghostScoreSeq)
            return;     // l'Aperçu a bougé entre-temps

        // Rien à calculer (tout en cache ou déjà en cours) : the panel that started this round was
        // just drawn with every cached score, and a leaf still pending redraws it when its score
        // lands. Redrawing here started a new round that found nothing to do either, and so on
        // without end: the UI thread spun and the window stopped answering.
        if (aEvaluer.Count == 0)
            return;

        // Leaves are marked pending before evaluation, so rounds started meanwhile skip them. The
        // finally block unmarks every leaf of this round, whatever the outcome.
        foreach (var f in aEvaluer)
            _ghostScorePending.Add(f);
        try
        {
            // Each result is posted to the UI thread, where the pending set and the score cache
            // are changed and the panel is redrawn.
            await CoreClient.QuickEvalAsync(aEvaluer, 12, (fen, cp, mate) => Dispatcher.UIThread.Post(() =>
            {
                _ghostScorePending.Remove(fen);
                if (_ghostScores.Count > 512)
                    _ghostScores.Clear();
                _ghostScores[fen] = FormatQuickScore(fen, cp, mate);
                // Every arrival redraws, even from an older round: the redraw itself opens a new
                // round (bumping the sequence), so a round-bound check would keep the other leaves
                // of this round from ever showing. The new round finds this leaf cached and stops.
                RefreshGhostPanel();
            }));
        }
        catch { }
        finally
        {
            foreach (var f in aEvaluer)
                _ghostScorePending.Remove(f);
        }
    }

    /// <summary>Score d'une feuille → (texte, couleur) dans le langage des évaluations de l'éventail.</summary>
    private static (string Text, Color Color) FormatQuickScore(string fen, double? cp, int? mate)
    {
        // The side to move is read from the position and taken as White when unknown. The value is
        // negated when Black is to move, so its sign is given relative to White.
        var blancTrait = DocumentOrigin.SideToMoveIsWhite(fen) ?? true;
        string text;
        double score;
        if (mate is { } m)
        {
            // Example: mate 3 with Black to move gives -3 and a score of -10000, which falls in
            // the lowest colour band.
            var blanc = blancTrait ? m : -m;
            text = EvalFormat.Mat(blanc);
            score = blanc > 0 ? 10000 : -10000;
        }
        else
        {
            // A missing centipawn value counts as 0 and prints "+0.0". Example: 120 with Black to
            // move gives -120 and prints "-1.2".
            score = blancTrait ? cp.GetValueOrDefault() : -cp.GetValueOrDefault();
            var p = score / 100;
            text = p >= 0 ? "+" + p.ToString("0.0", CultureInfo.InvariantCulture) : p.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // The bands, in centipawns relative to White, are: 30 and above, above -30, above -100,
        // and the rest.
        var color = score >= 30 ? Color.Parse("#4ade80") : score > -30 ? Color.Parse("#9ca3af") : score > -100 ? Color.Parse("#fbbf24") : Color.Parse("#f87171");
        return (text, color);
    }

    /// <summary>
    /// Branche les événements du panneau d'Aperçu : activation d'un coup, ajout à une étude,
    /// exploration sur l'échiquier et bascule des flèches.
    /// </summary>
    private void WireGhostPanel()
    {
        if (Ghost is null)
            return;

        Ghost.MoveActivated += (lineIndex, step) =>
        {
            EngageGhost();
            // A row index from the panel is turned into a unified index through the map. If there
            // is no map or the index is out of range, it is used unchanged.
            _ghostLineIndex = _ghostPanelMap is { } map && lineIndex >= 0 && lineIndex < map.Count
                ? map[lineIndex]
                : lineIndex;
            _ghostStepIndex = step;
            var all = GhostTabLines();
            // The followed zone is updated only when the index is a valid unified index.
            if (_ghostLineIndex >= 0 && _ghostLineIndex < all.Count)
                _ghostZone = GhostZoneKey(all[_ghostLineIndex]);
            UpdateGhostUi();
        };

        Ghost.AddToStudyRequested += (chemin, sans, upTo) =>
        {
            _ = AjouterLigneAuRepertoireAsync(chemin, sans, upTo);
        };

        Ghost.ExploreRequested += (sans, upTo) => _ = ExplorerLigneApercuAsync(sans, upTo);
        // The mini board is attached to the panel's host once, and every later preview request
        // paints that same board.
        BrancherMiniEchiquier(Ghost.PreviewBoardHost, out var mini);
        Ghost.PreviewRequested += (sans, upTo) => _ = PeindreMiniEchiquierAsync(mini, sans, upTo);

        // Flèches du panneau : préférence persistée.
        Ghost.SetArrowsOn(AppSettings.Current.GhostPanelArrows);
        Ghost.ArrowsToggleRequested += () =>
        {
            AppSettings.Current.GhostPanelArrows = !AppSettings.Current.GhostPanelArrows;
            Ghost.SetArrowsOn(AppSettings.Current.GhostPanelArrows);

            // When arrows come back on, the first unified line that is not review, engine or tree
            // becomes the followed zone. The line index moves to it only if the preview was not
            // already active.
            if (AppSettings.Current.GhostPanelArrows)
            {
                // Flèches rallumées : l'Aperçu se cale sur la première ligne de répertoire
                var all = GhostTabLines();
                for (var i = 0; i < all.Count; i++)
                {
                    if (all[i].IsReview || all[i].IsEngine || all[i].IsTree)
                        continue;
                    _ghostZone = GhostZoneKey(all[i]);
                    if (!_ghostActive)
                    {
                        EngageGhost();
                        _ghostLineIndex = i;
                    }
                    break;
                }
            }

            UpdateGhostUi();
        };

        // The add-to-study menu is built from the root level of the study tree.
        Ghost.SetStudies(BuildStudyMenuTree(null));
    }

    /// <summary>
    /// Greffe la ligne d'Aperçu (jusqu'au coup <paramref name="upTo"/>) dans l'étude choisie,
    /// à partir de la position de base de l'Aperçu.
    /// </summary>
    private async Task AjouterLigneAuRepertoireAsync(string cheminEtude, IReadOnlyList<string> sans, int upTo)
    {
        if (sans.Count == 0 || upTo < 0)
            return;

        // The first upTo + 1 moves are kept, capped at the line's length: four moves with upTo = 1
        // graft two.
        var aGreffer = sans.Take(Math.Min(upTo + 1, sans.Count)).ToList();
        if (aGreffer.Count == 0)
            return;

        // The study is matched by file path, ignoring case.
        var entry = LibraryService.Studies.Entries.FirstOrDefault(e => string.Equals(e.FilePath, cheminEtude, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            ToastCenter.Error(Loc.T("Session.EtudeIntrouvable"));
            return;
        }

        try
        {
            var pgn = PgnText.Read(entry.FilePath);
            var game = await _client.ParseAsync(pgn, _cancel.Token);
            // The line is grafted at the first node of the study whose position key equals that of
            // the preview's base position.
            var cle = DrillState.PositionKey(GhostBaseFen()!);
            var noeud = game.Nodes.FirstOrDefault(n => DrillState.PositionKey(n.Fen) == cle);
            if (noeud is null)
            {
                ToastCenter.Error(Loc.T("Session.PositionHorsRepertoire"));
                return;
            }

            var ecrit = await _client.AddVariationAsync(pgn, noeud.Id, aGreffer, _cancel.Token);
            // Text that comes back unchanged means the variation was already there, so nothing is
            // written.
            if (string.Equals(ecrit, pgn, StringComparison.Ordinal))
            {
                ToastCenter.Info(Loc.T("Session.LigneDejaPresente"));
                return;
            }

            // The file is rewritten, then the study store is reloaded so later lookups and menus
            // read the new content.
            LibraryJson.WriteAtomic(entry.FilePath, ecrit);
            LibraryService.Studies.Reload();
            ToastCenter.Success(string.Format(Loc.T("Session.CoupsAjoutesAEtude"), aGreffer.Count, entry.Title));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation is ignored silently; any other failure is logged and its message is
            // appended to the error toast.
            Journal.Incident("ajout au répertoire", ex);
            ToastCenter.Error(Loc.T("Session.AjoutRepertoireImpossible") + ex.Message);
        }
    }

    /// <summary>
    /// Arborescence des études pour le menu d'ajout du panneau : dossiers imbriqués,
    /// puis les études du niveau (nom = titre, identifiant = chemin du fichier).
    /// </summary>
    private static IReadOnlyList<StudyMenuNode> BuildStudyMenuTree(Guid? parentId)
    {
        // Loading is ensured only on the root call; recursive calls for subfolders reuse the
        // loaded store.
        if (parentId is null)
            EnsureStudiesLoaded();

        var studies = LibraryService.Studies;
        var nodes = new List<StudyMenuNode>();

        // Folders come first, each with its own subtree, followed by the studies at this level. A
        // study's Id is its file path, which the add-to-study handler matches against entry paths.
        foreach (var folder in studies.ChildFolders(parentId))
            nodes.Add(new StudyMenuNode
            {
                Name = folder.Name,
                Children = BuildStudyMenuTree(folder.Id),
            });

        foreach (var study in studies.Entries.Where(e => e.FolderId == parentId))
        {
            nodes.Add(new StudyMenuNode
            {
                Name = study.Title,
                Id = study.FilePath,
            });
        }

        return nodes;
    }

    /// <summary>
    /// Entrées du menu des sources d'Aperçu pour un niveau de l'arborescence des études :
    /// chaque dossier (« Tout le dossier » puis ses sous-niveaux), puis les études non ouvertes.
    /// </summary>
    private IEnumerable<MenuItem> GhostStudyTreeItems(Guid? parentId, bool asCumul)
    {
        // The sequence is lazy, so the store is read while menu items are enumerated.
        var store = LibraryService.Studies;

        foreach (var folder in store.ChildFolders(parentId))
        {
            var item = new MenuItem { Header = folder.Name };
            var path = store.FolderPathName(folder.Id);
            var sel = new GhostSourceSel(GhostKind.Folder, folder.Id.ToString(), string.IsNullOrEmpty(path) ? folder.Name : path);
            // asCumul chooses between an item that adds the folder as an extra source and one that
            // replaces the primary source.
            item.Items.Add(asCumul ? GhostCumulItem("Tout le dossier", sel) : GhostPrimaryItem("Tout le dossier", "▤", sel));
            item.Items.Add(new Separator());
            foreach (var sub in GhostStudyTreeItems(folder.Id, asCumul))
                item.Items.Add(sub);
            yield return item;
        }

        // Studies already open (as EstEtudeOuverte reports) are left out of the menu.
        foreach (var study in store.Entries.Where(e => e.FolderId == parentId && !EstEtudeOuverte(e.FilePath)))
        {
            var sel = new GhostSourceSel(GhostKind.Study, study.FilePath, study.Title);
            yield return asCumul ? GhostCumulItem(study.Title, sel) : GhostPrimaryItem(study.Title, "▣", sel);
        }
    }
}
