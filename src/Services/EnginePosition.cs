namespace Dallenex.Windows.Services;

/// <summary>
/// Which position the engine analyses, and whether a result line belongs to it.
/// </summary>
public static class EnginePosition
{
    /// <summary>
    /// Where the engine looks. An edit explored in the analysis panel is analysed on its own;
    /// otherwise a review analyses the parent position, a played position is analysed as it
    /// stands, and a missing position falls back to the start.
    /// </summary>
    public static string BaseFen(string? exploredFen, bool reviewSelected, string? parentFen,
                                 string? currentFen, string startFen)
    {
        // An explored position outranks the review setting and the current move.
        if (!string.IsNullOrEmpty(exploredFen))
        {
            return exploredFen;
        }
        if (reviewSelected)
        {
            // In a review, an empty parent means the first move, so the start position is
            // analysed.
            return string.IsNullOrEmpty(parentFen) ? startFen : parentFen;
        }
        return string.IsNullOrEmpty(currentFen) ? startFen : currentFen!;
    }

    /// <summary>
    /// Whether a result line may show in the analysis panel: it must have been computed for the
    /// same, non-empty position.
    /// </summary>
    public static bool Accepts(string? baseFen, string? lineFen)
        => !string.IsNullOrEmpty(baseFen) && baseFen == lineFen;
}
