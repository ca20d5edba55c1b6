/*
 * Wires the main window's smart folders, licence display, settings window and PGN opening, plus a
 * PDF export whose inputs and exit behaviour come from variables read through
 * Services.Banc.Variable. Smart-folder criteria exist in two shapes: SmartFolderCriteria, used by
 * the editor sheet, and SmartFolderCriteriaRecord, used by the store. VersRecord and VersEditeur
 * convert between them. CurrentViewCriteria and SuggestedViewName turn the visible library filters
 * into a record and a name, and CriteriaSummary and InsightsPrefilterLabel turn records back into
 * text. Dialogs are built in code and awaited with ShowDialog; event handlers store the result in
 * a local variable before closing the window.
 */
#nullable enable

using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.PdfReport;
using Dallenex.Windows.Services.Licensing;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Sheets;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using Dallenex.Windows.Services.Library;
using Avalonia.Platform;
using Avalonia.Styling;
using System.Net.Sockets;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Splits the semicolon-separated path list, builds one report input per readable PGN file and
    /// writes all of them into a single PDF. Each outcome is logged to stderr with a "[pdf]" prefix
    /// instead of being thrown. For example, "a.pgn;;b.pgn" yields two paths because empty entries
    /// are removed.
    /// </summary>
    private async Task BenchExportPdf(string sources)
    {
        // When the variable returns null, the output falls back to a fixed file name in the system
        // temp folder.
        var output = Services.Banc.Variable("DALLENEX_AUTO_PDFOUT")
            ?? Path.Combine(Path.GetTempPath(), "rapport-dallenex.pdf");
        // Only the exact string "1" sets the flag; any other value, or no value, passes false to
        // BuildAsync.
        var userIsBlack = Services.Banc.Variable("DALLENEX_AUTO_PDFBLACK") == "1";
        var inputs = new System.Collections.Generic.List<ReportInput>();
        try
        {
            foreach (var path in sources.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // A missing file is logged and skipped, so the other paths in the batch are still
                // processed.
                if (!File.Exists(path)) { Console.Error.WriteLine($"[pdf] ABSENT {path}"); continue; }
                var pgn = await PgnText.ReadAsync(path);
                var input = await PdfReportService.BuildAsync(pgn, userIsBlack);
                // A null result from BuildAsync marks the game as unreadable; it is logged and
                // left out of the PDF.
                if (input is null) { Console.Error.WriteLine($"[pdf] ILLISIBLE {path}"); continue; }
                // The selected critical moments are only counted here, for the log line.
                var plan = ReportPlan.SelectCriticals(input);
                Console.Error.WriteLine($"[pdf] {Path.GetFileName(path)} · {input.Moves.Count} demi-coups · " +
                    $"{input.Annotations.Count} annotations · {plan.Count} critiques · " +
                    $"précisions {input.WhiteAccuracy:0.0}/{input.BlackAccuracy:0.0} · " +
                    $"éval {input.EvalHistory.Count} points · jeu {input.PieceStyleId}");
                inputs.Add(input);
            }
            // With no usable input, nothing is written and any existing file at the output path is
            // left untouched.
            if (inputs.Count == 0) { Console.Error.WriteLine("[pdf] RIEN À ÉCRIRE"); }
            else
            {
                var clock = Stopwatch.StartNew();
                // A single game uses Write and several games use WriteBatch; both write to the
                // same output path.
                if (inputs.Count == 1) PdfReportService.Write(inputs[0], output);
                else                   PdfReportService.WriteBatch(inputs, output);
                clock.Stop();
                // The file size is read after writing, so the log shows the final size on disk
                // together with the elapsed write time.
                Console.Error.WriteLine($"[pdf] ÉCRIT {output} · {new FileInfo(output).Length} octets · {clock.ElapsedMilliseconds} ms");
            }
        }
        catch (Exception exception)
        {
            // An exception from any file or from the write stops the remaining work; execution
            // then continues to the flush and the close check below.
            Console.Error.WriteLine($"[pdf] ÉCHEC {exception}");
        }
        // Stderr is flushed before the window may close, so the log lines are not lost.
        Console.Error.Flush();
        // The window closes unless the variable is exactly "0"; an unset variable also closes it.
        if (Services.Banc.Variable("DALLENEX_AUTO_PDFQUIT") != "0") Close();
    }

    /// <summary>
    /// Fills the editor sheet with every tag and with an opening catalogue built from all stored
    /// games, then loads the given name and criteria. Returns the confirmed name and criteria, or
    /// null if the sheet is cancelled or the window is closed.
    /// </summary>
    private async Task<(string Name, SmartFolderCriteria Criteria)?> ShowSmartFolderEditor(string titre, string? nom, SmartFolderCriteria? depart)
    {
        (string Name, SmartFolderCriteria Criteria)? resultat = null;
        var sheet = new SmartFolderEditor();
        sheet.SetTitle(titre);
        sheet.SetTags(Services.LibraryService.Tags.All.Select(t => new SmartFolderTagItem { Id = t.Id, Name = t.Name }).ToList());
        // ConfigureAwait(true) resumes on the UI thread, which the sheet calls that follow need.
        var games = await Services.LibraryService.Store.GetGamesAsync().ConfigureAwait(true);
        sheet.SetOpenings(Dallenex.Windows.Services.Library.CatalogueDOuvertures.Construire(games)
            .Select(o => new OpeningItem { Eco = o.Eco, Name = o.Nom, Count = o.Parties }).ToList());
        sheet.Load(nom, depart);
        var dialog = new Window
        {
            Title = titre,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.FindResource("BackgroundPrimary") as IBrush,
            Content = new ScrollViewer { Content = sheet, MaxHeight = 640 }
        };
        // The result is stored before Close, so it is already set when ShowDialog returns.
        sheet.Confirmed += (n, c) => { resultat = (n, c); dialog.Close(); };
        sheet.Cancelled += () => dialog.Close();
        await dialog.ShowDialog(this);
        return resultat;
    }

    /// <summary>
    /// ToList creates new lists, so the stored record does not share collections with the editor's
    /// criteria.
    /// </summary>
    private static SmartFolderCriteriaRecord VersRecord(SmartFolderCriteria c) => new()
    {
        EcoCodes = c.EcoCodes.ToList(), DateFrom = c.DateFrom, DateTo = c.DateTo,
        Results = c.Results.ToList(), TimeClasses = c.TimeClasses.ToList(),
        OpponentContains = c.OpponentContains, RequiredTagIds = c.RequiredTagIds.ToList(),
        AnalyzedOnly = c.AnalyzedOnly, SearchText = c.SearchText,
        PlayerName = c.PlayerName, PlayerColor = c.PlayerColor
    };

    /// <summary>
    /// The four collections of SmartFolderCriteria are filled with Add rather than assigned in the
    /// initializer.
    /// </summary>
    private static SmartFolderCriteria VersEditeur(SmartFolderCriteriaRecord r)
    {
        var c = new SmartFolderCriteria
        {
            DateFrom = r.DateFrom, DateTo = r.DateTo, OpponentContains = r.OpponentContains,
            AnalyzedOnly = r.AnalyzedOnly, SearchText = r.SearchText,
            PlayerName = r.PlayerName, PlayerColor = r.PlayerColor
        };
        foreach (var e in r.EcoCodes) c.EcoCodes.Add(e);
        foreach (var v in r.Results) c.Results.Add(v);
        foreach (var t in r.TimeClasses) c.TimeClasses.Add(t);
        foreach (var t in r.RequiredTagIds) c.RequiredTagIds.Add(t);
        return c;
    }

    /// <summary>
    /// An id with no matching folder does nothing. A confirmed edit renames the folder, replaces
    /// its criteria, then reloads the current library mode to show the changes.
    /// </summary>
    private async Task EditSmartFolder(Guid id)
    {
        var folder = Services.LibraryService.Store.SmartFolders.All.FirstOrDefault(f => f.Id == id);
        if (folder is null) return;
        var dialog = await ShowSmartFolderEditor(Loc.T("Fenetre.ModifierCriteres"), folder.Name, VersEditeur(folder.Criteria));
        // A null result, meaning cancel, matches nothing and returns before any change is made to
        // the store.
        if (dialog is not (var name, var criteria)) return;
        Services.LibraryService.Store.SmartFolders.Rename(id, name);
        Services.LibraryService.Store.SmartFolders.UpdateCriteria(id, VersRecord(criteria));
        await SwitchLibraryMode(_libraryMode);
    }

    /// <summary>Traduit la vue courante de la bibliothèque en critères de dossier.</summary>
    private SmartFolderCriteriaRecord CurrentViewCriteria()
    {
        var criteria = new SmartFolderCriteriaRecord();
        // Without a library, the empty record places no constraint on any field.
        if (_library is null) return criteria;

        var filters = _library.Filters;
        // A full selection means "no restriction" and leaves the field empty; only a partial one
        // is stored. Two of four time classes are kept, all four are dropped. Results follow the
        // same rule with three values.
        if (filters.TimeClasses.Count < 4) criteria.TimeClasses = filters.TimeClasses.ToList();
        if (filters.Results.Count < 3) criteria.Results = filters.Results.ToList();
        if (filters.AnalysisId == "analyzed") criteria.AnalyzedOnly = true;
        // While browsing a tag, that tag becomes the only required tag.
        if (_place.Kind == BrowserPlaceKind.Tag) criteria.RequiredTagIds = [_place.Id];
        if (_selectedMonth is { } mois)
        {
            // The range runs from midnight on the first day of the month to one second before the
            // next month begins. AddMonths takes care of month lengths and of December rolling
            // into January.
            var debut = new DateTime(mois.Year, mois.Month, 1);
            criteria.DateFrom = debut;
            criteria.DateTo = debut.AddMonths(1).AddSeconds(-1);
        }
        // The search text is trimmed, so whitespace-only input adds no search criterion.
        var search = _librarySearch.Trim();
        if (search.Length > 0) criteria.SearchText = search;
        return criteria;
    }

    /// <summary>UN nom à partir des filtres de la vue.</summary>
    private string SuggestedViewName()
    {
        // Uses the same filter conditions as CurrentViewCriteria and joins the matching labels
        // with " · ", falling back to the localized default name. Labels follow the order of
        // AllTimeClasses and AllResults, not the order in which they were selected.
        if (_library is null) return Loc.T("Bibliotheque.MaVue");
        var filters = _library.Filters;
        var parties = new List<string>();
        if (filters.TimeClasses.Count < 4)
            parties.Add(string.Join("/", LibraryFilters.AllTimeClasses.Where(filters.TimeClasses.Contains)
                .Select(LibraryFilters.TimeClassLabel)));
        if (filters.Results.Count < 3)
            parties.Add(string.Join("/", LibraryFilters.AllResults.Where(filters.Results.Contains)
                .Select(LibraryFilters.ResultLabel)));
        // The tag is added only when it resolves to a non-empty name.
        if (_place.Kind == BrowserPlaceKind.Tag
            && Services.LibraryService.Tags.Get(_place.Id) is { Name.Length: > 0 } tag)
            parties.Add("#" + tag.Name);
        if (filters.AnalysisId == "analyzed") parties.Add(Loc.T("Bibliotheque.AnalyseAnalysees"));
        if (_selectedMonth is { } mois) parties.Add(mois.Label);
        return parties.Count > 0 ? string.Join(" · ", parties) : Loc.T("Bibliotheque.MaVue");
    }

    private async Task CreateSavedViewFromCurrent(string name)
    {
        // The new folder is built from the current view, announced with a toast, and opened right
        // away as a saved view.
        var folder = Services.LibraryService.Store.SmartFolders.Create(name, CurrentViewCriteria());
        ToastCenter.Success(Loc.T("Bibliotheque.VueCreee", folder.Name));
        await GoToPlace(BrowserPlace.SavedView(folder.Id));
    }

    /// <summary>Résume en une ligne les critères d'un dossier.</summary>
    private string CriteriaSummary(SmartFolderCriteriaRecord c)
    {
        // Parts are always added in a fixed order: openings, player and colour, opponent, time
        // classes, results, tags, period, analysed-only, then search text.
        var parts = new List<string>();
        if (c.EcoCodes.Count > 0)
            parts.Add(string.Join(", ", c.EcoCodes.OrderBy(x => x, StringComparer.Ordinal)));
        // Only "white" and "black" produce a colour label; any other value is treated as no
        // colour.
        var couleur = c.PlayerColor switch { "white" => Loc.T("Bibliotheque.Blancs"), "black" => Loc.T("Bibliotheque.Noirs"), _ => null };
        // A name is shown with its colour in parentheses; a colour without a name is shown on its
        // own.
        if (!string.IsNullOrEmpty(c.PlayerName)) parts.Add(couleur is null ? c.PlayerName! : $"{c.PlayerName} ({couleur})");
        else if (couleur is not null) parts.Add(couleur);
        if (!string.IsNullOrEmpty(c.OpponentContains)) parts.Add(Loc.T("Bibliotheque.ContreAdversaire", c.OpponentContains!));
        if (c.TimeClasses.Count > 0)
            parts.Add(string.Join("/", LibraryFilters.AllTimeClasses.Where(c.TimeClasses.Contains)
                .Select(LibraryFilters.TimeClassLabel)));
        if (c.Results.Count > 0)
        {
            var results = LibraryFilters.AllResults.Where(c.Results.Contains).Select(LibraryFilters.ResultLabel).ToList();
            // "ongoing" adds its localized label after the labels taken from AllResults.
            if (c.Results.Contains("ongoing")) results.Add(Loc.T("Bibliotheque.EnCours"));
            // If none of the stored values produce a label, no results part is added.
            if (results.Count > 0) parts.Add(string.Join("/", results));
        }
        if (c.RequiredTagIds.Count > 0)
        {
            // Tag ids that no longer resolve, or whose names are empty, are dropped; the remaining
            // names are sorted by current culture.
            var names = c.RequiredTagIds.Select(id => Services.LibraryService.Tags.Get(id)?.Name)
                .Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
            if (names.Count > 0) parts.Add("#" + string.Join(" #", names));
        }
        if (PeriodLabel(c.DateFrom, c.DateTo) is { } period) parts.Add(period);
        if (c.AnalyzedOnly) parts.Add(Loc.T("Bibliotheque.AnalyseesSeulement"));
        if (!string.IsNullOrEmpty(c.SearchText)) parts.Add("« " + c.SearchText + " »");
        // A record with no criteria is summarised by a localized label instead of an empty string.
        return parts.Count > 0 ? string.Join(" · ", parts) : Loc.T("Bibliotheque.AucunCritereToutes");
    }

    /// <summary>
    /// Both dates give a short-date range "a – b", and a single date gives a localized "since" or
    /// "until" text. With no dates the result is null, so CriteriaSummary adds no period part.
    /// </summary>
    private static string? PeriodLabel(DateTime? from, DateTime? to) => (from, to) switch
    {
        (DateTime a, DateTime b) => $"{a:d} – {b:d}",
        (DateTime a, null)       => Loc.T("Bibliotheque.DepuisLe", a.ToString("d")),
        (null, DateTime b)       => Loc.T("Bibliotheque.JusquAu", b.ToString("d")),
        _ => null
    };

    /// <summary>Le critère des INFORMATIONS : OUVERTURE · COULEUR.</summary>
    private static string InsightsPrefilterLabel(SmartFolderCriteriaRecord c)
    {
        // Uses only the opening codes and the player colour from the record; every other criterion
        // is ignored.
        var parts = new List<string>();
        if (c.EcoCodes.Count > 0)
            parts.Add(string.Join(", ", c.EcoCodes.OrderBy(x => x, StringComparer.Ordinal)));
        switch (c.PlayerColor)
        {
            case "white": parts.Add(Loc.T("Bibliotheque.Blancs")); break;
            case "black": parts.Add(Loc.T("Bibliotheque.Noirs")); break;
        }
        return parts.Count > 0 ? string.Join(" · ", parts) : Loc.T("Bibliotheque.ToutesLesOuvertures");
    }

    /// <summary>
    /// Returns the box text when OK is clicked, and null on Cancel or when the window is closed.
    /// IsDefault and IsCancel bind OK to Enter and Cancel to Escape.
    /// </summary>
    private async Task<string?> PromptText(string title, string watermark, string initial)
    {
        var box = new TextBox { Text = initial, Watermark = watermark, MinWidth = 260 };
        var ok = new Button { Content = "OK", Classes = { "primary" }, IsDefault = true };
        var cancel = new Button { Content = "Annuler", IsCancel = true };
        string? result = null;
        var dialog = new Window
        {
            Title = title,
            Width = 340,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.FindResource("BackgroundPrimary") as IBrush,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    box,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, ok }
                    }
                }
            }
        };
        ok.Click += (_, _) => { result = box.Text; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
        return result;
    }

    public void ShowInsights() => ShowInsightsDashboard();

    // ── Licence ───────────────────────────────────────────────────

    private void AttachLicense()
    {
        // The gate's activation request opens the settings window on the Licence tab.
        Gate.ActivateRequested = OpenLicenseSettings;
        // Each snapshot is posted to the UI thread, so ApplyLicense changes controls only there.
        LicenseManager.Shared.Changed += snapshot =>
            Dispatcher.UIThread.Post(() => ApplyLicense(snapshot));

        // The current snapshot is applied straight away, so the window reflects the licence state
        // before the background check finishes.
        ApplyLicense(LicenseManager.Shared.Snapshot);
        // Revalidation silencieuse, jamais sous l'UIThread.
        _ = Task.Run(async () =>
        {
            try
            {
                // Validation runs before the trial sync, and an exception from either one is
                // swallowed.
                await LicenseManager.Shared.ValidateAsync();
                await LicenseManager.Shared.SyncTrialWithServerAsync();
            }
            catch { }
        });
    }

    private void ApplyLicense(LicenseSnapshot snapshot)
    {
        if (Gate is null)
        {
            // Sans cette trace, un refus de conception silencieux pourrait rendre
            // le produit illimité sans que rien ne le signale.
            Console.Error.WriteLine("[licence] le mur n'existe pas dans la fenêtre");
            return;
        }

        // The gate is visible exactly when the snapshot is blocked, and its status is refreshed
        // only in that case.
        Gate.IsVisible = snapshot.IsBlocked;
        if (snapshot.IsBlocked) { Gate.Apply(snapshot.Status); }

        // Permanente tant qu'il reste des jours : on saura toujours que c'est gratuit.
        TrialBanner.IsVisible = snapshot.Status == LicenseStatus.Trial;
        if (TrialBanner.IsVisible)
        {
            // One day or fewer left shows the last-day message; otherwise the remaining day count
            // is shown.
            TrialBannerText.Text = snapshot.TrialDaysRemaining <= 1
                ? Loc.T("Fenetre.EssaiDernierJour")
                : $"Essai — il reste {snapshot.TrialDaysRemaining} jours";
        }
    }

    public void OpenLicenseSettingsFromGameWindow() => OpenLicenseSettings();

    private void OpenLicenseSettings()
    {
        // Le bouton de l'encart ouvre Réglages DIRECTEMENT sur l'onglet Licence.
        AppSettings.Current.ActiveTab = SettingsTab.License;
        ShowSettings();
    }

    private void OnUnlockDallenex(object? sender, RoutedEventArgs e) => OpenLicenseSettings();

    public void ShowSettings()
    {
        // A settings window that is still visible is brought to the front instead of opening a
        // second one.
        if (_settingsWindow is { IsVisible: true })
        {
            _settingsWindow.Activate();
            return;
        }

        var owner = this;

        var window = new Window
        {
            Title = "Réglages",
            Width = 920,
            Height = 690,
            MinWidth = 860,
            MinHeight = 480,
            Background = this.FindResource("BackgroundPrimary") as IBrush,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(0, 10, 0, 0),
                Child = new SettingsView(AppSettings.Current)
                {
                    AccountValidator = async (platform, username) =>
                    {
                        try
                        {
                            // Chesscom maps to "chesscom" and every other platform maps to
                            // "lichess". The result is whether the profile exists, or null if any
                            // exception occurs.
                            var profile = await new CoreClient().ValidateAccountAsync(
                                platform == OnlinePlatform.Chesscom ? "chesscom" : "lichess", username);
                            return profile.Exists;
                        }
                        catch
                        {
                            // Réseau ou sidecar indisponible : note grise, pas faux rouge.
                            return null;
                        }
                    }
                }
            },
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        owner._settingsWindow = window;
        // Show(this) opens a non-modal window owned by the main window, so this method returns
        // while settings stay open.
        _settingsWindow.Show(this);

        // Account tracing runs before and after the pass that validates each account.
        TraceAccounts("avant Réglages");

        // The pattern match reaches the SettingsView through the Border this method just created.
        if (_settingsWindow.Content is Border border && border.Child is SettingsView settingsView)
        {
            foreach (var account in AppSettings.Current.Accounts)
            {
                // Each configured account is passed to ValidateAccountVisible with false.
                settingsView.ValidateAccountVisible(account, false);
            }
        }

        TraceAccounts("après Réglages");
    }

    internal void RouteMenuFromGameWindow(MenuCommandEventArgs e) => RouteMenu(e);

    /// <summary>
    /// Ouvre un texte PGN : une partie seule s'ouvre directement, plusieurs passent par le sélecteur de parties.
    /// </summary>
    private void OpenPgnText(string pgn, string title, string? sourcePath)
    {
        // Only file-based texts are added to the recent list, followed by a menu refresh.
        if (sourcePath is not null)
        {
            RecentGames.AddFile(sourcePath);
            RefreshMenuChrome();
        }

        // With more than one segment the picker opens; otherwise the full original text is opened,
        // including when it splits into zero segments.
        var segments = PgnConteneur.Decouper(pgn);
        if (segments.Count > 1)
        {
            ShowGamePicker(segments, title, sourcePath);
            return;
        }

        OpenGame(pgn, title, sourcePath, false);
    }
}
