namespace Dallenex.Windows.Views.Studies;

/// <summary>Une tuile du header du panneau détail — valeur + libellé. La valeur est
/// libre.</summary>
public sealed record TuileStat(string Valeur, string Libelle)
{
    /// <summary>Toujours en majuscules : normalisé à la construction.</summary>
    public string Libelle { get; } = Libelle.ToUpperInvariant();
}
