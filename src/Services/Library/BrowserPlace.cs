using System;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Où l'Explorateur regarde.
/// </summary>
public enum BrowserPlaceKind
{
    /// <summary>Tout : le local et l'offre en ligne.</summary>
    All,
    /// <summary>L'offre en ligne seule.</summary>
    Online,
    /// <summary>La bibliothèque locale seule.</summary>
    Library,
    /// <summary>Un dossier.</summary>
    Folder,
    /// <summary>Une étiquette : rien que les parties qui la portent.</summary>
    Tag,
    /// <summary>Les parties sans dossier.</summary>
    Unfiled,
    /// <summary>Une vue enregistrée.</summary>
    SavedView,
    /// <summary>La recherche par position, portée par son FEN.</summary>
    Position,
    /// <summary>Les collections d'études.</summary>
    Studies,
}

/// <summary>
/// Où l'Explorateur regarde : une sorte de place, l'identifiant du dossier, de l'étiquette ou de
/// la vue, et le FEN normalisé pour une recherche par position.
/// </summary>
public readonly record struct BrowserPlace(BrowserPlaceKind Kind, Guid Id, string? Fen = null)
{
    /// <summary>
    /// Places without a target carry Guid.Empty, so two All places are equal as record structs.
    /// </summary>
    public static BrowserPlace All => new(BrowserPlaceKind.All, Guid.Empty);

    public static BrowserPlace Online => new(BrowserPlaceKind.Online, Guid.Empty);

    public static BrowserPlace Library => new(BrowserPlaceKind.Library, Guid.Empty);

    public static BrowserPlace Unfiled => new(BrowserPlaceKind.Unfiled, Guid.Empty);

    /// <summary>
    /// Only Folder, Tag and SavedView carry a meaningful Id; Position carries its FEN instead.
    /// </summary>
    public static BrowserPlace Folder(Guid id) => new(BrowserPlaceKind.Folder, id);

    public static BrowserPlace Tag(Guid id) => new(BrowserPlaceKind.Tag, id);

    public static BrowserPlace SavedView(Guid id) => new(BrowserPlaceKind.SavedView, id);

    /// <summary>
    /// Une recherche par position ; le FEN est normalisé pour que deux saisies de la même
    /// position donnent la même place.
    /// </summary>
    public static BrowserPlace Position(string fen) => new(BrowserPlaceKind.Position, Guid.Empty, FenIndex.Normalize(fen));

    /// <summary>La place montre du contenu local : toutes sauf l'offre en ligne seule.</summary>
    public bool IncludesLocal => Kind != BrowserPlaceKind.Online;

    /// <summary>La place est une recherche par position.</summary>
    public bool IsPositionSearch => Kind == BrowserPlaceKind.Position;

    /// <summary>La place montre l'offre en ligne.</summary>
    public bool IncludesOnline => Kind is BrowserPlaceKind.All or BrowserPlaceKind.Online or BrowserPlaceKind.SavedView;

    /// <summary>La place peut être enregistrée comme vue.</summary>
    public bool IsSaveableAsView => Kind is BrowserPlaceKind.All or BrowserPlaceKind.Tag;

    /// <summary>La place accepte qu'on y dépose des parties.</summary>
    public bool AcceptsGameDrop => Kind is BrowserPlaceKind.Library or BrowserPlaceKind.Folder or BrowserPlaceKind.Tag or BrowserPlaceKind.Unfiled;
}
