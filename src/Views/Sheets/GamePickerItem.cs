namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Lightweight presentation row for the game picker.
/// </summary>
public sealed class GamePickerItem
{
    /// <summary>
    /// Required init members, so every row is built complete and never changes afterwards.
    /// </summary>
    public required int    Number  { get; init; }
    public required string White   { get; init; }
    public required string Black   { get; init; }
    public required string Date    { get; init; }
    public required string Result  { get; init; }

    /// <summary>True when <see cref="Date"/> is a real value (not the
    /// placeholder "????.??.??").</summary>
    public bool IsDateVisible => Date != "????.??.??";

    /// <summary>True for every row except the last - drives the divider
    /// between rows.</summary>
    public bool ShowSeparator { get; internal set; }
}
