/*
 * Handles the settings screen's events and keeps each control in step with the shared Settings
 * object. It covers the Lichess token, the list of online accounts with one primary per platform,
 * segmented choices and toggles for preferences, a board and piece preview built in code, sound
 * options, shortcut recording, and a licence tab redrawn from a snapshot. The handlers share some
 * fields. While _loading is true, handlers still update their visuals but skip writing Settings.
 * _newPlatform and _recordingRow carry state between events. _license holds the latest licence
 * snapshot, taken when the view is attached and refreshed through License.Changed until the view
 * is detached.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Licensing;
using LicenseManager = Dallenex.Windows.Services.Licensing.LicenseManager;

namespace Dallenex.Windows.Views.Settings
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Stops with an error when the trimmed box is empty. Otherwise it saves and registers the
        /// token, then waits for the account check. The tuple the check returns is never read.
        /// After the wait, a card is added only if Settings.LastDetectedLichessUsername is
        /// non-blank.
        /// </summary>
        private async void OnConnectLichess(object? sender, RoutedEventArgs e)
        {
            LichessTokenError.IsVisible = false;
            string token = (LichessTokenBox.Text ?? string.Empty).Trim();
            if (token == string.Empty)
            {
                LichessTokenError.Text = Loc.T("Reglages.ColleUnJeton");
                LichessTokenError.IsVisible = true;
                return;
            }
            await OnlineSettingsStore.SaveTokenAsync("lichess", token);
            Settings.LichessToken = token;
            // The box is cleared before RefreshTokenState, so the save-button comparison there
            // sees an empty box.
            LichessTokenBox.Text = string.Empty;
            RefreshTokenState();
            // The check is started before RegisterToken runs, and the "detecting" label stays
            // visible only for the time of the await.
            Task<(bool, string?)> verification = LichessOAuthService.VerifyAccountAsync(token);
            OnlineSettingsStore.RegisterToken("lichess", token);
            UsernameDetectingText.IsVisible = true;
            await verification;
            UsernameDetectingText.IsVisible = false;
            if (!string.IsNullOrWhiteSpace(Settings.LastDetectedLichessUsername))
            {
                // Settings.Save is called only on this path. AddAccountPlatformCard then skips the
                // name if it is already listed.
                Settings.Save();
                AddAccountPlatformCard(OnlinePlatform.Lichess, Settings.LastDetectedLichessUsername!);
            }
        }

        /// <summary>
        /// Clears the stored token and the detected username. Account cards already added from that
        /// username stay in Settings.Accounts.
        /// </summary>
        private async void OnDisconnectLichess(object? sender, RoutedEventArgs e)
        {
            await OnlineSettingsStore.SaveTokenAsync("lichess", null);
            Settings.LichessToken = null;
            Settings.LastDetectedLichessUsername = null;
            RefreshTokenState();
        }

        /// <summary>
        /// All four visibility flags follow HasLichessToken. The save button is enabled only when
        /// the trimmed box text differs from the stored token. For example, a box holding "abc "
        /// against a stored "abc" leaves it disabled.
        /// </summary>
        private void RefreshTokenState()
        {
            TokenConfiguredBadge.IsVisible = Settings.HasLichessToken;
            ClearTokenButton.IsVisible = Settings.HasLichessToken;
            LichessConnectBlock.IsVisible = !Settings.HasLichessToken;
            LichessConnectedBlock.IsVisible = Settings.HasLichessToken;
            SaveTokenButton.IsEnabled = (LichessTokenBox.Text ?? string.Empty).Trim() != (Settings.LichessToken ?? string.Empty);
        }

        /// <summary>
        /// Only turns the add button on for non-blank text. AddAccount trims and checks the text
        /// again on its own.
        /// </summary>
        private void OnNewUsernameChanged(object? sender, TextChangedEventArgs e)
            => AddAccountButton.IsEnabled = !string.IsNullOrWhiteSpace(NewUsernameBox.Text);

        private void OnNewUsernameKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter acts here. The event is marked handled even when AddAccount returns early
            // on a blank name.
            if (e.Key != Key.Enter) return;
            AddAccount();
            e.Handled = true;
        }

        private void OnAddAccount(object? sender, RoutedEventArgs e) => AddAccount();

        private void OnNewPlatformPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not string tag) return;
            // Tag "0" selects Chess.com and any other string selects Lichess. Only the field and
            // the segment visuals change, so no _loading guard is needed.
            _newPlatform = tag == "0" ? OnlinePlatform.Chesscom : OnlinePlatform.Lichess;
            SetSegment(NewPlatformChesscom, _newPlatform == OnlinePlatform.Chesscom);
            SetSegment(NewPlatformLichess, _newPlatform == OnlinePlatform.Lichess);
            e.Handled = true;
        }

        /// <summary>
        /// Unlike AddAccountPlatformCard, this path does not look for an existing entry with the
        /// same name.
        /// </summary>
        private void AddAccount()
        {
            string name = (NewUsernameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0) return;
            OnlinePlatform platform = _newPlatform;
            var account = new OnlineAccount(platform, name);
            Settings.Accounts.Add(account);
            // The validation is started and not awaited, so the primary check below runs before it
            // finishes. ValidateAccountVisible catches its own exceptions.
            _ = ValidateAccountVisible(account, justAdded: true);
            // The count leaves out the new account by Id, so zero means no other account exists on
            // that platform. For example, adding "bob" to an empty Lichess list gives zero, and
            // bob becomes primary.
            if (Settings.Accounts.Count(a => a.Platform == platform && a.Id != account.Id) == 0)
                SetPrimary(account);
            NewUsernameBox.Text = string.Empty;
            AddAccountButton.IsEnabled = false;
        }

        /// <summary>Adds the account found for a platform token, unless that username is already listed.</summary>
        private void AddAccountPlatformCard(OnlinePlatform platform, string username)
        {
            // The match is case-insensitive and per platform, so "Bob" and "bob" on Lichess count
            // as the same account.
            if (Settings.Accounts.Any(a => a.Platform == platform
                    && string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase))) return;
            var account = new OnlineAccount(platform, username);
            Settings.Accounts.Add(account);
            // The count includes the account just added, so a count of 1 means it is the
            // platform's only account.
            if (Settings.Accounts.Count(a => a.Platform == platform) == 1) SetPrimary(account);
        }

        /// <summary>
        /// Does nothing without an AccountValidator. A null answer means unknown and leaves the
        /// account unchanged. AccountVisibility.ActiveAfterCheck picks the new IsActive from the
        /// old value, the answer and justAdded, and the property is written only when it changes. A
        /// false answer also raises a warning toast. Any exception from the validator is swallowed.
        /// </summary>
        public async Task ValidateAccountVisible(OnlineAccount account, bool justAdded = false)
        {
            if (AccountValidator == null) return;
            try
            {
                bool? exists = await AccountValidator(account.Platform, account.Username);
                if (exists == null) return;
                bool shouldBeActive = AccountVisibility.ActiveAfterCheck(account.IsActive, exists, justAdded);
                if (shouldBeActive != account.IsActive) account.IsActive = shouldBeActive;
                if (exists == false)
                    ToastCenter.Warning("« " + account.Username + " » est introuvable sur " + account.PlatformDisplayName);
            }
            catch { }
        }

        private void OnSetPrimaryAccount(object? sender, RoutedEventArgs e)
        {
            // Acts only when the sender's Tag holds an OnlineAccount.
            if (sender is Control { Tag: OnlineAccount account }) SetPrimary(account);
        }

        /// <summary>
        /// Within the account's platform, only the given account gets IsPrimary true and all others
        /// get false. Accounts on other platforms are left untouched.
        /// </summary>
        private void SetPrimary(OnlineAccount account)
        {
            foreach (var other in Settings.Accounts.Where(a => a.Platform == account.Platform))
                other.IsPrimary = other == account;
        }

        private void OnRenameAccount(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { Tag: OnlineAccount account }) return;
            // The current username is passed as ShowAlert's last argument. On confirm, the trimmed
            // AlertInput text replaces the name unless it is empty.
            ShowAlert(Loc.T("Reglages.RenommerCompte"), account.PlatformDisplayName, "OK", () =>
            {
                string name = (AlertInput.Text ?? string.Empty).Trim();
                if (name.Length > 0) account.Username = name;
            }, null, account.Username);
        }

        private void OnDeleteAccount(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { Tag: OnlineAccount account }) return;
            // The account is removed only in the confirm action. Dismissing the alert keeps it.
            ShowAlert(Loc.T("Reglages.SupprimerCompte"),
                $"« {account.Username} » ({account.PlatformDisplayName}) sera retiré. " +
                "Les parties déjà importées dans Mes parties ne sont pas affectées.",
                "Supprimer", () => Settings.Accounts.Remove(account));
        }

        /// <summary>
        /// The empty-state panel shows only when the list holds no accounts at all, across every
        /// platform.
        /// </summary>
        private void RefreshAccountsState()
            => AccountsEmptyState.IsVisible = Settings.Accounts.Count == 0;

        private void OnForkPromptChanged(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // A null IsChecked is stored as false. While _loading is true the handler returns
            // before writing.
            Settings.ForkPromptEnabled = ForkPromptToggle.IsChecked ?? false;
        }

        /// <summary>
        /// Tag "1" means one line and any other tag means three. The segments are redrawn before
        /// the _loading check, so the visuals update even while loading.
        /// </summary>
        private void OnLineCountPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not string tag) return;
            bool one = tag == "1";
            SetSegment(LineCount1, one);
            SetSegment(LineCount3, !one);
            e.Handled = true;
            if (_loading) return;
            Settings.LiveLineCount = one ? 1 : 3;
        }

        private void OnAnalysisModePressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not string tag) return;
            // Tag "1" selects quiet mode and any other tag selects performance mode.
            bool quiet = tag == "1";
            SetSegment(ModeQuiet, quiet);
            SetSegment(ModePerformance, !quiet);
            e.Handled = true;
            if (_loading) return;
            Settings.QuietAnalysis = quiet;
        }

        private void OnAppearancePressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not string tag) return;
            // Tag "0" selects System and "1" selects Light. Any other string falls through to
            // Dark.
            AppearancePreference pref = tag switch
            {
                "0" => AppearancePreference.System,
                "1" => AppearancePreference.Light,
                _ => AppearancePreference.Dark,
            };
            SetSegment(AppearanceSystem, pref == AppearancePreference.System);
            SetSegment(AppearanceLight, pref == AppearancePreference.Light);
            SetSegment(AppearanceDark, pref == AppearancePreference.Dark);
            e.Handled = true;
            if (_loading) return;
            Settings.Appearance = pref;
        }

        /// <summary>
        /// Snaps Settings.TextScale to the nearest CransDeTexte step and highlights that step's
        /// index. Only indices 0 to 2 have a segment, so any other index lights none.
        /// </summary>
        private void RefreshTextScaleSegments()
        {
            int index = CransDeTexte.Index(CransDeTexte.CranLePlusProche(Settings.TextScale));
            SetSegment(TextScaleNormal, index == 0);
            SetSegment(TextScaleLarge, index == 1);
            SetSegment(TextScaleXLarge, index == 2);
        }

        private void OnTextScalePressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not string tag) return;
            // The tag maps to index 0, 1 or 2 of CransDeTexte.Tous. Unlike the other segment
            // handlers, the visuals are redrawn from the stored value after the write. While
            // _loading is true, nothing changes at all.
            double cran = CransDeTexte.Tous[tag switch { "0" => 0, "1" => 1, _ => 2 }];
            e.Handled = true;
            if (_loading) return;
            Settings.TextScale = cran;
            RefreshTextScaleSegments();
        }

        private void OnTooltipsChanged(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // A null IsChecked counts as off, as in the toggles below.
            Settings.TooltipsEnabled = TooltipsToggle.IsChecked ?? false;
        }

        private void OnGhostProjectChanged(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            Settings.GhostProjectOnBoard = GhostProjectToggle.IsChecked ?? false;
        }

        private void OnGhostArrowPlaysChanged(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            Settings.GhostArrowPlaysLine = GhostArrowPlaysToggle.IsChecked ?? false;
        }

        private void OnAutoAnalyzeChanged(object? sender, RoutedEventArgs e)
        {
            if (_loading) return;
            Settings.AutoAnalyzeOnOpen = AutoAnalyzeToggle.IsChecked ?? false;
        }

        private void OnNotationPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not string tag) return;
            // Tag "1" selects English notation and any other tag selects French.
            bool english = tag == "1";
            SetSegment(NotationFrench, !english);
            SetSegment(NotationEnglish, english);
            e.Handled = true;
            if (_loading) return;
            Settings.Notation = english ? NotationStyle.English : NotationStyle.French;
        }

        private void OnBoardThemeClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { Tag: string id }) return;
            // Settings is written first because RefreshPieceSquares and RebuildCombinedPreview
            // both read Settings.BoardTheme. Every theme's IsSelected is reset, so exactly the
            // themes matching id stay selected.
            Settings.BoardTheme = id;
            foreach (var theme in BoardThemeInfo.All) theme.IsSelected = theme.Id == id;
            RefreshPieceSquares();
            RebuildCombinedPreview();
        }

        private void RefreshPieceSquares()
        {
            // Each piece-style swatch gets the light-square brush of the current board theme, so
            // the thumbnails match the chosen board.
            IBrush square = BoardThemeInfo.ById(Settings.BoardTheme).Light;
            foreach (var style in PieceStyleInfo.All) style.SquareBrush = square;
        }

        private void OnPieceStyleClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { Tag: string id }) return;
            Settings.PieceStyle = id;
            // Every style's IsSelected is rewritten, and then the preview is rebuilt from
            // Settings.PieceStyle.
            foreach (var style in PieceStyleInfo.All) style.IsSelected = style.Id == id;
            RebuildCombinedPreview();
        }

        /// <summary>
        /// Builds a new 4-by-2 grid of 34-pixel cells and replaces CombinedPreviewHost's child with
        /// it. The top row shows the white rook, queen, knight and bishop, and the bottom row shows
        /// four black pawns.
        /// </summary>
        private void RebuildCombinedPreview()
        {
            var board = BoardThemeInfo.ById(Settings.BoardTheme);
            var whitePieces = new[] { "wR", "wQ", "wN", "wB" };
            var blackPieces = new[] { "bP", "bP", "bP", "bP" };

            var grid = new Grid();
            for (int col = 0; col < 4; col++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(34, GridUnitType.Pixel));
            for (int row = 0; row < 2; row++)
                grid.RowDefinitions.Add(new RowDefinition(34, GridUnitType.Pixel));

            // Crop is called with 4 and 2, the grid's column and row counts. When it returns a
            // bitmap, that bitmap spans the whole grid and the cells stay transparent.
            var texture = BoardTextures.Crop(board.Id, 4, 2);
            if (texture != null)
            {
                var image = new Image { Source = texture, Stretch = Stretch.Fill };
                RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
                Grid.SetRowSpan(image, 2);
                Grid.SetColumnSpan(image, 4);
                grid.Children.Add(image);
            }
            for (int row = 0; row < 2; row++)
            {
                var pieces = row == 0 ? whitePieces : blackPieces;
                for (int col = 0; col < 4; col++)
                {
                    // With no texture, squares alternate by parity. For example, (0,0) is even and
                    // takes the light brush, while (0,1) is odd and takes the dark one.
                    bool light = (row + col) % 2 == 0;
                    var cell = new Border { Background = texture != null ? null : (light ? board.Light : board.Dark) };
                    Grid.SetRow(cell, row);
                    Grid.SetColumn(cell, col);
                    grid.Children.Add(cell);

                    string name = pieces[col];
                    // Pieces are added after their cell, so they draw above it. A missing bitmap
                    // leaves the square empty and the loop moves on.
                    var bitmap = LoadPiece(name, Settings.PieceStyle);
                    if (bitmap == null) continue;
                    var pieceImage = new Image { Source = bitmap, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                    Grid.SetRow(pieceImage, row);
                    Grid.SetColumn(pieceImage, col);
                    grid.Children.Add(pieceImage);
                }
            }
            CombinedPreviewHost.Child = grid;
        }

        /// <summary>
        /// Asks for a 68-pixel thumbnail, which is twice the 34-pixel cell.
        /// </summary>
        private static Bitmap? LoadPiece(string code, string styleId) =>
            PieceSets.Thumbnail(styleId, code, 68);

        private void OnSoundsEnabledChanged(object? sender, RoutedEventArgs e)
        {
            // Only the write is guarded by _loading. The play buttons are refreshed in every case,
            // so loading also sets their state.
            if (!_loading) Settings.SoundsEnabled = SoundsEnabledToggle.IsChecked ?? false;
            RefreshSoundButtons();
        }

        private void OnVolumeChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            if (_loading) return;
            Settings.SoundsVolume = VolumeSlider.Value;
        }

        private void OnSoundPackChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // Index 1 selects Wood, and any other index, including -1 for no selection, selects
            // Synth. The sounds are reloaded after the write.
            Settings.SoundPack = SoundPackCombo.SelectedIndex == 1 ? SoundPack.Wood : SoundPack.Synth;
            SoundService.Shared.ReloadSounds();
        }

        private void OnOpenSoundsFolder(object? sender, RoutedEventArgs e)
        {
            string folder = SoundService.UserPackDirectory;
            // CreateDirectory does nothing when the folder already exists. Any failure in creating
            // or opening the folder is swallowed.
            try { System.IO.Directory.CreateDirectory(folder); OuvrirDansExplorateur(folder); } catch { }
        }

        private void OnReloadSounds(object? sender, RoutedEventArgs e) => SoundService.Shared.ReloadSounds();

        private void RefreshSoundButtons()
        {
            // The buttons follow the toggle's current state rather than Settings, so they stay
            // correct even while _loading blocks the write.
            bool enabled = SoundsEnabledToggle.IsChecked ?? false;
            PlayMoveButton.IsEnabled = enabled;
            PlayCaptureButton.IsEnabled = enabled;
            PlayCheckmateButton.IsEnabled = enabled;
        }

        private void OnPlaySound(object? sender, RoutedEventArgs e)
        {
            if (sender is not Control { Tag: string tag }) return;
            // Any tag other than "capture" or "checkmate" plays the move sound.
            SoundEffect effect = tag switch
            {
                "capture" => SoundEffect.Capture,
                "checkmate" => SoundEffect.Checkmate,
                _ => SoundEffect.Move,
            };
            SoundService.Shared.Play(effect);
        }

        private void OnStartRecording(object? sender, RoutedEventArgs e)
        {
            // Only one row records at a time. Any row already recording is stopped before the new
            // one starts.
            if (sender is not Control { Tag: ShortcutRow row }) return;
            StopRecording();
            _recordingRow = row;
            row.IsRecording = true;
            // The keycap button hides while recording, so focus moves to the view to keep receiving keys.
            Focus();
        }

        private void OnCancelRecording(object? sender, RoutedEventArgs e) => StopRecording();

        private void StopRecording()
        {
            // Safe to call when nothing is recording.
            if (_recordingRow == null) return;
            _recordingRow.IsRecording = false;
            _recordingRow = null;
        }

        /// <summary>
        /// Ignores keys, and leaves them unhandled, when no row is recording. Escape alone cancels,
        /// and Backspace alone restores the action's catalog default. A key without an alias, or a
        /// modifier set that RecordedMask rejects, is swallowed while recording continues. Escape
        /// with a modifier reaches KeyAlias and can be recorded as "escape".
        /// </summary>
        private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
        {
            var row = _recordingRow;
            if (row == null) return;
            KeyModifiers mods = e.KeyModifiers;
            if (e.Key == Key.Escape && mods == KeyModifiers.None)
            {
                StopRecording();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Back && mods == KeyModifiers.None)
            {
                row.Binding = ShortcutsCatalog.Default(row.Action);
                StopRecording();
                RefreshResetButton();
                e.Handled = true;
                return;
            }
            string? key = KeyAlias(e.Key);
            if (key == null) { e.Handled = true; return; }
            int? mask = ShortcutBinding.RecordedMask(
                mods.HasFlag(KeyModifiers.Shift), mods.HasFlag(KeyModifiers.Alt),
                mods.HasFlag(KeyModifiers.Control), mods.HasFlag(KeyModifiers.Meta));
            if (mask == null) { e.Handled = true; return; }
            var proposed = new ShortcutBinding(key, mask.Value);
            e.Handled = true;
            // A clash with another action opens a prompt. Confirming resets the other action to
            // its default and applies the new binding. Cancelling stops recording and changes
            // nothing.
            var conflict = Settings.ShortcutConflict(proposed, row.Action);
            if (conflict == null)
            {
                row.Binding = proposed;
                StopRecording();
                RefreshResetButton();
                return;
            }
            ShowAlert(Loc.T("Reglages.ConflitRaccourci"),
                $"\"{proposed.DisplayString}\" est déjà assigné à " +
                $"\"{conflict.DisplayName}\". Remplacer ?",
                "Remplacer",
                () =>
                {
                    conflict.Binding = ShortcutsCatalog.Default(conflict.Action);
                    row.Binding = proposed;
                    StopRecording();
                    RefreshResetButton();
                },
                StopRecording);
        }

        /// <summary>
        /// Letters become lowercase names, so Key.Q gives "q". Top-row digits give their digit:
        /// Key.D7 is '0' + 7, which gives "7". The arrows, Tab, Escape and Enter (as "return") have
        /// names, and every other key gives null.
        /// </summary>
        private static string? KeyAlias(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return key.ToString().ToLowerInvariant();
            if (key >= Key.D0 && key <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
            return key switch
            {
                Key.Left => "left",
                Key.Right => "right",
                Key.Up => "up",
                Key.Down => "down",
                Key.Tab => "tab",
                Key.Escape => "escape",
                Key.Enter => "return",
                _ => null
            };
        }

        private void OnResetShortcutsRequested(object? sender, RoutedEventArgs e)
        {
            ShowAlert(Loc.T("Reglages.ReinitialiserTousRaccourcis"),
                Loc.T("Reglages.TousRaccourcisPersonnalisesSeront"),
                Loc.T("Reglages.Reinitialiser"),
                () =>
                {
                    // Runs only on confirm. RefreshResetButton afterwards hides the button once no
                    // row is custom.
                    Settings.ResetShortcuts();
                    RefreshResetButton();
                });
        }

        private void RefreshResetButton()
        {
            // The reset button shows only while at least one shortcut row is custom.
            ResetShortcutsButton.IsVisible = Settings.Shortcuts.Any(r => r.IsCustom);
        }

        private static LicenseManager License => LicenseManager.Shared;

        /// <summary>
        /// Posts the work to the UI thread, so the field and the controls are updated there
        /// whichever thread raises Changed.
        /// </summary>
        private void OnLicenseChanged(LicenseSnapshot snapshot)
            => Dispatcher.UIThread.Post(() =>
            {
                _license = snapshot;
                RefreshLicenseTab();
            });

        /// <summary>
        /// Null gives an empty string. Future times and anything under a minute give "à l'instant".
        /// Values are truncated: 90 seconds gives "il y a 1 minute", and 59 minutes gives "il y a
        /// 59 minutes". Twenty-five hours gives 1 day and "hier", while 49 hours gives "il y a 2
        /// jours".
        /// </summary>
        private static string RelativeDate(DateTimeOffset? date)
        {
            if (date is not { } d) return "";
            var now = DateTimeOffset.Now;
            var diff = now - d;
            if (diff < TimeSpan.Zero) return "à l'instant";
            if (diff < TimeSpan.FromMinutes(1)) return "à l'instant";
            if (diff < TimeSpan.FromHours(1))
            {
                int m = (int)diff.TotalMinutes;
                return m == 1 ? "il y a 1 minute" : $"il y a {m} minutes";
            }
            if (diff < TimeSpan.FromDays(1))
            {
                int h = (int)diff.TotalHours;
                return h == 1 ? "il y a 1 heure" : $"il y a {h} heures";
            }
            int days = (int)diff.TotalDays;
            return days == 1 ? "hier" : $"il y a {days} jours";
        }

        /// <summary>
        /// Looks in the view's own resources first, then in the application's resources for the
        /// current theme variant. A missing key or a non-brush value returns null, and callers then
        /// keep the existing foreground.
        /// </summary>
        private IBrush? FindThemeBrush(string key)
        {
            if (this.TryFindResource(key, out var res) && res is IBrush b)
                return b;
            if (Application.Current?.TryFindResource(key, Application.Current.ActualThemeVariant, out var resApp) == true
                && resApp is IBrush appBrush)
                return appBrush;
            return null;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Removing before adding leaves at most one subscription, even if the view is attached
            // again. The snapshot is read directly so the tab is filled without waiting for a
            // Changed event.
            License.Changed -= OnLicenseChanged;
            License.Changed += OnLicenseChanged;
            _license = License.Snapshot;
            RefreshLicenseTab();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribes, so the shared manager no longer calls into this view once it is
            // detached.
            License.Changed -= OnLicenseChanged;
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// A row and its separator are always shown or hidden together.
        /// </summary>
        private static void ShowLicenseRow(Control row, Control separator, bool visible)
        {
            row.IsVisible = visible;
            separator.IsVisible = visible;
        }

        /// <summary>
        /// Returns the label, the brush resource key and the icon name. For a trial, one day or
        /// fewer shows the last-day text, and 3 days gives "Essai — 3 jours restants". Unknown
        /// splits on whether a credential is stored. Any status not listed falls back to "Non
        /// activée".
        /// </summary>
        private (string label, string key, string icon) LicenseBadge()
        {
            switch (_license.Status)
            {
                case LicenseStatus.Valid:
                    return ("Activée", "Success", "IconCheckmarkCircleFill");
                case LicenseStatus.Trial:
                    string label = _license.TrialDaysRemaining <= 1 ? Loc.T("Reglages.EssaiDernierJour") : $"Essai — {_license.TrialDaysRemaining} jours restants";
                    return (label, "Warning", "IconHourglass");
                case LicenseStatus.TrialExpired:
                    return ("Essai terminé", "Error", "IconHourglassBottomhalfFilled");
                case LicenseStatus.Expired:
                    return ("Licence expirée", "Error", "IconXmarkCircleFill");
                case LicenseStatus.Disabled:
                    return ("Licence désactivée", "Error", "IconXmarkCircleFill");
                case LicenseStatus.Invalid:
                    return ("Licence invalide", "Error", "IconExclamationmarkTriangleFill");
                case LicenseStatus.ClockTampered:
                    return (Loc.T("Reglages.HorlogeSystemeModifiee"), "Warning", "IconClockBadgeExclamationmark");
                case LicenseStatus.Unknown:
                    return _license.HasStoredCredential
                        ? ("Vérification en cours…", "Warning", "IconArrowClockwise")
                        : ("Non activée", "TextMuted", "IconCircle");
            }
            return ("Non activée", "TextMuted", "IconCircle");
        }

        /// <summary>Redraws the licence tab from the current snapshot.</summary>
        private void RefreshLicenseTab()
        {
            // If the brush key is not found, the text and icon keep their previous colour. The key
            // row falls back to MagicCodeLabel when there is no masked key. Each optional row
            // hides when its value is absent. The activate buttons hide only for Valid, and
            // revalidation is disabled while a check is running.
            var (label, key, icon) = LicenseBadge();
            LicenseStatusText.Text = label;
            LicenseStatusIcon.Icon = icon;
            if (FindThemeBrush(key) is { } brush)
            {
                LicenseStatusText.Foreground = brush;
                LicenseStatusIcon.Foreground = brush;
            }
            LicenseKeyText.Text = _license.MaskedLicenseKey ?? _license.MagicCodeLabel;
            ShowLicenseRow(LicenseKeyRow, LicenseKeySeparator, _license.HasStoredCredential);
            LicenseEmailText.Text = _license.LicenseEmail;
            ShowLicenseRow(LicenseEmailRow, LicenseEmailSeparator, !string.IsNullOrEmpty(_license.LicenseEmail));
            LicenseCheckedText.Text = RelativeDate(_license.LastValidation);
            ShowLicenseRow(LicenseCheckedRow, LicenseCheckedSeparator, _license.LastValidation is not null);
            bool valid = _license.Status == LicenseStatus.Valid;
            LicenseActivateButtons.IsVisible = !valid;
            LicenseManageButtons.IsVisible = _license.HasStoredCredential;
            RevalidateButton.IsEnabled = !_license.IsChecking;
        }

        /// <summary>
        /// The result message is picked from the _license field after the await. That field is
        /// written only by OnLicenseChanged on the UI thread. Statuses other than the four listed
        /// show the "server unreachable" text.
        /// </summary>
        private async void OnRevalidateLicense(object? sender, RoutedEventArgs e)
        {
            LicenseErrorRow.IsVisible = false;
            ValidationMessageText.Text = Loc.T("Reglages.Verification");
            ValidationMessageText.IsVisible = true;
            await License.ValidateAsync();
            var (msg, key) = _license.Status switch
            {
                LicenseStatus.Valid => ("Licence valide", "Success"),
                LicenseStatus.Expired => ("Expirée", "Error"),
                LicenseStatus.Disabled => ("Désactivée", "Error"),
                LicenseStatus.Invalid => ("Invalide", "Error"),
                _ => ("Serveur injoignable — vérification différée", "TextMuted"),
            };
            ValidationMessageText.Text = msg;
            // The foreground changes only when the brush resolves. Otherwise the earlier colour
            // remains.
            if (FindThemeBrush(key) is { } b)
                ValidationMessageText.Foreground = b;
        }
    }
}
