using System;
using System.Collections.Generic;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services;

/// <summary>L'état d'attente d'une partie dans la file d'analyse en arrière-plan.</summary>
public enum QueuedGameStateKind
{
    /// <summary>Ni en cours ni en attente.</summary>
    None,

    /// <summary>En attente, pas encore lancée.</summary>
    Queued,

    /// <summary>En cours d'analyse en arrière-plan.</summary>
    Analyzing,
}

/// <summary>Le statut d'attente d'une partie : en attente avec son rang dans la file, ou en cours
/// d'analyse avec sa fraction traitée (<c>[0..1]</c>).</summary>
public readonly record struct QueuedGameState(QueuedGameStateKind Kind, double Progress, int Position)
{
    public static readonly QueuedGameState Aucun = new(QueuedGameStateKind.None, 0, 0);
}

public static class QueuedGameProgress
{
    /// <summary>L'état d'attente de la partie <paramref name="gameId"/>, au vu de la file
    /// <paramref name="pending"/> et de la partie <paramref name="currentId"/> en cours d'analyse ;
    /// <see cref="QueuedGameState.Aucun"/> si elle n'est ni dans la file ni en cours.</summary>
    public static QueuedGameState For(Guid? gameId, Guid? currentId, double currentProgress,
        IReadOnlyList<Guid> pending)
    {
        // A null game id is never treated as queued.
        if (gameId is not { } id) return QueuedGameState.Aucun;

        // The running game wins even if it also appears in the pending list. Its progress is kept
        // within 0 to 1.
        if (currentId == id) return new(QueuedGameStateKind.Analyzing, Clamp(currentProgress), Position: 0);

        // rang dans la file : la tête (position 0) est considérée comme en cours d'analyse.
        for (int position = 0; position < pending.Count; position++)
        {
            if (pending[position] != id) continue;
            // The head of the list is shown as analyzing at 0 % before it actually starts. Queued
            // entries therefore begin at position 1, and the label adds 1, so the first waiting
            // game reads "#2".
            return position == 0
                ? new(QueuedGameStateKind.Analyzing, Progress: 0, Position: 0)
                : new(QueuedGameStateKind.Queued, Progress: 0, position);
        }

        return QueuedGameState.Aucun;
    }

    /// <summary>La partie est-elle en attente ou en cours d'analyse ?</summary>
    public static bool DansLaFile(QueuedGameState s) => s.Kind != QueuedGameStateKind.None;

    /// <summary>Le libellé d'attente, nul hors de la file.</summary>
    public static string? Libelle(QueuedGameState s)
        => s.Kind switch
        {
            QueuedGameStateKind.Queued    => "En file · #" + (s.Position + 1).ToString(),
            QueuedGameStateKind.Analyzing => "Analyse en file · " + ((int)(s.Progress * 100)).ToString() + " %",
            _ => null,
        };

    /// <summary>Le libellé le plus large de chaque état, pour réserver la place du suffixe
    /// (rang plafonné à <c>99</c>, taux à <c>100 %</c>).</summary>
    public static string Reserve(QueuedGameState s)
        => s.Kind switch
        {
            QueuedGameStateKind.Queued    => "En file · #99",
            QueuedGameStateKind.Analyzing => "Analyse en file · 100 %",
            _ => "",
        };

    /// <summary>L'info-bulle, nulle hors de la file.</summary>
    public static string? Infobulle(QueuedGameState s)
        => s.Kind switch
        {
            QueuedGameStateKind.Queued    => "Cette partie est en attente dans la file d'analyse (position " + (s.Position + 1).ToString() + ").",
            QueuedGameStateKind.Analyzing => "La file d'analyse traite cette partie (" + ((int)(s.Progress * 100)).ToString() + " %). Les annotations apparaîtront automatiquement à la fin.",
            _ => null,
        };

    private static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
