namespace Dallenex.Windows.Views.Session;

/// <summary>Outcome of a game for the player.</summary>
public enum PlayerOutcome
{
    /// <summary>
    /// None means no result is recorded for the player, such as a game still in progress.
    /// </summary>
    None,
    Win,
    Loss,
    Draw,
}
