/*
 * Drives the library toolbar chrome that depends on selection, filters, accounts and saved views.
 * The month, filter and account flyouts are rebuilt from scratch after each change, so their check
 * marks reflect the fields at build time. Each click handler updates state, rebuilds the menu,
 * then raises an event (MonthSelected, FiltersChanged, AccountActiveChanged) for the host.
 * RefreshSelectionChrome calls RefreshPreviewChrome, which shows the preview only for a single
 * selection and only when the setting allows it. The save-view button and its lazily built name
 * flyout depend on the month, filters, search text and the place flags set through
 * SetSaveViewPlace.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.Library;

public partial class LibraryView
{
    /// <summary>Le panneau « Aperçu ».</summary>
    public GamePreviewPane PreviewPane => Preview;
    /// <summary>
    /// This is the actual visibility, which can be false while the user's preference is to show the
    /// preview (no game or several games selected).
    /// </summary>
    public bool PreviewShowing => Preview.IsVisible;

    /// <summary>L'utilisateur a alterné l'aperçu.</summary>
    public event Action<bool>? PreviewVisibilityChanged;

    private void OnPreviewToggle(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The preference lives in AppSettings.Current, not in a field of this view.
        AppSettings.Current.LibraryPreviewHidden = !AppSettings.Current.LibraryPreviewHidden;
        RefreshPreviewChrome();
        // The event carries the preference, not Preview.IsVisible: with two games selected it can
        // report true while the panel stays hidden.
        PreviewVisibilityChanged?.Invoke(!AppSettings.Current.LibraryPreviewHidden);
    }

    /// <summary>Ajuste la largeur de l'aperçu à la place laissée par les colonnes.</summary>
    private void AdapterLargeurApercu()
    {
        // Worked examples: at a width of 1500, usable is 348 and clamps to 300. At 1440 it is 288
        // and is used as is. At 1300 it is 148 and clamps up to 250, so the pane never goes below
        // 250 however narrow the view.
        var usable = Bounds.Width - 220 - 930 - 2;
        Preview.Width = Math.Clamp(usable, 250, 300);
    }

    /// <summary>
    /// L'aperçu suit la sélection : partie seule → aperçu affiché ;
    /// rien ou plusieurs → masqué.
    /// </summary>
    private void RefreshPreviewChrome()
    {
        var wantsPreview = !AppSettings.Current.LibraryPreviewHidden;
        // Both conditions are needed. Hiding via the toggle wins even with one game selected, and
        // with zero or several games the pane stays hidden even when wanted.
        var showable = wantsPreview && _selectedCount == 1;
        // The width is recomputed on every refresh, so a selection change also picks up the
        // current Bounds.
        AdapterLargeurApercu();
        // Bascule le panneau ET sa séparatrice (sans quoi un trait gris traverse
        // la fenêtre même panneau masqué).
        Preview.IsVisible = showable;
        PreviewDivider.IsVisible = showable;
        // Le bouton reste à l'écran quand l'aperçu est masqué, pour pouvoir le
        // rallumer ; son libellé dit l'action à venir.
        ToolTip.SetTip(
            PreviewToggle,
            wantsPreview
                ? Loc.T("Bibliotheque.MasquerApercu")
                : Loc.T("Bibliotheque.AfficherApercu"));
    }

    // ----- barre d'actions de sélection --------------------------------

    private void RefreshSelectionChrome()
    {
        // Running the preview refresh here means a selection change also shows or hides the pane.
        RefreshPreviewChrome();
        // Example: with 3 games selected, the label becomes AnalyserN with 3, the button is
        // enabled, the batch bar shows the count and Open is disabled. With 1 game, the label is
        // the plain text and Open is enabled.
        AnalyzeLabel.Text = _selectedCount > 1
            ? Loc.T("Bibliotheque.AnalyserN", _selectedCount)
            : "Analyser";
        AnalyzeButton.IsEnabled = _selectedCount > 0;
        ToolTip.SetTip(
            AnalyzeButton,
            _selectedCount == 0
                ? Loc.T("Bibliotheque.SelectionnePlusieursPartiesAnalyser")
                : Loc.T("Bibliotheque.LancerAnalyseCompleteSelection"));

        BatchBar.IsVisible = _selectedCount > 0;
        BatchCount.Text = $"{_selectedCount} sélectionnées";
        OpenButton.IsEnabled = _selectedCount == 1;
    }

    // ----- filtres flyout -----------------------------------------------

    private void BuildMonthMenu()
    {
        // The menu is rebuilt entirely, so calling this after _selectedMonth or _months changes is
        // what refreshes the check marks and the label.
        MonthFlyout.Items.Clear();

        var allItem = new MenuItem
        {
            Header = Loc.T("Bibliotheque.TousMois"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _selectedMonth is null,
        };
        // Choosing the all-months item passes null, which clears the month filter.
        allItem.Click += (_, _) => ChooseMonth(null);
        MonthFlyout.Items.Add(allItem);
        MonthFlyout.Items.Add(new Separator());

        foreach (var month in _months)
        {
            var captured = month;
            var item = new MenuItem
            {
                Header = month.Label,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _selectedMonth == captured,
            };
            item.Click += (_, _) => ChooseMonth(captured);
            MonthFlyout.Items.Add(item);
        }

        // The label uses the selected month's own Label, or else a fixed all-months text.
        MonthLabel.Text = _selectedMonth is { } m
            ? Loc.T("Bibliotheque.MoisLabel", m.Label)
            : "Tous les mois";
    }

    /// <summary>
    /// Order: store the month, rebuild the menu so its checks match, refresh the save-view button
    /// (whose criteria include the month), then notify the host.
    /// </summary>
    private void ChooseMonth(YearMonth? month)
    {
        _selectedMonth = month;
        BuildMonthMenu();
        RefreshSaveViewButton();
        MonthSelected?.Invoke(month);
    }

    private void BuildFiltersMenu()
    {
        FiltersFlyout.Items.Clear();

        // Disabled items act as section headings inside the flyout.
        FiltersFlyout.Items.Add(new MenuItem { Header = "Cadences", IsEnabled = false });
        foreach (var tc in LibraryFilters.AllTimeClasses)
        {
            var captured = tc;
            var item = new MenuItem
            {
                Header = LibraryFilters.TimeClassLabel(tc),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = Filters.TimeClasses.Contains(tc),
            };
            item.Click += (_, _) =>
            {
                // Remove returns false when the value was absent, so one click toggles it: a
                // checked entry is removed and an unchecked one is added.
                if (!Filters.TimeClasses.Remove(captured))
                {
                    Filters.TimeClasses.Add(captured);
                }

                PublishFilters();
            };
            FiltersFlyout.Items.Add(item);
        }

        FiltersFlyout.Items.Add(new Separator());
        FiltersFlyout.Items.Add(new MenuItem { Header = Loc.T("Bibliotheque.Resultats"), IsEnabled = false });
        foreach (var r in LibraryFilters.AllResults)
        {
            var captured = r;
            var item = new MenuItem
            {
                Header = LibraryFilters.ResultLabel(r),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = Filters.Results.Contains(r),
            };
            item.Click += (_, _) =>
            {
                if (!Filters.Results.Remove(captured))
                {
                    Filters.Results.Add(captured);
                }

                PublishFilters();
            };
            FiltersFlyout.Items.Add(item);
        }

        FiltersFlyout.Items.Add(new Separator());
        FiltersFlyout.Items.Add(new MenuItem { Header = Loc.T("Bibliotheque.AnalyseSection"), IsEnabled = false });
        // The analysis section is a radio group built from these three ids; a click stores the
        // clicked id in Filters.AnalysisId.
        foreach (var id in new[] { "all", "analyzed", "notAnalyzed" })
        {
            var captured = id;
            var item = new MenuItem
            {
                Header = LibraryFilters.AnalysisLabel(id),
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "libraryAnalysis",
                IsChecked = Filters.AnalysisId == id,
            };
            item.Click += (_, _) =>
            {
                Filters.AnalysisId = captured;
                PublishFilters();
            };
            FiltersFlyout.Items.Add(item);
        }

        FiltersFlyout.Items.Add(new Separator());

        var nonImportedItem = new MenuItem
        {
            Header = Loc.T("Bibliotheque.NonImporteesSeulement"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = Filters.OnlyNonImported,
        };
        nonImportedItem.Click += (_, _) =>
        {
            Filters.OnlyNonImported = !Filters.OnlyNonImported;
            PublishFilters();
        };
        FiltersFlyout.Items.Add(nonImportedItem);

        var queuedItem = new MenuItem
        {
            Header = Loc.T("Bibliotheque.AnalyseFile"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = Filters.OnlyInAnalysisQueue,
        };
        queuedItem.Click += (_, _) =>
        {
            Filters.OnlyInAnalysisQueue = !Filters.OnlyInAnalysisQueue;
            PublishFilters();
        };
        FiltersFlyout.Items.Add(queuedItem);

        // ActiveCount comes from Filters; zero keeps the plain label, and any other value shows
        // the count through FiltresN.
        var activeCount = Filters.ActiveCount;
        FiltersLabel.Text = activeCount == 0
            ? "Filtres"
            : Loc.T("Bibliotheque.FiltresN", activeCount);
    }

    /// <summary>
    /// Every filter click handler above lands here. It rebuilds the menu to refresh the checks and
    /// the active count, updates save-view eligibility, then raises FiltersChanged with the same
    /// Filters object the menu edits.
    /// </summary>
    private void PublishFilters()
    {
        BuildFiltersMenu();
        RefreshSaveViewButton();
        FiltersChanged?.Invoke(Filters);
    }

    // ----- sauvegarder la vue -------------------------------------------

    // Vue sauvegardable : un lieu qui l'accepte, avec au moins un critère
    // actif (un tag en est un).
    public void SetSaveViewPlace(bool saveable, bool isTag)
    {
        _placeSaveableAsView = saveable;
        _placeIsTag = isTag;
        RefreshSaveViewButton();
    }

    private void RefreshSaveViewButton()
    {
        // A criterion exists when a month is picked, when fewer than 4 time classes or fewer than
        // 3 results are kept, when analysis is "analyzed", when the place is a tag, or when the
        // trimmed search text is non-empty. Of the analysis choices only "analyzed" counts, and
        // the non-imported and queue checkboxes are not tested here. Example: full sets, "all"
        // analysis, no month, empty search and no tag give no criteria, so the button is disabled
        // even in a saveable place.
        var hasCriteria = _selectedMonth is not null
            || Filters.TimeClasses.Count < 4
            || Filters.Results.Count < 3
            || Filters.AnalysisId == "analyzed"
            || _placeIsTag
            || (SearchBox.Text ?? string.Empty).Trim().Length > 0;
        SaveViewButton.IsEnabled = _placeSaveableAsView && hasCriteria;
        // The tooltip names the first failing condition: first an unsaveable place, then missing
        // criteria.
        ToolTip.SetTip(
            SaveViewButton,
            !_placeSaveableAsView
                ? Loc.T("Bibliotheque.VueDepuisToutesOuTag")
                : hasCriteria
                    ? Loc.T("Bibliotheque.SauvegardeFiltresActifsDossier")
                    : Loc.T("Bibliotheque.ActiveMoinsFiltreSauvegarder"));
    }

    /// <summary>Suggestion de nom (« Bullet — ce mois-ci ») injectée par la fenêtre.</summary>
    public Func<string>? SaveViewNameSuggester { get; set; }

    private void OnSaveView(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The flyout, name box and commit button are built once, on first use, and then reused.
        // Later calls only reset the text and reopen the flyout.
        if (_saveViewFlyout is null)
        {
            _saveViewNameBox = new TextBox
            {
                Width = 240,
                Watermark = Loc.T("Bibliotheque.MaVue"),
            };
            _saveViewNameBox.KeyDown += (_, args) =>
            {
                // Enter goes through CommitSaveView, which rechecks the name, since a disabled
                // commit button does not stop the key.
                if (args.Key == Avalonia.Input.Key.Enter)
                {
                    CommitSaveView();
                    args.Handled = true;
                }
                else if (args.Key == Avalonia.Input.Key.Escape)
                {
                    _saveViewFlyout?.Hide();
                    args.Handled = true;
                }
            };
            // Keeps the commit button's enabled state in step with the typed name.
            _saveViewNameBox.TextChanged += (_, _) => RefreshSaveViewCommit();

            var cancelButton = new Button
            {
                Content = Loc.T("Bibliotheque.Annuler"),
                FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
            };
            cancelButton.Click += (_, _) => _saveViewFlyout?.Hide();
            _saveViewCommitButton = new Button
            {
                Content = Loc.T("Bibliotheque.Enregistrer"),
                FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
                Classes = { "accentProminent" },
            };
            _saveViewCommitButton.Click += (_, _) => CommitSaveView();

            _saveViewFlyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(14),
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = Loc.T("Bibliotheque.NomDeLaVue"),
                            FontSize = EchelleDeTexte.Taille("FontSizeCaption", 11),
                            FontWeight = Avalonia.Media.FontWeight.SemiBold,
                        },
                        _saveViewNameBox,
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Spacing = 8,
                            Children = { cancelButton, _saveViewCommitButton },
                        },
                    },
                },
            };
        }

        // The non-null assertion holds because the box is created together with _saveViewFlyout
        // above. Each opening replaces the text with the host's suggestion or the default name,
        // discarding whatever was typed before.
        _saveViewNameBox!.Text = SaveViewNameSuggester?.Invoke() ?? Loc.T("Bibliotheque.MaVue");
        RefreshSaveViewCommit();
        _saveViewFlyout.ShowAt(SaveViewButton);
        // Focus followed by SelectAll lets typing replace the suggested name at once.
        _saveViewNameBox.Focus();
        _saveViewNameBox.SelectAll();
    }

    private void RefreshSaveViewCommit()
    {
        if (_saveViewCommitButton is not null)
        {
            // Whitespace-only names count as empty, so the button stays disabled for them.
            _saveViewCommitButton.IsEnabled = (_saveViewNameBox?.Text ?? string.Empty).Trim().Length > 0;
        }
    }

    private void CommitSaveView()
    {
        var name = (_saveViewNameBox?.Text ?? string.Empty).Trim();
        // An empty or whitespace-only name is ignored, and the flyout stays open.
        if (name.Length == 0)
        {
            return;
        }

        // The flyout closes before the host receives the trimmed name.
        _saveViewFlyout?.Hide();
        SaveViewCommitted?.Invoke(name);
    }

    /// <summary>Vue active : bandeau avec son nom et ses critères.</summary>
    public void SetSavedViewBanner(string? name, string? criteriaSummary)
    {
        // A null name hides the banner; the text fields are cleared rather than left showing the
        // previous view.
        SavedViewBanner.IsVisible = name is not null;
        SavedViewName.Text = name ?? string.Empty;
        SavedViewCriteria.Text = criteriaSummary ?? string.Empty;
    }

    public void SetInsightsBanner(string? label)
    {
        // Follows the same null-means-hidden rule; a non-null label is wrapped in the
        // FiltreDepuisStatistiques text.
        InsightsBanner.IsVisible = label is not null;
        InsightsBannerText.Text = label is null
            ? string.Empty
            : Loc.T("Bibliotheque.FiltreDepuisStatistiques", label);
    }

    private void OnEditCurrentView(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => EditCurrentViewRequested?.Invoke();

    private void OnClearInsightsFilter(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ClearInsightsFilterRequested?.Invoke();

    private void OnGoToAllPlaces(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => GoToAllRequested?.Invoke();

    private void OnEmptyLoadMore(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => LoadMoreRequested?.Invoke();

    // ----- comptes ------------------------------------------------------

    private void RefreshAccountsChrome()
    {
        // Rebuilt from _accounts on each call. With no accounts, a disabled placeholder takes the
        // place of the list and its separator, while the consult and manage items are added in
        // both cases.
        AccountsFlyout.Items.Clear();
        if (_accounts.Count == 0)
        {
            AccountsFlyout.Items.Add(new MenuItem { Header = Loc.T("Bibliotheque.AucunCompteConfigure"), IsEnabled = false });
        }
        else
        {
            foreach (var account in _accounts)
            {
                var captured = account;
                var item = new MenuItem
                {
                    Header = captured.MenuTitle,
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = captured.IsActive,
                };
                // Le menu ne se ferme pas au clic d'un CheckBox : rafraîchir l'enseigne
                // (« 2/3 actifs ») tout de suite.
                item.Click += (_, _) =>
                {
                    // IsActive is flipped on the account object itself before rebuilding, so the
                    // new menu and the event both see the new value.
                    captured.IsActive = !captured.IsActive;
                    RefreshAccountsChrome();
                    AccountActiveChanged?.Invoke(captured, captured.IsActive);
                };
                AccountsFlyout.Items.Add(item);
            }

            AccountsFlyout.Items.Add(new Separator());
        }

        var consult = new MenuItem { Header = Loc.T("Bibliotheque.ConsulterPseudo") };
        consult.Click += (_, _) => ConsultPseudoRequested?.Invoke();
        AccountsFlyout.Items.Add(consult);

        var manage = new MenuItem { Header = Loc.T("Bibliotheque.GererComptes") };
        manage.Click += (_, _) => ManageAccountsRequested?.Invoke();
        AccountsFlyout.Items.Add(manage);

        var total = _accounts.Count;
        var active = _accounts.Count(x => x.IsActive);
        // Example: 3 accounts with 2 active gives ComptesActifs with 2 and 3; no accounts gives
        // the plain label.
        AccountsLabel.Text = total == 0
            ? "Comptes"
            : Loc.T("Bibliotheque.ComptesActifs", active, total);
    }

    private void RefreshRefreshButton()
    {
        // Refreshing is blocked while a load is running or while offline; the tooltip explains
        // only the offline case.
        RefreshButton.IsEnabled = !_loading && !_offline;
        ToolTip.SetTip(
            RefreshButton,
            _offline
                ? Loc.T("Bibliotheque.HorsLigneRafraichissementIndisponible")
                : Loc.T("Bibliotheque.RafraichirPartiesLigne"));
    }
}
