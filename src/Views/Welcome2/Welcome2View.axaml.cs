/*
 * Drives the home screen: the buttons only raise events for a host to handle, and the host pushes
 * live data back through the public Set methods. SetCounts fills the library and statistics cards,
 * SetRecents rebuilds the recent-files list, and SetBatchProgress and SetResume show or hide the
 * analysis banner and the resume card. The last two share a container whose visibility is
 * recomputed after each of them runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Welcome2;

/// <summary>
/// Welcome / home screen.
/// </summary>
public partial class Welcome2View : UserControl
{
    /// <summary>
    /// Each request event is raised with this view as sender and EventArgs.Empty; with no
    /// subscriber the null-conditional call does nothing.
    /// </summary>
    public event EventHandler? OpenPgnRequested;
    public event EventHandler? DemoRequested;
    public event EventHandler? BrowseGamesRequested;
    public event EventHandler? StudiesRequested;
    public event EventHandler? ExercisesRequested;
    public event EventHandler? ImportStudiesRequested;
    public event EventHandler? InstallPackRequested;
    public event EventHandler? ImportLichessStudyRequested;
    public event EventHandler? StatsRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? NewGameRequested;
    public event EventHandler? OpenFromUrlRequested;

    public Welcome2View()
    {
        InitializeComponent();
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        VersionLabel.Text = v is null ? "v0.0.0" : $"v{v.Major}.{v.Minor}.{v.Build}";
    }

    private void OnOpenPgn(object? sender, RoutedEventArgs e)
        => OpenPgnRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Internal so other code in the assembly can trigger the same event as the demo button.
    /// </summary>
    internal void RequestDemo() => DemoRequested?.Invoke(this, EventArgs.Empty);

    private void OnDemo(object? sender, RoutedEventArgs e) => RequestDemo();

    private void OnBrowseGames(object? sender, RoutedEventArgs e)
        => BrowseGamesRequested?.Invoke(this, EventArgs.Empty);

    private void OnNewGame(object? sender, RoutedEventArgs e)
        => NewGameRequested?.Invoke(this, EventArgs.Empty);

    private void OnOpenFromUrl(object? sender, RoutedEventArgs e)
        => OpenFromUrlRequested?.Invoke(this, EventArgs.Empty);

    private void OnStudies(object? sender, RoutedEventArgs e)
        => StudiesRequested?.Invoke(this, EventArgs.Empty);

    private void OnExercises(object? sender, RoutedEventArgs e)
        => ExercisesRequested?.Invoke(this, EventArgs.Empty);

    private void OnImportStudies(object? sender, RoutedEventArgs e)
        => ImportStudiesRequested?.Invoke(this, EventArgs.Empty);

    private void OnImportLichessStudy(object? sender, RoutedEventArgs e)
        => ImportLichessStudyRequested?.Invoke(this, EventArgs.Empty);

    private void OnInstallPack(object? sender, RoutedEventArgs e)
        => InstallPackRequested?.Invoke(this, EventArgs.Empty);

    // ---- état live ----

    /// <summary>
    /// Alimente les cartes à partir de données réelles.
    /// </summary>
    public void SetCounts(int libraryGames, int analyzed, double avgAccuracy)
    {
        // Example: analyzed 12 and libraryGames 5 give total 12. The subtitle prefers the analyzed
        // count, then the library total, and falls back to an onboarding prompt when both are
        // zero.
        int total = Math.Max(analyzed, libraryGames);
        OpenCardSubtitle.Text = analyzed > 0
            ? Loc.T("Accueil.NAnalysees", analyzed)
            : total > 0
                ? Loc.T("Accueil.NPartiesBibliotheque", total)
                : Loc.T("Accueil.ConnecteCompteImportePgn");
        StatsSubtitle.Text = total > 0
            ? Loc.T("Accueil.PrecisionOuverturesAdversairesActivite")
            : Loc.T("Accueil.ImportePartiesDemarrer");
        // The mini row is hidden until something is analyzed, but its values and the footer are
        // still written every call.
        StatsDivider.IsVisible = analyzed > 0;
        StatsMiniRow.IsVisible = analyzed > 0;
        MiniAnalyzedValue.Text = analyzed.ToString(Loc.Culture);
        // One decimal in Loc.Culture, so 87.46 becomes "87.5%", or "87,5%" under a French culture.
        MiniAccuracyValue.Text = avgAccuracy.ToString("0.0", Loc.Culture) + "%";
        FooterAnalyzed.Text = Loc.T("Accueil.NPartiesAnalysees", analyzed);
    }

    public event EventHandler<Dallenex.Windows.Services.RecentEntry>? RecentRequested;
    public event EventHandler? ClearRecentsRequested;

    private void OnClearRecents(object? sender, RoutedEventArgs e)
        => ClearRecentsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Affiche les fichiers PGN ouverts récemment.</summary>
    public void SetRecents(IReadOnlyList<Dallenex.Windows.Services.RecentEntry> entries)
    {
        // An empty list shows the placeholder and hides both the scroll area and the clear button.
        bool any = entries.Count > 0;
        RecentsEmpty.IsVisible = !any;
        RecentsScroll.IsVisible = any;
        ClearRecentsButton.IsVisible = any;
        // A new list replaces ItemsSource on each call. Each row's RelayCommand captures its own
        // entry, so clicking a row raises RecentRequested with that entry. Online entries get a
        // globe icon and a tooltip, and local ones get no tooltip.
        RecentsList.ItemsSource = new System.Collections.Generic.List<RecentRow>(
            System.Linq.Enumerable.Select(entries, e => new RecentRow(
                e.IsOnline ? "🌐" : "📄",
                e.Title,
                e.Subtitle,
                e.IsOnline ? Loc.T("Accueil.PartieEnLigneInfoBulle") : null,
                new RelayCommand(() => RecentRequested?.Invoke(this, e)))));
    }

    private void OnStats(object? sender, RoutedEventArgs e)
        => StatsRequested?.Invoke(this, EventArgs.Empty);

    private void OnSettings(object? sender, RoutedEventArgs e)
        => SettingsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Affiche la bannière d'analyse lancée depuis la page d'accueil.</summary>
    public void SetBatchProgress(bool running, double progress, int done, int total)
    {
        BatchBanner.IsVisible = running;
        // When not running, the texts keep their last values and only the banner is hidden.
        if (running)
        {
            // progress is a fraction: 0.456 gives 46 in the title. Only the bar value is clamped
            // to 0–1, not the title.
            BatchTitle.Text = Loc.T("Accueil.AnalyseEnCoursPourcent", (int)Math.Round(progress * 100));
            BatchCount.Text = Loc.T("Accueil.DSurTParties", done, total);
            BatchProgress.Value = Math.Clamp(progress, 0, 1);
        }
        RefreshConditionalVisibility();
    }

    public event EventHandler? ResumeRequested;

    /// <summary>Affiche (ou masque) la carte « Reprendre où vous en étiez ».</summary>
    public void SetResume(string? titre, string? sousTitre)
    {
        // A null or whitespace title hides the whole card, and a blank subtitle hides only the
        // subtitle line.
        bool has = !string.IsNullOrWhiteSpace(titre);
        ResumeCard.IsVisible = has;
        if (has)
        {
            ResumeTitle.Text = titre;
            ResumeSubtitle.Text = sousTitre ?? string.Empty;
            ResumeSubtitle.IsVisible = !string.IsNullOrWhiteSpace(sousTitre);
        }
        RefreshConditionalVisibility();
    }

    /// <summary>
    /// Le panneau conteneur ne prend place que si au moins un de ses enfants est visible.
    /// </summary>
    private void RefreshConditionalVisibility()
    {
        // Must run after either child's visibility changes, which is why both setters call it
        // last.
        ConditionalBlocks.IsVisible = BatchBanner.IsVisible || ResumeCard.IsVisible;
    }

    private void OnResume(object? sender, RoutedEventArgs e)
        => ResumeRequested?.Invoke(this, EventArgs.Empty);
}
