using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>
///     Aperçu de position survolé — égalité par valeur (même fen + cases + orientation + coups).
/// </summary>
public sealed record MiniPreview(string Fen, string From, string To, bool Flipped, string MovesText);

/// <summary>Une ligne du panneau : le meilleur coup et ce qu&#39;il amène (pastilles).</summary>
public sealed partial class EngineLineRow : ObservableObject
{
    /// <summary>
    ///     Demi-coups de la ligne, mutés en place entre les analyses.
    /// </summary>
    public ObservableCollection<PvMove> Moves { get; } = [];

    /// <summary>
    ///     Ligne SANS conversion, parallèle à <see cref="Moves" />.
    /// </summary>
    public IReadOnlyList<string> RawMoves { get; set; } = [];

    /// <summary>
    /// Set while the pointer is over this row.
    /// </summary>
    [ObservableProperty] public partial bool IsHovered { get; set; }

    /// <summary>Première ligne — distingue le meilleur coup du reste (<see cref="IsRest" />).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRest), nameof(IsFirstBg), nameof(IsRestBg))]
    public partial bool IsFirst { get; set; }

    /// <summary>
    /// A ghost line gets neither background; IsFirst still sets the rank styling through IsRest.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFirstBg), nameof(IsRestBg))]
    public partial bool IsGhostLine { get; set; }

    /// <summary>
    /// Follows IsFirst; it is notified whenever IsFirst changes.
    /// </summary>
    public bool IsRest => !IsFirst;

    /// <summary>
    /// At most one of IsFirstBg and IsRestBg is true, and both are false on a ghost line.
    /// </summary>
    public bool IsFirstBg => IsFirst && !IsGhostLine;

    public bool IsRestBg => !IsFirst && !IsGhostLine;

    [ObservableProperty] public partial string Rank { get; set; } = "";

    [ObservableProperty] public partial string Eval { get; set; } = "";

    /// <summary>
    /// Position of the row in the panel.
    /// </summary>
    [ObservableProperty] public partial int Index { get; set; }
}
