using System;

namespace Dallenex.Windows.Services;

/// <summary>One online game with its metadata and PGN. <see cref="GameId"/> may be
/// null.</summary>
public sealed record OnlineGameDto(
    string? GameId,
    string? Platform,
    string? White,
    string? Black,
    int?    WhiteElo,
    int?    BlackElo,
    string? Result,
    string? TimeControl,
    string? TimeClass,
    string? EcoCode,
    string? EcoName,
    DateTimeOffset? Date,
    string? Url,
    string? Pgn);
