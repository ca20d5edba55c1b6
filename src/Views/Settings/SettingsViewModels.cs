using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallenex.Windows.Views.Settings;

/// <summary>Appearance preference: system mode or explicit light/dark.</summary>
public enum AppearancePreference
{
    /// <summary>Follow the OS appearance setting.</summary>
    System,

    /// <summary>Force light appearance.</summary>
    Light,

    /// <summary>Force dark appearance.</summary>
    Dark,
}

/// <summary>Online platform.</summary>
public enum OnlinePlatform
{
    /// <summary>Chess.com.</summary>
    Chesscom,

    /// <summary>Lichess.</summary>
    Lichess,
}

/// <summary>Settings tabs.</summary>
public enum SettingsTab
{
    Accounts,
    Analysis,
    Appearance,
    Sounds,
    Shortcuts,
    Storage,
    License,
}

/// <summary>Notation language: French (default) or English.</summary>
public enum NotationStyle
{
    /// <summary>
    /// French is declared first, so it is the default value of this enum.
    /// </summary>
    French,
    English,
}

/// <summary>Actions that can be bound to a keyboard shortcut.</summary>
public enum ShortcutAction
{
    /// <summary>
    /// Each action is bound to at most one key combination; renaming a member may break stored
    /// bindings.
    /// </summary>
    NavigatePrevious,
    NavigateNext,
    JumpPrevMistake,
    JumpNextMistake,
    JumpPrevBranchPoint,
    GhostStepBack,
    GhostStepForward,
    CycleSiblingsNext,
    CycleSiblingsPrev,
    TreeSiblingNext,
    TreeSiblingPrev,
    VariationNext,
    VariationPrev,
    CycleHoveredLineUp,
    CycleHoveredLineDown,
    ToggleGhost,
    ToggleHints,
    ToggleBadges,
    ExitMode,
    DeleteMove,
    DeleteVariation,
    PromoteToMainLine,
    PromoteVariation,
    Undo,
    Redo,
    GhostMove1,
    GhostMove2,
    GhostMove3,
}

/// <summary>Sound theme pack.</summary>
public enum SoundPack
{
    /// <summary>
    /// Synth is declared first and is therefore the default pack.
    /// </summary>
    Synth,
    Wood,
}

/// <summary>Text scale steps, as the values stored in Settings.TextScale.</summary>
public static class TextScaleMode
{
    public const double Normal = Services.CransDeTexte.Normal;
    public const double Large = Services.CransDeTexte.Grand;
    public const double ExtraLarge = Services.CransDeTexte.TresGrand;
}

/// <summary>Expandable stats of an online account, fetched on first expand.</summary>
public sealed partial class AccountStats(OnlineAccount account) : ObservableObject
{
    public OnlineAccount Account { get; } = account;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _hasLoaded;
    [ObservableProperty] private int? _gamesCount;
}
