/*
 * Defines immutable records for parsed game moves, as either a flat sequence or tree nodes.
 */
using System.Collections.Concurrent;

namespace Dallenex.Windows.Services;

/// <summary>
/// Comment, Clock, Cal and Csl default to null when not given.
/// </summary>
public sealed record ParsedMove(
    int Ply,
    string San,
    string Fen,
    string From,
    string To,
    string? Comment = null,
    double? Clock = null,
    string? Cal = null,
    string? Csl = null);

/// <summary>
/// Nodes refer to a parent by Id through the nullable Parent, and Main is a flag on each node.
/// </summary>
public sealed record ParsedNode(
    int Id,
    int? Parent,
    int Ply,
    string San,
    string Fen,
    string From,
    string To,
    bool Main,
    string? Comment = null,
    string? Nag = null,
    double? Clock = null,
    string? Cal = null,
    string? Csl = null,
    string? Name = null);
