/*
 * Immutable string holders that can be set only through object initializers: a label-and-value
 * pair, and a game summary.
 */
namespace Dallenex.Windows.Views.InspectorPanels;

public sealed class InfoRow
{
    public required string Label { get; init; }
    public required string Value { get; init; }
}

public sealed class GameInfo
{
    public required string White { get; init; }
    /// <summary>
    /// Optional fields may be left out of the initializer and stay null; the compiler rejects any
    /// initializer that omits a required field.
    /// </summary>
    public string? WhiteElo { get; init; }
    public required string Black { get; init; }
    public string? BlackElo { get; init; }
    public required string Result { get; init; }
    public string? TimeControl { get; init; }
    public string? Event { get; init; }
    public string? Date { get; init; }
    public string? Eco { get; init; }
    public string? Opening { get; init; }
}
