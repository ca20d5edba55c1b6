/*
 * Declares the position editor's fields and the properties that record where the open document
 * came from. It also wires the license gate. AttacherLicence subscribes to license changes, runs
 * each change on the UI thread, and applies the current snapshot at once, so the gate is right
 * before any change arrives.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.PositionBuilder;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views;

public partial class GameWindow
{
    /// <summary>
    /// Becomes both the window title and the fallback title when a custom position is applied.
    /// </summary>
    private const string CustomPositionEvent = "Position personnalisée";
    private PositionBuilderSheet? _positionSheet;
    private Border? _positionVeil;

    private readonly MenuEdition _edition;

    /// <summary>
    /// An empty or null path sends Save to the Save As dialog.
    /// </summary>
    public string? SourcePath { get; private set; }

    public PartieDeConteneur? OrigineConteneur { get; private set; }

    /// <summary>
    /// Repère de la partie dans la bibliothèque, s'il y en a un : rafraîchir
    /// les horloges y remplace son PGN.
    /// </summary>
    public Guid? LibraryGameId { get; set; }

    private void AttacherLicence()
    {
        Gate.ActivateRequested = () => MainWindow.Instance?.OpenLicenseSettingsFromGameWindow();
        // Each license change is posted to the UI thread before it touches Gate.
        _surLicence = snapshot => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => AppliquerLicence(snapshot));
        global::Dallenex.Windows.Services.Licensing.LicenseManager.Shared.Changed += _surLicence;
        // The current snapshot is applied immediately, instead of waiting for the first change.
        AppliquerLicence(global::Dallenex.Windows.Services.Licensing.LicenseManager.Shared.Snapshot);
    }

    private void AppliquerLicence(global::Dallenex.Windows.Services.Licensing.LicenseSnapshot snapshot)
    {
        // The gate is visible only while the license is blocked, and its status text is applied
        // only then.
        Gate.IsVisible = snapshot.IsBlocked;
        if (snapshot.IsBlocked) Gate.Apply(snapshot.Status);
    }
}
