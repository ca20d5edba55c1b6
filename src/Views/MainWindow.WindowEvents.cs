/*
 * Handles the main window's own events and the helpers they call: keyboard shortcuts, closing,
 * theme changes, diagnostics and service-state refresh. It opens training studies as game windows
 * and builds the menu action that drills the visible games. It converts library studies, games and
 * tags into pack-composer records and installs a chosen pack. The global usings here apply to
 * every file in the project.
 */
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using Dallenex.Windows.Localization;
global using Dallenex.Windows.Services;
global using Dallenex.Windows.Services.Library;
global using Dallenex.Windows.ViewModels;
global using Dallenex.Windows.Views.Dialogs;
global using Microsoft.Win32;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Packs;
using CommunityToolkit.Mvvm.Input;
using ComponentModel = System.ComponentModel;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    // Open boards.
    static readonly List<GameWindow> OpenGames = [];

    /// <summary>Unified trace path, read from the environment.</summary>
    static readonly string? UnifiedTracePath = Dallenex.Windows.Services.Banc.Variable("DALLENEX_UNIFIED_TRACE");

    /// <summary>The online-analysis key store, one for the whole program.</summary>
    internal static readonly OnlineAnalysisKeyStore OnlineKeys = new(null);

    // -------------------------- window events ------------------

    void InstallDiagnostics(object? sender, EventArgs e)
    {
        UiDiagnostics.Installer(this);
    }

    void RefreshServiceState(object? sender, EventArgs e)
    {
        AppliquerEtatDuService();
    }

    void OnWindowClosed(object? sender, EventArgs e)
    {
        // Unsubscribing before quitting stops these publishers from calling back into a window
        // that has closed.
        ToastCenter.Published -= OnToast;
        VeilleDuService.Change -= OnServiceChange;
        QuitApp();
    }

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers are read once: Alt separates Ctrl+N, which it excludes, from Ctrl+Alt+O, which
        // it requires.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        if (e.Key == Key.OemComma && ctrl)
        {
            ShowSettings();
            e.Handled = true;
            return;
        }
        // Escape is marked handled only when a sheet really closed, and the short-circuit closes
        // at most one sheet per press, trying the open-URL sheet first.
        if (e.Key == Key.Escape && (CloseOpenUrlSheet() || CloseImportLichessStudySheet()))
        {
            e.Handled = true;
            return;
        }
        // Ctrl+Alt+N matches nothing here and stays unhandled.
        if (e.Key == Key.N && ctrl && !alt)
        {
            NewGame();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.O && ctrl && alt)
        {
            ShowOpenUrlSheet();
            e.Handled = true;
        }
    }

    void OnMenuCommand(object? sender, MenuCommandEventArgs e)
    {
        RouteMenu(e);
    }

    void AdjustMarginForState(WindowState state)
    {
        // A maximized window gets OffScreenMargin, and every other state resets the margin to a
        // zero Thickness.
        Root.Margin = state != WindowState.Maximized ? default : OffScreenMargin;
    }

    void OnSettingsPropertyChanged(object? sender, ComponentModel.PropertyChangedEventArgs e)
    {
        // Only BoardTheme changes refresh the menu chrome, and Post queues that refresh on the UI
        // thread whichever thread raised the change.
        if (e.PropertyName == "BoardTheme")
            Dispatcher.UIThread.Post(RefreshMenuChrome);
    }

    void Devoiler(Border voile)
    {
        Veil.Children.Remove(voile);
    }

    // -------------------------- training ------------------

    void LaunchTrainingStudy(TrainingRequest request)
    {
        // The request must hold at least one study, and only the first one is opened.
        var study = request.Studies[0];
        string pgn;
        try
        {
            // A file path takes precedence over inline PGN, and with neither the game opens from
            // an empty string. A read failure shows a toast and stops.
            pgn = study.Path != null ? PgnText.Read(study.Path) : study.Pgn ?? "";
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.EtudeIllisible") + ex.Message);
            return;
        }
        // OpenGame can return null, and then training is not shown.
        var window = OpenGame(pgn, request.Title, study.Path, false, default(int?), null);
        if (window is null) return;
        window.ShowTraining(request);
    }

    /// <summary>
    /// A null haystack gives false, so ("Sicilian", "sic") is true and (null, "sic") is false.
    /// </summary>
    internal static bool ContainsIgnoreCase(string? haystack, string needle)
        => haystack != null && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    (string?, RelayCommand?) DrillVisibleAction(BrowserPlace lieu, string nom)
    {
        // Since && binds tighter than ||, no action is offered when the place differs, or when
        // there are neither toolbar filters nor insights criteria.
        if (lieu != _place || !HasToolbarFilters && _insightsCriteria == null)
            return (null, null);
        // The local copy fixes both the label count and the drilled games to the list shown now,
        // even if _visible is reassigned later.
        var affichees = _visible;
        return (Loc.T("Bibliotheque.EntrainerAffichees", affichees.Count),
                new RelayCommand(() => { StartOpeningDrillOnGamesAsync(affichees, nom); }));
    }

    void RequestCreateFolder()
    {
        CreateFolder();
    }

    void RequestCreateTag()
    {
        CreateTag();
    }

    // -------------------------- packs ------------------

    static List<StudyEntry> Retenir(IReadOnlyList<StudyEntry> tout, IReadOnlyList<string> ids)
    {
        // Ids are matched against each Guid's string form. The input order is kept and unknown ids
        // are ignored.
        var retenus = new HashSet<string>(ids);
        return tout.Where(e => retenus.Contains(e.Id.ToString())).ToList();
    }

    static List<PackComposerPlace> LieuxEtudes(StudiesStore magasin)
        => magasin.Folders
            .Select(d => new PackComposerPlace(d.Id.ToString(), magasin.FolderPathName(d.Id), null))
            .OrderBy(p => p.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Only White and Black sides map to a colour string; any other side gives null.
    /// </summary>
    static List<PackComposerItem> ElementsEtudes(IReadOnlyList<StudyEntry> entrees, StudiesStore magasin)
        => entrees.Select(e => new PackComposerItem(
                e.Id.ToString(),
                e.Title,
                e.FolderId?.ToString(),
                e.FolderId is { } dossier ? magasin.FolderPathName(dossier) : null,
                e.StudyColor switch
                {
                    StudySide.White => "white",
                    StudySide.Black => "black",
                    _ => null,
                },
                Etiquettes(e.TagIds)))
            .ToList();

    /// <summary>
    /// With a code the opening label reads "B20 · Sicilian", otherwise it is just the name. The
    /// date is shown in local time.
    /// </summary>
    static PackComposerGame ElementPartie(LibraryGameRecord p)
        => new(
            p.Id.ToString(),
            p.White,
            p.Black,
            p.WhiteElo?.ToString(),
            p.BlackElo?.ToString(),
            p.Date?.ToLocalTime().ToString("d MMM yyyy"),
            p.Result,
            string.IsNullOrEmpty(p.EcoCode) ? p.EcoName : p.EcoCode + " · " + p.EcoName,
            p.Platform,
            p.FolderId?.ToString(),
            null,
            Etiquettes(p.TagIds));

    static List<PackComposerTag> Etiquettes(IEnumerable<Guid> ids)
        => LibraryService.Tags.Resolve(ids)
            .Select(t => new PackComposerTag(t.Name, TeinteEtiquette(t.Color)))
            .ToList();

    static string? TeinteEtiquette(TagColorKey? couleur)
    {
        // A missing colour gives no tint.
        if (couleur is not { } cle) return null;
        // The key is parsed by name, ignoring case; a name the enum lacks falls back to its
        // default value.
        var kind = Enum.TryParse<Library.TagColorKind>(cle.ToString(), true, out var parsed) ? parsed : default;
        // Only a solid brush yields a colour string, so any other brush gives null.
        return Library.TagColorPalette.Brush(kind) is ISolidColorBrush brush ? brush.Color.ToString() : null;
    }

    static List<string> NomsEtiquettes(IEnumerable<Guid> ids, Dictionary<string, string> couleurs)
    {
        var noms = new List<string>();
        foreach (var tag in LibraryService.Tags.Resolve(ids))
        {
            noms.Add(tag.Name);
            // If two tags share a name, both names stay in the list, but the later tag's colour
            // overwrites the dictionary entry.
            couleurs[tag.Name] = tag.Color.ToString().ToLowerInvariant();
        }
        return noms;
    }

    async Task ApplyPackAsync(string chemin, PackInstallChoice choix)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the toasts and
            // RecomposeLibrary run.
            var items = await CoreClient.PackItemsAsync(chemin, choix.ItemIds, choix.ConflictPolicy, default).ConfigureAwait(true);
            var resultat = await PackInstaller.InstallAsync(items, default).ConfigureAwait(true);
            // Partial failures still count as an install; the message lists only the failed items.
            if (resultat.Failed.Count > 0)
                ToastCenter.Error("Paquet installé, sauf : " + string.Join(", ", resultat.Failed));
            else
                ToastCenter.Info($"Paquet installé — {resultat.Installed} ajoutés, {resultat.Updated} mis à jour, {resultat.Skipped} inchangés");
            // The library is recomposed after success or partial failure, but not when an
            // exception is thrown.
            RecomposeLibrary();
        }
        catch (Exception ex)
        {
            // Any failure while fetching or installing becomes an error toast, and the library is
            // left as it was.
            ToastCenter.Error(ex.Message);
        }
    }
}
