using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services.PdfReport;

/// <summary>Un demi-coup tel qu'exposé par Core, avec son commentaire éventuel.</summary>
internal sealed record ReportMove(
    int Ply,
    string San,
    string? Fen,
    string? From,
    string? To,
    string? Comment);
