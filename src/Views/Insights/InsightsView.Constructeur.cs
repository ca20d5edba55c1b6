using Avalonia.Controls;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Encart « Statistiques » de l'accueil : les chiffres à la une, le profil
/// de jeu, le récapitulatif, et le rappel des comptes liés (Lichess,
/// Chess.com) avec leur note par cadence.
/// </summary>
public partial class InsightsView : UserControl
{
    public InsightsView()
    {
        // Loads the markup; its bindings take every value from this view as data context.
        InitializeComponent();
    }
}
