/*
 * Drives SettingsView in headless windows. It checks that a toggled setting is saved, that
 * recording a taken key reports a conflict, that reset restores the default shortcuts, and that a
 * Lichess token is checked and then cleared. LicenseManager runs over a temp vault with an API
 * that refuses activation, to check the gate and the lock on an expired trial. The file checks
 * that the licence texts ship beside the program and exports a diagnostic report through a proxy
 * file picker.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Licensing;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Sheets;

namespace Dallenex.Tests;

/// <summary>Settings and their view, shortcuts, the licence gate, the diagnostic export.</summary>
public class SettingsTests
{
    /// <summary>
    /// Raises Click as a routed event, which runs the button's handlers without any pointer input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The shortcuts tab of a settings view shown in a window, over settings of its own.</summary>
    private static (SettingsView, Settings) Raccourcis()
    {
        // A fresh Settings opened on the shortcuts tab, so recording never touches
        // AppSettings.Current.
        var reglages = new Settings { ActiveTab = SettingsTab.Shortcuts };
        var view = new SettingsView(reglages);
        new Window { Content = view }.Show();
        // RunJobs processes the queued dispatcher work, so the tab's rows and keycap buttons exist
        // before the caller searches for them.
        Dispatcher.UIThread.RunJobs();
        return (view, reglages);
    }

    /// <summary>Clicks the keycaps of an action's row, then presses a key, as the user records a shortcut.</summary>
    private static void Enregistrer(SettingsView view, Settings reglages, ShortcutAction action, Key touche)
    {
        var rangee = reglages.Shortcuts.Single(r => r.Action == action);
        // The keycap button is found by its Tag, which is the row object itself.
        Click(view.GetVisualDescendants().OfType<Button>().Single(b => b.Tag == rangee));
        // The key is raised on the view itself, with no modifier keys set.
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = touche });
    }

    private static ShortcutBinding Lie(Settings s, ShortcutAction a) => s.Shortcuts.Single(r => r.Action == a).Binding;

    [AvaloniaFact]
    public async Task A_setting_changed_in_the_view_is_read_back_at_the_next_start()
    {
        var avant = AppSettings.Current.SoundsEnabled;
        // Flips the toggle on a view over AppSettings.Current. The 1.5 s wait gives the change
        // time to reach the settings file.
        new SettingsView(AppSettings.Current).FindControl<ToggleSwitch>("SoundsEnabledToggle")!.IsChecked = !avant;
        await Task.Delay(1500);

        // The next start reads the file again (AppSettings.Load, private).
        var relus = (Settings)typeof(AppSettings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

        Assert.Equal(!avant, relus.SoundsEnabled);
        // Restores the original value so other tests see the settings as they were.
        AppSettings.Current.SoundsEnabled = avant;
    }

    [AvaloniaFact]
    public void A_key_another_action_holds_is_reported_as_a_conflict()
    {
        var (view, reglages) = Raccourcis();

        // B is expected to be ToggleBadges's key, so recording it for ToggleHints must raise the
        // conflict alert.
        Enregistrer(view, reglages, ShortcutAction.ToggleHints, Key.B);

        Assert.True(view.FindControl<Border>("AlertOverlay")!.IsVisible);
        Assert.Contains(ShortcutsCatalog.DisplayName(ShortcutAction.ToggleBadges), view.FindControl<TextBlock>("AlertMessage")!.Text);
        // The refused key is not recorded: ToggleHints keeps its binding ("i", 0).
        Assert.Equal(new ShortcutBinding("i", 0), Lie(reglages, ShortcutAction.ToggleHints));
    }

    [AvaloniaFact]
    public void Reset_restores_the_default_shortcuts()
    {
        var (view, reglages) = Raccourcis();
        Enregistrer(view, reglages, ShortcutAction.ToggleHints, Key.K);
        Assert.Equal(new ShortcutBinding("k", 0), Lie(reglages, ShortcutAction.ToggleHints));

        // Reset asks for confirmation first; the second click confirms it in the alert overlay.
        Click(view.FindControl<Button>("ResetShortcutsButton")!);
        Click(view.FindControl<Button>("AlertConfirmButton")!);

        Assert.Equal(new ShortcutBinding("i", 0), Lie(reglages, ShortcutAction.ToggleHints));
        // No row stays marked custom after the reset.
        Assert.DoesNotContain(reglages.Shortcuts, r => r.IsCustom);
    }

    [AvaloniaFact]
    public async Task A_saved_lichess_token_is_checked_and_disconnect_empties_its_box()
    {
        var reglages = new Settings();
        var view = new SettingsView(reglages);
        new Window { Content = view }.Show();
        var verification = view.FindControl<TextBlock>("UsernameDetectingText")!;
        var verifie = false;
        // Records whether the detecting text ever became visible, since it may appear and hide
        // again between polls.
        verification.PropertyChanged += (_, e) => verifie |= e.Property == Control.IsVisibleProperty && verification.IsVisible;
        // A random token: the check must run but add no account to the settings.
        view.FindControl<TextBox>("LichessTokenBox")!.Text = "lip_" + Guid.NewGuid().ToString("N");

        Click(view.FindControl<Button>("SaveTokenButton")!);
        // Waits up to 750 rounds of 20 ms (about 15 s) until the check has both shown and hidden
        // its text.
        for (int i = 0; i < 750 && (!verifie || verification.IsVisible); i++) await Task.Delay(20);
        Assert.True(verifie);
        Assert.Empty(reglages.Accounts);

        // Reopened, the settings show the stored token in its box.
        var reouverte = new SettingsView(reglages);
        new Window { Content = reouverte }.Show();
        var boite = reouverte.FindControl<TextBox>("LichessTokenBox")!;
        // Disconnect on a second view over the same settings must empty both the box and
        // HasLichessToken.
        Click(reouverte.FindControl<Button>("DisconnectLichessButton")!);
        for (int i = 0; i < 250 && boite.Text is { Length: > 0 }; i++) await Task.Delay(20);

        Assert.Equal(("", false), (boite.Text, reglages.HasLichessToken));
    }

    /// <summary>A licence API as a server that refuses every activation would answer; the trial calls fail as offline.</summary>
    private sealed class Refus : ILicenseApi
    {
        /// <summary>
        /// Only activation returns a response, and its Error text is what LicenseException is
        /// expected to carry as RawReason.
        /// </summary>
        public Task<LicenseResponse> ActivateAsync(string k, string n, CancellationToken ct) =>
            Task.FromResult(new LicenseResponse { Activated = false, Error = "license_key not found" });
        public Task<LicenseResponse> ValidateAsync(string k, string i, CancellationToken ct) => throw new HttpRequestException();
        public Task<LicenseResponse> DeactivateAsync(string k, string i, CancellationToken ct) => throw new HttpRequestException();
        public Task<TrialResponse> RegisterTrialAsync(string m, DateTimeOffset? s, CancellationToken ct) => throw new HttpRequestException();
        public Task<TrialResponse> VerifyTrialAsync(string m, string t, CancellationToken ct) => throw new HttpRequestException();
        public Task MarkConvertedAsync(string m, string t, CancellationToken ct) => throw new HttpRequestException();
        public Task MarkDeactivatedAsync(string m, string c, CancellationToken ct) => throw new HttpRequestException();
        public Task<AnalysisQuotaResponse> ConsumeAnalysisAsync(string m, int a, CancellationToken ct) => throw new HttpRequestException();
        public Task<string> IssueLicenseTokenAsync(string k, string i, string m, CancellationToken ct) => throw new HttpRequestException();
        public Task<MagicCodeResponse> RedeemMagicCodeAsync(string c, string m, CancellationToken ct) => throw new HttpRequestException();
        public Task<MagicCodeResponse> VerifyMagicCodeAsync(string c, string m, CancellationToken ct) => throw new HttpRequestException();
    }

    /// <summary>A trial begun in a fresh vault, seen again <paramref name="jours"/> days later.</summary>
    private static LicenseManager Essai(int jours)
    {
        var coffre = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid());
        var debut = DateTimeOffset.Now;
        // The first manager, on the empty vault at the start time, begins the trial. The second,
        // on the same vault, sees the clock moved on by jours days; the tests pass 8 and expect
        // the trial to be expired.
        new LicenseManager(new LicenseVault(coffre), new Refus(), () => debut);
        return new LicenseManager(new LicenseVault(coffre), new Refus(), () => debut.AddDays(jours));
    }

    [AvaloniaFact]
    public void The_gate_shows_when_the_trial_has_expired()
    {
        var etat = Essai(8).Snapshot;
        var gate = new LicenseGate();
        // Apply takes only the status. The gate's title is then expected to mention the trial.
        gate.Apply(etat.Status);

        Assert.Equal(LicenseStatus.TrialExpired, etat.Status);
        Assert.True(etat.IsBlocked);
        Assert.Contains("essai", gate.FindControl<TextBlock>("GateTitle")!.Text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task A_refused_activation_leaves_the_expired_trial_locked()
    {
        var licence = Essai(8);

        // The key goes to Refus, whose refusal surfaces as a LicenseException.
        var refus = await Assert.ThrowsAsync<LicenseException>(() => licence.ActivateAsync("CLE-REFUSEE-0000"));

        Assert.Equal("license_key not found", refus.RawReason);
        Assert.Equal(LicenseStatus.TrialExpired, licence.Snapshot.Status);
        // A refused key must not be stored, so the trial stays expired and full analysis stays
        // locked.
        Assert.False(licence.Snapshot.HasStoredCredential);
        Assert.False(licence.CanRunFullAnalysis);
    }

    /// <summary>A file picker that answers with one path. Avalonia keeps its storage interfaces from user
    /// code (headless has no picker), so the picker and its file are proxies, put in the window's place.</summary>
    public class Selecteur : DispatchProxy
    {
        /// <summary>
        /// Each proxy, whether the picker or a file, carries its own path, set right after Create.
        /// </summary>
        private string _chemin = "";

        private static T Sur<T>(string chemin)
        {
            // Create builds a T whose calls all go to Invoke below. The cast back to Selecteur
            // reaches the path field.
            var p = Create<T, Selecteur>();
            ((Selecteur)(object)p!)._chemin = chemin;
            return p;
        }

        /// <summary>
        /// The private field is found by reflection; if GetField returns null, the ! lets SetValue
        /// throw.
        /// </summary>
        public static void Poser(TopLevel fenetre, string chemin) => typeof(TopLevel)
            .GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(fenetre, Sur<IStorageProvider>(chemin));

        /// <summary>
        /// Answers each member by name: both capability flags are true, the save picker returns a
        /// file proxy on the same path, the file gives its name and path, and the write stream
        /// creates or truncates the file. Any other member throws NotSupportedException naming it.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name switch
        {
            "get_CanSave" or "get_CanOpen" => true,
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Sur<IStorageFile>(_chemin)),
            "get_Name" => Path.GetFileName(_chemin),
            "get_Path" => new Uri(_chemin),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(_chemin)),
            "Dispose" => null,
            _ => throw new NotSupportedException(m.Name),
        };
    }

    [Fact]
    public void The_licence_texts_that_About_opens_ship_beside_the_program()
    {
        // AboutView opens Licenses/<name>.txt in the program's folder (here the test run's, which the build fills alike).
        foreach (var nom in new[] { "Stockfish-GPLv3", "Stockfish-AUTHORS", "Pieces-ATTRIBUTION" })
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Licenses", nom + ".txt")), nom);
    }

    [AvaloniaFact]
    public async Task A_diagnostic_export_writes_its_json()
    {
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var fenetre = new Window();
        // The proxy goes on the window before the export, so the save dialog answers with chemin
        // at once.
        Selecteur.Poser(fenetre, chemin);

        await SupportDiagnostics.ExportAsync(fenetre);

        using var json = JsonDocument.Parse(File.ReadAllText(chemin));
        Assert.Equal("Dallenex", json.RootElement.GetProperty("product").GetString());
        var evenements = json.RootElement.GetProperty("report").GetProperty("events").EnumerateArray();
        // The export's own supportExported event is expected among the events of the report it
        // writes.
        Assert.Contains(evenements, e => e.GetProperty("kind").GetString() == "supportExported");
    }
}
