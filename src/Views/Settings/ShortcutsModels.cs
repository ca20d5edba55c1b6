/*
 * Supplies the shortcut settings rows. ShortcutsCatalog maps each ShortcutAction to a localized
 * label and to a factory-default ShortcutBinding, and ShortcutRow pairs one action with its
 * current binding for the settings list. A row reads its label and its IsCustom state back from
 * the catalog on every access, so editing Defaults changes which rows show as customized. Setting
 * a row's Binding raises change notifications for every value derived from it, and IsRecording is
 * raised together with its inverse.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Dallenex.Windows.Views.Settings;

/// <summary>
///  Catalog of canonical shortcut labels + factory defaults.
/// </summary>
public static class ShortcutsCatalog
{
    /// <summary>
    /// Labels come through Loc.T, except for the three engine-line entries and any unlisted action.
    /// The engine-line entries build a French string from the action's offset from GhostMove1 plus
    /// one, so GhostMove2 reads 2 only if it directly follows GhostMove1. Any action not listed
    /// falls back to its enum name.
    /// </summary>
    public static string DisplayName(ShortcutAction action) => action switch
    {
        ShortcutAction.NavigatePrevious         => Dallenex.Windows.Localization.Loc.T("Reglages.CoupPrecedent"),
        ShortcutAction.NavigateNext             => Dallenex.Windows.Localization.Loc.T("Reglages.CoupSuivant"),
        ShortcutAction.JumpPrevMistake          => Dallenex.Windows.Localization.Loc.T("Reglages.FautePrecedente"),
        ShortcutAction.JumpNextMistake          => Dallenex.Windows.Localization.Loc.T("Reglages.FauteSuivante"),
        ShortcutAction.JumpPrevBranchPoint      => Dallenex.Windows.Localization.Loc.T("Reglages.BranchePrecedente"),
        ShortcutAction.GhostStepBack            => Dallenex.Windows.Localization.Loc.T("Reglages.ApercuReculerCoup"),
        ShortcutAction.GhostStepForward         => Dallenex.Windows.Localization.Loc.T("Reglages.ApercuAvancerCoup"),
        ShortcutAction.CycleSiblingsNext        => Dallenex.Windows.Localization.Loc.T("Reglages.VarianteLigneSuivante"),
        ShortcutAction.CycleSiblingsPrev        => Dallenex.Windows.Localization.Loc.T("Reglages.VarianteLignePrecedente"),
        ShortcutAction.TreeSiblingNext          => Dallenex.Windows.Localization.Loc.T("Reglages.ArbreVarianteSuivante"),
        ShortcutAction.TreeSiblingPrev          => Dallenex.Windows.Localization.Loc.T("Reglages.ArbreVariantePrecedente"),
        ShortcutAction.VariationNext            => Dallenex.Windows.Localization.Loc.T("Reglages.VarianteSuivante"),
        ShortcutAction.VariationPrev            => Dallenex.Windows.Localization.Loc.T("Reglages.VariantePrecedente"),
        ShortcutAction.CycleHoveredLineUp       => Dallenex.Windows.Localization.Loc.T("Reglages.SurvolerLignePrecedente"),
        ShortcutAction.CycleHoveredLineDown     => Dallenex.Windows.Localization.Loc.T("Reglages.SurvolerLigneSuivante"),
        ShortcutAction.ToggleGhost              => Dallenex.Windows.Localization.Loc.T("Reglages.ActiverDesactiverApercu"),
        ShortcutAction.ToggleHints              => Dallenex.Windows.Localization.Loc.T("Reglages.FlechesModeSuivant"),
        ShortcutAction.ToggleBadges             => Dallenex.Windows.Localization.Loc.T("Reglages.BadgesClassification"),
        ShortcutAction.ExitMode                 => Dallenex.Windows.Localization.Loc.T("Reglages.QuitterModeAnnuler"),
        ShortcutAction.DeleteMove               => Dallenex.Windows.Localization.Loc.T("Reglages.SupprimerCoup"),
        ShortcutAction.DeleteVariation          => Dallenex.Windows.Localization.Loc.T("Reglages.SupprimerVariante"),
        ShortcutAction.PromoteToMainLine        => Dallenex.Windows.Localization.Loc.T("Reglages.PromouvoirLignePrincipale"),
        ShortcutAction.PromoteVariation         => Dallenex.Windows.Localization.Loc.T("Reglages.PromouvoirVariante"),
        ShortcutAction.Undo                      => Dallenex.Windows.Localization.Loc.T("Chrome.Annuler"),
        ShortcutAction.Redo                      => Dallenex.Windows.Localization.Loc.T("Reglages.Retablir"),
        ShortcutAction.GhostMove1 or ShortcutAction.GhostMove2 or ShortcutAction.GhostMove3
                                                => $"Jouer la ligne {action - ShortcutAction.GhostMove1 + 1} du moteur",
        _                                       => action.ToString(),
    };

    /// <summary>
    ///  Factory default for each action. Returns an empty binding for an
    ///  action without a default.
    /// </summary>
    public static ShortcutBinding Default(ShortcutAction action)
    {
        // Linear scan of Defaults, where the first pair with a matching action wins.
        foreach (var (act, binding) in Defaults)
            if (act == action) return binding;
        // An action without a default gets an empty key with mask 0, whose DisplayString is empty,
        // so its row shows no caps. A new instance each call still compares equal, because
        // ShortcutBinding equality is by key and mask.
        return new ShortcutBinding(string.Empty, 0);
    }

    /// <summary>
    /// Primary-key defaults use CommandBit, the same bit RecordedMask stores for Ctrl. Recording
    /// Ctrl+Z therefore yields ("z", 4), which equals the Undo default, so the row is not flagged
    /// as custom. No two entries share both key and mask.
    /// </summary>
    public static IReadOnlyList<(ShortcutAction, ShortcutBinding)> Defaults { get; } =
        new (ShortcutAction, ShortcutBinding)[]
        {
            (ShortcutAction.NavigatePrevious,     new ShortcutBinding("left",   0)),
            (ShortcutAction.NavigateNext,         new ShortcutBinding("right",  0)),
            (ShortcutAction.JumpPrevMistake,      new ShortcutBinding("left",   ShortcutBinding.CommandBit)),
            (ShortcutAction.JumpNextMistake,      new ShortcutBinding("right",  ShortcutBinding.CommandBit)),
            (ShortcutAction.JumpPrevBranchPoint,  new ShortcutBinding("left",   ShortcutBinding.OptionBit)),
            (ShortcutAction.GhostStepBack,        new ShortcutBinding("left",   ShortcutBinding.ShiftBit)),
            (ShortcutAction.GhostStepForward,     new ShortcutBinding("right",  ShortcutBinding.ShiftBit)),
            (ShortcutAction.CycleSiblingsNext,    new ShortcutBinding("tab",    0)),
            (ShortcutAction.CycleSiblingsPrev,    new ShortcutBinding("tab",    ShortcutBinding.ShiftBit)),
            (ShortcutAction.TreeSiblingNext,      new ShortcutBinding("tab",    ShortcutBinding.CommandBit)),
            (ShortcutAction.TreeSiblingPrev,      new ShortcutBinding("tab",    ShortcutBinding.CommandBit | ShortcutBinding.ShiftBit)),
            (ShortcutAction.VariationNext,        new ShortcutBinding("down",   0)),
            (ShortcutAction.VariationPrev,        new ShortcutBinding("up",     0)),
            (ShortcutAction.CycleHoveredLineUp,   new ShortcutBinding("up",     ShortcutBinding.OptionBit)),
            (ShortcutAction.CycleHoveredLineDown, new ShortcutBinding("down",   ShortcutBinding.OptionBit)),
            (ShortcutAction.ToggleGhost,          new ShortcutBinding("g",      ShortcutBinding.OptionBit | ShortcutBinding.CommandBit)),
            (ShortcutAction.ToggleHints,          new ShortcutBinding("i",      0)),
            (ShortcutAction.ToggleBadges,         new ShortcutBinding("b",      0)),
            (ShortcutAction.ExitMode,             new ShortcutBinding("escape", 0)),
            (ShortcutAction.DeleteMove,           new ShortcutBinding("delete", 0)),
            (ShortcutAction.DeleteVariation,      new ShortcutBinding("delete", ShortcutBinding.ShiftBit)),
            (ShortcutAction.PromoteToMainLine,    new ShortcutBinding("up",     ShortcutBinding.CommandBit)),
            (ShortcutAction.PromoteVariation,     new ShortcutBinding("up",     ShortcutBinding.CommandBit | ShortcutBinding.ShiftBit)),
            (ShortcutAction.Undo,                 new ShortcutBinding("z",      ShortcutBinding.CommandBit)),
            (ShortcutAction.Redo,                 new ShortcutBinding("y",      ShortcutBinding.CommandBit)),
            (ShortcutAction.GhostMove1,           new ShortcutBinding("1",      0)),
            (ShortcutAction.GhostMove2,           new ShortcutBinding("2",      0)),
            (ShortcutAction.GhostMove3,           new ShortcutBinding("3",      0)),
        };
}

/// <summary>
///  Observable row backing one entry in ReglagesWindow's Shortcuts
///  tab. `IsRecording` flips while the user waits to capture the
///  next chord (a full combination of keyboard and modifier keys);
///  the list observes it via INotifyPropertyChanged.
/// </summary>
public sealed class ShortcutRow : INotifyPropertyChanged
{
    /// <summary>
    /// Stores the binding without raising any notification; it may be a saved custom binding or the
    /// catalog default.
    /// </summary>
    public ShortcutRow(ShortcutAction action, ShortcutBinding binding)
    {
        Action = action;
        _binding = binding;
    }

    public ShortcutAction Action { get; }
    /// <summary>
    /// Computed on each read rather than cached.
    /// </summary>
    public string DisplayName => ShortcutsCatalog.DisplayName(Action);

    public ShortcutBinding Binding
    {
        get => _binding;
        // Raises every property derived from the binding, with no equality check, so assigning an
        // equal binding still refreshes the bound views.
        set
        {
            _binding = value;
            Raise(nameof(Binding));
            Raise(nameof(DisplayString));
            Raise(nameof(Caps));
            Raise(nameof(IsCustom));
        }
    }
    /// <summary>
    /// Backing value read directly by DisplayString, Caps and IsCustom, which is why the setter
    /// raises all three along with Binding. For example, Caps splits "Ctrl+Alt+K" into "Ctrl",
    /// "Alt" and "K", and splits an empty binding into no caps at all.
    /// </summary>
    ShortcutBinding _binding;

    /// <summary>Single pre-formatted string; the per-cap pill list is
    ///  exposed via `Caps`.</summary>
    public string DisplayString => _binding.DisplayString;

    /// <summary>Pre-split display caps from `DisplayString` (split on
    ///  `+`), so a bare `D` shows a single pill, `Ctrl+D` two pills, and
    ///  `Ctrl+Alt+K` three pills.</summary>
    public IReadOnlyList<string> Caps =>
        _binding.DisplayString.Split('+', System.StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Runs the catalog lookup on each read. Because comparison is by value, a binding set back to
    /// the default's key and mask reads as not custom.
    /// </summary>
    public bool IsCustom => !_binding.Equals(ShortcutsCatalog.Default(Action));

    public bool IsRecording
    {
        get => _isRecording;
        // Raises IsNotRecording alongside IsRecording so bindings to either side flip together.
        // There is no equality check, so setting the same value still notifies.
        set { _isRecording = value; Raise(nameof(IsRecording)); Raise(nameof(IsNotRecording)); }
    }
    bool _isRecording;

    /// <summary>
    /// Inverse of IsRecording for visibility bindings, kept in step only through the IsRecording
    /// setter.
    /// </summary>
    public bool IsNotRecording => !_isRecording;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Shared by the setters; it does nothing while no listener is attached.
    /// </summary>
    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
