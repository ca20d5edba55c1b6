using Avalonia.Threading;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views;

public partial class SessionView
{
    /// <summary>La partie est-elle au milieu de la file ?</summary>
    private bool DansLaFile
        => QueuedGameProgress.DansLaFile(BatchAnalysisQueue.Shared.StateOf(_host.LibraryGameId));

    /// <summary>
    /// Each subscription here must be removed in DetachQueue, or the shared queue keeps this view
    /// alive.
    /// </summary>
    private void AttachQueue()
    {
        var queue = BatchAnalysisQueue.Shared;
        queue.Changed += OnQueueChanged;
        queue.MoveAnalyzed += OnQueueMoveAnalyzed;
        queue.InitialEval += OnQueueInitialEval;
        _host.AttachBatchCapsule();
    }

    /// <summary>Détachage propre : sans cela la fenêtre éteinte resterait
    /// accrochée au singleton et recevrait tous les coups des parties
    /// suivantes.</summary>
    private void DetachQueue()
    {
        var queue = BatchAnalysisQueue.Shared;
        queue.Changed -= OnQueueChanged;
        queue.MoveAnalyzed -= OnQueueMoveAnalyzed;
        queue.InitialEval -= OnQueueInitialEval;
    }

    private void OnQueueChanged()
    {
        // Queue events may arrive off the UI thread, so all state and control updates are
        // marshalled onto the dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            var etat = BatchAnalysisQueue.Shared.StateOf(_host.LibraryGameId);
            // The previous state is kept to detect the transition out of the queue, which triggers
            // the cache reload.
            var etat0 = _queueState;
            _queueState = etat;
            BatchAnalysisQueue.Trace($"FENETRE recoit file id=" +
                $"{BatchAnalysisQueue.Court(_host.LibraryGameId)} etat={etat.Kind} " +
                $"prog={etat.Progress:0.00}");
            AppliquerEtatFile(etat);
            // La partie a fini sous nos yeux : on recharge ce qu'elle vient
            // d'écrire, sans relancer Stockfish.
            if (QueuedGameProgress.DansLaFile(etat0) &&
                !QueuedGameProgress.DansLaFile(etat))
                RechargerDepuisLeCache();
        });
    }

    private void AppliquerEtatFile(QueuedGameState etat)
    {
        var libelle = QueuedGameProgress.Libelle(etat);
        if (libelle != null)
        {
            ToolbarVM.MontrerProgression(libelle, QueuedGameProgress.Reserve(etat));
            ToolbarVM.AnalyzeTooltip = QueuedGameProgress.Infobulle(etat);
            // The analyze button stays usable only while the game is merely waiting, not while it
            // is being analyzed.
            ToolbarVM.IsAnalyzeEnabled = etat.Kind == QueuedGameStateKind.Queued;
            if (etat.Kind == QueuedGameStateKind.Analyzing)
                EngineStatusChanged?.Invoke(
                    $"Analyse globale · {(int)(etat.Progress * 100)} %");
            return;
        }
        // Le travail de la file NE remplace PAS un travail de cette fenêtre :
        // effacer le libellé ici effaçait l'analyse à profondeur choisie en
        // cours — la progression disparaissait et la session se faisait passer
        // pour calme. Ce libellé n'existe que quand rien de la fenêtre ne tourne.
        if (_analyzing) return;
        ToolbarVM.AnalyzeLabel = "Analyser";
        ToolbarVM.AnalyzeTooltip = null;
        ToolbarVM.IsAnalyzeEnabled = true;
    }

    private void OnQueueMoveAnalyzed(Guid id, AnalyzedMove move)
    {
        // Events from the shared queue concern every game; only those for this window's game are
        // applied.
        if (_host.LibraryGameId != id) return;
        var node = MainlineAt(move.Ply);
        if (node == null) return;
        // The verdict is re-keyed to this tree's node id, since the queue's id need not match the
        // nodes built here.
        RecordAnalysis(node, move with { NodeId = node.NodeId });
        BatchAnalysisQueue.Trace($"FENETRE pose la pastille du coup {move.Ply} " +
            $"({move.San} — {move.Classification})");
        var estLeCourant = ReferenceEquals(node, _currentNode);
        // The board and current-move panel are redrawn only when the analyzed move is the one on
        // screen; summary, graph and mistake buttons always change.
        if (estLeCourant) RefreshBoard();
        RefreshSummary();
        RefreshEvalGraph();
        if (estLeCourant) RefreshCurrentMovePanel();
        RefreshMistakeButtons();
    }

    private void OnQueueInitialEval(Guid id, double winPercent)
    {
        if (_host.LibraryGameId != id) return;
        _initialWinPercent = winPercent;
        RefreshEvalGraph();
        // The bar shows the initial evaluation only while the start position is displayed.
        if (_currentPly == 0)
            SetEvalBar(winPercent, EvalBar.EvalText, ProvenanceAnalyseEnCours);
    }

    /// <summary>Relit le cache après la file et reconstruit les pastilles, les
    /// résumés et le graphe — sans lancer Stockfish.</summary>
    private void RechargerDepuisLeCache()
    {
        var game = _game;
        var key = _cacheKey;
        if (game == null || key == null) return;
        // A cache missing or invalid for this move count falls back to a plain idle state, so the
        // button is never left stuck in progress.
        var cache = LibraryService.Cache.LoadValidated(key, game.Moves.Count);
        if (cache == null)
        {
            BatchAnalysisQueue.Trace("FENETRE fin de file SANS cache — bouton rendu");
            AppliquerEtatFile(QueuedGameState.Aucun);
            return;
        }
        BatchAnalysisQueue.Trace($"FENETRE recharge depuis le cache : " +
            $"{cache.Entries.Count} coups");
        ApplyCachedAnalysis(cache);
        AppliquerEtatFile(QueuedGameState.Aucun);
        EngineStatusChanged?.Invoke("Stockfish");
    }
}
