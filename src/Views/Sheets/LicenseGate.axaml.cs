using Avalonia.Controls;
using Avalonia.Interactivity;
using Dallenex.Windows.Services.Licensing;
using Dallenex.Windows.Theme;
using Dallenex.Windows.Localization;
using System;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Écran affiché quand la licence n'est pas utilisable : tout est verrouillé jusqu'à activation.
/// Affiche le message propre au statut (essai terminé, licence expirée/désactivée, horloge
/// modifiée) et les boutons d'action pertinents.
/// </summary>
public partial class LicenseGate : UserControl
{
    /// <summary>
    /// Apply must be called after construction to fill in the title and message.
    /// </summary>
    public LicenseGate() => InitializeComponent();

    /// <summary>
    /// Demandé quand l'utilisateur veut activer une licence qu'il possède déjà.
    /// </summary>
    public Action? ActivateRequested { get; set; }

    /// <summary>
    /// Adapte l'affichage au <paramref name="status"/> : texte explicatif + quel bouton d'action
    /// est pertinent. Quand l'horloge système a été reculée, seul "Vérifier à nouveau" a du sens
    /// (le correctif passe par l'horloge elle-même, pas par la boutique en ligne).
    /// </summary>
    public void Apply(LicenseStatus status)
    {
        // All six named elements are checked together, so nothing is half-updated. If any is
        // missing, the method writes which ones exist to stderr and leaves every button and text
        // as it was.
        if (RecheckButton == null || BuyButton == null || HaveKeyButton == null || GateIcon == null || GateTitle == null || GateMessage == null)
        {
            // Diagnostic de repli : si le markup n'a pas produit ses éléments nommés, on dit
            // lequel est manquant au lieu d'un NullReferenceException silencieux.
            Console.Error.WriteLine(
                "[licence] le mur n'est pas construit : " +
                $"Reverifier={RecheckButton != null} Acheter={BuyButton != null} " +
                $"JAiUneCle={HaveKeyButton != null} Icone={GateIcon != null} " +
                $"Titre={GateTitle != null} Message={GateMessage != null}");
            return;
        }

        // The two sets of buttons are mutually exclusive. When the clock has been set back, only
        // Recheck shows. In every other status, Buy and "have a key" show and Recheck is hidden,
        // matching its default in the markup.
        bool clockTampered = status == LicenseStatus.ClockTampered;
        RecheckButton.IsVisible = clockTampered;
        BuyButton.IsVisible = !clockTampered;
        HaveKeyButton.IsVisible = !clockTampered;

        (string icon, string title, string message) = status switch
        {
            LicenseStatus.TrialExpired => ("IconHourglassBottomhalfFilled", Loc.T("Feuilles.EssaiGratuitTermine"), "Les 7 jours d'essai de Régence sont écoulés. Débloquez l'app avec une licence — achat unique, pas d'abonnement."),
            LicenseStatus.ClockTampered => ("IconClockBadgeExclamationmark", Loc.T("Feuilles.HorlogeSystemeModifiee"), "L'horloge de votre ordinateur semble avoir été reculée. Remettez-la à l'heure correcte, puis revérifiez."),
            LicenseStatus.Expired => ("IconLockFill", Loc.T("Feuilles.LicenceExpire"), "Votre licence Régence est arrivée à expiration. Renouvelez-la ou activez une autre clé pour continuer."),
            LicenseStatus.Disabled => ("IconLockFill", Loc.T("Feuilles.LicenceEteDesactivee"), "Cette licence a été désactivée. Contactez le support ou activez une autre clé pour continuer."),
            LicenseStatus.NoLicense => ("IconLockFill", Loc.T("Feuilles.LicenceRequise"), "Activez Régence avec une licence pour continuer — achat unique, pas d'abonnement."),
            _ => ("IconLockFill", Loc.T("Feuilles.LicenceNonValide"), "Cette licence n'est plus valide. Activez une clé valide pour débloquer Régence."),
        };

        // The markup starts with the lock icon, an empty title and an empty message. Until Apply
        // runs, the gate shows only that icon and the Buy and key buttons.
        GateIcon.Icon = icon;
        GateTitle.Text = title;
        GateMessage.Text = message;
    }

    private void OnBuy(object? sender, RoutedEventArgs e) => OpenCheckout();

    /// <summary>
    /// If no handler has been assigned, the click does nothing.
    /// </summary>
    private void OnHaveKey(object? sender, RoutedEventArgs e) => ActivateRequested?.Invoke();

    /// <summary>
    /// This screen does not change by itself after a recheck. It shows a new state only when Apply
    /// is called again.
    /// </summary>
    private void OnRecheck(object? sender, RoutedEventArgs e) => LicenseManager.Shared.RecheckStatus();

    /// <summary>Ouvre la page de paiement dans le navigateur.</summary>
    internal static void OpenCheckout()
    {
        // Any failure to open the browser is swallowed, so clicking Buy never throws into the UI.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://boutique.example/acheter") { UseShellExecute = true });
        }
        catch
        {
            // Aucun navigateur disponible : on ne fait rien de plus.
        }
    }
}
