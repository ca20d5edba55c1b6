/*
 * Runs scripted move sequences through the session view and writes what the board, the evaluation
 * lines and the move tree show into a text file, and copies the session PGN or the displayed FEN
 * to the clipboard. CycleSuivantAsync reads a pipe-separated script (ply, comma-separated SAN
 * moves, delay, then optional "variante" and "echap" fields). It jumps to that ply and plays each
 * move only after the client lists it as legal in the displayed position, logging the panel state
 * after fixed waits. TraceVarianteAsync plays moves the same way, confirms the exploration, then
 * dumps the PGN, node tree and crossroads rows and adds a note to the current node. Both stop
 * playing at the first unknown move or failed legal-move call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{
    private async Task CycleSuivantAsync(string script, string path)
    {
        // Enabled before any logging; the accumulated _evalTrace is what gets written to path at
        // the end.
        _evalTraceOn = true;
        var parts = script.Split('|');
        // int.Parse throws on a missing or non-numeric first field, and nothing here catches it.
        int ply = int.Parse(parts[0], CultureInfo.InvariantCulture);
        // Moves are trimmed and blanks dropped, so "12|e4, ,Nf3" gives [e4, Nf3]; with no second
        // field the list is empty and no move is played.
        var sans = parts.Length > 1
            ? parts[1].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
            : new List<string>();
        // The third field is the wait in milliseconds after each move; "12|e4|3000" waits 3000 ms,
        // while a missing or non-numeric field falls back to 9000.
        int delai = parts.Length > 2 && int.TryParse(parts[2], CultureInfo.InvariantCulture, out var d)
            ? d : 9000;

        // === SIM-DEBUG : ce que montre le panneau ===
        LogEvalTrace($"=== partie analysée : {_analyzedByNode.Count} coups classifiés ===");
        LogEvalTrace("  " + string.Join(" ",
            AnalyzedMainLine().Select(e => $"{e.Node.Ply}:{e.Analysis.San}={e.Analysis.Classification}")));
        LogEvalTrace($"— on se place au ply {ply}");
        // === fin SIM-DEBUG ===

        GoTo(ply);

        // === SIM-NOTE PGN : "variante" ===
        if (parts.Length > 3 && parts[3] == "variante")
        {
            // The first alternative of the next node is a side line branching at the following
            // move; this is null when there is no current node or no next node.
            var variante = _currentNode?.Next?.Alternatives.FirstOrDefault();
            if (variante == null) LogEvalTrace("  (aucune variante à ce nœud)");
            else { LogEvalTrace($"— on entre dans la variante : {variante.San} (ply {variante.Ply})"); GoToNode(variante); }
        }
        // === fin ===

        LogEvalTrace($"  AFFICHE  ply={_currentPly} fen={DisplayFen}");
        LogEvalTrace("  revue choisie = " + (ReviewSelected ? "oui" : "non") +
                     " ; base attendue = " + EvaluationBaseFen);

        // This first wait is always 9000 ms, whatever delay the script gives; ConfigureAwait(true)
        // resumes on the UI context because the following code reads and changes view state.
        await Task.Delay(9000).ConfigureAwait(true);

        foreach (var san in sans)
        {
            IReadOnlyList<LegalMove> legal;
            try
            {
                // DisplayFen changes after each ApplyUserMove, so every move is checked against
                // the position reached by the previous one.
                legal = await _client.LegalMovesAsync(DisplayFen, _cancel.Token).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogEvalTrace("legalMoves : " + ex.Message);
                break;
            }
            // Matching is by exact SAN text, so script moves must be spelled as the client spells
            // them.
            var coup = legal.FirstOrDefault(m => m.San == san);
            if (coup == null)
            {
                LogEvalTrace("coup illégal ici : " + san);
                break;
            }
            // === SIM-DEBUG ===
            LogEvalTrace("— on joue " + san + " à la souris");
            // === fin SIM-DEBUG ===
            ApplyUserMove(coup);

            // === SIM-DEBUG ===
            LogEvalTrace("  AFFICHE  " + (Exploring ? "(exploration) " : "") + "fen=" + DisplayFen);
            LogEvalTrace("  base attendue = " + EvaluationBaseFen);
            // === fin SIM-DEBUG ===

            // === SIM-DEBUG ===
            await Task.Delay(delai).ConfigureAwait(true);
            LogEvalTrace($"  — état après {delai} ms —");
            LogEvalTrace("    position affichée   : " + DisplayFen);
            // Each panel line is logged as key, eval and its first three moves.
            LogEvalTrace("    lignes du panneau   : " + string.Join(" | ",
                _pv.Select(kv => $"{kv.Key}:{kv.Value.eval} {string.Join(" ", kv.Value.line.Take(3))}")));
            LogEvalTrace("    position des lignes : " +
                (_lastLineFen.TryGetValue(1, out var f1) ? f1 : "(aucune ligne reçue)"));
            // === fin SIM-DEBUG ===
        }

        // "echap" is matched as any whole field, and only acts if the moves left the view
        // exploring.
        if (parts.Contains("echap") && Exploring)
        {
            LogEvalTrace("— Échap : retour à la partie");
            ExitExploration();
            LogEvalTrace("  AFFICHE  fen=" + DisplayFen);
            LogEvalTrace("  base attendue = " + EvaluationBaseFen);
            await Task.Delay(6000).ConfigureAwait(true);
        }
        // The final 12 s wait lets the evaluation settle before the last snapshot.
        await Task.Delay(12000).ConfigureAwait(true);
        LogEvalTrace("  — état STABILISÉ, 12 s après le dernier coup —");
        LogEvalTrace("    position affichée   : " + DisplayFen);
        LogEvalTrace("    position des lignes : " +
            (_lastLineFen.TryGetValue(1, out var f) ? f : "(aucune ligne reçue)"));
        LogEvalTrace("    lignes du panneau   : " + string.Join(" | ",
            _pv.Select(kv => $"{kv.Key}:{kv.Value.eval} {string.Join(" ", kv.Value.line.Take(3))}")));
        LogEvalTrace("=== fin ===");
        // Write failures are swallowed, so a bad path leaves no file and no message.
        try { await File.WriteAllTextAsync(path, _evalTrace.ToString()).ConfigureAwait(true); }
        catch { /* voie de test : rien à faire */ }
    }
    /// Variantes : coups dans la TRACE (pour le simulateur).
    private async Task TraceVarianteAsync(string script, string path)
    {
        // This trace uses its own local log, not _evalTrace.
        var log = new StringBuilder();
        void T(string s) => log.AppendLine(s);

        var parts = script.Split('|');
        int ply = int.Parse(parts[0], CultureInfo.InvariantCulture);
        // Unlike CycleSuivantAsync, this requires a second field; a script without '|' throws
        // here.
        var sans = parts[1].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        GoTo(ply);
        T($"départ : {Trace()}  nœud={_currentNode?.NodeId}");

        foreach (var san in sans)
        {
            IReadOnlyList<LegalMove> legal;
            try { legal = await _client.LegalMovesAsync(DisplayFen, _cancel.Token); }
            catch (Exception ex) { T("legalMoves : " + ex.Message); break; }
            var coup = legal.FirstOrDefault(m => m.San == san);
            if (coup == null) { T("coup illégal ici : " + san); break; }
            ApplyUserMove(coup);
        }

        // When exploring, this prints the whole requested list, not only the moves actually
        // played.
        T($"exploration : {(Exploring ? string.Join(" ", sans) : "(aucune)")}");
        // Confirmation must come before the dumps below so they show the resulting game rather
        // than the exploration.
        await ConfirmExplorationAsync();

        // === après confirmation : état de la VRAIE partie ===
        T("après ↵ : " + Trace());
        T("--- PGN ---");
        T(_pgn.Trim());
        T("--- arbre relu ---");
        foreach (var n in _tree.ByNodeId.Values.OrderBy(n => n.NodeId))
            T($"  id={n.NodeId} parent={n.Parent?.NodeId.ToString() ?? "racine"} " +
              $"ply={n.Ply} {n.San} principale={n.IsMainLineNode}");
        // Rows are rebuilt from the tree head with all variations shown, so crossroads rows reveal
        // where side lines branch off.
        var rows = new MoveListRowModel(_tree.Head, VariationDisplayMode.All);
        T($"rangées={rows.Rows.Count} carrefours={rows.Rows.Count(r => r is CrossroadsRow)}");
        foreach (var row in rows.Rows.OfType<CrossroadsRow>())
            foreach (var opt in row.Options)
                T($"  au lieu de {row.Replaced.San} · {opt.Letter} " +
                  $"[{string.Join(" ", opt.Moves.Select(m => m.San))}]");

        // === on commente le nœud courant, sur la variante ===
        if (_currentNode is { } cible)
        {
            T($"note sur {cible.San} (nœud {cible.NodeId}) …");
            // The note goes on the current node, which may sit on a variation; the PGN is logged
            // again to show whether the comment reached it.
            await SaveNote(NoteIdOf(cible), "commentaire posé sur un coup de VARIANTE");
            T("--- PGN après la note ---");
            T(_pgn.Trim());
            T("panneau NOTES : id=" + NoteIdOf(_currentNode) +
              " texte=" + (_currentNode?.Comment ?? "(vide)"));
        }

        // Unlike CycleSuivantAsync, a write failure here is reported with an error toast.
        try { File.WriteAllText(path, log.ToString()); }
        catch (Exception e) { ToastCenter.Error(Loc.T("Session.TraceVariante") + e.Message); }
    }
    /// PGN COURANT : copie le PGN de la session.
    private async void OnCopierPgnClicked(object? sender, RoutedEventArgs e)
    {
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a top level or clipboard the handler returns silently, with no toast.
        if (clip == null) return;
        await clip.SetTextAsync(_pgn);
        ToastCenter.Info(Loc.T("Session.PgnCopie"));
    }
    /// FEN COURANT : copie le FEN de la position affichée (nœud courant ou, à défaut,
    /// position de départ).
    private async void OnCopierFenClicked(object? sender, RoutedEventArgs e)
    {
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip == null) return;
        // Falls back to the start position when no node is selected.
        var fen = _currentNode?.Fen ?? _startFen;
        await clip.SetTextAsync(fen);
        ToastCenter.Info(Loc.T("Session.FenCopiee"));
    }
}
