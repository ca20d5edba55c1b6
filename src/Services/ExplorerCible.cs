namespace Dallenex.Windows.Services;

/// <summary>
/// Ce que contient un identifiant de ligne de l'explorateur : une position en ligne (Masters,
/// Lichess), une position d'une partie de la base locale, une étude, ou rien.
/// </summary>
public readonly record struct ExplorerCible(
    ExplorerCibleKind Kind,
    Guid Id = default,
    int Ply = 0,
    string? BaseLichess = null,
    string? IdEnLigne = null)
{
    /// <summary>
    /// The default empty target, with an empty Guid and ply zero.
    /// </summary>
    public static readonly ExplorerCible Aucune = new(ExplorerCibleKind.Aucune);
}
