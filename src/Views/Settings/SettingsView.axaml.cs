/*
 * Builds the settings screen around one Services.Settings instance and keeps its controls and that
 * object in step. The constructor pairs each tab cell with its pane, attaches item templates and
 * sources for the shortcut, account, board-theme and piece-style lists, and adds a tunnel-phase
 * key handler. It then calls LoadFromSettings to copy stored values into the controls while
 * _loading is true. After that, each handler writes one changed value back to Settings and updates
 * its segment borders through the "active" style class. Account usernames are checked through the
 * AccountValidator delegate, and per-account stats are fetched from CoreClient the first time a
 * row is expanded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.Services.Licensing;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Settings;

/// <summary>
/// The full-screen settings hub. A hand-rolled vertical tab rail with one
/// pane per tab; the settings UI is a *fixed* 680pt column.
///
/// Tabs: Accounts / Analysis / Appearance / Sounds / Shortcuts / Storage / License.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>The fixed content height of the settings column.</summary>
    public const double MacContentHeight = 680.0;

    /// <summary>
    /// While true, SelectTab and the toggle handlers skip writing to Settings, so restoring control
    /// state during construction does not write the same values back.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the shortcut row currently being recorded, if any.
    /// </summary>
    private ShortcutRow? _recordingRow;
    /// <summary>
    /// Callbacks for the confirm and cancel choices of the alert that is currently shown.
    /// </summary>
    private Action? _alertConfirm;
    private Action? _alertCancel;
    /// <summary>
    /// Parallel arrays in the same order: cell i and pane i belong to the same tab, and SelectTab
    /// bounds both by _tabCells.Length.
    /// </summary>
    private readonly Border[] _tabCells;
    private readonly Control[] _tabPanes;
    /// <summary>
    /// Platform chosen for the next username account; it starts as Lichess until a platform segment
    /// is pressed.
    /// </summary>
    private OnlinePlatform _newPlatform = OnlinePlatform.Lichess;
    /// <summary>
    /// Taken once from LicenseManager.Shared when the view is built.
    /// </summary>
    private LicenseSnapshot _license = LicenseManager.Shared.Snapshot;

    /// <summary>
    /// Builds the view on a new Services.Settings instance.
    /// </summary>
    public SettingsView() : this(new Services.Settings()) { }

    public SettingsView(Services.Settings settings)
    {
        Settings = settings;
        // Must run first, because it assigns the named controls that the arrays and templates
        // below read.
        InitializeComponent();

        _tabCells = new Border[]
        {
            TabCellAccounts, TabCellAnalysis, TabCellAppearance, TabCellSounds,
            TabCellShortcuts, TabCellStorage, TabCellLicense,
        };
        _tabPanes = new Control[]
        {
            PaneAccounts, PaneAnalysis, PaneAppearance, PaneSounds,
            PaneShortcuts, PaneStorage, PaneLicense,
        };

        // Row templates are built in code (see the builder pieces).
        var root = new XamlClosure_29.RootProvider(this);
        // Shortcut rows and piece-style tiles come from the XamlClosure_29 builders, all sharing
        // one root provider for this view; account rows and board tiles use local builder methods.
        ShortcutsList.ItemTemplate = new FuncDataTemplate<ShortcutRow>((_, _) => (Control)XamlClosure_29.Build_13(root));
        AccountsList.ItemTemplate = new FuncDataTemplate<OnlineAccount>((_, _) => BuildAccountRow());
        BoardThemesGallery.ItemsPanel = new FuncTemplate<Panel?>(BuildBoardThemesPanel);
        BoardThemesGallery.ItemTemplate = new FuncDataTemplate<BoardThemeInfo>((_, _) => BuildBoardThemeTile());
        PieceStylesGallery.ItemsPanel = HorizontalWrapPanelTemplate;
        PieceStylesGallery.ItemTemplate = new FuncDataTemplate<PieceStyleInfo>((_, _) => (Control)XamlClosure_29.Build_12(root));
        ShortcutsList.ItemsSource = Settings.Shortcuts;
        AccountsList.ItemsSource = Settings.Accounts;
        BoardThemesGallery.ItemsSource = BoardThemeInfo.All;
        PieceStylesGallery.ItemsSource = PieceStyleInfo.All;

        // Any add or remove in the account collection refreshes the account area, even when the
        // change does not come from this view.
        Settings.Accounts.CollectionChanged += (_, _) => RefreshAccountsState();

        // Tunnel-level key handling: captures must not be eaten by buttons
        // or text boxes.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);

        // Runs before _loading is cleared, so the values copied into controls here are not treated
        // as user edits.
        LoadFromSettings();
        RefreshStoragePaths();
        _loading = false;
    }

    public Services.Settings Settings { get; }

    /// <summary>Validates an online username against its platform. Returns
    /// null when it can't be determined (offline/rate-limited), so a transient
    /// network failure is never shown as "account not found".</summary>
    public Func<OnlinePlatform, string, Task<bool?>>? AccountValidator { get; set; }

    /// <summary>
    /// Copies every stored value into its control, one section per tab.
    /// </summary>
    private void LoadFromSettings()
    {
        // Restore the tab the user last left.
        SelectTab((int)Settings.ActiveTab);

        // Accounts.
        LichessTokenBox.Text = Settings.LichessToken;
        // The platform segments show the view's own _newPlatform field, not a value from Settings.
        SetSegment(NewPlatformChesscom, _newPlatform == OnlinePlatform.Chesscom);
        SetSegment(NewPlatformLichess, _newPlatform == OnlinePlatform.Lichess);
        RefreshTokenState();
        RefreshAccountsState();

        // Analysis & Engine.
        ForkPromptToggle.IsChecked = Settings.ForkPromptEnabled;
        // A stored count other than 1 or 3 leaves both line-count segments unselected.
        SetSegment(LineCount1, Settings.LiveLineCount == 1);
        SetSegment(LineCount3, Settings.LiveLineCount == 3);
        SetSegment(ModeQuiet, Settings.QuietAnalysis);
        SetSegment(ModePerformance, !Settings.QuietAnalysis);

        // Appearance.
        SetSegment(AppearanceSystem, Settings.Appearance == AppearancePreference.System);
        SetSegment(AppearanceLight, Settings.Appearance == AppearancePreference.Light);
        SetSegment(AppearanceDark, Settings.Appearance == AppearancePreference.Dark);
        RefreshTextScaleSegments();
        TooltipsToggle.IsChecked = Settings.TooltipsEnabled;
        GhostProjectToggle.IsChecked = Settings.GhostProjectOnBoard;
        GhostArrowPlaysToggle.IsChecked = Settings.GhostArrowPlaysLine;
        AutoAnalyzeToggle.IsChecked = Settings.AutoAnalyzeOnOpen;
        SetSegment(NotationFrench, Settings.Notation == NotationStyle.French);
        SetSegment(NotationEnglish, Settings.Notation == NotationStyle.English);

        // Sets the selection flag on the shared BoardThemeInfo.All and PieceStyleInfo.All entries,
        // so only entries whose Id matches the stored value appear selected.
        foreach (var theme in BoardThemeInfo.All)
            theme.IsSelected = theme.Id == Settings.BoardTheme;
        foreach (var style in PieceStyleInfo.All)
            style.IsSelected = style.Id == Settings.PieceStyle;
        RefreshPieceSquares();
        RebuildCombinedPreview();

        // Sounds.
        SoundsEnabledToggle.IsChecked = Settings.SoundsEnabled;
        VolumeSlider.Value = Settings.SoundsVolume;
        // SoundPack.Wood maps to combo index 1, and every other pack maps to index 0.
        SoundPackCombo.SelectedIndex = Settings.SoundPack == SoundPack.Wood ? 1 : 0;
        RefreshSoundButtons();

        // Shortcuts.
        RefreshResetButton();

        // Storage.
        LibraryPathText.Text = Settings.LibraryPath;
        AnalysisCachePathText.Text = Settings.AnalysisCachePath;
        LichessCachePathText.Text = Settings.LichessCachePath;

        // License.
        RefreshLicenseTab();
    }

    // ------------------------------------------------------------ Tabs

    private void OnTabCellPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each cell's Tag holds its tab index as text. For example, "3" selects the fourth tab,
        // Sounds.
        if (sender is Border { Tag: string tag } && int.TryParse(tag, out var index))
        {
            SelectTab(index);
            e.Handled = true;
        }
    }

    private void SelectTab(int index)
    {
        // An index outside 0..6 is ignored, so a stale stored ActiveTab leaves every pane's
        // visibility unchanged.
        if (index < 0 || index >= _tabCells.Length) return;
        for (var i = 0; i < _tabCells.Length; i++)
        {
            _tabCells[i].Classes.Set("active", i == index);
            _tabPanes[i].IsVisible = (i == index);
        }
        // The index is cast straight to SettingsTab, so the cell order must match that enum.
        if (!_loading) Settings.ActiveTab = (SettingsTab)index;
    }

    /// <summary>The selected-segment chrome for the small binary controls.</summary>
    private static void SetSegment(Border cell, bool active)
        => cell.Classes.Set("active", active);

    #region Accounts tab

    // --- Lichess token ---

    private void OnLichessTokenTextChanged(object? sender, TextChangedEventArgs e)
        => SaveTokenButton.IsEnabled = (LichessTokenBox.Text ?? string.Empty).Trim() != Settings.LichessToken;

    private void OnSaveLichessToken(object? sender, RoutedEventArgs e)
    {
        // The token is stored trimmed, matching the comparison made while typing.
        Settings.LichessToken = (LichessTokenBox.Text ?? string.Empty).Trim();
        RefreshTokenState();
    }

    private void OnClearLichessToken(object? sender, RoutedEventArgs e)
    {
        // Clears both the stored token and the text box, so the Save check sees no difference
        // afterwards.
        Settings.LichessToken = string.Empty;
        LichessTokenBox.Text = string.Empty;
        RefreshTokenState();
    }

    private void OnOpenLichessTokenPage(object? sender, RoutedEventArgs e)
        => OpenUrl("https://lichess.org/account/oauth/token");

    private void OnToggleManualToken(object? sender, RoutedEventArgs e)
        => ManualTokenBlock.IsVisible = !ManualTokenBlock.IsVisible;

    // --- Chess.com username accounts ---

    private void OnSelectNewPlatform(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.Tag is not string tag) return;
        // A Tag that does not parse as an OnlinePlatform is ignored, and the event stays
        // unhandled.
        if (!Enum.TryParse(tag, out OnlinePlatform platform)) return;
        _newPlatform = platform;
        RefreshAccountsState();
        e.Handled = true;
    }

    /// <summary>
    /// Shows an alert only when the validator answers false.
    /// </summary>
    private async Task CheckAccountExistsAsync(string username, OnlinePlatform platform)
    {
        bool? exists;
        // A thrown exception ends the check silently, with no alert.
        try { exists = await AccountValidator!(platform, username); }
        catch { return; }
        // Both null (undetermined) and true return here without an alert.
        if (exists != false) return;
        await ShowInfoAlertAsync(
            "Account Not Found",
            $"There is no {(platform == OnlinePlatform.Chesscom ? "Chess.com" : "Lichess")} account named \"{username}\".");
    }

    private void OnRemoveAccount(object? sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the account's Guid.
        if (sender is not Button { Tag: Guid id }) return;
        Settings.RemoveAccount(id);
        RefreshAccountsState();
    }

    /// <summary>Fetches the member's join date + record via the platform's
    /// public API (a JSON expand).</summary>
    private void OnToggleAccountExpanded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AccountStats stats }) return;
        stats.IsExpanded = !stats.IsExpanded;
        // The fetch starts only when the row opens and no earlier fetch has succeeded; the task is
        // not awaited, and collapsing the row does not stop it.
        if (stats.IsExpanded && !stats.HasLoaded) _ = LoadAccountStatsAsync(stats);
    }

    private static async Task LoadAccountStatsAsync(AccountStats stats)
    {
        // A failed fetch leaves HasLoaded false, so the next expand tries again.
        try
        {
            // Passes the platform as the text "chesscom" or "lichess" and keeps only the games
            // count from the returned profile.
            var profile = await new CoreClient().ValidateAccountAsync(
                stats.Account.Platform == OnlinePlatform.Chesscom ? "chesscom" : "lichess", stats.Account.Username);
            stats.GamesCount = profile.GamesCount;
            stats.HasLoaded = true;
        }
        catch { }
    }

    #endregion

    #region Analysis tab

    // ------------------------------------------------------------ Analysis

    private void OnForkPromptToggled(object? sender, RoutedEventArgs e)
    {
        // An indeterminate (null) IsChecked is ignored.
        if (_loading || ForkPromptToggle.IsChecked is not { } v) return;
        Settings.ForkPromptEnabled = v;
    }

    private void OnSelectLineCount(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { Tag: string tag }
            || !int.TryParse(tag, out var count)) return;
        // The count comes from the segment Tag, and the highlight is redrawn from the stored
        // value.
        Settings.LiveLineCount = count;
        SetSegment(LineCount1, Settings.LiveLineCount == 1);
        SetSegment(LineCount3, Settings.LiveLineCount == 3);
        e.Handled = true;
    }

    private void OnSelectMode(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { Tag: string tag }) return;
        // Any tag other than "quiet" selects performance mode.
        Settings.QuietAnalysis = tag == "quiet";
        SetSegment(ModeQuiet, Settings.QuietAnalysis);
        SetSegment(ModePerformance, !Settings.QuietAnalysis);
        e.Handled = true;
    }

    #endregion

    #region Appearance tab

    // ------------------------------------------------------------ Appearance

    private void OnSelectAppearance(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { Tag: string tag }
            || !Enum.TryParse(tag, out AppearancePreference pref)) return;
        Settings.Appearance = pref;
        SetSegment(AppearanceSystem, pref == AppearancePreference.System);
        SetSegment(AppearanceLight, pref == AppearancePreference.Light);
        SetSegment(AppearanceDark, pref == AppearancePreference.Dark);
        e.Handled = true;
    }

    private void OnSelectTextScale(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { Tag: string tag }) return;
        // An unknown tag falls back to Normal. For example, "xLarge" gives ExtraLarge, while
        // "small" gives Normal.
        Settings.TextScale = tag switch
        {
            "large" => TextScaleMode.Large,
            "xLarge" => TextScaleMode.ExtraLarge,
            _ => TextScaleMode.Normal,
        };
        RefreshTextScaleSegments();
        e.Handled = true;
    }

    private void OnTooltipsToggled(object? sender, RoutedEventArgs e)
    {
        if (_loading || TooltipsToggle.IsChecked is not { } tooltips) return;
        Settings.TooltipsEnabled = tooltips;
    }

    private void OnGhostProjectToggled(object? sender, RoutedEventArgs e)
    {
        // After storing the value, asks the hosting MainWindow to refresh its feedback display.
        if (_loading || GhostProjectToggle.IsChecked is not { } value) return;
        Settings.GhostProjectOnBoard = value;
        ((MainWindow)TopLevel.GetTopLevel(this)!).RefreshFeedback();
    }

    private void OnGhostArrowPlaysToggled(object? sender, RoutedEventArgs e)
    {
        // Handled the same way as the ghost-projection toggle: store the value, then refresh the
        // window's feedback display.
        if (_loading || GhostArrowPlaysToggle.IsChecked is not { } value) return;
        Settings.GhostArrowPlaysLine = value;
        ((MainWindow)TopLevel.GetTopLevel(this)!).RefreshFeedback();
    }

    private void OnAutoAnalyzeToggled(object? sender, RoutedEventArgs e)
    {
        // Only stores the value; unlike the ghost toggles, it does not ask the window to refresh.
        if (_loading || AutoAnalyzeToggle.IsChecked is not { } value) return;
        Settings.AutoAnalyzeOnOpen = value;
    }

    private void OnSelectNotation(object? sender, PointerPressedEventArgs e)
    {
        // The Tag must parse as a NotationStyle name, such as French or English.
        if (sender is not Border { Tag: string tag }
            || !Enum.TryParse(tag, out NotationStyle style)) return;
        Settings.Notation = style;
        SetSegment(NotationFrench, style == NotationStyle.French);
        SetSegment(NotationEnglish, style == NotationStyle.English);
        e.Handled = true;
    }

    private void OnSelectBoardTheme(object? sender, RoutedEventArgs e)
    {
        // Theme and style tiles are buttons whose Tag carries the info object itself, not its Id.
        if (sender is not Button { Tag: BoardThemeInfo theme }) return;
        Settings.BoardTheme = theme.Id;
        // Every theme's flag is rewritten, so the previously selected tile is cleared at the same
        // time.
        foreach (var t in BoardThemeInfo.All) t.IsSelected = (t.Id == theme.Id);
        RebuildCombinedPreview();
    }

    private void OnSelectPieceStyle(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PieceStyleInfo style }) return;
        // A piece-style change refreshes the piece squares as well as the combined preview, while
        // a board-theme change only rebuilds the preview.
        Settings.PieceStyle = style.Id;
        foreach (var s in PieceStyleInfo.All) s.IsSelected = (s.Id == style.Id);
        RefreshPieceSquares();
        RebuildCombinedPreview();
    }

    #endregion
}
