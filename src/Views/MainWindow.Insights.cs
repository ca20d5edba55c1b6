/*
 * Handles several main-window interactions: dropping .pgn files to open them, picking one game
 * from a multi-game PGN, the onboarding overlay, the service-state banner, and timed toast
 * notifications. It also hosts the insights dashboard. The view's events save each choice to
 * AppSettings.Current and request a recompute. Each recompute cancels the previous one through the
 * shared _insightsRecompute token source, and a report is published only if the same view is still
 * current. Overlays are Border children of the Veil panel, and each overlay's Border is captured
 * by the handlers that close it. Repertoire statistics open in a non-modal window that is filled
 * in asynchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Insights;
using Dallenex.Windows.Views.Onboarding;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Studies;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;



namespace Dallenex.Windows.Views;
partial class MainWindow
{
    /// <summary>
    /// Collects local paths ending in .pgn, compared case-insensitively, from a drag payload; items
    /// without a local path are skipped. Returns an empty list when the payload has no files, so
    /// callers only need to test Count.
    /// </summary>
    private static IReadOnlyList<string> PgnFilesFrom(DragEventArgs e)
    {
        var items = e.DataTransfer?.TryGetFiles();
        if (items is null) return Array.Empty<string>();
        var paths = new List<string>();
        foreach (var item in items)
        {
            var path = item.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path) && path.EndsWith(".pgn", StringComparison.OrdinalIgnoreCase))
                paths.Add(path);
        }
        return paths;
    }

    private void OnFilesDragOver(object? sender, DragEventArgs e)
    {
        // The Copy effect is offered only when at least one .pgn path is present; otherwise the
        // drop is refused. Marking the event handled stops it here.
        e.DragEffects = PgnFilesFrom(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// This is an async void event handler, so each file's failure is caught inside the loop; one
    /// unreadable file does not stop the files after it.
    /// </summary>
    private async void OnFilesDrop(object? sender, DragEventArgs e)
    {
        var paths = PgnFilesFrom(e);
        // When nothing qualifies, an error toast appears only if files were actually dropped; a
        // drag with no files returns silently.
        if (paths.Count == 0)
        {
            var items = e.DataTransfer?.TryGetFiles();
            if (items is not null && items.Any())
                ToastCenter.Error(Loc.T("Fenetre.FormatNonSupportePgn"));
            return;
        }
        e.Handled = true;
        foreach (var chemin in paths)
        {
            // Files are read one after another. Each opens with its name without extension as the
            // title and its full path as the source. A failure toast starts with that file's name.
            try
            {
                var text = await PgnText.ReadAsync(chemin, default);
                OpenPgnText(text, Path.GetFileNameWithoutExtension(chemin), chemin);
            }
            catch (Exception ex) { ToastCenter.Error(Path.GetFileName(chemin) + " — " + ex.Message); }
        }
    }

    private static string BalisePgn(string game, string name)
    {
        // Returns the quoted value of the first PGN tag header with this name. The name is used as
        // regex text, so callers pass plain tag names. Example: with [Result "1-0"] in the game
        // and name "Result", this returns "1-0"; if the tag is absent it returns "?".
        var match = Regex.Match(game, "\\[" + name + "\\s+\"([^\"]*)\"\\]");
        return match.Success ? match.Groups[1].Value : "?";
    }

    private void ShowGamePicker(IReadOnlyList<SegmentPgn> segments, string fileName, string sourcePath)
    {
        var items = new List<GamePickerItem>();
        // Rows are numbered from 1. A missing Date becomes "????.??.??", while other missing tags
        // keep "?".
        for (int i = 0; i < segments.Count; i++)
        {
            var date = BalisePgn(segments[i].Texte, "Date");
            items.Add(new GamePickerItem
            {
                Number = i + 1,
                White = BalisePgn(segments[i].Texte, "White"),
                Black = BalisePgn(segments[i].Texte, "Black"),
                Date = date != "?" ? date : "????.??.??",
                Result = BalisePgn(segments[i].Texte, "Result"),
            });
        }
        var sheet = new GamePickerSheet();
        sheet.SetGames(items);
        // A 45%-opaque black veil sits behind the centered sheet. The same veil object is captured
        // by both handlers, so either outcome can reach it.
        var veil = new Border
        {
            Background = new SolidColorBrush(Colors.Black, 0.45),
            Child = new Border
            {
                Child = sheet,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Veil.Children.Add(veil);
        // On confirm, the veil and the chosen zero-based index go to OpenSegment; on cancel, the
        // veil is removed here directly.
        sheet.Confirmed += index => OpenSegment(veil, segments, sourcePath, fileName, index);
        sheet.Cancelled += () => Veil.Children.Remove(veil);
    }

    private void ShowOnboarding()
    {
        var view = new OnboardingView();
        // The background comes from the BackgroundPrimary resource, falling back to opaque black
        // when that resource is missing or is not a brush, so the onboarding covers the whole
        // window.
        var veil = new Border
        {
            Background = this.FindResource("BackgroundPrimary") as IBrush ?? new SolidColorBrush(Colors.Black, 1),
            Child = new Border
            {
                Child = view,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Veil.Children.Add(veil);
        view.Completed += (_, _) => CloseOnboarding(veil);
        // Both account-related requests select the Accounts tab before leaving onboarding, so
        // settings open on that tab.
        view.AddAccountsRequested += (_, _) =>
        {
            AppSettings.Current.ActiveTab = SettingsTab.Accounts;
            CloseOnboardingThenShowSettings(veil);
        };
        view.ConnectLichessRequested += (_, _) =>
        {
            AppSettings.Current.ActiveTab = SettingsTab.Accounts;
            CloseOnboardingThenShowSettings(veil);
        };
        view.BrowseGamesRequested += (_, _) => CloseOnboardingThenShowLibrary(veil);
    }

    private void OnServiceChange()
    {
        // The work is posted to the UI thread so banner controls are touched only there. When the
        // banner ends up visible, its text is repeated as a warning toast.
        Dispatcher.UIThread.Post(() =>
        {
            AppliquerEtatDuService();
            if (ServiceBanner.IsVisible)
                ToastCenter.Warning(ServiceBannerText.Text ?? "");
        });
    }

    internal void AppliquerEtatDuService()
    {
        // A divergence takes precedence over the in-memory cache message. When neither holds, the
        // null message hides the banner and leaves its old text in place.
        string? message = VeilleDuService.Divergence is not null ? Loc.T("Fenetre.ServiceDivergent")
            : VeilleDuService.CacheEnMemoire ? Loc.T("Fenetre.CacheEnMemoire")
            : null;
        ServiceBanner.IsVisible = message is not null;
        if (message is not null) ServiceBannerText.Text = message;
    }

    private void OnToast(ToastLevel level, string message)
    {
        // Toasts are dropped, not queued, if the window is inactive when the posted action runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsActive) ShowToast(level, message);
        });
    }

    /// <summary>
    /// Each call awaits its own display time and then removes only its own Border, so several
    /// toasts can be stacked at once.
    /// </summary>
    private async void ShowToast(ToastLevel level, string message)
    {
        // Any level other than Success, Warning and Error uses the Accent brush.
        var accent = level switch
        {
            ToastLevel.Success => this.FindResource("Success") as IBrush,
            ToastLevel.Warning => this.FindResource("Warning") as IBrush,
            ToastLevel.Error => this.FindResource("Error") as IBrush,
            _ => this.FindResource("Accent") as IBrush,
        };
        var toast = new Border
        {
            Background = this.FindResource("BackgroundElevated") as IBrush,
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 9),
            MaxWidth = 360,
            Child = new TextBlock
            {
                Text = message,
                Foreground = this.FindResource("TextPrimary") as IBrush,
                FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
                TextWrapping = TextWrapping.Wrap,
            },
        };
        // ToastAnnonce also receives the text and keeps the latest message after the toast is
        // removed.
        ToastAnnonce.Text = message;
        Toasts.Children.Add(toast);
        // Errors stay for 6000 ms and other levels for 3200 ms.
        await System.Threading.Tasks.Task.Delay(level == ToastLevel.Error ? 6000 : 3200);
        Toasts.Children.Remove(toast);
    }

    // ---- DASHBOARD ----
    public void ShowInsightsDashboard()
    {
        // _insights records the current dashboard. Recompute compares references against it to
        // discard results meant for a dashboard that has been replaced.
        var insights = new InsightsView();
        _insights = insights;
        // Returning to the hub cancels any pending recompute and clears _insights, so a late
        // result is dropped.
        insights.ReturnToHubRequested += (_, _) =>
        {
            _insightsRecompute?.Cancel();
            _insights = null;
            ShowWelcome();
        };
        // Scope is stored as a string: "all" maps to All, and any other value, including unset,
        // maps to Me.
        insights.Scope = AppSettings.Current.InsightsScope == "all" ? DashboardScope.All : DashboardScope.Me;
        insights.AccountFilter = AppSettings.Current.InsightsAccountFilter;
        insights.TimelineGranularityChoice = AppSettings.Current.InsightsGranularity;
        // Each filter change updates the view, saves the setting, and schedules a recompute after
        // 300 ms. Rapid changes cancel the earlier schedules, so only the last one runs.
        insights.ScopeChangeRequested += (_, scope) =>
        {
            insights.Scope = scope;
            AppSettings.Current.InsightsScope = scope == DashboardScope.All ? "all" : "me";
            ScheduleInsightsRecompute(300);
        };
        insights.AccountFilterChangeRequested += (_, account) =>
        {
            insights.AccountFilter = account;
            AppSettings.Current.InsightsAccountFilter = account;
            ScheduleInsightsRecompute(300);
        };
        insights.TimelineGranularityChangeRequested += (_, choice) =>
        {
            insights.TimelineGranularityChoice = choice;
            AppSettings.Current.InsightsGranularity = choice;
            ScheduleInsightsRecompute(300);
        };
        insights.OpenAccountSettingsRequested += (_, _) =>
        {
            AppSettings.Current.ActiveTab = SettingsTab.Accounts;
            ShowSettings();
        };
        insights.OpenGamesRequested += (_, request) => OpenGamesFromInsights(request);
        insights.SetUsernames(MyUsernameList());
        // SetReport(null) shows the empty state until the first report arrives; the zero debounce
        // starts that computation at once.
        insights.SetReport(null);
        Host.Content = insights;
        ScheduleInsightsRecompute(0);
    }

    /// <summary>
    /// Takes accounts flagged IsMine that have a non-blank name, trims the names, drops
    /// case-insensitive duplicates by keeping the first, and sorts by culture. Example: " Alice",
    /// "alice", "Bob" gives "Alice", "Bob".
    /// </summary>
    private static List<string> MyUsernameList() =>
        AppSettings.Current.Accounts.Where(a => a.IsMine && !string.IsNullOrWhiteSpace(a.Username))
            .Select(a => a.Username.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(u => u, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// The list narrows to a single name only in Me scope, when the filter exactly matches one of
    /// the user's own names (List.Contains is case-sensitive). Example: mine = Alice, Bob; filter
    /// "Bob" gives Bob; filter "bob" gives both. All scope always gets every own name.
    /// </summary>
    private static List<string> EffectiveUsernames(DashboardScope scope, string? filter)
    {
        var mine = MyUsernameList();
        if (scope == DashboardScope.Me && !string.IsNullOrEmpty(filter) && mine.Contains(filter))
            return new List<string> { filter! };
        return mine;
    }

    /// <summary>
    /// Cancelling the previous source makes its pending delay or core call end with a cancellation.
    /// The new task is discarded because RecomputeInsightsAsync catches its own exceptions.
    /// </summary>
    private void ScheduleInsightsRecompute(int debounceMs = 300)
    {
        _insightsRecompute?.Cancel();
        var cts = new CancellationTokenSource();
        _insightsRecompute = cts;
        _ = RecomputeInsightsAsync(cts.Token, debounceMs);
    }

    private async System.Threading.Tasks.Task RecomputeInsightsAsync(CancellationToken cancel, int debounceMs)
    {
        // The view is captured once; when no dashboard is shown, nothing is computed.
        if (_insights is not { } view) return;
        try
        {
            // A newer schedule cancels this delay, which throws OperationCanceledException and is
            // swallowed below. Scope, filter and granularity are read after the delay, so the
            // latest choices are used.
            if (debounceMs > 0) await System.Threading.Tasks.Task.Delay(debounceMs, cancel).ConfigureAwait(true);
            var scope = view.Scope;
            var usernames = EffectiveUsernames(scope, view.AccountFilter);
            var choice = view.TimelineGranularityChoice;

            // Indicateur de recalcul : n'apparaît que si le calcul dure > 300 ms.
            using var spinner = new CancellationTokenSource();
            // The continuation runs on the default scheduler and posts to the UI only if 300 ms
            // pass first. It checks cancellation again inside the post, because cancellation can
            // happen between the check and the posted action running.
            _ = System.Threading.Tasks.Task.Delay(300, spinner.Token).ContinueWith(t =>
            {
                if (t.IsCanceled || cancel.IsCancellationRequested) return;
                Dispatcher.UIThread.Post(() => { if (!cancel.IsCancellationRequested && ReferenceEquals(_insights, view)) view.IsRecomputing = true; });
            }, System.Threading.Tasks.TaskScheduler.Default);

            InsightsReport report;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the view can be updated
                // directly afterwards.
                report = await new CoreClient().InsightsAsync(usernames, scope, choice, cancel).ConfigureAwait(true);
            }
            finally
            {
                // Cancelling the spinner delay in finally means a fast call, or a failed one,
                // never shows the indicator.
                spinner.Cancel();
            }
            if (cancel.IsCancellationRequested || !ReferenceEquals(_insights, view)) return;   // abandonné (retour au hub/navigation)
            view.IsRecomputing = false;
            // Usernames are refreshed here too, so the account list reflects the settings at the
            // time the report arrives.
            view.SetUsernames(MyUsernameList());
            view.SetReport(report);
            TraceInsights(report, scope, usernames);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from cancelled runs, or runs whose dashboard has been replaced, are ignored
            // in the same way as cancellations.
            if (cancel.IsCancellationRequested || !ReferenceEquals(_insights, view)) return;
            view.IsRecomputing = false;                                                         // erreur ciblée, pas de spinner figé
            view.SetReport(new InsightsReport());                                                // requête coupée : aucune vue partielle
            Journal.Incident("statistiques", ex);
            ToastCenter.Error(Loc.T("Fenetre.StatistiquesIndisponibles") + ex.Message);
        }
    }

    /// Diagnostic terminal (DALLENEX_INSIGHTS_TRACE=1), sur stderr pour figurer dans le journal de validation.
    private static void TraceInsights(InsightsReport r, DashboardScope scope, IReadOnlyList<string> usernames)
    {
        // Flat keeps only nonzero counts, ordered by enum value, as Key=Value pairs joined by
        // commas; a class with a count of zero is left out.
        static string Flat(Dictionary<MoveClass, int> d) => string.Join(",",
            d.Where(k => k.Value > 0).OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value}"));
        // Output happens only when Banc.Variable returns exactly "1"; any other value, or none,
        // returns immediately.
        if (Banc.Variable("DALLENEX_INSIGHTS_TRACE") != "1") return;
        var color = r.UserColorStats;
        var s = new System.Text.StringBuilder();
        s.AppendLine($"[INSIGHTS] portée={scope} pseudos={string.Join(",", usernames)}");
        s.AppendLine($"[INSIGHTS] totalGames={r.TotalGames} analyzedGames={r.AnalyzedGames} " +
                     $"countsBothColors={r.CountsBothColors}");
        s.AppendLine($"[INSIGHTS] précision B={color.WhiteAccuracy:F2}% ({color.WhiteAccuracyGames} p.) " +
                     $"N={color.BlackAccuracy:F2}% ({color.BlackAccuracyGames} p.) globale={color.GlobalAccuracy:F2}%");
        s.AppendLine($"[INSIGHTS] W/D/L B={color.WhiteWins}/{color.WhiteDraws}/{color.WhiteLosses} " +
                     $"N={color.BlackWins}/{color.BlackDraws}/{color.BlackLosses} tauxVictoire={color.GlobalWinRate:F0}%");
        foreach (var f in r.FamilyStats)
            s.AppendLine($"[INSIGHTS] famille {f.FamilyName} ({f.UserColor}) {f.Games} p. " +
                         $"précision={f.AvgAccuracy:F1}% coûtOuverture={f.AvgOpeningEPLoss:F2}");
        s.AppendLine($"[INSIGHTS] classifications B={Flat(r.Classifications.White)}");
        s.AppendLine($"[INSIGHTS] classifications N={Flat(r.Classifications.Black)}");
        s.AppendLine($"[INSIGHTS] cadences={string.Join(" ", r.AccuracyByTimeClass.Select(k => $"{k.Key}:{k.Value.TotalGames}"))}");
        s.AppendLine($"[INSIGHTS] elo={string.Join(" ", r.EloRanges.Select(e => $"{e.Label}:{e.Stats.TotalGames}"))}");
        s.AppendLine($"[INSIGHTS] courbe({r.TimelineGranularity})={string.Join(" ", r.Timeline.Select(t => $"{t.Label}:{t.Games}"))}");
        // Daily activity is sorted by date and printed as yyyy-MM-dd:count.
        s.AppendLine($"[INSIGHTS] activité={string.Join(" ", r.DailyActivity.OrderBy(a => a.Key).Select(a => $"{a.Key:yyyy-MM-dd}:{a.Value}"))}");
        // The whole trace is built first and written in one call, then flushed, so its lines stay
        // together.
        Console.Error.Write(s.ToString()); Console.Error.Flush();
    }

    /// <summary>
    /// The window opens at once with an empty skeleton; the stats arrive later from
    /// LoadRepertoireStatsAsync.
    /// </summary>
    private void ShowRepertoireStats(Dallenex.Windows.Views.Studies.StudyRow entry)
    {
        // Volet non modal, statistiques chargées en arrière-plan.
        var view = new RepertoireStatsView();
        view.SetStudyTitle(entry.Title);
        view.SetStats(null);                                                                     // squelette immédiat
        var window = new Avalonia.Controls.Window
        {
            Title = "Statistiques · " + entry.Title, Width = 640, Height = 660, CanResize = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Background = this.FindResource("BackgroundPrimary") as Avalonia.Media.IBrush, Content = view,
        };
        view.CloseRequested += (_, _) => window.Close();
        view.DrillRequested += (_, _) => { window.Close(); ShowStudies(false, false); };        // ferme d'abord le volet puis la page
        window.Show(this);                                                                       // non modal : rien d'autre ne se bloque
        // The load is not awaited, so showing the window never waits on the core call.
        _ = LoadRepertoireStatsAsync(view, entry);
    }

    /// <summary>
    /// Failures appear in the view's progress message instead of a toast, which keeps the error
    /// inside the stats window.
    /// </summary>
    private async System.Threading.Tasks.Task LoadRepertoireStatsAsync(RepertoireStatsView view, Dallenex.Windows.Views.Studies.StudyRow entry)
    {
        try
        {
            var stats = await new CoreClient().RepertoireStatsAsync(entry.FilePath, entry.Id, default).ConfigureAwait(true);
            view.SetStats(stats);
        }
        catch (Exception ex) { view.SetProgressMessage(Loc.T("Fenetre.StatistiquesIndisponibles") + ex.Message); }
    }
}
