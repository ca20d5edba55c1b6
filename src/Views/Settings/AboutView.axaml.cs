using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.Updates;

namespace Dallenex.Windows.Views.Settings;

// --- À propos ---
// Section compacte de la fenêtre Réglages. Affiche la version
// de l'application telle que portée par AssemblyInformationalVersion
// et les liens de ressources officielles.

public partial class AboutView : UserControl
{
    // URLs de référence. Centralisées en constantes pour garder la
    // source de vérité visible — pas dispersées dans le XAML.
    private const string WebsiteUrl    = "https://dallenex.example";
    // Canal stable.
    private const string UpdatesFeedUrl = "https://dallenex.example/updates/appcast-win.xml";
    // Page du code source de Stockfish (licence GPL-3.0), utilisée
    // comme lien "Code source".
    private const string SourcesUrl    = "https://dallenex.example/stockfish";

    public AboutView()
    {
        InitializeComponent();

        // Version lue depuis les métadonnées de l'assembly :
        // AssemblyInformationalVersion pour la version affichée, et la
        // version de l'assembly pour le numéro de build. On affiche ce
        // qui est disponible.
        var asm = Assembly.GetEntryAssembly();
        // GetEntryAssembly can return null (for example under a designer or test host), hence the
        // null-conditional chain and "?" placeholders.
        var informational = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var fullVersion = asm?.GetName().Version?.ToString();

        VersionText.Text = Loc.T("Reglages.VersionN", Shorten(informational) ?? "?")
                           + " (build " + (fullVersion ?? "?") + ")";

        // Copyright lu depuis les métadonnées de l'assembly, avec un
        // texte par défaut s'il est absent.
        CopyrightText.Text = asm?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?? "© Régence";
    }

    // AssemblyInformationalVersion au format "0.9.13+abc123" — on coupe
    // après "+" pour n'afficher que la version semver, plus lisible.
    // Si pas de "+" (build prod absolu type "0.9.13"), on garde tel quel.
    private static string? Shorten(string? informational)
    {
        // Null and empty are returned unchanged so the caller's "?" fallback still applies to
        // null; an empty string is shown as is.
        if (string.IsNullOrEmpty(informational)) return informational;
        int plus = informational.IndexOf('+');
        // plus > 0 rather than >= 0: a string starting with "+" would give an empty version, so it
        // is kept whole. "0.9.13+abc123" gives "0.9.13".
        return plus > 0 ? informational[..plus] : informational;
    }

    // Handlers d'ouverture des ressources, délégués à SettingsView.OpenUrl.
    private void OnOpenWebsite(object? sender, RoutedEventArgs e)
        => SettingsView.OpenUrl(WebsiteUrl);

    // "Vérifier" n'ouvre plus l'appcast dans le navigateur : la vérification est
    // interactive, in-app. Le dialogue Updater s'ouvre au-dessus de cette fenêtre
    // de Réglages.
    private void OnOpenUpdates(object? sender, RoutedEventArgs e)
    {
        // The updater dialog needs an owning Window; if the view is not hosted in one, the feed
        // URL is opened instead.
        if (TopLevel.GetTopLevel(this) is Window owner)
            Updater.CheckInteractive(owner);
        else
            SettingsView.OpenUrl(UpdatesFeedUrl);  // filet de sécurité
    }

    private void OnOpenSources(object? sender, RoutedEventArgs e)
        => SettingsView.OpenUrl(SourcesUrl);

    // --- Ouverture des fichiers de licence embarqués ---
    // Pendant FOSS d'un lien "Stockfish" : la GPL-3 exige de rendre
    // accessibles le texte de licence et les attributions, depuis le
    // binaire lui-même. On les charge depuis le dossier Licenses/
    // livré à côté du .exe et on confie leur ouverture à SettingsView.OpenUrl.
    private void OnOpenGplLicense(object? sender, RoutedEventArgs e)
        => OpenBundledLicense(name: "Stockfish-GPLv3");

    private void OnOpenAuthors(object? sender, RoutedEventArgs e)
        => OpenBundledLicense(name: "Stockfish-AUTHORS");

    private void OnOpenPieces(object? sender, RoutedEventArgs e)
        => OpenBundledLicense(name: "Pieces-ATTRIBUTION");

    private void OpenBundledLicense(string name)
    {
        // Combine and GetDirectoryName can throw on malformed paths; any failure is reported as a
        // missing licence rather than escaping the click handler.
        string licensePath;
        try
        {
            // On vise le sous-dossier Licenses/, pas directement l'exe :
            // c'est le nom qu'on attend d'être livré à côté de lui.
            // Path.Combine respecte les séparateurs OS du run-time.
            licensePath = Path.Combine(
                Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
                "Licenses",
                name + ".txt");
        }
        catch (Exception)
        {
            SignalerLicenceAbsente();
            return;
        }

        // File.Exists returns false rather than throwing on a bad path, so a missing file and an
        // unreadable location both end in the same warning.
        if (!File.Exists(licensePath))
        {
            SignalerLicenceAbsente();
            return;
        }

        // Hides a warning left over from an earlier failed click, so it only ever reflects the
        // last attempt.
        LicenseError.IsVisible = false;
        // OpenUrl ne laisse passer que http(s) : un fichier local s'ouvre par le shell.
        try { Process.Start(new ProcessStartInfo(licensePath) { UseShellExecute = true }); }
        catch (Exception) { SignalerLicenceAbsente(); }
    }

    /// <summary>
    /// Sets the text each time so the message follows the current localisation.
    /// </summary>
    private void SignalerLicenceAbsente()
    {
        LicenseError.Text       = Loc.T("Reglages.TexteLicenceIntrouvable");
        LicenseError.IsVisible  = true;
    }
}
