/*
 * Wraps a mutable PositionDraft for a position editor, forwarding every property read and write to
 * it and raising both PropertyChanged and a general Changed event only when a stored value
 * actually changes. Board-wide edits and FEN loading raise a notification with an empty property
 * name, so every bound property refreshes. The draft is replaced only through a successful
 * TryLoadFen, and validation issues are turned into French user messages on each read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Dallenex.Windows.Views.PositionBuilder;

public sealed class PositionBuilderModel : INotifyPropertyChanged
{
    private PositionDraft _draft;

    public PositionBuilderModel(string? initialFen = null)
    {
        // A null FEN, or one that FromFen rejects with null, falls back to a default new
        // PositionDraft.
        _draft = (initialFen != null ? PositionDraft.FromFen(initialFen) : null) ?? new PositionDraft();
    }

    /// <summary>Position en cours d'édition (référence interne — ne pas muter).</summary>
    public PositionDraft Draft => _draft;

    public PieceColor SideToMove
    {
        get => _draft.SideToMove;
        set { if (_draft.SideToMove != value) { _draft.SideToMove = value; Notify(); } }
    }

    public bool WhiteOO { get => _draft.WhiteOO; set { if (_draft.WhiteOO != value) { _draft.WhiteOO = value; Notify(); } } }
    public bool WhiteOOO { get => _draft.WhiteOOO; set { if (_draft.WhiteOOO != value) { _draft.WhiteOOO = value; Notify(); } } }
    public bool BlackOO { get => _draft.BlackOO; set { if (_draft.BlackOO != value) { _draft.BlackOO = value; Notify(); } } }
    public bool BlackOOO { get => _draft.BlackOOO; set { if (_draft.BlackOOO != value) { _draft.BlackOOO = value; Notify(); } } }

    public int? EnPassantSquare
    {
        get => _draft.EnPassantSquare;
        set { if (_draft.EnPassantSquare != value) { _draft.EnPassantSquare = value; Notify(); } }
    }

    public int HalfmoveClock
    {
        get => _draft.HalfmoveClock;
        // The value is clamped to 0..150 before comparing, so 200 is stored as 150 and -3 as 0,
        // and no event fires if the clamped value equals the current one.
        set { var v = Math.Clamp(Math.Max(0, value), 0, 150); if (_draft.HalfmoveClock != v) { _draft.HalfmoveClock = v; Notify(); } }
    }

    public int FullmoveNumber
    {
        get => _draft.FullmoveNumber;
        // The value is clamped to 1..999, so 0 becomes 1 and 1200 becomes 999.
        set { var v = Math.Clamp(Math.Max(1, value), 1, 999); if (_draft.FullmoveNumber != v) { _draft.FullmoveNumber = v; Notify(); } }
    }

    public ChessPiece? PieceAt(int square) => _draft.PieceAt(square);

    /// <summary>
    /// A single piece change can alter Fen, IsValid and ValidationErrors together, hence the
    /// all-properties notification.
    /// </summary>
    public void SetPiece(ChessPiece? piece, int square) { _draft.SetPiece(piece, square); NotifyAll(); }
    public void ClearBoard() { _draft.ClearBoard(); NotifyAll(); }
    public void SetStartingPosition() { _draft.SetStartingPosition(); NotifyAll(); }
    public void Mirror() { _draft.Mirror(); NotifyAll(); }

    public string Fen => _draft.Fen;

    public bool IsValid => _draft.IsValid;

    /// <summary>Charge un FEN dans l'éditeur. Retourne false si invalide.</summary>
    public bool TryLoadFen(string fen)
    {
        var loaded = PositionDraft.FromFen(fen);
        // On a rejected FEN the current draft stays as it was and no event is raised.
        if (loaded == null) return false;
        _draft = loaded;
        NotifyAll();
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Changed;

    /// <summary>
    /// A new list is built on every read, and any issue kind without its own case maps to the
    /// generic message.
    /// </summary>
    public IReadOnlyList<string> ValidationErrors =>
        _draft.ValidationIssues.Select(issue => issue.Kind switch
        {
            ValidationIssueKind.WrongKingCount =>
                issue.Color == PieceColor.White
                    ? $"Il faut exactement 1 roi blanc (actuellement : {issue.Found})"
                    : $"Il faut exactement 1 roi noir (actuellement : {issue.Found})",
            ValidationIssueKind.PawnOnBackRank =>
                $"Un pion {(issue.Color == PieceColor.White ? "blanc" : "noir")} sur {Squares.Name(issue.Square)} — illégal",
            _ => "Position invalide (trait, échec impossible, ou format)"
        }).ToList();

    /// <summary>
    /// CallerMemberName fills in the calling setter's name, such as "HalfmoveClock".
    /// </summary>
    private void Notify([CallerMemberName] string? property = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Under INotifyPropertyChanged, an empty property name means all properties changed.
    /// </summary>
    private void NotifyAll() => Notify(string.Empty);
}
