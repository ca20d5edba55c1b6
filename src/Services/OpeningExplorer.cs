namespace Dallenex.Windows.Services;

/// <summary>
/// Un coup joue depuis la position courante, avec ses resultats
/// et, eventuellement, des parties de reference.
/// </summary>
public sealed record ExplorerMove(string Uci, string San, int WhiteWins, int Draws, int BlackWins,
    IReadOnlyList<ExplorerGameRef>? Parties = null)
{
    /// <summary>Nombre de parties jouées (toutes, toutes issues confondues).</summary>
    public int Total => WhiteWins + Draws + BlackWins;
}

/// <summary>
/// Reference d'une partie affichee dans l'explorateur.
/// </summary>
public sealed record ExplorerGameRef(string GameId, string Joueurs, string Resultat,
    string Annee, string Cadence);

/// <summary>
/// Reponse de l'explorateur : etat, nombre total de parties et coups joues
/// depuis la position.
/// </summary>
public sealed record ExplorerReply(ExplorerReplyState State, int TotalGames,
    IReadOnlyList<ExplorerMove> Moves)
{
    /// <summary>
    /// Shared reply for a failed lookup: State is Failed, TotalGames is zero and Moves is an empty
    /// array rather than null, so callers can iterate or count moves without a null check before
    /// testing State.
    /// </summary>
    public static readonly ExplorerReply Failed = new(ExplorerReplyState.Failed, 0, Array.Empty<ExplorerMove>());
}
