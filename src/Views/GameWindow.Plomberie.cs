/*
 * Holds the window's core document state and the handlers for its resize, close and menu events.
 * Closing records the size and detaches from the static toast and license publishers. It then
 * closes the session and reports the closure to MainWindow.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Chrome;

namespace Dallenex.Windows.Views;

public partial class GameWindow
{
    /// <summary>
    /// The PGN text a new SessionView is built from; a clock refresh and a custom position both
    /// replace it.
    /// </summary>
    private string _pgn;
    private string _fallbackTitle;
    private SessionView? _session;
    private bool _liveGame;
    private Action<global::Dallenex.Windows.Services.Licensing.LicenseSnapshot>? _surLicence;
    /// <summary>
    /// Guards against overlapping chess.com clock fetches.
    /// </summary>
    private bool _rafraichissementEnCours;
    private bool _capsuleAttachee;

    private void SurRedimensionnement(object? sender, WindowResizedEventArgs e) => RetenirTaille();

    private void SurFermeture(object? sender, EventArgs e)
    {
        RetenirTaille();
        ToastCenter.Published -= OnToast;
        // Removing only works because _surLicence holds the same delegate instance that
        // AttacherLicence added.
        global::Dallenex.Windows.Services.Licensing.LicenseManager.Shared.Changed -= _surLicence;
        _session?.Close();
        MainWindow.GameWindowClosed(this);
    }

    private void SurCommandeDeMenu(object? sender, MenuCommandEventArgs e) => RouteMenu(e);

    /// <summary>Fenêtre agrandie : la racine rentre la marge hors écran.</summary>
    private void AjusterMargeRacine(WindowState state)
    {
        // A maximized window gets OffScreenMargin on its root; any other state gets the default
        // zero margin.
        Root.Margin = state == WindowState.Maximized ? OffScreenMargin : default;
    }
}
