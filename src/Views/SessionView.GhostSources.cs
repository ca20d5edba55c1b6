using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views;

/// <summary>
/// Analysis session: square board, the current line on the line (cp +
/// difference), confrontation bar, suite filter, suggested moves AND dedicated line panel
/// with evaluated principal variations. Scan the board, read the lines.
/// Live data: backend line evolves as moves play, with a double depth (fast/deep)
/// and stay steady — only the actual source transitions fade in short. Each line keeps its own eval
/// and its own PV of arrows (synchronized).
/// </summary>
public partial class SessionView : UserControl
{
    /// <summary>
    /// Parses a selector key. A source that can no longer contribute — an analysis of this
    /// very study, a vanished file, an unknown source — keeps that clean fallback: a source
    /// may disappear without the preference becoming unusable.
    /// </summary>
    private GhostSourceSel ResolveGhostSource(string cle, IReadOnlyList<GameFolderRecord> collections)
    {
        if (cle == "engine") return GhostSourceSel.Engine;
        if (cle == "book") return GhostSourceSel.Book;
        if (cle.StartsWith("study:", StringComparison.Ordinal))
        {
            var path = cle["study:".Length..];
            // A study is refused when the path is empty, when it is the study open here, or when
            // the file no longer exists.
            if (path.Length == 0 || EstEtudeOuverte(path) || !File.Exists(path)) return null;
            var entry = LibraryService.Studies.Entries.FirstOrDefault(e
                => string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase));
            // The library's title wins; a file not listed in the library is labelled by its file
            // name.
            return new GhostSourceSel(GhostKind.Study, path,
                entry?.Title ?? Path.GetFileNameWithoutExtension(path));
        }
        if (cle.StartsWith("folder:", StringComparison.Ordinal))
        {
            // A key whose id does not parse as a Guid, or names no known folder, yields null like
            // any unknown source.
            if (!Guid.TryParse(cle["folder:".Length..], out var folderId)) return null;
            var folder = LibraryService.Studies.Folders.FirstOrDefault(f => f.Id == folderId);
            if (folder is null) return null;
            var path = LibraryService.Studies.FolderPathName(folderId);
            // The full folder path is used as label when known, the bare folder name otherwise.
            return new GhostSourceSel(GhostKind.Folder, folderId.ToString(),
                string.IsNullOrEmpty(path) ? folder.Name : path);
        }
        if (cle.StartsWith("collection:", StringComparison.Ordinal))
        {
            if (!Guid.TryParse(cle["collection:".Length..], out var collId)) return null;
            var coll = collections.FirstOrDefault(c => c.Id == collId);
            return coll is null ? null : CollectionSel(coll);
        }
        // Any other key, including an empty one, resolves to null.
        return null;
    }

    private void RememberGhostSources()
    {
        var settings = AppSettings.Current;
        // Both are stored as zone keys, the same strings used to tell sections apart.
        settings.GhostPrimarySource = ZoneKeyOf(_ghostPrimary);
        settings.GhostExtraSources = GhostSourceMemory.Encode(_ghostExtras.Select(ZoneKeyOf));
    }

    /// <summary>
    /// True when some source has something to show. The studies aren't re-read here, there are
    /// <see cref="LibraryService.Studies"/>: the lookup is synchronous and runs once per
    /// frame (every tick re-applying PVs and tabs), so blocking I/O there — a synchronous
    /// load per tick — would freeze the UI.
    /// </summary>
    private bool HasRepertoireSource
    {
        get
        {
            // Any non-engine primary, or any added source, counts as a repertoire source without
            // looking at served lines.
            if (_ghostPrimary.Kind != GhostKind.Engine || _ghostExtras.Count > 0)
                return true;
            // Default selection: shown ONLY when there's a real tree (otherwise the tab band lies
            // about what play is based on — it'd say "Moteur" while the engine picks no move).
            return _repertoireLines.Any(l => l.Kind == "tree");
        }
    }

    /// <summary>
    /// Harvests every selected origin's QUICK views and asks the service: one call, the
    /// trees are kept there and answer "best continuation from a position" with no
    /// re-parse. The method moved from study to folder is the same method.
    /// </summary>
    private async Task<List<GhostSourceRef>> BuildGhostSourceRefsAsync()
    {
        var sources = GhostSelection();

        var refs = new List<GhostSourceRef>();
        // Tree first: lines sent by a previous request must lose to the user's own lines.
        var tree = TreeSourceRef();
        if (tree is not null) refs.Add(tree);
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenBook = false;
        foreach (var src in sources)
        {
            switch (src.Kind)
            {
                case GhostKind.Collection:
                    var coll = await CollectionSourceRefAsync(src);
                    if (coll is not null) refs.Add(coll);
                    break;
                case GhostKind.Book:
                    // One source, ONE tree — the same opening may arrive under several
                    // book names, and every extra one weights the upstream choice like another vote.
                    if (!seenBook)
                    {
                        seenBook = true;
                        refs.Add(new GhostSourceRef("book", null, "Livre"));
                    }
                    break;
                case GhostKind.Study:
                    AddStudy(src.Key, src.Label);
                    break;
                case GhostKind.Folder:
                    if (Guid.TryParse(src.Key, out var fid))
                        foreach (var e in LibraryService.Studies.EntriesInFolderRecursive(fid))
                            AddStudy(e.FilePath, e.Title);
                    break;
            }
        }
        return refs;

        void AddStudy(string path, string? label)
        {
            // HashSet.Add returns false for a path already present, which makes duplicate paths a
            // no-op.
            if (!seenPaths.Add(path)) return;
            refs.Add(new GhostSourceRef("study", path, label));
        }
    }

    /// <summary>
    /// Every origin the ghost zone should show: the designated primary followed by the added
    /// ones. Several sources participate at once — the ghost zone, the panel and the
    /// guidance all take the whole set. The added ones are ordered by kind, however they
    /// happened to be added.
    /// </summary>
    private List<GhostSourceSel> GhostSelection()
    {
        var selection = new List<GhostSourceSel> { _ghostPrimary };
        // The sort is by kind value and stable, so extras of one kind keep the order they were
        // added in.
        selection.AddRange(_ghostExtras.OrderBy(s => (int)s.Kind));
        return selection;
    }

    /// <summary>
    /// Clears already-fetched repertoire lines AND their job. A repertoire ghost line
    /// stays attached to the very move that delivered it, so it must not outlive that
    /// move (real bug: a tree line cached on move t reappearing on move t+2).
    /// Also rebuilds the ghost zone NOW: the tabs and the panel must drop the
    /// departing move's sources without waiting for the replacement line to come back.
    /// </summary>
    private void ClearRepertoireLines()
    {
        // Nothing to clear means no panel refresh either.
        if (_repertoireLines.Count == 0) return;
        // Resetting the key lets the next refresh for this same position fetch again.
        _repertoireLines = Array.Empty<GhostSourceLine>();
        _repertoireKey = "";
        RefreshGhostPanel();
    }

    /// <summary>
    /// The current tree node's play as one service source: its continuation tree, served by
    /// the service under an id that stays the same across reconnections. A service with a
    /// cold cache comes back empty-handed and the line asks for the PGN again.
    /// </summary>
    private GhostSourceRef? TreeSourceRef()
    {
        // No tree ref outside the conditions given by GhostZoneRules for the current choice count
        // and exploring state.
        if (!GhostZoneRules.TreeZoneApplies(VariationChoices.Count, Exploring))
            return null;
        // Same tree, new root: the service keeps its prepared version of the same PGN.
        var root = _currentNode?.NodeId ?? 0;
        var cle = "tree:" + _ghostTreeKey;
        // The PGN is sent again when this tree key was never sent, or when the PGN text changed
        // since it was last sent; otherwise only the id and root go, and the service answers from
        // what it kept.
        var first = !_ghostServiceKnows.Contains(cle) || _ghostTreePgnSent != _pgn;
        if (first)
        {
            _ghostServiceKnows.Add(cle);
            _ghostTreePgnSent = _pgn;
        }
        return new GhostSourceRef("tree", _ghostTreeKey, "Suite", null, first ? _pgn : null, root);
    }

    /// <summary>
    /// One collection as a query on ITS store: the statistics come back already
    /// aggregated. Only the best few continuations are played, and each game's PGN is
    /// sent only once — their bodies dominate the request.
    /// Every path can come back null (no source, failed lookup, no match): the overlap is
    /// retried on the next request.
    /// </summary>
    private async Task<GhostSourceRef?> CollectionSourceRefAsync(GhostSourceSel src)
    {
        var fen = GhostBaseFen();
        if (fen is null) return null;
        // A key that is not a Guid means no folder filter for the match.
        Guid? folder = Guid.TryParse(src.Key, out var g) ? g : null;
        PositionMatches matches;
        try
        {
            await LibraryService.EnsureLoadedAsync();
            // The colour passed follows the board orientation: it is true when the board is not
            // flipped.
            matches = await LibraryService.Store.MatchesAsync(fen, folder, _ghostCollectionPlayer, !_flipped);
        }
        catch { return null; }
        // No continuation from this position means no collection ref at all.
        if (matches.Moves.Count == 0) return null;

        var moves = new List<GhostCollectionMove>();
        // At most five continuations are looked at; a continuation with no source game is skipped.
        foreach (var stat in matches.Moves.Take(5))
        {
            if (stat.Sources.Count == 0) continue;
            var first = stat.Sources[0];
            // Game ids are written as uppercase "D" format Guids, so the same game always gives
            // the same key string in the known-names set.
            var key = "game:" + first.GameId.ToString("D").ToUpperInvariant();
            string? pgn = null;
            // Upstream ids name the game, and every id rides every cached tree of
            // its collection — one haul is enough for all of them.
            if (!_ghostServiceKnows.Contains(key))
            {
                pgn = (await LibraryService.Store.GetGameAsync(first.GameId))?.Pgn;
                // A game whose PGN cannot be read is skipped and not marked as known, so a later
                // request tries it again.
                if (string.IsNullOrEmpty(pgn)) continue;
                // Marked only after the PGN was actually read; the mark is what keeps it out of
                // every later request.
                _ghostServiceKnows.Add(key);
            }
            // The key sent to the service drops the "game:" prefix; the prefixed form is used only
            // in the known-names set.
            moves.Add(new GhostCollectionMove(stat.San, first.Ply, key["game:".Length..], pgn));
        }
        // Null rather than an empty ref when every continuation was skipped.
        return moves.Count == 0 ? null
            : new GhostSourceRef("collection", src.Key, src.Label, moves, null, null);
    }

    /// <summary>
    /// Fetches the played sources' continuation trees from the service (book/collection
    /// source included). Call from what just happened on the board (play, line load):
    /// the lines belong to the position on the board, so a request that comes back late
    /// must not cover it again.
    /// </summary>
    private async Task RefreshRepertoireLinesAsync()
    {
        await RestoreGhostSourcesAsync();
        var baseFen = GhostBaseFen();
        var sources = GhostSelection();
        var key = baseFen
            + "\u0001" + (_currentNode?.NodeId ?? 0)
            // _pgn captures every quick-review mutation, a node id never coalesces.
            // Once "reviewed → PVs re-read" (a line of the repertoire, by history)
            // WITHOUT evicting the service's content-addressed cache:
            // ids don't come back, and PGNs aren't re-sent.
            + "\u0001" + _pgn.Length
            // Every sub-source of the selection rides the key: refreshing one tree must not
            // impersonate another source's (the trees differ, the answers too).
            + "\u0001" + string.Join("\u0002", sources.Select(s => $"{(int)s.Kind}|{s.Key}"));
        // Checked after building the key so the purge also covers positions with no base FEN.
        if (baseFen is null)
        {
            // No usable position (aggregated view, empty line …) → purge,
            // otherwise the line kept ITS OWN old ghosts.
            ClearRepertoireLines();
            return;
        }
        // The key covers the position, the node, the PGN length and every selected source, so a
        // repeat call for the same board returns without asking the service again, and a call made
        // while an identical request is still out is dropped.
        if (key == _repertoireKey || key == _repertoireInFlight) return; // already fetched

        // Marked in flight before the first await, so a second call that arrives while the refs
        // are being built sees the same key and returns.
        _repertoireInFlight = key;
        var refs = await BuildGhostSourceRefsAsync();
        if (refs.Count == 0)
        {
            // All sources cleared: the ghost lines are dead with them.
            ClearRepertoireLines();
            // The key is stored even though nothing was sent, so repeating the same empty
            // selection on the same position does not rebuild the refs each time.
            _repertoireKey = key;
            _repertoireInFlight = "";
            return;
        }
        // Each request takes a fresh sequence number; an answer is applied only while its number
        // is still the latest, so a slow reply for an earlier move never overwrites lines that
        // belong to the board now shown.
        var seq = ++_repertoireSeq;
        try
        {
            var (lines, missing) = await _client.GhostLinesAsync(baseFen, refs, _cancel.Token);
            if (seq != _repertoireSeq) return; // move played since: this position has lines on the board
            // A name we know which the service no longer does (cache cleared,
            // fresh service version, cache evicted) gets forgotten: the next request
            // re-sends its PGN right away.
            var forgotten = missing.Where(m => _ghostServiceKnows.Remove(m)).ToList();
            _repertoireLines = lines;
            _repertoireKey = key;
            if (missing.Count > 0)
                GhostLog("sources injoignables : " + string.Join(", ", missing));
            GhostLog($"{lines.Count} ligne(s) de répertoire, {refs.Count} source(s) — {GhostHeaderLabel()}");
            if (forgotten.Count > 0)
            {
                // Retry right away, with the forgotten PGNs sent again.
                var resend = await BuildGhostSourceRefsAsync();
                // The second call uses freshly built refs: the forgotten names are no longer
                // marked as known, so their PGNs ride this request, and its own missing list is
                // ignored so the retry happens at most once.
                var (lines2, _) = await _client.GhostLinesAsync(baseFen, resend, _cancel.Token);
                if (seq != _repertoireSeq) return; // move played since: covered by then
                _repertoireLines = lines2;
                GhostLog($"cache du service froid ({string.Join(", ", forgotten)}) — " +
                    $"PGN renvoyé, {lines2.Count} ligne(s)");
            }
        }
        catch
        {
            // A failure for a superseded request changes nothing. For the current one the lines
            // are emptied and the key reset, so the next refresh asks again instead of treating
            // the position as fetched.
            if (seq != _repertoireSeq) return;
            _repertoireLines = Array.Empty<GhostSourceLine>();
            _repertoireKey = "";
        }
        finally { if (_repertoireInFlight == key) _repertoireInFlight = ""; }

        // Lines are immutable once classified: clear caches so new repertoire lines
        // stay before engine fades (otherwise moveOpacity could mix old/new transition on same PV).
        _ghostListRevision++;
        GhostRestoreZone();
        QueueGhostUi();
    }

    /// <summary>
    /// One trace line of the ghost-zone harvest, written to standard error.
    /// </summary>
    private static void GhostLog(string message)
        => Console.Error.WriteLine("[apercu] " + message);

    // ---- Unified Ghost Zone contract ----
    //
    // ONE single list of rendered sections: indices in hexagrams, `applyPv`,
    // focus cycling key on it. Previously everything was rebuilt independently in three places
    // (tab rendering, header total, applyPv): two parallel index spaces, an
    // implicit contract, fragile id→<see cref="Dallenex.Windows.Views.MoveList.HalfMove"/> lookups
    // and re-asking the board on each call. Here one ~builder, run once per
    // frame, and the rest follow.

    /// <summary>
    /// The unified section list: selected sources in zone order. Cached
    /// under a full key — _ghostListRevision covers repertoire-line changes, _pvRevision
    /// covers new engine PVs, and kind behind each index is INVARIANT within a
    /// position. The recompute is nevertheless O(moves×lines) per call:
    /// the ghost tests and the arrows hit it on each
    /// interpolation frame, and an uncoalesced rebuild freezes the UI.
    /// </summary>
    private List<GhostTabLine> GhostTabLines()
    {
        var key = (
            _currentNode?.NodeId ?? 0, _repertoireKey, _ghostListRevision, _pvRevision,
            _ghostPrimary, _ghostExtras.Count, ReviewAvailable);
        // The key includes the extras count but not their identity; a same-sized change of extras
        // is only seen if another part of the key changes with it.
        if (_tabLinesCache is { } cached && key.Equals(_tabLinesKey)) return cached;

        var list = new List<GhostTabLine>();
        if (ReviewAvailable)
        {
            list.Add(new GhostTabLine(ReviewLineMoves() ?? Array.Empty<string>(), "Revue", "◎", true));
        }

        // Source selection (the toolbar picker): engine, the book, and/or a collection.
        var sel = GhostSelection();
        // The continuation tree bound to the CURRENT board
        // is the most immediately relevant source, so it takes the top of the dynamic zone
        // (right after the Revue) — ahead of the engine and anything else. Engine's
        // tab order (below) is untouched.
        var taken = new bool[_repertoireLines.Count];
        // Serve takes every untaken line that passes the test, grouped by zone: the first match
        // opens its zone and then all later matching lines of the same zone follow it, so lines of
        // one source stay contiguous. onlyZone forces all matches into one zone.
        void Serve(Func<GhostSourceLine, bool> test, bool build, string? onlyZone)
        {
            for (var i = 0; i < _repertoireLines.Count; i++)
            {
                // The taken flags make sure a repertoire line appears in at most one section, even
                // if several selected sources would accept it.
                if (taken[i] || !test(_repertoireLines[i])) continue;
                var zone = onlyZone ?? ZoneKeyOf(_repertoireLines[i]);
                for (var j = i; j < _repertoireLines.Count; j++)
                    if (!taken[j] && ZoneKeyOf(_repertoireLines[j]) == zone
                        && test(_repertoireLines[j]))
                    {
                        taken[j] = true;
                        list.Add(RepertoireTabLine(j));
                    }
            }
        }
        // Tree lines are served before walking the selection, so they come right after the Revue
        // whatever the selection order.
        Serve(l => l.Kind == "tree", true, null);
        foreach (var src in sel)
        {
            switch (src.Kind)
            {
                case GhostKind.Engine:
                    // Engine lines take one section per entry in _pv, in its order.
                    list.AddRange(_pv.Values.Select(EngineTabLine));
                    break;
                case GhostKind.Book:
                    Serve(l => l.Kind == "book", false, null);
                    break;
                case GhostKind.Study:
                    // Each chapter is a section; another file with the same name is another section.
                    Serve(l => l.Kind == "study" && string.Equals(l.Path, src.Key,
                        StringComparison.OrdinalIgnoreCase), false, null);
                    break;
                case GhostKind.Collection:
                    // A collection line without a path compares as the empty string.
                    Serve(l => l.Kind == "collection" && string.Equals(l.Path ?? "", src.Key,
                        StringComparison.OrdinalIgnoreCase), false, null);
                    break;
                case GhostKind.Folder:
                    // One folder, one single section: the chapters of its sub-folders and
                    // its description ride the same zone — separating them would label several
                    // tabs with the same source and guess one hop apart.
                    if (Guid.TryParse(src.Key, out var fid))
                    {
                        var members = LibraryService.Studies.EntriesInFolderRecursive(fid)
                            .Select(e => e.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Folder members are matched by file path, without case; a study line with
                        // no path never matches a folder.
                        Serve(l => l.Kind == "study" && l.Path is { } sp && members.Contains(sp),
                            false, ZoneKeyOf(src));
                    }
                    break;
            }
        }
        // Engine outside of others: section still shown without engine, showing PVs
        // we have (collection may not have continuation, engine didn't give empty card).
        if (sel.All(s => s.Kind != GhostKind.Engine))
            list.AddRange(_pv.Values.Select(EngineTabLine));
        _tabLinesKey = key;
        _tabLinesCache = list;
        return list;
    }

    // Classification (not the render description) decides what plays: these predicates
    // share the render layer's kind vocabulary, so the section list, the wheel and the
    // arrows all read the same kind with one definition of which kinds count.

    /// <summary>Rank of a unified index among the sections that play; -1 = out of range.</summary>
    internal int TreeChoiceRank(int unifiedIndex)
        => GhostZoneRules.TreeChoiceRank(GhostTabLines(), unifiedIndex, l => l.IsTree);

    internal int? TreeChoiceRankOrNull()
    {
        // A negative rank means the index is outside the playing sections, surfaced as null.
        var rank = TreeChoiceRank(_ghostLineIndex);
        return rank < 0 ? null : rank;
    }

    internal int UnifiedIndexForTreeChoiceRank(int rank)
        => GhostZoneRules.UnifiedIndexForTreeChoiceRank(GhostTabLines(), rank, l => l.IsTree);

    /// <summary>Unified index of the Revue, 0 without (the value every tab shift is built on).</summary>
    internal int ReviewOffsetInUnifiedList()
        => GhostZoneRules.ReviewOffset(GhostTabLines(), l => l.IsReview);

    /// <summary>
    /// Section of a served line. Lines served from the same source
    /// — one collection, one file — ride the same section. Which names fall in which zone
    /// is <see cref="GhostZoneKeys"/>' contract: the pickers build with the same functions,
    /// so a tab always finds its zone under the same key.
    /// </summary>
    private static string ZoneKeyOf(GhostSourceLine line) => line.Kind switch
    {
        "tree" => "tree",
        "book" => "book",
        "study" => GhostZoneKeys.Study(line.Path ?? line.Label),
        "collection" => GhostZoneKeys.Collection(line.Path ?? line.Label),
        "folder" => GhostZoneKeys.Folder(line.Path ?? line.Label),
        _ => GhostZoneKeys.Other(line.Label),
    };

    /// <summary>The section of a SELECTED source — the very key <see cref="ZoneKeyOf(GhostSourceLine)"/>
    /// gives to the lines it serves, computable without asking for one.</summary>
    internal static string ZoneKeyOf(GhostSourceSel source) => source.Kind switch
    {
        GhostKind.Engine => "engine",
        GhostKind.Book => "book",
        GhostKind.Study => GhostZoneKeys.Study(source.Key),
        GhostKind.Collection => GhostZoneKeys.Collection(source.Key),
        GhostKind.Folder => GhostZoneKeys.Folder(source.Key),
        _ => GhostZoneKeys.Other(source.Label ?? "unique"),
    };

    /// <summary>"Moteur" badge when a repertoire source is in play, otherwise null.</summary>
    private string? EngineBadge()
        => HasRepertoireSource ? "Moteur" : null;

    /// <summary>Unified index where engine block begins (null if no engine).</summary>
    private int? GhostEngineBlockStart()
    {
        var list = GhostTabLines();
        for (var i = 0; i < list.Count; i++)
            if (list[i].IsEngine) return i;
        return null;
    }

    /// <summary>
    /// Badge of a served line, in the Suites vocabulary (book / study / collection / tree).
    /// Null when a single origin is served and no folder is the primary source: the
    /// header already names it.
    /// </summary>
    private string? BadgeFor(GhostSourceLine line)
    {
        // Badges appear only with a folder primary or when more than one origin is served.
        if (_ghostPrimary.Kind != GhostKind.Folder && !HasMultipleGhostOrigins()) return null;
        return line.Kind switch
        {
            "book" => "Livre",
            "study" => string.IsNullOrEmpty(line.Label) ? Loc.T("Session.Etude") : "Étude · " + line.Label,
            "collection" => string.IsNullOrEmpty(line.Label) ? "Collection" : "Collection · " + line.Label,
            "tree" => "Suite",
            _ => null,
        };
    }

    /// <summary>
    /// Small icon marking a ghost line's source — the "glyph": a
    /// lozenge like the engine's block marks.
    /// </summary>
    private static string IconFor(string kind) => kind switch
    {
        "book" => "▤",
        "study" => "▣",
        "collection" => "▦",
        "tree" => "⑂",
        _ => "▪",
    };

    private int GhostDistinctOrigins() => GhostOrigins().Count;

    /// <summary>The distinct origins present among served lines and the engine pseudo-source.</summary>
    private HashSet<string> GhostOrigins()
    {
        var origins = new HashSet<string>(StringComparer.Ordinal);
        // Studies count per file: the chapters of one file are one origin.
        foreach (var line in _repertoireLines)
            origins.Add(line.Kind == "study" ? "study:" + (line.Path ?? line.Label) : line.Kind);
        // The engine counts as an origin only when selected and it has at least one PV.
        if (_ghostPrimary.Kind == GhostKind.Engine || _ghostExtras.Any(s => s.Kind == GhostKind.Engine))
            if (_pv.Count > 0) origins.Add("engine");
        return origins;
    }

    private bool HasMultipleGhostOrigins() => GhostDistinctOrigins() > 1;

    /// <summary>
    /// Ghost header wording: what's actually served.
    /// </summary>
    private string GhostHeaderLabel()
    {
        // One Dossier source: the toolbar already names it, and the header carries
        // ITS identity — never a re-badging of each of its hexagrams.
        if (_ghostPrimary.Kind == GhostKind.Folder)
            return "DOSSIER · " + _ghostPrimary.Label;
        // Distinct origins besides the tree and the engine.
        var origins = GhostOrigins();
        origins.Remove("tree");
        origins.Remove("engine");
        // Only origins other than tree and engine are counted for the multi-source wording.
        if (origins.Count > 1) return $"MULTI-SOURCE · {origins.Count} actives";
        if (origins.Count == 1 && origins.Contains("tree")) return "SUITES DE L'ÉTUDE";
        // With one origin or none, the wording follows the primary source kind; an engine primary
        // reads "MOTEUR".
        return _ghostPrimary.Kind switch
        {
            GhostKind.Book => Loc.T("Session.LivreTheorique"),
            GhostKind.Study => "ÉTUDE · " + _ghostPrimary.Label,
            GhostKind.Collection => "COLLECTION · " + _ghostPrimary.Label,
            _ => "MOTEUR",
        };
    }

    /// <summary>
    /// Label shown on the picker's TOGGLE: the selected source — "Aperçu : Livre"
    /// (like "Moteur"), or the <i>name</i> of the selected study, no longer the generic
    /// word "Étude" (the chapters being told apart is the whole point). Just like
    /// <see cref="GhostHeaderLabel"/>, this is about what's SELECTED (still-in-theory case); what's
    /// served (out of theory) has its own, more informative label.
    /// </summary>
    private string GhostToolbarLabel() => _ghostPrimary.Kind switch
    {
        GhostKind.Engine => "Aperçu : Moteur",
        GhostKind.Book => "Aperçu : Livre",
        GhostKind.Study => Loc.T("Session.Apercu") + _ghostPrimary.Label,
        GhostKind.Folder => Loc.T("Session.Apercu") + _ghostPrimary.Label,
        GhostKind.Collection => Loc.T("Session.Apercu") + _ghostPrimary.Label,
        _ => Loc.T("Session.Apercu2"),
    };
}
