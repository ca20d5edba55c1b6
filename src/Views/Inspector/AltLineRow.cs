using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>Un demi-coup d&#39;une ligne d&#39;analyse, partagé entre le moteur
/// (<see cref="EngineLineRow" />) et les lignes alternatives, afin que les deux
/// pastilles rendent par le même canal.
/// <para>
///     <see cref="MoveIndex" /> vaut l&#39;indice du coup dans <see cref="LineMoves" />.
/// </para>
/// </summary>
public sealed class PvMove
{
    /// <summary>Le demi-coup, tel qu&#39;affiché.</summary>
    public required string Text { get; init; }

    /// <summary>Marque le demi-coup comme étape de la ligne.</summary>
    public bool IsStep { get; init; }

    /// <summary>Les demi-coups de la ligne, pour rejouer jusqu&#39;à celui-ci.</summary>
    public IReadOnlyList<string>? LineMoves { get; init; }

    /// <summary>
    ///     Demi-coup du <see cref="Text" /> dans <see cref="LineMoves" /> (0 à N−1) —
    ///     <c>-1</c> pour le glyphe de repli.
    /// </summary>
    public int MoveIndex { get; init; }

    public double FontSize { get; init; } = 12d;

    /// <summary>Égalité structurelle : même texte, même corps, même étape, même indice, mêmes coups de ligne.</summary>
    public bool MemeJeton(PvMove autre)
    {
        // FontSize is compared with exact equality; the trailing "…" token gets its size from
        // EchelleDeTexte, so it only matches a token built with the same value.
        if (!string.Equals(Text, autre.Text, StringComparison.Ordinal) ||
            FontSize != autre.FontSize || IsStep != autre.IsStep || MoveIndex != autre.MoveIndex)
            return false;
        // When both lists are the same instance, or both are null, the element check is skipped
        // and the tokens are equal.
        if (ReferenceEquals(LineMoves, autre.LineMoves))
            return true;
        // If only one side has no line, the tokens differ, even when the other line is empty.
        if (LineMoves is null || autre.LineMoves is null)
            return false;
        if (LineMoves.Count != autre.LineMoves.Count)
            return false;
        // Moves are compared by ordinal, so case matters.
        for (var i = 0; i < LineMoves.Count; i++)
            if (!string.Equals(LineMoves[i], autre.LineMoves[i], StringComparison.Ordinal))
                return false;
        return true;
    }
}

/// <summary>
///     Une ligne du panneau des lignes alternatives. Les pastilles (<see cref="Moves" />)
///     sont exposées dans <see cref="DisplayMoves" />, qui porte un garde-fou <c>…</c>
///     en queue de ligne.
/// </summary>
public sealed partial class AltLineRowVm : ObservableObject
{
    /// <summary><see langword="true" /> ⇒ la ligne a été coupée.</summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Position of the alternative line in the panel.
    /// </summary>
    public required int Index { get; init; }

    public string? Name { get; init; }

    public bool HasName => !string.IsNullOrEmpty(Name);

    /// <summary>
    /// Colour that identifies this line.
    /// </summary>
    public required IBrush Tint { get; init; }

    /// <summary>Note de la ligne — <see langword="null" /> ou vide ⇒ pas de pastille de note.</summary>
    public string? Score { get; init; }

    public bool HasScore => !string.IsNullOrEmpty(Score);

    public required IBrush ScoreBackground { get; init; }

    public required IBrush ScoreForeground { get; init; }

    /// <summary>Les demi-coups de la ligne.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DisplayMoves))]
    public partial IReadOnlyList<PvMove> Moves { get; set; } = [];

    /// <summary>
    ///     <see cref="Moves" />, avec le garde-fou <c>…</c> ajouté en queue de ligne ;
    ///     une ligne dont le dernier demi-coup <em>est</em> « … » est rendue telle quelle.
    /// </summary>
    public IReadOnlyList<PvMove> DisplayMoves
    {
        // Appends a "…" token with MoveIndex -1 unless the last move already reads "…", so the
        // tail never shows two of them. An empty Moves gets just the "…". A new list is built on
        // every read.
        get => Moves.LastOrDefault()?.Text == "…"
            ? Moves
            : [.. Moves, new PvMove {Text = "…", FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12d), MoveIndex = -1}];
    }

    /// <summary>
    /// Marks the row as the alternative line currently in use.
    /// </summary>
    [ObservableProperty] public partial bool IsActive { get; set; }
}

/// <summary>Une ligne de la timeline de temps d&#39;une partie.</summary>
public sealed class TimeProfileRow : INotifyPropertyChanged
{
    private bool _isCurrent;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Half-move number of this row in the game.
    /// </summary>
    public required int Ply { get; init; }

    public required string NumberLabel { get; init; }

    public required string San { get; init; }

    /// <summary>
    /// Length of the time bar for this move, relative to the other rows.
    /// </summary>
    public required double Ratio { get; init; }

    public required string TimeLabel { get; init; }

    public required bool IsWhite { get; init; }

    /// <summary>
    /// Bar colours follow the side that moved: light for White, grey for Black.
    /// </summary>
    private static readonly IBrush TimeBarWhite = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2), 1);

    private static readonly IBrush TimeBarBlack = new SolidColorBrush(Color.FromRgb(0x73, 0x73, 0x73), 1);

    private static readonly IBrush SanSecondary = new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xC2), 1);

    /// <summary>
    /// White at 0.06 opacity, so the current row is a faint tint over the panel background.
    /// </summary>
    private static readonly IBrush CurrentRowFill = new SolidColorBrush(Colors.White, 0.06);

    public IBrush BarBrush => IsWhite ? TimeBarWhite : TimeBarBlack;

    /// <summary>Demi-coup courant ; un changement notifie <see cref="SanWeight"/>, <see cref="SanBrush"/> et <see cref="RowBackground"/>.</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            // Returning early on no change keeps the three dependent properties from being
            // notified again for nothing.
            if (_isCurrent == value) return;
            _isCurrent = value;
            // No notification is sent for IsCurrent itself; only the properties derived from it
            // are notified.
            foreach (var name in new[] { nameof(SanWeight), nameof(SanBrush), nameof(RowBackground) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Le demi-coup courant est en semi-gras, les autres en normal.</summary>
    public FontWeight SanWeight => IsCurrent ? FontWeight.SemiBold : FontWeight.Normal;

    public IBrush SanBrush => IsCurrent ? Brushes.White : SanSecondary;

    public IBrush RowBackground => IsCurrent ? CurrentRowFill : Brushes.Transparent;
}

/// <summary>Une ligne du récapitulatif des classements, avec les compteurs des deux camps.</summary>
public sealed class ClassificationRow
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    public required string Glyph { get; init; }

    public required IBrush Tint { get; init; }

    /// <summary>
    /// Counts arrive already formatted as text, so this row does no number formatting.
    /// </summary>
    public required string WhiteCount { get; init; }

    public required string BlackCount { get; init; }

    public required IBrush WhiteCountBrush { get; init; }

    public required IBrush BlackCountBrush { get; init; }
}
