/*
 * Handles the licence and storage parts of the settings view, along with a reusable in-view alert
 * overlay. The licence sheets enable their activate button only for non-blank input. They call the
 * License service asynchronously, then either close the sheet and clear the field or show a styled
 * status through Etat. ShowAlert stores a confirm callback and a cancel callback in shared fields,
 * and OnAlertConfirm or OnAlertCancel consumes them once and clears them; deactivation and
 * ShowInfoAlertAsync both go through it. The storage handlers show data folders, open existing
 * ones in the file explorer, copy the library into a dated backup folder, and purge the analysis
 * cache after confirmation.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Deactivation runs only when the user confirms the alert: the async lambda is stored by
    /// ShowAlert and later invoked by OnAlertConfirm, so failures are reported in the licence error
    /// row rather than in the alert.
    /// </summary>
    private void OnDeactivateRequested(object? sender, RoutedEventArgs e)
        => ShowAlert(Loc.T("Reglages.DesactiverMachine2"), "La licence sera libérée sur " +
            "cet ordinateur. Vous pourrez la réactiver ici ou sur une autre machine.",
            Loc.T("Reglages.Desactiver"), async () =>
            {
                try
                {
                    await License.DeactivateAsync();
                    // On success the error row and validation message are cleared so that text
                    // from an earlier failure does not stay on screen.
                    LicenseErrorRow.IsVisible = false;
                    ValidationMessageText.Text = string.Empty;
                }
                catch (Exception ex)
                {
                    // Licence exceptions carry a message meant for the user; any other exception
                    // is reported as a network failure.
                    LicenseErrorText.Text = ex is Services.Licensing.LicenseException
                        ? ex.Message
                        : "Désactivation impossible : erreur réseau.";
                    LicenseErrorRow.IsVisible = true;
                }
            });

    // ------------------------------------------------------------------
    // Licence (section « Licence »).
    // ------------------------------------------------------------------
    private void OnOpenCheckout(object? sender, RoutedEventArgs e)
        => OpenUrl("https://boutique.example/acheter");

    // Feuille d'activation de la clé de licence.
    private void OnShowLicenseSheet(object? sender, RoutedEventArgs e)
    {
        // Clears the status left by a previous attempt before the sheet is shown again.
        LicenseSheetStatus.Text = string.Empty;
        LicenseSheetOverlay.IsVisible = true;
        LicenseKeyBox.Focus();
    }

    private void OnCloseLicenseSheet(object? sender, RoutedEventArgs e)
        => LicenseSheetOverlay.IsVisible = false;

    private void OnLicenseKeyTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Activation désactivée tant que la clé est vide.
        ActivateLicenseButton.IsEnabled = !string.IsNullOrWhiteSpace(LicenseKeyBox.Text);
        // Editing the key erases the previous result so the status never describes text that has
        // since changed.
        LicenseSheetStatus.Text = string.Empty;
    }

    // Affiche un statut : neutre par défaut, classe « succes » ou « erreur »
    // selon l'humeur.
    private static void Etat(TextBlock cible, string texte, string? humeur = null)
    {
        // A null text becomes empty, and both classes are set on every call, so the previous mood
        // is removed; for example, humeur null clears both succes and erreur, giving the neutral
        // style.
        cible.Text = texte ?? string.Empty;
        cible.Classes.Set("succes", humeur == "succes");
        cible.Classes.Set("erreur", humeur == "erreur");
    }

    /// <summary>
    /// Active la clé via <see cref="License.ActivateAsync"/> en affichant
    /// le statut en direct.
    /// </summary>
    private async void OnActivateLicense(object? sender, RoutedEventArgs e)
    {
        // Trimming means a key of only spaces has length zero and the method returns without
        // calling the service, the same rule the text-changed handler uses for the button.
        string key = (LicenseKeyBox.Text ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return;
        }
        // The button is disabled for the duration of the call so repeated clicks cannot start a
        // second activation meanwhile.
        ActivateLicenseButton.IsEnabled = false;
        Etat(LicenseSheetStatus, Loc.T("Reglages.VerificationEnCours"));
        try
        {
            // A false result means the key was refused without an exception; only true closes the
            // sheet and clears the key.
            if (await License.ActivateAsync(key))
            {
                LicenseSheetOverlay.IsVisible = false;
                LicenseKeyBox.Text = string.Empty;
            }
            else
            {
                Etat(LicenseSheetStatus, Loc.T("Reglages.ActivationImpossible"), "erreur");
            }
        }
        catch (Exception ex)
        {
            Etat(LicenseSheetStatus, ex is Services.Licensing.LicenseException
                ? ex.Message
                : Loc.T("Reglages.ErreurReseauBoutique"), "erreur");
        }
        finally
        {
            // The button is re-enabled from the current text: after success the box was emptied,
            // so it stays disabled; after a failure the key is still there and can be retried.
            ActivateLicenseButton.IsEnabled = !string.IsNullOrWhiteSpace(LicenseKeyBox.Text);
        }
    }

    private void OnShowMagicCodeSheet(object? sender, RoutedEventArgs e)
    {
        MagicCodeStatus.Text = string.Empty;
        MagicCodeOverlay.IsVisible = true;
        MagicCodeBox.Focus();
    }

    private void OnCloseMagicCodeSheet(object? sender, RoutedEventArgs e)
        => MagicCodeOverlay.IsVisible = false;

    private void OnMagicCodeTextChanged(object? sender, TextChangedEventArgs e)
    {
        ActivateMagicCodeButton.IsEnabled = !string.IsNullOrWhiteSpace(MagicCodeBox.Text);
        MagicCodeStatus.Text = string.Empty;
    }

    /// <summary>
    /// Active via <see cref="License.ActivateMagicCodeAsync"/>.
    /// </summary>
    private async void OnActivateMagicCode(object? sender, RoutedEventArgs e)
    {
        string code = (MagicCodeBox.Text ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            return;
        }
        ActivateMagicCodeButton.IsEnabled = false;
        Etat(MagicCodeStatus, Loc.T("Reglages.ActivationEnCours"));
        try
        {
            // Unlike key activation, success here is any non-null result from the service.
            if (await License.ActivateMagicCodeAsync(code) is not null)
            {
                MagicCodeOverlay.IsVisible = false;
                MagicCodeBox.Text = string.Empty;
            }
            else
            {
                Etat(MagicCodeStatus, Loc.T("Reglages.ActivationImpossible"), "erreur");
            }
        }
        catch (Exception ex)
        {
            Etat(MagicCodeStatus, ex is Services.Licensing.LicenseException
                ? ex.Message
                : Loc.T("Reglages.ErreurReseauBoutique"), "erreur");
        }
        finally
        {
            ActivateMagicCodeButton.IsEnabled = !string.IsNullOrWhiteSpace(MagicCodeBox.Text);
        }
    }

    /// <summary>
    /// Dialogue modal maison : titre + message + annuler / action,
    /// <paramref name="inputText"/> facultatif (champ prérempli).
    /// </summary>
    private void ShowAlert(string title, string message, string confirmLabel, Action confirm,
        Action? cancel = null, string? inputText = null)
    {
        AlertTitle.Text = title;
        AlertMessage.Text = message;
        AlertConfirmButton.Content = confirmLabel;
        // The input field appears whenever inputText is non-null, so an empty string shows an
        // empty field while null hides it.
        AlertInput.IsVisible = inputText is not null;
        AlertInput.Text = inputText ?? string.Empty;
        // Only one pair of callbacks is held; opening another alert before this one is closed
        // replaces them, and the earlier ones never run.
        _alertConfirm = confirm;
        _alertCancel = cancel;
        AlertOverlay.IsVisible = true;
        if (inputText is not null)
        {
            AlertInput.Focus();
        }
    }

    /// <summary>Alerte d'information : se termine à la fermeture, quel que soit le bouton.</summary>
    private Task ShowInfoAlertAsync(string title, string message)
    {
        // Both buttons complete the same task, so awaiting callers resume however the alert is
        // closed.
        var fermee = new TaskCompletionSource();
        ShowAlert(title, message, "OK", () => fermee.TrySetResult(), () => fermee.TrySetResult());
        return fermee.Task;
    }

    private void OnAlertConfirm(object? sender, RoutedEventArgs e)
    {
        // The overlay is hidden and the callback copied and both fields cleared before invoking,
        // so a callback that opens a new alert keeps the callbacks it just registered.
        AlertOverlay.IsVisible = false;
        Action? action = _alertConfirm;
        _alertConfirm = null;
        _alertCancel = null;
        action?.Invoke();
    }

    private void OnAlertCancel(object? sender, RoutedEventArgs e)
    {
        AlertOverlay.IsVisible = false;
        // Same order as confirm; when no cancel callback was given, closing only hides the
        // overlay.
        Action? action = _alertCancel;
        _alertConfirm = null;
        _alertCancel = null;
        action?.Invoke();
    }

    internal static void OpenUrl(string url)
    {
        // Only absolute http or https URIs are launched; anything else, such as a relative path or
        // another scheme, returns without effect.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }
        try
        {
            // Shell execution hands the URL to the system's default handler for the scheme.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Impossible d'ouvrir le navigateur – on ignore silencieusement.
        }
    }

    // ------------------------------------------------------------------
    // Stockage (section « Enregistrements »).
    // ------------------------------------------------------------------
    private static string LichessCacheDir
    {
        get
        {
            // The cache folder sits next to the running executable; if the main module path is
            // unavailable the property returns an empty string, which Reveler ignores.
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            string? dir = !string.IsNullOrEmpty(exe) ? Path.GetDirectoryName(exe) : null;
            return dir is not null ? Path.Combine(dir, "lichess-cache") : string.Empty;
        }
    }

    /// <summary>
    /// Rafraîchit les chemins stockage (section « Enregistrements »).
    /// </summary>
    private void RefreshStoragePaths()
    {
        // Called to refresh the three displayed paths from their current sources.
        LibraryPathText.Text = LibraryPaths.LibraryDir;
        AnalysisCachePathText.Text = LibraryPaths.AnalysisCacheDir;
        LichessCachePathText.Text = LichessCacheDir;
    }

    private static void Reveler(string chemin)
    {
        if (string.IsNullOrEmpty(chemin))
        {
            return;
        }
        // A path that is not an existing directory falls back to its parent, so a file path opens
        // its containing folder; if neither exists a warning toast says the folder is not created
        // yet.
        string? cible = Directory.Exists(chemin) ? chemin : Path.GetDirectoryName(chemin);
        if (cible is null || !Directory.Exists(cible))
        {
            ToastCenter.Warning(Loc.T("Reglages.DossierPasEncoreCree"));
            return;
        }
        try
        {
            OuvrirDansExplorateur(cible);
        }
        catch (Exception ex)
        {
            // Launch failures are shown as an error toast instead of propagating out of the click
            // handler.
            ToastCenter.Error(ex.Message);
        }
    }

    // Ouvre l'Explorateur de fichiers Windows sur un dossier.
    // `explorer.exe` reçoit le dossier en argument, sans passer par le shell.
    // Les chemins viennent de LibraryPaths, pas d'une saisie utilisateur.
    private static void OuvrirDansExplorateur(string dossier)
    {
        // On other systems the folder is opened through the shell's default handler.
        if (!OperatingSystem.IsWindows())
        {
            // Repli non-Windows : ouverture via le shell.
            Process.Start(new ProcessStartInfo(dossier) { UseShellExecute = true });
            return;
        }
        // Explorer is located inside the Windows folder and receives the folder as one argument,
        // so spaces in the path need no quoting.
        string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string explorer = Path.Combine(windir, "explorer.exe");
        Process.Start(new ProcessStartInfo
        {
            FileName = explorer,
            UseShellExecute = false,
            ArgumentList = { dossier },
        });
    }

    private void OnRevealLibrary(object? sender, RoutedEventArgs e)
        => Reveler(LibraryPaths.LibraryDir);

    private void OnRevealAnalysisCache(object? sender, RoutedEventArgs e)
        => Reveler(LibraryPaths.AnalysisCacheDir);

    private void OnRevealLichessCache(object? sender, RoutedEventArgs e)
        => Reveler(LichessCacheDir);

    /// <summary>
    /// Opens the root data folder that holds the library and cache locations.
    /// </summary>
    private void OnOpenDataFolder(object? sender, RoutedEventArgs e)
        => Reveler(LibraryPaths.Root);

    /// <summary>
    /// Exporte la bibliothèque enregistrée dans un dossier choisi.
    /// </summary>
    private async void OnExportBackup(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Cancelling the picker gives an empty list, and a pick with no local file-system path
            // also ends quietly.
            var picks = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Choisir le dossier de la sauvegarde" });
            if (picks.Count == 0 || picks[0].TryGetLocalPath() is not { } dest)
            {
                return;
            }
            // Le selecteur de dossier Avalonia n'expose pas de nom a la creation :
            // on range dans un sous-dossier horodate via CreateSubdirectoryAsync.
            // (Le cache d'analyse n'est pas exporte.)
            var sousDossier = await picks[0].CreateFolderAsync(
                $"Régence-{DateTime.Now:yyyy-MM-dd-HHmm}");
            // The new subfolder name carries the date and time to the minute; if it cannot be
            // created or has no local path, nothing is copied.
            if (sousDossier?.TryGetLocalPath() is not { } target)
            {
                return;
            }
            // Only the library tree is copied; any I/O error during the copy lands in the catch
            // below as an error toast.
            CopierRecursif(LibraryPaths.LibraryDir, target);
            ToastCenter.Success(Loc.T("Reglages.SauvegardeExportee"));
        }
        catch (Exception ex)
        {
            ToastCenter.Error(ex.Message);
        }
    }

    private async void OnPurgeAnalysisCache(object? sender, RoutedEventArgs e)
    {
        // Nothing is purged unless the confirmation dialog returns true.
        if (!await Views.Dialogs.ConfirmDialog.Ask(this, Loc.T("Reglages.ViderCacheTitre"),
                Loc.T("Reglages.ViderCacheCorps"), Loc.T("Reglages.ViderCacheBouton")))
        {
            return;
        }
        // The purge count chooses the toast: zero gives the plain message, otherwise the count is
        // formatted into the localized text, for example 12 entries gives the numbered message.
        int count = LibraryService.Cache.PurgeAll();
        ToastCenter.Success(count == 0
            ? Loc.T("Reglages.CacheVide")
            : string.Format(Loc.T("Reglages.CacheVideN"), count));
    }

    /// <summary>
    /// Creates the target first, copies the top-level files with overwrite, then recurses into each
    /// subdirectory under the same name; for example, source/a/b.txt ends up at cible/a/b.txt.
    /// </summary>
    private static void CopierRecursif(string source, string cible)
    {
        Directory.CreateDirectory(cible);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(cible, Path.GetFileName(file)), overwrite: true);
        }
        foreach (string sub in Directory.EnumerateDirectories(source))
        {
            CopierRecursif(sub, Path.Combine(cible, Path.GetFileName(sub)));
        }
    }

    /// <summary>
    /// Any change to the accounts collection rebuilds the account state, whatever the kind of
    /// change.
    /// </summary>
    private void OnAccountsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshAccountsState();
}
