using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services;

/// <summary>
/// Actions de support du volet « Informations de débogage » : récupération du journal,
/// contact par navigateur. Le rapport lui-même est assemblé par
/// <see cref="DiagnosticLog.Report"/> — ici, il sert à l'export manuel
/// (« Récupérer le journal »), qui demande un emplacement de fichier.
/// </summary>
public static class SupportDiagnostics
{
    /// <summary>Exporte le diagnostic détaillé au format JSON, via le sélecteur de fichier.</summary>
    public static async Task ExportAsync(Window owner)
    {
        // The picker runs before any recording, so a cancelled export leaves no trace in the
        // diagnostic log.
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Diagnostic.ExportTitle"),
            SuggestedFileName = "Dallenex-diagnostic.json",
            DefaultExtension = "json",
            FileTypeChoices = [new("Diagnostic JSON") { Patterns = ["*.json"] }],
        });
        // A null file means the user closed the picker; this returns quietly, with no toast.
        if (file is null)
        {
            return;
        }

        try
        {
            // The export is recorded before the snapshot, so the written report already contains
            // its own export event.
            DiagnosticLog.Shared.Record(DiagnosticLog.Kind.SupportExported);
            // The snapshot runs on the thread pool, so the UI thread does not block while the
            // report is assembled.
            var report = await Task.Run(() => DiagnosticLog.Shared.Snapshot());

            var session = new
            {
                product          = "Dallenex",
                platform         = "Windows",
                appVersion       = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                os               = Environment.OSVersion.Version.ToString(),
                processorCount   = Environment.ProcessorCount,
                architecture     = RuntimeInformation.ProcessArchitecture.ToString(),
                report,
            };
            await using var stream = await file.OpenWriteAsync();
            // An existing file chosen for overwrite may be longer than the new JSON; truncating
            // first keeps stale trailing bytes out of the result.
            stream.SetLength(0);
            // The options are copied from DiagnosticLog.JsonOptions, so indentation is added here
            // without changing the shared instance.
            await JsonSerializer.SerializeAsync(stream, session,
                new JsonSerializerOptions(DiagnosticLog.JsonOptions) { WriteIndented = true });
            ToastCenter.Info(Loc.T("Diagnostic.Saved"));
        }
        catch
        {
            // Any failure, in the snapshot, the open or the write, ends in one error toast and
            // never escapes to the caller.
            ToastCenter.Error(Loc.T("Diagnostic.SaveFailed"));
        }
    }

    /// <summary>
    /// Ouvre le formulaire de contact du site dans le navigateur par défaut.
    /// </summary>
    public static void Contact()
    {
        var url = ContactUrl();
        // Attrape large : une défaillance de l'ouverture (ProcessStartInfo, navigateur introuvable)
        // ne doit jamais propager — l'utilisateur a, pour se rabattre, la notification avec l'URL.
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it,
            // Process.Start treats the string as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            ToastCenter.Info(url);
        }
    }

    /// <summary>
    /// URL du formulaire, avec les paramètres de contexte que la page relaie : type de demande,
    /// version de l'application et système. Aucune donnée personnelle ou d'usage.
    /// </summary>
    public static string ContactUrl()
    {
        var baseUrl = Loc.Culture.TwoLetterISOLanguageName == "en" ? "https://contact-site.example/en/contact" : "https://contact-site.example/contact";
        // Only Major.Minor.Build is sent; if there is no version, an empty parameter is still
        // added to the URL.
        var version = typeof(SupportDiagnostics).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "";
        var v2 = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, so build 22000 or higher is what separates
        // it; for example, 10.0.22631 becomes "Windows 11".
        var systeme = v2.Build >= 22000 ? "Windows 11" : $"Windows {v2.Major}";
        return $"{baseUrl}?type=bug&version={Uri.EscapeDataString(version)}&systeme={Uri.EscapeDataString(systeme)}";
    }
}
