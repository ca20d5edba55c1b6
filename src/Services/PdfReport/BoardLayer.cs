/*
 * Names two board drawing layers, below and above the pieces, with the values 0 and 1.
 */
namespace Dallenex.Windows.Services.PdfReport;

internal enum BoardLayer
{
    BelowPieces = 0,
    AbovePieces = 1,
}
