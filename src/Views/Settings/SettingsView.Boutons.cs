/*
 * Handles the settings screen's buttons: activating a license or a magic code, linking and
 * unlinking a Lichess account, and copying local data folders into a timestamped backup folder. It
 * also builds accent brushes bound to the theme and a surface control template. The activation and
 * Lichess handlers disable their button before awaiting and report the outcome either through a
 * status text via Etat or through ToastCenter. They work on the License, Settings and overlay
 * controls shared across the partial class.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.Licensing;

namespace Dallenex.Windows.Views.Settings;

public partial class SettingsView : UserControl
{
    // ---------------- Code magique ----------------

    private async void ActivateMagicCodeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Trimming makes a whitespace-only entry count as empty, so the click does nothing and
        // shows no status message.
        var code = (MagicCodeBox.Text ?? string.Empty).Trim();
        if (code.Length == 0) return;
        // Disabling blocks a second activation while the first is pending; only the failure path
        // turns the button back on, since success hides the overlays.
        ActivateMagicCodeButton.IsEnabled = false;
        Etat(MagicCodeStatus, "Activation…", null);
        try
        {
            var nomPlateforme = await License.ActivateMagicCodeAsync(code);
            Etat(MagicCodeStatus, Loc.T("Reglages.ActiveLabel", nomPlateforme), "succes");
            // The 800 ms pause keeps the success message visible before both overlays close.
            await Task.Delay(800);
            MagicCodeOverlay.IsVisible = false;
            LicenseSheetOverlay.IsVisible = false;
            MagicCodeBox.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // Only a LicenseException message is shown as-is; any other exception gets the fixed
            // network-error text, which is stored first and then passed to Etat with the "erreur"
            // style.
            MagicCodeStatus.Text = ex is LicenseException ? ex.Message : "Erreur réseau. Vérifiez votre connexion.";
            Etat(MagicCodeStatus, MagicCodeStatus.Text, "erreur");
            ActivateMagicCodeButton.IsEnabled = true;
        }
    }

    // ---------------- Licence ----------------

    private async void ActivateLicenseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var key = (LicenseKeyBox.Text ?? string.Empty).Trim();
        if (key.Length == 0) return;
        ActivateLicenseButton.IsEnabled = false;
        Etat(LicenseSheetStatus, "Activation…", null);
        try
        {
            // After a successful activation the button is left disabled while the sheet is hidden
            // and the key box cleared.
            await License.ActivateAsync(key);
            // L'écran se masque ; l'application continue à fonctionner normalement.
            LicenseSheetOverlay.IsVisible = false;
            LicenseKeyBox.Text = string.Empty;
        }
        catch (Exception ex)
        {
            LicenseSheetStatus.Text = ex is LicenseException ? ex.Message : "Erreur réseau. Vérifiez votre connexion.";
            Etat(LicenseSheetStatus, LicenseSheetStatus.Text, "erreur");
            ActivateLicenseButton.IsEnabled = true;
        }
    }

    // ---------------- Compte Lichess ----------------

    private async void ConnectLichessButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ConnectLichessButton.IsEnabled = false;
        // The five-minute token source bounds the whole OAuth flow; an OperationCanceledException
        // from it is reported as a timeout rather than as a generic connection failure.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            var token = await new LichessOAuth(null).ConnecterAsync(OpenUrl, cts.Token);
            // The token is saved in Settings and mirrored in the text box before RefreshTokenState
            // runs.
            Settings.LichessToken = token;
            LichessTokenBox.Text = token;
            RefreshTokenState();
            ToastCenter.Success(Loc.T("Lichess.CompteConnecte"));
        }
        catch (OperationCanceledException) { ToastCenter.Error(Loc.T("Lichess.DelaiDepasse")); }
        catch (Exception ex) { ToastCenter.Error($"{Loc.T("Lichess.ConnexionLichess")} {ex.Message}"); }
        finally { ConnectLichessButton.IsEnabled = true; }
    }

    private async void DisconnectLichessButton_OnClick(object? sender, RoutedEventArgs e)
    {
        DisconnectLichessButton.IsEnabled = false;
        // The token is read before the finally block clears it, so revocation receives the
        // previous value.
        var token = Settings.LichessToken;
        // RevoquerAsync swallows its own failures, and the finally block
        // still clears the local token, so the account is always unlinked locally.
        try { await new LichessOAuth(null).RevoquerAsync(token); }
        finally
        {
            Settings.LichessToken = string.Empty;
            LichessTokenBox.Text = string.Empty;
            RefreshTokenState();
            DisconnectLichessButton.IsEnabled = true;
        }
    }

    // ------------- Sauvegardes -------------

    /// <summary>Bibliothèque, études, exercices et cache d'analyses, copiés dans un dossier horodaté
    /// du dossier choisi dans la fenêtre de sélection.</summary>
    private async void SaveArchiveButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var choix = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = Loc.T("Reglages.OuSauvegarder"), AllowMultiple = false });
        // Only the first chosen folder is used; a cancelled picker or a folder without a local
        // path ends the handler silently.
        var dossier = choix.Count > 0 ? choix[0].TryGetLocalPath() : null;
        if (string.IsNullOrEmpty(dossier)) return;

        // Minute precision with invariant culture gives a name like
        // "Dallenex-backup-2024-03-05_1407"; two backups in the same minute share this folder.
        var cible = Path.Combine(dossier, "Dallenex-backup-" + DateTime.Now.ToString("yyyy-MM-dd_HHmm", System.Globalization.CultureInfo.InvariantCulture));
        try
        {
            Directory.CreateDirectory(cible);
            var copies = 0;
            var entrees = new[]
            {
                LibraryPaths.LibraryDir,
                LibraryPaths.StudiesDir,
                LibraryPaths.ExercisesDir,
                LibraryPaths.AnalysisCacheDir
            };
            foreach (var source in entrees)
            {
                // Missing source folders are skipped without counting, so copies counts only
                // folders actually copied; with only the library and cache folders present it ends
                // at 2.
                if (!Directory.Exists(source)) continue;
                // Copying runs on the thread pool to keep the UI responsive, and each source lands
                // in a subfolder named after its last path segment.
                await Task.Run(() => CopierRecursif(source, Path.Combine(cible, Path.GetFileName(source))));
                copies++;
            }

            // When nothing existed, the created backup folder is left empty and a warning replaces
            // revealing it.
            if (copies == 0)
            { ToastCenter.Warning(Loc.T("Reglages.RienASauvegarder")); return; }
            ToastCenter.Success(Loc.T("Reglages.SauvegardeCreee"));
            Reveler(cible);
        }
        catch (Exception ex)
        {
            // The localized prefix and the exception message are joined with no separator added.
            ToastCenter.Error($"{Loc.T("Reglages.SauvegardeImpossible")}{ex.Message}");
        }
    }

    // ------------- Ressources visuelles -------------

    /// <summary>Pinceau teinté de la couleur d'accent du thème, à l'opacité donnée.</summary>
    private SolidColorBrush CreateAccentBrush(double opacity)
    {
        // Opacity is fixed here while Color follows the AccentColor resource, so a theme change
        // recolors the brush without altering its transparency.
        var brush = new SolidColorBrush { Opacity = opacity };
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable("AccentColor"));
        return brush;
    }

    /// <summary>
    /// Four brushes share one accent colour at opacities 0.18, 0.08, 0.4 and 0.06, in that order,
    /// which matters to any caller indexing the array.
    /// </summary>
    private SolidColorBrush[] CreateAccentBrushes() =>
    [
        CreateAccentBrush(0.18),
        CreateAccentBrush(0.08),
        CreateAccentBrush(0.4),
        CreateAccentBrush(0.06)
    ];

    /// <summary>Surface reprenant le fond, les coins et la marge du contrôle, contenu centré.</summary>
    private static readonly FuncControlTemplate<ContentControl> SurfaceTemplate = new((control, scope) =>
        new Border
        {
            Name = "PART_Surface",
            [~Border.BackgroundProperty] = control[~TemplatedControl.BackgroundProperty],
            [~Border.CornerRadiusProperty] = control[~TemplatedControl.CornerRadiusProperty],
            [~Decorator.PaddingProperty] = control[~TemplatedControl.PaddingProperty],
            Child = new ContentPresenter
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [~ContentPresenter.ContentProperty] = control[~ContentControl.ContentProperty]
            }
        }.RegisterInNameScope(scope));
}
