namespace Dallenex.Windows.Services;

/// <summary>What the Annotate tab asked for. Selection (one of these):
/// explicit <see cref="Node"/>, else <see cref="Ply"/> (1-based
/// half-move).</summary>
public sealed record AnnotateEdit(
    int? Node,
    int? Ply,
    string? Comment,
    string? Cal = null,
    string? Csl = null,
    string? Nag = null);

/// <summary>Outcome of an editor-initiated tree edit. <paramref name="Pgn"/>
/// is the resulting PGN; <paramref name="Applied"/> false means the edit was
/// refused and nothing changed, so the caller must not record an undo entry.</summary>
public sealed record TreeEditResult(
    string Pgn, bool Applied, int Target, int Moves, string ActionName);
