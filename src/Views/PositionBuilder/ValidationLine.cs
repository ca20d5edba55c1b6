/*
 * Holds one immutable message that the sheet's validation template displays.
 */
namespace Dallenex.Windows.Views.PositionBuilder;
sealed class ValidationLine(string message)
{
    public string Message { get; } = message;
}
