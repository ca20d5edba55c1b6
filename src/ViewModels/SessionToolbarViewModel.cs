/*
 * Holds the session toolbar's display state and turns its button presses into calls on delegates
 * that the owning session assigns. The session sets the backing properties (study flag, ECO code
 * and name, analyze label, arrow mode, toggles). Generated notifications and the partial
 * On…Changed hooks then raise change events for every computed property read from them, so bound
 * controls refresh. Commands only invoke the matching Action and never change state themselves. A
 * second set of names, used by the code-built toolbar, routes to the same state and handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.ViewModels;

public sealed partial class SessionToolbarViewModel : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStudySession))] private bool _isStudy;
    [ObservableProperty] private string? _ecoCode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SessionTitle))] private string? _ecoName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnalyzeLabelWidest))] private string _analyzeLabel = "Analyser";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnalyzeLabelWidest))] private string? _analyzeLabelReserve;
    /// <summary>
    /// True only while MontrerProgression runs, so OnAnalyzeLabelChanged can tell a progress label
    /// from any other assignment and keep the reservation.
    /// </summary>
    private bool _poseProgression;

    /// <summary>Pose le libellé du bouton d'analyse : le texte courant de la barre
    /// d'avancement (dans <paramref name="reserve"/>) s'efface — il avait réservé la
    /// place. <paramref name="reserve"/> est null hors calcul.</summary>
    public void MontrerProgression(string libelle, string? reserve)
    {
        _poseProgression = true;
        // The reservation is set before the label, so AnalyzeLabelWidest already includes it when
        // the label change is announced. The raised flag stops OnAnalyzeLabelChanged from clearing
        // it.
        AnalyzeLabelReserve = reserve;
        AnalyzeLabel = libelle;
        // Lowered again so that any later direct assignment of AnalyzeLabel drops the reservation.
        _poseProgression = false;
    }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAnalyze))] private bool _isAnalyzeEnabled = true;
    [ObservableProperty] private string? _analyzeTooltip;
    [ObservableProperty] private string _ghostLabel = "Aperçu";
    /// <summary>
    /// Every property derived from ArrowMode, aliases included, must appear in this list. A new
    /// derived property left out would not refresh when the mode changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEngineHints), nameof(ArrowIcon),
        nameof(IsArrowAuto), nameof(IsArrowEngine), nameof(IsArrowStudy), nameof(IsArrowNone),
        nameof(AreArrowsShown), nameof(ArrowModeIcon), nameof(IsArrowModeAuto), nameof(IsArrowModeEngine),
        nameof(IsArrowModeStudy), nameof(IsArrowModeNone))]
    private ArrowMode _arrowMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBadges))] private bool _showClassificationBadges;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAutoPlaying), nameof(AutoPlayLabel))] private bool _arrowPlaysLine;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSoundEnabled), nameof(SoundLabel))] private bool _soundEnabled = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpeningExplorerVisible))] private bool _explorerVisible;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnalysisPanelVisible))] private bool _inspectorVisible;

    /// <summary>
    /// These three are not covered by attributes; OnEcoCodeChanged raises them. A null or empty
    /// code shows "—" at opacity 0, so the slot keeps its space but stays invisible.
    /// </summary>
    public bool HasEco => !string.IsNullOrEmpty(EcoCode);
    public string EcoCodeDisplay => HasEco ? EcoCode! : "—";
    public double EcoOpacity => HasEco ? 1.0 : 0.0;

    /// <summary>
    /// Falls back to the localized default when the tooltip is null or empty.
    /// OnAnalyzeTooltipChanged announces the change.
    /// </summary>
    public string AnalyzeTooltipDisplay =>
        !string.IsNullOrEmpty(AnalyzeTooltip) ? AnalyzeTooltip! : Loc.T("Session.AnalyserPartie");

    public bool ShowEngineHints => ArrowMode != ArrowMode.None;

    /// <summary>
    /// Auto and None both fall to the default arm and share the lightbulb icon.
    /// </summary>
    public string ArrowIcon => ArrowMode switch
    {
        ArrowMode.Engine => "IconCpu",
        ArrowMode.Study => "IconBookFill",
        _ => "IconLightbulbFill",
    };

    public bool IsArrowAuto => ArrowMode == ArrowMode.Auto;
    public bool IsArrowEngine => ArrowMode == ArrowMode.Engine;
    public bool IsArrowStudy => ArrowMode == ArrowMode.Study;
    public bool IsArrowNone => ArrowMode == ArrowMode.None;

    /// <summary>
    /// Announced by OnArrowPlaysLineChanged. AutoPlayLabel, which reads this, is announced through
    /// the attribute on _arrowPlaysLine.
    /// </summary>
    public string ArrowTooltip =>
        Loc.T(ArrowPlaysLine ? "Session.FlecheConstruitLigne" : "Session.FlecheConstruitLigneDesarme");

    public string SoundTooltip =>
        SoundEnabled ? Loc.T("Session.Couper") : Loc.T("Session.Reactiver");

    /// <summary>
    /// Assigned by the owner. While a handler is null, its commands do nothing.
    /// </summary>
    public Action? OnHub { get; set; }
    public Action? OnTrain { get; set; }
    public Action? OnSnapshots { get; set; }
    public Action? OnPositionBuilder { get; set; }
    public Action? OnAnalyze { get; set; }
    public Action? OnAnalyzeTree { get; set; }
    public Action? OnGhostMenu { get; set; }
    public Action<ArrowMode>? OnChooseArrowMode { get; set; }
    public Action? OnToggleBadges { get; set; }
    public Action? OnToggleArrowPlaysLine { get; set; }
    public Action? OnToggleSound { get; set; }
    public Action? OnFlip { get; set; }
    public Action? OnToggleExplorer { get; set; }
    public Action? OnToggleInspector { get; set; }

    /// <summary>
    /// Commands only forward the press. The owner must update the matching property (for example
    /// SoundEnabled after OnToggleSound) for the toolbar to show the new state.
    /// </summary>
    [RelayCommand] private void Hub() => OnHub?.Invoke();
    [RelayCommand] private void Train() => OnTrain?.Invoke();
    [RelayCommand] private void Snapshots() => OnSnapshots?.Invoke();
    [RelayCommand] private void PositionBuilder() => OnPositionBuilder?.Invoke();
    [RelayCommand] private void Analyze() => OnAnalyze?.Invoke();
    [RelayCommand] private void AnalyzeTree() => OnAnalyzeTree?.Invoke();
    [RelayCommand] private void GhostMenu() => OnGhostMenu?.Invoke();
    [RelayCommand] private void ChooseArrowMode(ArrowMode mode) => OnChooseArrowMode?.Invoke(mode);
    /// <summary>
    /// Computes the mode after the current ArrowMode and sends it to the same handler as
    /// ChooseArrowMode. ArrowMode itself stays unchanged until the owner sets it.
    /// </summary>
    [RelayCommand] private void NextArrowMode() => OnChooseArrowMode?.Invoke(ArrowModeRules.Next(ArrowMode));
    [RelayCommand] private void ToggleBadges() => OnToggleBadges?.Invoke();
    [RelayCommand] private void ToggleArrowPlaysLine() => OnToggleArrowPlaysLine?.Invoke();
    [RelayCommand] private void ToggleSound() => OnToggleSound?.Invoke();
    [RelayCommand] private void Flip() => OnFlip?.Invoke();
    [RelayCommand] private void ToggleExplorer() => OnToggleExplorer?.Invoke();
    [RelayCommand] private void ToggleInspector() => OnToggleInspector?.Invoke();

    /// <summary>
    /// Also announces PositionText and PositionTextOpacity, which are aliases of the ECO display
    /// values.
    /// </summary>
    partial void OnEcoCodeChanged(string? value)
    {
        OnPropertyChanged(nameof(HasEco));
        OnPropertyChanged(nameof(EcoCodeDisplay));
        OnPropertyChanged(nameof(EcoOpacity));
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(PositionTextOpacity));
    }

    // ── Names the toolbar binds to (SessionToolbar.Layout.cs) ─────────────────────────────
    // The toolbar is built in code against these names; each one reads or forwards to the
    // member above that holds the state, so the session keeps setting a single property.

    public bool IsStudySession => IsStudy;
    public bool CanAnalyze => IsAnalyzeEnabled;
    /// <summary>The widest text the analyze button will show, so its width never jumps: the
    /// reservation a progress label made, else the longer of the current label and « Analyser ».</summary>
    public string AnalyzeLabelWidest => AnalyzeLabelReserve
        ?? (AnalyzeLabel.Length > "Analyser".Length ? AnalyzeLabel : "Analyser");
    public bool AreArrowsShown => ShowEngineHints;
    public string ArrowModeIcon => ArrowIcon;
    public bool IsArrowModeAuto => IsArrowAuto;
    public bool IsArrowModeEngine => IsArrowEngine;
    public bool IsArrowModeStudy => IsArrowStudy;
    public bool IsArrowModeNone => IsArrowNone;
    public bool ShowBadges => ShowClassificationBadges;
    /// <summary>The toolbar's "auto play" button is the ghost arrow that plays its line.</summary>
    public bool IsAutoPlaying => ArrowPlaysLine;
    public string AutoPlayLabel => ArrowTooltip;
    public bool IsSoundEnabled => SoundEnabled;
    public string SoundLabel => SoundTooltip;
    public bool IsOpeningExplorerVisible => ExplorerVisible;
    public bool IsAnalysisPanelVisible => InspectorVisible;
    /// <summary>The center of the toolbar: the ECO code, then the opening's name.</summary>
    public string PositionText => EcoCodeDisplay;
    public double PositionTextOpacity => EcoOpacity;
    public string? SessionTitle => EcoName;

    /// <summary>
    /// These aliases reach the same handlers as the earlier commands: AnalyzeGame calls OnAnalyze,
    /// Close calls OnHub, ToggleAutoPlay calls OnToggleArrowPlaysLine, and so on.
    /// </summary>
    [RelayCommand] private void AnalyzeGame() => OnAnalyze?.Invoke();
    [RelayCommand] private void AnalyzeAllBranches() => OnAnalyzeTree?.Invoke();
    [RelayCommand] private void Close() => OnHub?.Invoke();
    [RelayCommand] private void EditPosition() => OnPositionBuilder?.Invoke();
    [RelayCommand] private void FlipBoard() => OnFlip?.Invoke();
    [RelayCommand] private void Ghost() => OnGhostMenu?.Invoke();
    [RelayCommand] private void ToggleAnalysisPanel() => OnToggleInspector?.Invoke();
    [RelayCommand] private void ToggleOpeningExplorer() => OnToggleExplorer?.Invoke();
    [RelayCommand] private void ToggleAutoPlay() => OnToggleArrowPlaysLine?.Invoke();
    [RelayCommand] private void SetArrowMode(ArrowMode mode) => OnChooseArrowMode?.Invoke(mode);

    // Un libellé posé hors de MontrerProgression efface aussi la réservation,
    // pour ne pas laisser de place fantôme.
    partial void OnAnalyzeLabelChanged(string value)
    {
        // The generated setter calls this only when the value actually changes. Re-setting the
        // same label outside MontrerProgression therefore leaves the reservation in place.
        if (!_poseProgression)
            AnalyzeLabelReserve = null;
    }

    /// <summary>
    /// AnalyzeTooltipDisplay is computed, so it needs this explicit notification.
    /// </summary>
    partial void OnAnalyzeTooltipChanged(string? value) => OnPropertyChanged(nameof(AnalyzeTooltipDisplay));

    partial void OnArrowPlaysLineChanged(bool value) => OnPropertyChanged(nameof(ArrowTooltip));

    /// <summary>
    /// SoundTooltip is announced here, while SoundLabel is announced through the attribute on
    /// _soundEnabled.
    /// </summary>
    partial void OnSoundEnabledChanged(bool value) => OnPropertyChanged(nameof(SoundTooltip));
}
