using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Session;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Views;

public partial class SessionView
{
    private void RefreshClocks()
    {
        double? whiteClock = null, blackClock = null;
        if (_currentNode != null)
        {
            foreach (var node in MoveTree.PathTo(_currentNode))
            {
                // Walking the whole path from the root keeps the latest clock seen for each side,
                // so a move without a clock tag still shows the last known time of that player.
                if (node.Clock is not double c) continue;
                if (node.IsWhiteMove) whiteClock = c;
                else blackClock = c;
            }
        }
        // Comme sur chess.com : seule la pendule du joueur au trait est active ; l'autre reste affichée.
        var whiteBar = _flipped ? TopBar : BottomBar;
        var blackBar = _flipped ? BottomBar : TopBar;
        whiteBar.ClockText = whiteClock is double tw ? FormatClock(tw) : null;
        blackBar.ClockText = blackClock is double tb ? FormatClock(tb) : null;
        // Neither bar is marked active when the game carries no clock at all.
        bool anyClock = whiteClock is not null || blackClock is not null;
        // When the FEN gives no side to move, White is assumed to be on move.
        bool whiteToMove = DocumentOrigin.SideToMoveIsWhite(DisplayFen) ?? true;
        whiteBar.IsActive = anyClock && whiteToMove;
        blackBar.IsActive = anyClock && !whiteToMove;
    }

    private static string FormatClock(double seconds)
    {
        // Negative clock values are clamped to zero so the display never shows a minus sign.
        seconds = Math.Max(0, seconds);
        // Comme sur chess.com : sous dix secondes, les dixièmes deviennent affichés — c'est là que tout se joue en blitz.
        if (seconds < 10) return "0:0" + seconds.ToString("0.0", CultureInfo.InvariantCulture);
        // The integer parts truncate the fraction, so 3725.9 seconds shows as "1:02:05"; only the
        // sub-ten-second branch keeps tenths, e.g. 7.46 gives "0:07.5".
        int hours = (int)seconds / 3600, minutes = (int)seconds % 3600 / 60, secs = (int)seconds % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes}:{secs:00}";
    }

    private void Flip()
    {
        _flipped = !_flipped;
        Board.Flipped = _flipped;
        EvalBar.Flipped = _flipped;
        ApplyPlayers();
        RefreshBoard();
        if (_ghostCollectionPlayer != null)
        {
            InvalidateRepertoire();
        }
    }

    private void RefreshNotes()
    {
        HalfMove? node = _currentNode;
        string? san = node is null ? null : Notation.Styled(node.San);
        string? comment = node is null ? RootComment : node.Comment;
        Notes.SetNode(NoteIdOf(_currentNode), _currentNode is null, san, comment);
    }

    private static string NoteIdOf(HalfMove? node)
        => node is null
            ? "n0"                         // la racine
            : node.NodeId >= 0 ? "n" + node.NodeId : node.Ply.ToString(CultureInfo.InvariantCulture);

    private async Task SaveNote(string nodeId, string? text)
    {
        int? treeNode = null;
        int? ply = null;
        HalfMove? node;
        // An id starting with "n" addresses a tree node, where "n0" is the root; a bare number
        // addresses a mainline ply, and anything else is ignored.
        if (nodeId.StartsWith("n", StringComparison.Ordinal)
            && int.TryParse(nodeId.AsSpan(1), out int parsedNode))
        {
            // Deux niveaux par espace de noms : un commentaire sur une branche ne doit pas viser le coup de
            // même numéro de ligne principale.
            treeNode = parsedNode;
            node = _tree.ByNodeId.GetValueOrDefault(parsedNode);
        }
        else if (int.TryParse(nodeId, out int parsedPly) && parsedPly >= 1)
        {
            ply = parsedPly;
            node = MainlineAt(parsedPly);
        }
        else return;
        // Blank or whitespace-only text is stored as null, which removes the note.
        string? trimmed = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Kept before the root branch so that the move list refresh receives null when the root
        // comment was edited.
        HalfMove? touched = node;
        if (node != null)
        {
            node.Comment = trimmed;
            node.RaiseVisualsChanged();
        }
        else if (treeNode == 0)
        {
            _rootComment = trimmed;          // la racine : pas de coup, mais la note d'ouverture a droit à la même édition
        }
        MoveList.RefreshMove(touched);       // l'icône de note de la liste n'attend pas un rechargement
        // The Notes panel shows the current position's comment: an edit made elsewhere (the
        // move's comment popover) must reach it too.
        if (ReferenceEquals(node, _currentNode) && (node != null || treeNode == 0)) RefreshNotes();
        // Le texte affiché à l'instant est mis à jour ; l'écriture dans le PGN se fait sous verrou, pour que deux
        // écritures n'ouvrent pas le fichier en parallèle.
        await WithPgnLock(async () =>
        {
            try
            {
                string before = _pgn;
                var updated = await _client.AnnotateAsync(
                    _pgn, new[] { new AnnotateEdit(treeNode, ply, trimmed) }, _cancel.Token);
                // The in-memory PGN is updated before the file write, so later edits build on this
                // one even when the write fails or the game is not found in the file.
                _pgn = updated;
                // A comment is an edit like a NAG: it takes its own undo step. Without it, undoing
                // an earlier edit restored a PGN from before the comment and lost it.
                if (!string.Equals(before, updated, StringComparison.Ordinal))
                    PushUndo(before, Loc.T("Feuilles.Commentaire"), node?.Fen ?? _startFen ?? "");
                if (await WritePgnFile(updated)) ToastCenter.Success(Loc.T("Session.NoteEnregistree"));
                else ToastCenter.Info(Loc.T("Session.NoteGardeeMemoire"));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ToastCenter.Error(Loc.T("Session.NoteNonEnregistree") + ex.Message); }
        });
    }

    private async Task WithPgnLock(Func<Task> action)
    {
        // If the session is cancelled while waiting, the action is skipped and the gate is not
        // released, because it was never taken.
        try { await _pgnGate.WaitAsync(_cancel.Token); }
        catch (OperationCanceledException) { return; }
        try { await action(); }
        finally { _pgnGate.Release(); }
    }

    // Copie .bak au premier passage, puis réécriture de la partie dans le fichier source.
    private async Task<bool> WritePgnFile(string pgn)
    {
        string? path = _host.SourcePath;
        // Returning false tells the caller the edit only lives in memory.
        if (path == null || !File.Exists(path)) return false;
        // The backup is made once per session and never overwrites an existing .bak, so it keeps
        // the file as it was before the first edit.
        if (!_backupDone)
        {
            string backup = path + ".bak";
            if (!File.Exists(backup)) File.Copy(path, backup);
            _backupDone = true;
        }
        var result = await EcrivainPgn.EcrireAsync(path, pgn, _host.OrigineConteneur);
        if (result == ResultatEcriturePgn.PartieIntrouvable)
        {
            // L'annotation reste affichée, mais le fichier ne bouge pas.
            ToastCenter.Warning(Loc.T("Session.PartieIntrouvableDansFichier"));
            return false;
        }
        return true;
    }

    private void OnUserAnnotationsChanged(object? sender, BoardAnnotationsChangedEventArgs e)
    {
        // Drawings made while exploring are neither stored on the node nor saved.
        if (Exploring) return;                 // l'exploration n'écrit jamais dans le PGN
        HalfMove? node = _currentNode;
        string? cal = e.Annotations.IsEmpty ? null : e.Annotations.Cal;
        string? csl = e.Annotations.IsEmpty ? null : e.Annotations.Csl;
        if (node != null) { node.Cal = cal; node.Csl = csl; }
        else { _rootCal = cal; _rootCsl = csl; }
        // Fire-and-forget: errors are reported by SaveAnnotations itself through a toast.
        _ = SaveAnnotations(node);
    }

    // [%cal]/[%csl] du PGN → annotations de l'échiquier.
    private static BoardAnnotations? AnnotationsFrom(string? cal, string? csl)
    {
        var arrows = new List<BoardArrow>();
        foreach (string token in SplitList(cal))
            if (BoardAnnotations.ParseArrow(token) is { } arrow) arrows.Add(arrow);
        var circles = new List<BoardCircle>();
        foreach (string token in SplitList(csl))
            if (BoardAnnotations.ParseCircle(token) is { } circle) circles.Add(circle);
        return arrows.Count == 0 && circles.Count == 0 ? null : new BoardAnnotations(arrows, circles);
    }

    // Écriture dans le PGN des dessins utilisateur ; la position affichée ne bouge pas.
    private async Task SaveAnnotations(HalfMove? node)
    {
        // The root is always saved as tree node 0; a node without a tree identifier falls back to
        // its mainline ply, and a ply below 1 cannot be addressed, so nothing is written.
        int? treeNode = node is null ? 0 : node.NodeId >= 0 ? node.NodeId : (int?)null;
        int? ply = treeNode is null ? node!.Ply : (int?)null;
        if (treeNode is null && (ply is null or < 1)) return;
        // Empty strings rather than null are sent so that clearing every drawing removes the
        // existing tags from the PGN.
        string cal = node is null ? _rootCal ?? "" : node.Cal ?? "";
        string csl = node is null ? _rootCsl ?? "" : node.Csl ?? "";
        // The current comment is sent along with the drawings, since the edit rewrites the comment
        // of that node too.
        string? comment = node is null ? _rootComment : node.Comment;
        await WithPgnLock(async () =>
        {
            try
            {
                var updated = await _client.AnnotateAsync(
                    _pgn, new[] { new AnnotateEdit(treeNode, ply, comment, Cal: cal, Csl: csl) }, _cancel.Token);
                _pgn = updated;
                await WritePgnFile(updated);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ToastCenter.Error(Loc.T("Session.AnnotationsNonEnregistrees") + ex.Message); }
        });
    }

    // Après « + » ou « # » : marque le roi du camp au trait dans la position affichée (échec ou mat).
    private void ApplyCheckState(string? san, string fen)
    {
        Board.CheckmatedKingSquare = null;
        Board.CheckedKingSquare = null;
        if (san is null) return;
        char suffix = CheckSuffix(san);
        if (suffix == '\0') return;
        string[] parts = fen.Split(' ');
        // A FEN without a side-to-move field is treated as Black to move.
        bool whiteToMove = parts.Length > 1 && parts[1] == "w";
        var king = KingSquare(fen, whiteToMove);
        if (king is null) return;
        if (suffix == '#') Board.CheckmatedKingSquare = king;
        else Board.CheckedKingSquare = king;
    }

    private static char CheckSuffix(string san)
    {
        // Scanning from the end skips trailing appreciation marks, so "Qh7+!" still yields '+'.
        for (int i = san.Length - 1; i >= 0; i--)
        {
            char c = san[i];
            if (c == '!' || c == '?') continue;   // suffixe d'appréciation (Notation.SplitAppreciation), pas signal
            return c == '#' || c == '+' ? c : '\0';
        }
        return '\0';
    }

    // Case du roi du camp donné, lue dans le placement de la FEN.
    private static string? KingSquare(string fen, bool white)
    {
        char king = white ? 'K' : 'k';
        string ranks = fen.Split(' ')[0];
        // FEN placement starts on rank 8 at file a; a digit skips that many empty squares.
        int file = 0, rank = 7;
        foreach (char c in ranks)
        {
            if (c == '/') { rank--; file = 0; continue; }
            if (char.IsDigit(c)) { file += c - '0'; continue; }
            // The bounds check keeps a malformed FEN from producing a square outside a1–h8.
            if (c == king && file < 8 && rank >= 0)
                return ((char)('a' + file)).ToString() + (char)('1' + rank);
            file++;
        }
        return null;
    }

    // Tous les sons de la Session passent par PlaySound, qui les consigne dans un journal s'il est configuré.
    private static void PlaySound(SoundEffect effect, string context)
    {
        SoundService.Shared.Play(effect);
        string? log = SoundLogPath;
        if (string.IsNullOrEmpty(log)) return;
        // The log is best effort: a write failure is swallowed so it never interrupts sound
        // playback.
        try
        { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + effect + " " + context + Environment.NewLine); }
        catch { }
    }

    // Son d'un coup : mat, échec, capture (« x » dans le SAN, sauf isCapture explicite), sinon coup simple.
    private static void PlayMoveSound(string? san, bool? isCapture = null, string context = "nav")
    {
        if (string.IsNullOrEmpty(san)) return;
        char suffix = CheckSuffix(san);
        // Mate takes priority over check, and check over capture, so a capturing check plays the
        // check sound.
        if (suffix == '#') PlaySound(SoundEffect.Checkmate, context + " " + san);
        else if (suffix == '+') PlaySound(SoundEffect.Check, context + " " + san);
        else if (isCapture ?? san.Contains('x')) PlaySound(SoundEffect.Capture, context + " " + san);
        else PlaySound(SoundEffect.Move, context + " " + san);
    }

    private void ApplyPlayers()
    {
        if (_game is null) return;
        // Les barres suivent l'orientation : les Blancs en bas, sauf échiquier retourné.
        var whiteBar = _flipped ? TopBar : BottomBar;
        var blackBar = _flipped ? BottomBar : TopBar;
        whiteBar.IsWhite = true;
        whiteBar.PlayerName = _game.White == "?" ? "Blancs" : _game.White;
        blackBar.IsWhite = false;
        blackBar.PlayerName = _game.Black == "?" ? "Noirs" : _game.Black;
        (PlayerOutcome white, PlayerOutcome black) outcomes = _game.Result switch
        {
            "1-0" => (PlayerOutcome.Win, PlayerOutcome.Loss),
            "0-1" => (PlayerOutcome.Loss, PlayerOutcome.Win),
            "1/2-1/2" => (PlayerOutcome.Draw, PlayerOutcome.Draw),
            _ => (PlayerOutcome.None, PlayerOutcome.None),
        };
        whiteBar.Outcome = outcomes.white;
        blackBar.Outcome = outcomes.black;
        whiteBar.Elo = TagInt(_pgn, "WhiteElo")?.ToString();
        blackBar.Elo = TagInt(_pgn, "BlackElo")?.ToString();
        // Clocks are cleared here and set again by RefreshClocks for the displayed position.
        whiteBar.ClockText = blackBar.ClockText = null;   // celle de la position courante, jamais une vieille de l'import
    }

    // Matériel retiré à chaque camp (référence : position de départ, [FEN] comme point de départ pris en compte).
    private void RefreshCaptures(string fen)
    {
        var current = CountPieces(fen.Split(' ')[0]);
        var start = CountPieces(StartBoardFen());
        string whiteCaptured = "", blackCaptured = "";
        int whiteValue = 0, blackValue = 0;
        foreach ((char p, int value) in MaterialValues)
        {
            // Upper-case keys are White pieces and their lower-case forms Black ones.
            int curW = current.GetValueOrDefault(p), curB = current.GetValueOrDefault(char.ToLowerInvariant(p));
            whiteValue += curW * value;
            blackValue += curB * value;
            int startW = start.GetValueOrDefault(p), startB = start.GetValueOrDefault(char.ToLowerInvariant(p));
            // Promotions can leave more pieces than at the start; the difference is clamped at
            // zero so no negative count is built.
            whiteCaptured += new string(p, Math.Max(0, startW - curW));
            blackCaptured += new string(char.ToLowerInvariant(p), Math.Max(0, startB - curB));
        }
        int score = whiteValue - blackValue;
        var whiteBar = _flipped ? TopBar : BottomBar;
        var blackBar = _flipped ? BottomBar : TopBar;
        // Each bar shows the pieces it has taken, which are the opponent's missing pieces.
        whiteBar.CapturedPieces = blackCaptured;
        blackBar.CapturedPieces = whiteCaptured;
        // Both bars get the same score, with positive meaning White is ahead in material.
        whiteBar.MaterialScore = score;
        blackBar.MaterialScore = score;
    }

    private string StartBoardFen()
    {
        string? fenTag = StudiesStore.ExtractHeaderTag(_pgn, "FEN");
        // A [FEN] tag changes the reference, so pieces absent from the starting setup are not
        // counted as captured.
        return string.IsNullOrEmpty(fenTag) ? StandardStartBoard : fenTag.Split(' ')[0];
    }

    private static Dictionary<char, int> CountPieces(string board)
    {
        var counts = new Dictionary<char, int>();
        foreach (char c in board)
            if (char.IsLetter(c)) counts[c] = counts.GetValueOrDefault(c) + 1;
        return counts;
    }

    // On se met du côté du joueur : un de ses comptes parmi les deux camps, sinon une étude jouée avec les Noirs.
    private void OrientBoardForViewer(ParsedGame game)
    {
        bool? flip = null;
        var mine = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in AppSettings.Current.Accounts)
        {
            if (!a.IsMine) continue;
            // Usernames are compared trimmed and lower-cased, with an ordinal set.
            string u = (a.Username ?? "").Trim().ToLowerInvariant();
            if (u.Length > 0) mine.Add(u);
        }
        if (mine.Count > 0
            && BoardOrientationRule.ShouldFlip(game.White, game.Black, null, mine))
            flip = true;
        // Sans compte reconnu, la couleur de l'étude dans la bibliothèque décide.
        if (flip is not true
            && _host.SourcePath is { Length: > 0 } p
            && LibraryService.Studies.Entries.FirstOrDefault(
                e => string.Equals(e.FilePath, p, StringComparison.OrdinalIgnoreCase))
                is { } study
            && study.StudyColor.GetValueOrDefault() == StudySide.Black)
            flip = true;
        // Orientation is only ever switched to Black here; an unflipped board is left untouched.
        if (flip != true) return;
        _flipped = true;
        Board.Flipped = true;
        EvalBar.Flipped = true;
    }

    // Document d'étude : étude courante, ou en-tête [Type "Study"] dans le PGN.
    private bool EstEtude => _pgn.Contains("[Type \"Study\"]", StringComparison.Ordinal) || EtudeCourante != null;

    private async Task Load(string pgn)
    {
        _pgn = pgn;
        ToolbarVM.IsStudy = EstEtude;
        ParsedGame game;
        try { game = await _client.ParseAsync(pgn, _cancel.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Session.PartieIllisible") + ex.Message);
            return;
        }
        // Avertissements du lecteur PGN : affichés et journalisés.
        foreach (string w in game.Warnings ?? Array.Empty<string>())
        {
            ToastCenter.Warning(w);
            Journal.Ecrire("import PGN", w);
        }
        // The game is stored only after a successful parse; on failure the previous game stays
        // shown.
        _game = game;
        _startFen = game.StartFen;
        // Orientation is decided before the players are applied, since the bars follow it.
        OrientBoardForViewer(game);
        AdoptTree(game);
        AdoptMainLine(game);
        ApplyPlayers();
        RefreshInfoPanel(null, null);
        _host.UpdateTitle(_game.White, _game.Black, _title);
        // Ouverture sur le chemin demandé, sinon sur le ply de reprise, sinon le départ.
        if (CheminDOuvertureSan is { Count: > 0 } chemin) { AllerAuCheminSan(chemin); CheminDOuvertureSan = null; }
        else GoTo(PlyDOuverture ?? 0);   // position de reprise connue, sinon le départ
        // The resume ply is consumed once so a reload does not jump back to it.
        PlyDOuverture = null;
        RelireAnalyseDArbreDuCacheAsync();
        if (Banc.Variable("DALLENEX_AUTO_TREE") is { Length: > 0 } treeDump)
            DumpTreeDiagnostics(treeDump);
        if (Banc.Variable("DALLENEX_AUTO_VARIANT") is { Length: > 0 } variantOut
            && Banc.Variable("DALLENEX_AUTO_VARIANTLOG") is { Length: > 0 } variantLog)
            await DumpVariantConfirmation(variantOut, variantLog);
        if (Banc.Variable("DALLENEX_AUTO_CLASSIFY") is { Length: > 0 } classifyOut
            && Banc.Variable("DALLENEX_AUTO_CLASSIFYLOG") is { Length: > 0 } classifyLog)
            await DumpClassifyDiagnostics(classifyOut, classifyLog);
        TraceBarre($"SESSION chargée : {_analyzedByNode.Count} coups analysés, ply {_currentPly}, barre {EvalBar.WinPercent:0.0}%");
        if (Banc.Variable("DALLENEX_AUTO_GOTO") is { Length: > 0 } gotoPly
            && int.TryParse(gotoPly, out int autoPly))
            GoTo(autoPly);
        if (Banc.Variable("DALLENEX_AUTO_TAB") is { Length: > 0 } tab)
            Analysis.SelectTab(tab);
        _benchGhost = Banc.Variable("DALLENEX_AUTO_GHOST");
        if (Banc.Variable("DALLENEX_AUTO_PANELS") == "cycle")
        {
            _panelsCycler = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _panelsCycler.Tick += (_, _) => OnAnalysisColumnToggle(null, null);
            _panelsCycler.Start();
        }
        // Analyse en cache, si elle correspond à la partie.
        var cached = _cacheKey is null ? null
            : LibraryService.Cache.LoadValidated(_cacheKey, game.Moves.Count);
        if (cached is not null)
        {
            ApplyCachedAnalysis(cached);
            EngineStatusChanged?.Invoke(cached.IsComplete
                ? "Analyse chargée du cache"
                : $"Analyse partielle · {cached.AnalyzedMoveCount}/{cached.ExpectedMoveCount} coups");
        }
        if (Banc.Variable("DALLENEX_AUTO_NOTE") == "1")
        {
            await SaveNote("2", "Symétrie classique du pion roi.");   // pion-roi miroir = symétrie classique (défense Petrov)
            GoTo(4);
            GoTo(2);
        }
        // La partie affichée passe en tête de la file d'analyse.
        BatchAnalysisQueue.Shared.Prioritize(_host.LibraryGameId);
        // The queue state is read after prioritizing, so it reflects the new position of this game
        // in the queue.
        _queueState = BatchAnalysisQueue.Shared.StateOf(_host.LibraryGameId);
        BatchAnalysisQueue.Trace("FENETRE ouvre id=" + BatchAnalysisQueue.Court(_host.LibraryGameId) + " fileEnCours=" + BatchAnalysisQueue.Court(BatchAnalysisQueue.Shared.CurrentId) + " etat=" + _queueState.Kind + " fileProg=" + _queueState.Progress.ToString("0.00") + " cache=" + (cached is not null ? "OUI" : "NON"));
        AppliquerEtatFile(_queueState);
        // Analyse auto à l'ouverture — seulement sans cache valide et hors de la file : sinon chaque ouverture de
        // session rejouerait tout le moteur.
        if (AppSettings.Current.AutoAnalyzeOnOpen && cached is null && game.Moves.Count > 0
            && !QueuedGameProgress.DansLaFile(_queueState))
            await Analyze();
        if (Banc.Variable("DALLENEX_AUTO_TREEEDIT") is { Length: > 0 } editOut)
            await DumpTreeEdits(editOut);
        if (Banc.Variable("DALLENEX_AUTO_EVALFOLLOW") is { Length: > 0 } followOut
            && Banc.Variable("DALLENEX_AUTO_EVALFOLLOWLOG") is { Length: > 0 } followLog)
            await DumpEvalFollow(followOut, followLog);
    }

    // [%clk] des commentaires de la ligne principale → pendule du coup, quand le lecteur ne l'a pas posée.
    private void AdoptMainLine(ParsedGame game)
    {
        // An existing clock from the reader is never overwritten by the comment tag.
        foreach (var node in _mainline)
            if (node.Clock is null && node.Comment is { } comment && ClkRegex.Match(comment) is { Success: true } cm)
                node.Clock = int.Parse(cm.Groups[1].Value) * 3600 + int.Parse(cm.Groups[2].Value) * 60
                             + double.Parse(cm.Groups[3].Value, CultureInfo.InvariantCulture);
        // The cache key depends on the start position and the mainline SAN, so any change to
        // either loses the cached analysis.
        _cacheKey = AnalysisResultsCache.ComputeKey(
            _startFen, game.Moves.Select(m => m.San).ToList());
        BuildTimeProfile();
        DocumentLoaded?.Invoke();
    }

    // Déclenché après la pose du document.
    public event Action? DocumentLoaded;

    private void ApplyCachedAnalysis(CachedAnalysisRecord cached)
    {
        // The first history entry is the evaluation of the starting position, before any move.
        if (cached.EvalHistory.Count > 0) _initialWinPercent = cached.EvalHistory[0];
        foreach (var entry in cached.Entries)
        {
            int ply = entry.Ply;
            var node = MainlineAt(ply);
            if (node is null) continue;
            var annotation = entry.Annotation;
            // Without a stored history entry, the win percentage is taken from the mover's point
            // of view and turned into White's, e.g. 30 after a Black move becomes 70.
            double win = ply < cached.EvalHistory.Count
                ? cached.EvalHistory[ply]
                : (node.IsWhiteMove ? annotation.WinPercentAfter : 100 - annotation.WinPercentAfter);
            var lines = annotation.DisplayLines.Count > 0 && annotation.DisplayLines[0].Moves.Count > 0
                ? annotation.DisplayLines[0].Moves : null;
            var move = new AnalyzedMove(ply, node.San, annotation.Classification, annotation.Accuracy, win,
                lines?[0] ?? "", null, null, lines, node.NodeId,
                LibraryService.RestoreCachedLines(annotation, node.IsWhiteMove));
            RecordAnalysis(node, move);
        }
        RefreshSummary();
        RefreshEvalGraph();
        RefreshBoard();
        RefreshCurrentMovePanel();
        RefreshMistakeButtons();
        Analysis.SetProgress(false, 1, _analyzedByNode.Count, _game?.Moves.Count ?? 0);
    }

    private bool HasAnyAnalysis => _analyzedByNode.Count > 0;

    // Analyse indexée par NodeId ; un nœud sans identifiant n'en a pas.
    private AnalyzedMove? AnalysisOf(HalfMove? node)
        => node is { NodeId: >= 0 } n && _analyzedByNode.TryGetValue(n.NodeId, out var m) ? m : null;

    // Source première = NAG du PGN : le NAG gagne sur le mot de l'analyse.
    private string? DisplayClassificationKeyOf(HalfMove? node)
        => node?.Nag is MoveNag nag && MoveNagInfo.DisplayClassification(nag) is MoveClassification shown
            ? shown.ToString().ToLowerInvariant()
            : AnalysisOf(node)?.Classification ?? ClassificationKeyOf(node);

    private void RecordAnalysis(HalfMove node, AnalyzedMove move)
    {
        // A node without a tree identifier is not stored, but its move-list entry is still
        // updated.
        if (node.NodeId >= 0)
            _analyzedByNode[node.NodeId] = move;
        MoveList.UpdateMoveNode(node,
            MoveClassificationInfo.Parse(move.Classification), EvalText(move));
    }
}
