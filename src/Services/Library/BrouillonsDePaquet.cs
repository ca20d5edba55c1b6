using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Ce que l'on retient d'un fichier PGN pour les questions/réponses de l'apprentissage.
/// </summary>
public sealed record BrouillonDePaquet(
    string Nature,            // "game" | "study" | "exercise"
    string Titre,
    string Pgn,
    string? CheminDeDossier,
    IReadOnlyList<string> Etiquettes,
    string? CouleurEtude,     // "white" | "black" | null
    int? Rang);

/// <summary>
/// La fabrique pure du préparatif : depuis les magasins d'études et d'exercices et depuis la
/// bibliothèque, elle bâtit les brouillons de paquets, avec le nom de dossier et les noms
/// d'étiquettes quand les options les demandent. Ni persistance, ni fenêtre.
///
/// Contrat du chemin : les segments de dossier sont toujours liés par le séparateur « / ».
/// </summary>
public static class BrouillonsDePaquet
{
    /// <summary>
    /// Every path this class returns uses this separator, so study paths and game paths compare
    /// equal when built from the same folder names.
    /// </summary>
    private const string Separateur = "/";

    public static string? CheminDeDossierDePartie(
        IReadOnlyList<GameFolderRecord> dossiers, Guid? dossier)
    {
        // No folder means no path at all, not an empty string, so callers can tell "unfiled" from
        // a root folder.
        if (dossier is not Guid cid) return null;

        // De l'enfant au père jusqu'à la racine (`ParentId` null) ; un dossier déjà vu
        // arrête la remontée, ce qui protège contre un cycle.
        var segments = new List<string>();
        var vus = new HashSet<Guid>();
        Guid? courant = cid;
        // HashSet.Add returns false on a repeated id, which ends the walk; a parent loop A→B→A
        // yields "A/B" (root-first) instead of spinning forever.
        while (courant is { } nid && vus.Add(nid))
        {
            var d = dossiers.FirstOrDefault(x => x.Id == nid);
            // An id missing from the list stops the walk there, keeping only the segments found so
            // far; an unknown leaf id gives null.
            if (d is null) break;
            segments.Add(d.Name);
            courant = d.ParentId;
        }
        if (segments.Count == 0) return null;
        // Segments were gathered leaf first; reversing gives root first, e.g. ["Endings","Rooks"]
        // → "Rooks/Endings".
        segments.Reverse();
        return string.Join(Separateur, segments);
    }

    // Le côté Étude : le chemin du magasin, ramené au même séparateur que celui des parties.
    public static string? CheminDeDossierDEtude(StudiesStore magasin, Guid? dossier)
    {
        if (dossier is not Guid did) return null;
        // Only the exact " / " with spaces is rewritten; a folder name that itself contains "/" is
        // kept and will read as an extra segment.
        return magasin.FolderPathName(did).Replace(" / ", Separateur, StringComparison.Ordinal);
    }

    /// <param name="lirePgn">
    /// Lit le PGN d'un fichier d'étude ou d'exercice ; un contenu vide écarte l'entrée.
    /// </param>
    public static IReadOnlyList<BrouillonDePaquet> Construire(
        IReadOnlyList<StudyEntry> etudes, StudiesStore magasinDesEtudes,
        IReadOnlyList<StudyEntry> exercices, StudiesStore magasinDesExercices,
        IReadOnlyList<LibraryGameRecord> parties, IReadOnlyList<GameFolderRecord> dossiersDeParties,
        OptionsDeRangement options,
        Func<string, string> lirePgn,
        Func<IEnumerable<Guid>, IReadOnlyList<string>> nommerEtiquettes)
    {
        var brouillons = new List<BrouillonDePaquet>();

        // Studies are added before exercises, and both before games, so the result keeps that
        // order, each group in its input order.
        foreach (var (entries, nature, magasin) in new[]
        {
            (etudes, "study", magasinDesEtudes),
            (exercices, "exercise", magasinDesExercices),
        })
        foreach (var e in entries)
        {
            var pgn = lirePgn(e.FilePath);
            // An empty or whitespace-only PGN drops the entry entirely rather than producing an
            // empty draft.
            if (string.IsNullOrWhiteSpace(pgn)) continue;
            brouillons.Add(new BrouillonDePaquet(
                Nature: nature,
                Titre: e.Title,
                Pgn: pgn,
                CheminDeDossier: options.AvecDossiers
                    ? CheminDeDossierDEtude(magasin, e.FolderId) : null,
                Etiquettes: Etiquettes(e.TagIds, options, nommerEtiquettes),
                CouleurEtude: e.StudyColor switch { StudySide.White => "white", StudySide.Black => "black", _ => null },
                Rang: e.SortIndex));
        }

        // Les parties de la bibliothèque ont pour titre « blanc — noir ».
        foreach (var g in parties)
        {
            // Games are skipped on the same rule as studies: a blank PGN yields no draft.
            if (string.IsNullOrWhiteSpace(g.Pgn)) continue;
            brouillons.Add(new BrouillonDePaquet(
                Nature: "game",
                Titre: $"{g.White} — {g.Black}",
                Pgn: g.Pgn,
                CheminDeDossier: options.AvecDossiers
                    ? CheminDeDossierDePartie(dossiersDeParties, g.FolderId) : null,
                Etiquettes: Etiquettes(g.TagIds, options, nommerEtiquettes),
                CouleurEtude: null,
                Rang: null));
        }

        return brouillons;
    }

    /// <summary>
    /// With tags turned off the naming callback is never called, and the draft gets an empty list,
    /// never null.
    /// </summary>
    private static IReadOnlyList<string> Etiquettes(
        IEnumerable<Guid> ids, OptionsDeRangement options, Func<IEnumerable<Guid>, IReadOnlyList<string>> nommer)
        => options.AvecEtiquettes ? nommer(ids) : [];
}
