namespace Dallenex.Windows.Services;

/// <summary>Une ligne du moteur retenue par l'analyse : coups (SAN) et score du point de vue
/// du joueur au trait.</summary>
public sealed record AnalyzedLine(IReadOnlyList<string> Moves, int? Cp, int? Mate);

public static class ScoreExtensions
{
    /// <summary>Le score vu de l'autre camp ; null reste null.</summary>
    public static int? Negated(this int? score) => score is { } s ? -s : null;
}
