namespace Dallenex.Windows.Services
{
    /// <summary>One legal choice, judged.</summary>
    public sealed record TrainingLineVerdict(
        double? Cp,
        int? Mate,
        double WinPercent,
        string Outcome,
        bool Sound,
        bool TeachesPunishment);

    /// <summary>One level of the hint ladder. <c>From</c>/<c>To</c> mark the squares
    /// to glow and <c>San</c> is the move itself.</summary>
    public sealed record TrainingHintReply(
        int Level,
        string? From,
        string? To,
        string? San,
        string Comment);
}
