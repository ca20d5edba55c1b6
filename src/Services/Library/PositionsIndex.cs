namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Résumé d'une partie indexée : ce que la vue « Positions » affiche dans les Sources.
/// </summary>
public readonly record struct IndexedGameInfo(
    Guid Id,
    string Result,
    Guid? FolderId,
    string? White = null,
    string? Black = null);

/// <summary>
/// Une occurrence d'un coup (publique, pour les tests) : la position AVANT le coup, le ply et le
/// SAN du coup choisi — de quoi remonter jusqu'aux coups qui en sont sortis.
/// Une même position peut donc porter plusieurs entrées (= plusieurs coups essayés).
/// </summary>
public readonly record struct PlyOccurrence(string FenBefore, int Ply, string San, bool OnMainLine = true);

/// <summary>
/// Source dont un coup est issu : partie + ply + principale/variante (pour passer le coup dans l'éditeur). Value equality (GameId/ply/ligne).
/// </summary>
public readonly record struct MoveSource(Guid GameId, int Ply, bool OnMainLine = true);

/// <summary>
/// Statistiques d'un coup : résultats des parties qui passent par ce coup,
/// parties distinctes. Value equality (record) : sert à la sélection MVVM.
/// </summary>
public sealed record MoveStat(
    string San,
    IReadOnlyList<MoveSource> Sources,
    int WhiteWins,
    int Draws,
    int BlackWins)
{
    /// <summary>
    /// This is the number of sources, one per distinct game, ply and line combination.
    /// </summary>
    public int Count => Sources.Count;
}
