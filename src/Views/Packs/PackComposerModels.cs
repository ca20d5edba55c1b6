using System.Collections.Generic;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// Lieu choisi dans le compositeur de pack, identifié par <paramref name="PlaceId"/>.
/// <paramref name="Glyph"/> est facultatif.
/// </summary>
public sealed record PackComposerPlace(string PlaceId, string Label, string? Glyph = null);

/// <summary>Étiquette, avec une couleur facultative.</summary>
public sealed record PackComposerTag(string Name, string? ColorHex = null);

/// <summary>
/// Position ajoutée au pack, avec son lieu, son camp et ses étiquettes facultatifs.
/// </summary>
public sealed record PackComposerItem(
    string ItemId,
    string Title,
    string? PlaceId = null,
    string? PlaceLabel = null,
    string? Side = null,
    IReadOnlyList<PackComposerTag>? Tags = null);

/// <summary>
/// Partie ajoutée au pack, avec ses joueurs et ses en-têtes facultatifs.
/// </summary>
public sealed record PackComposerGame(
    string ItemId,
    string White,
    string Black,
    string? WhiteElo = null,
    string? BlackElo = null,
    string? Date = null,
    string? Result = null,
    string? Opening = null,
    string? Source = null,
    string? PlaceId = null,
    string? PlaceLabel = null,
    IReadOnlyList<PackComposerTag>? Tags = null);
