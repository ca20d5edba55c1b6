using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Insights;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Services;

/// <summary>Réglages de l'application, chargés et enregistrés par <see cref="AppSettings"/> :
/// chaque propriété publique scalaire et modifiable est persistée sous son nom.</summary>
public sealed partial class Settings : ObservableObject
{
    // Apparence et interface.
    [ObservableProperty] private AppearancePreference _appearance = AppearancePreference.System;
    [ObservableProperty] private bool _tooltipsEnabled = true;
    [ObservableProperty] private double _textScale = CransDeTexte.Normal;
    [ObservableProperty] private NotationStyle _notation = NotationStyle.French;
    [ObservableProperty] private string _boardTheme = "brown";
    [ObservableProperty] private string _pieceStyle = Views.PieceSets.DefaultId;
    [ObservableProperty] private SettingsTab _activeTab = SettingsTab.Accounts;
    [ObservableProperty] private bool _onboardingSeen;

    // Sons.
    [ObservableProperty] private bool _soundsEnabled = true;
    [ObservableProperty] private double _soundsVolume = 0.7;
    [ObservableProperty] private SoundPack _soundPack = SoundPack.Synth;

    // Analyse.
    [ObservableProperty] private bool _quietAnalysis;
    [ObservableProperty] private bool _autoAnalyzeOnOpen = true;
    [ObservableProperty] private int _liveLineCount = 3;
    [ObservableProperty] private bool _forkPromptEnabled = true;
    [ObservableProperty] private ArrowMode _arrowMode = ArrowMode.Auto;
    [ObservableProperty] private bool _engineArrowsAll;
    [ObservableProperty] private bool _treeArrowsAll;

    // Session : panneaux et mise en page.
    [ObservableProperty] private bool _inspectorVisible = true;
    [ObservableProperty] private double _inspectorPaneWidth;
    [ObservableProperty] private double _movesColumnWidth;
    [ObservableProperty] private bool _altLinesCollapsed;
    [ObservableProperty] private double _branchesPanelHeight;
    [ObservableProperty] private bool _branchesPanelCollapsed;
    [ObservableProperty] private double _notesPanelHeight;
    [ObservableProperty] private bool _notesPanelCollapsed;
    [ObservableProperty] private double _gameWindowWidth;
    [ObservableProperty] private double _gameWindowHeight;

    // Explorateur et aperçu (fantôme).
    [ObservableProperty] private bool _explorerCollapsed;
    [ObservableProperty] private string? _explorerSource;
    [ObservableProperty] private string _explorerStudyFolder = string.Empty;
    [ObservableProperty] private double _explorerSplitTop;
    [ObservableProperty] private double _ghostSplitHeight;
    [ObservableProperty] private bool _ghostPanelArrows;
    [ObservableProperty] private bool _ghostArrowPlaysLine;
    [ObservableProperty] private bool _ghostProjectOnBoard = true;
    [ObservableProperty] private string _ghostCollectionPlayers = string.Empty;
    [ObservableProperty] private string _ghostPrimarySource = string.Empty;
    [ObservableProperty] private string _ghostExtraSources = string.Empty;

    // Bibliothèque, exercices, statistiques, paquets.
    [ObservableProperty] private bool _librarySidebarHidden;
    [ObservableProperty] private bool _libraryPreviewHidden;
    [ObservableProperty] private bool _libraryPreviewFlipped;
    [ObservableProperty] private string _librarySortId = string.Empty;
    [ObservableProperty] private string _exercisesLot = string.Empty;
    [ObservableProperty] private bool _exercisesPreviewVisible = true;
    [ObservableProperty] private bool _exercisesPreviewFlipped;
    [ObservableProperty] private string _insightsScope = "me";
    [ObservableProperty] private string? _insightsAccountFilter;
    [ObservableProperty] private string? _insightsGranularity;
    [ObservableProperty] private string? _packAuthor;
    [ObservableProperty] private string? _lastDetectedLichessUsername;

    /// <summary>Comptes en ligne (clé "_accounts" du fichier).</summary>
    public ObservableCollection<OnlineAccount> Accounts { get; } = new();

    /// <summary>Une ligne par action, au défaut du catalogue (clé "_shortcuts").</summary>
    public IReadOnlyList<ShortcutRow> Shortcuts { get; } = Enum.GetValues<ShortcutAction>()
        .Select(a => new ShortcutRow(a, ShortcutsCatalog.Default(a))).ToList();

    /// <summary>Jeton Lichess : gardé chiffré dans le coffre, jamais dans le JSON.</summary>
    [NonPersisted]
    public string? LichessToken
    {
        get => SecretsVault.Shared.LichessToken is { Length: > 0 } t ? t : null;
        set
        {
            SecretsVault.Shared.LichessToken = value ?? string.Empty;
            SecretsVault.Shared.Save();
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasLichessToken));
        }
    }

    public bool HasLichessToken => LichessToken is not null;

    public string LibraryPath => LibraryPaths.LibraryDir;
    public string AnalysisCachePath => LibraryPaths.AnalysisCacheDir;
    public string LichessCachePath => Path.Combine(AppContext.BaseDirectory, "lichess-cache");

    public void RemoveAccount(Guid id)
    {
        if (Accounts.FirstOrDefault(a => a.Id == id) is { } compte) Accounts.Remove(compte);
    }

    /// <summary>La ligne d'une autre action qui porte déjà <paramref name="binding"/>, ou null.</summary>
    public ShortcutRow? ShortcutConflict(ShortcutBinding binding, ShortcutAction action) =>
        binding.Key.Length == 0 ? null
            : Shortcuts.FirstOrDefault(r => r.Action != action && r.Binding.Equals(binding));

    public void ResetShortcuts()
    {
        foreach (var r in Shortcuts) r.Binding = ShortcutsCatalog.Default(r.Action);
    }

    /// <summary>Demande l'écriture du fichier (différée, voir <see cref="AppSettings"/>).</summary>
    public void Save() => AppSettings.Save();
}
