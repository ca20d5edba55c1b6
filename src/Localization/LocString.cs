using System.ComponentModel;

namespace Dallenex.Windows.Localization;

/// <summary>
/// Une cellule de texte qui se met à jour quand la langue change en cours de
/// route.
/// </summary>
public sealed class LocString : INotifyPropertyChanged
{
    public LocString(string cle) => Cle = cle;

    public string Cle { get; }

    /// <summary>
    /// The text is looked up on each read, so a refresh alone is enough to show the new language.
    /// </summary>
    public string Valeur => Loc.T(Cle);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only Loc calls this, when the culture changes.
    /// </summary>
    internal void Rafraichir() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Valeur)));
}
