namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Une partie de la bibliothèque qui passe par la position consultée, sur la
/// ligne jouée ou seulement dans une variante.
/// </summary>
public readonly record struct PositionHit(
    Guid GameId,
    int? PlyDeLaPosition,
    IReadOnlyList<string> Coups)
{
    /// <summary>
    /// Vrai quand la position n'est atteinte que dans une variante : aucun
    /// <see cref="PlyDeLaPosition"/> de la ligne jouée ne la porte.
    /// </summary>
    public bool SeulementEnVariante => PlyDeLaPosition is null;
}
