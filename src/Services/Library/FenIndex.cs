using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Résultat d'une recherche de position : nombre de parties trouvées et coups joués depuis cette position.
/// </summary>
public sealed record PositionMatches(int TotalGames, IReadOnlyList<MoveStat> Moves)
{
    public static readonly PositionMatches Empty = new(0, System.Array.Empty<MoveStat>());
}

/// <summary>
/// L'index FEN. Chaque demi-coup de chaque partie est clé par la FEN amont, avec le coup réellement
/// joué à partir de cette position dans cette ligne. Interrogeable par transposition.
/// </summary>
public sealed class FenIndex
{
    /// <summary>
    /// Version de REPRÉSENTATION de l'index position→parties. <b>3</b> : clé = hash 64 bits
    /// FNV-1a des 4 premiers champs FEN (<see cref="TryCle"/>), écrite en texte hexadécimal sur disque
    /// (<see cref="LoadFrom"/> ignore les clés illisibles en lecture).
    /// </summary>
    public const int FormatVersion = 3;

    /// <summary>
    /// Many positions hold a single occurrence, so each list starts with capacity one (see
    /// Ajouter); a key is kept only while its list holds at least one occurrence.
    /// </summary>
    private readonly Dictionary<ulong, List<Occurrence>> _index = new();

    /// <summary>SAN partagés : un SAN est une des quelques dizaines de chaînes possibles.</summary>
    private readonly Dictionary<string, string> _sansPartages = new(System.StringComparer.Ordinal);

    private int _occurrences;

    public int KeyCount => _index.Count;
    public int OccurrenceCount => _occurrences;

    /// <summary>Les quatre premiers champs FEN : placement + trait + roque + en passant. Horloges retirées.</summary>
    public static string Normalize(string fen)
    {
        if (string.IsNullOrEmpty(fen)) return "";
        string[] parts = fen.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 4 ? string.Join(" ", parts) : string.Join(" ", parts, 0, 4);
    }

    /// <summary>
    /// Hash 64 bits (FNV-1a, suivi d'un mélange final) des quatre premiers champs FEN. Aucune allocation :
    /// les champs sont saisis un par un dans l'état FNV, sans chaîne normalisée intermédiaire. Ignore les
    /// blancs avant et entre les champs, retient au plus quatre champs : les horloges ne sont pas lues.
    /// Retourne faux si la FEN ne contient aucun champ.
    /// </summary>
    public static bool TryCle(string fen, out ulong cle)
    {
        const ulong Offset = 14695981039346656037ul;
        const ulong Prime = 1099511628211ul;
        const ulong OctetEspace = (byte)' ';
        ulong existant = Offset;
        int champs = 0;
        // Stops after the fourth field, so two FENs that differ only in their clocks, say "... - 0
        // 1" and "... - 12 30", share a key and are treated as transpositions.
        for (int l = 0; l < fen.Length && champs < 4;)
        {
            while (l < fen.Length && fen[l] == ' ')
                l++;
            if (l >= fen.Length) break;
            // A single space byte stands between fields, whatever blanks the FEN holds, so "a  b"
            // and "a b" give the same key as the normalized form.
            if (champs > 0) existant = (existant ^ OctetEspace) * Prime;
            while (l < fen.Length && fen[l] != ' ')
            {
                // Each UTF-16 unit is XORed in whole, not as bytes; FEN text is ASCII, so this is
                // the same as hashing the bytes.
                existant = (existant ^ fen[l]) * Prime;
                l++;
            }
            champs++;
        }
        if (champs == 0)
        {
            cle = 0;
            return false;
        }
        // Final mixing step: FNV-1a alone spreads the high bits poorly, so shifts and
        // multiplications by these constants spread every input bit across the 64 bits of the key.
        existant ^= existant >> 33;
        existant *= 0xff51afd7ed558ccdul;
        existant ^= existant >> 33;
        existant *= 0xc4ceb9fe1a85ec53ul;
        existant ^= existant >> 33;
        cle = existant;
        return true;
    }

    /// <summary>
    /// Forme texte à largeur fixe (16 chiffres hexadécimaux) d'une clé <see cref="TryCle"/> dans
    /// <see cref="PositionIndexFileRecord.Occurrences"/>.
    /// </summary>
    internal static string CleEnTexte(ulong cle) => cle.ToString("x16", CultureInfo.InvariantCulture);

    internal static bool TryCleDepuisTexte(string texte, out ulong cle)
        => ulong.TryParse(texte, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cle);

    /// <param name="startFen">FEN de départ de la partie : la position avant le tout premier coup.</param>
    /// <param name="nodes">(replyIndex, parentIndex, ply, san, fenAfter, onMainLine).</param>
    public static List<PlyOccurrence> FromTree(
        string startFen,
        IReadOnlyList<(int ReplyIndex, int? ParentIndex, int Ply, string San, string FenAfter, bool OnMainLine)> nodes)
    {
        // Première passe : fenAfter indexée par replyIndex, pour retrouver la FEN avant chaque
        // coup par parentIndex. Racines (parentIndex == null) : la position de départ de la partie.
        var fenApres = new Dictionary<int, string>(nodes.Count);
        foreach (var n in nodes)
            fenApres[n.ReplyIndex] = n.FenAfter;

        var resultat = new List<PlyOccurrence>(nodes.Count);
        foreach (var n in nodes)
        {
            // Nodes without SAN, such as a root with no move, are skipped; their FenAfter still
            // serves as the position before their children.
            if (string.IsNullOrEmpty(n.San)) continue;
            // A parent missing from the tree is treated like a root: the move is then filed under
            // the starting position.
            string fenAvant = n.ParentIndex is int p && fenApres.TryGetValue(p, out var fp) ? fp : startFen;
            if (string.IsNullOrEmpty(fenAvant)) continue;
            resultat.Add(new PlyOccurrence(fenAvant, n.Ply, n.San, n.OnMainLine));
        }
        return resultat;
    }

    /// <summary>
    /// Variante pour les parties « à plat », sans arbre de variantes : tous les coups sont sur la ligne principale.
    /// </summary>
    public static List<PlyOccurrence> FromMainLine(
        string startFen,
        IReadOnlyList<(int Ply, string San, string FenAfter)> moves)
    {
        var r = new List<PlyOccurrence>(moves.Count);
        string courante = startFen;
        foreach (var m in moves)
        {
            if (!string.IsNullOrEmpty(courante) && !string.IsNullOrEmpty(m.San))
                r.Add(new PlyOccurrence(courante, m.Ply, m.San, true));
            // Moves without SAN are not indexed, but the current position still advances to their
            // FenAfter.
            courante = m.FenAfter;
        }
        return r;
    }

    /// <summary>Ajoute toutes les occurrences d'une partie.</summary>
    public void AddGame(System.Guid gameId, IEnumerable<PlyOccurrence> occurrences)
    {
        foreach (var occ in occurrences)
        {
            // An occurrence whose FEN has no field is dropped without error.
            if (!TryCle(occ.FenBefore, out ulong cle)) continue;
            Ajouter(cle, new Occurrence(gameId, occ.Ply, Partager(occ.San), occ.OnMainLine));
        }
    }

    private void Ajouter(ulong cle, Occurrence occ)
    {
        if (!_index.TryGetValue(cle, out var liste))
        {
            liste = new List<Occurrence>(1);
            _index[cle] = liste;
        }
        liste.Add(occ);
        _occurrences++;
    }

    /// <summary>Notation d'un coup sous son instance unique dans l'index (voir <see cref="_sansPartages"/>).</summary>
    private string Partager(string san) =>
        _sansPartages.TryGetValue(san, out string? canonique) ? canonique : _sansPartages[san] = san;

    /// <summary>Retire toutes les occurrences de plusieurs parties.</summary>
    public void RemoveGames(System.Collections.Generic.ISet<System.Guid> gameIds)
    {
        if (gameIds.Count == 0) return;
        var morts = new List<ulong>();
        foreach (var (cle, liste) in _index)
        {
            int retirees = liste.RemoveAll(o => gameIds.Contains(o.GameId));
            _occurrences -= retirees;
            // Only keys that this call emptied are removed; it is not allowed to delete from
            // _index while enumerating it, hence the separate list.
            if (retirees > 0 && liste.Count == 0) morts.Add(cle);
        }
        foreach (var cle in morts) _index.Remove(cle);
    }

    /// <summary>
    /// Removing several games at once costs a single pass over every key, so callers with many
    /// games should use RemoveGames.
    /// </summary>
    public void RemoveGame(System.Guid gameId) => RemoveGames(new System.Collections.Generic.HashSet<System.Guid> { gameId });

    public void Clear()
    {
        _index.Clear();
        _sansPartages.Clear();
        _occurrences = 0;
    }

    private readonly record struct Occurrence(System.Guid GameId, int Ply, string San, bool OnMainLine);

    /// <summary>
    /// Photo de l'index pour la persistance : clés en texte hexadécimal (<see cref="CleEnTexte"/>), une entrée
    /// (ID partie, demi-coup, coup joué, ligne principale) par occurrence.
    /// </summary>
    public PositionIndexFileRecord Snapshot(int gamesCount)
    {
        var occurrences = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PositionOccurrenceRecord>>(_index.Count, System.StringComparer.Ordinal);
        foreach (var (cle, liste) in _index)
        {
            var enregistrements = new System.Collections.Generic.List<PositionOccurrenceRecord>(liste.Count);
            foreach (var occ in liste)
                enregistrements.Add(new PositionOccurrenceRecord { GameId = occ.GameId, Ply = occ.Ply, San = occ.San, OnMainLine = occ.OnMainLine });
            occurrences[CleEnTexte(cle)] = enregistrements;
        }
        // The version written here must match FormatVersion.
        return new PositionIndexFileRecord { Version = FormatVersion, GamesCount = gamesCount, Occurrences = occurrences };
    }

    /// <summary>Charge une photo persistée à la place du contenu courant. Les clés vides ou illisibles sont ignorées.</summary>
    public void LoadFrom(PositionIndexFileRecord file)
    {
        Clear();
        foreach (var (cleTexte, liste) in file.Occurrences)
        {
            // Empty lists are skipped so that the rule that each key holds at least one occurrence
            // still holds after loading.
            if (string.IsNullOrEmpty(cleTexte) || liste.Count == 0 || !TryCleDepuisTexte(cleTexte, out ulong cle)) continue;
            var occurrences = new System.Collections.Generic.List<Occurrence>(liste.Count);
            foreach (var enregistrement in liste)
                occurrences.Add(new Occurrence(enregistrement.GameId, enregistrement.Ply, Partager(enregistrement.San), enregistrement.OnMainLine));
            _index[cle] = occurrences;
            _occurrences += occurrences.Count;
        }
    }

    /// <summary>
    /// Parties qui passent par cette position, avec les coups réellement joués et leurs résultats.
    /// <paramref name="resolveGame"/> retourne la ligne métadonnée d'une partie indexée, ou null si elle n'existe plus,
    /// ce qui masque les occurrences de parties supprimées.
    /// <paramref name="folderId"/> non null : seules les parties de ce dossier sont comptées.
    /// <paramref name="playedBy"/> non null non vide : seules les parties où ce nom (sans tenir compte de la casse) a joué
    /// les blancs si <paramref name="playedAsWhite"/> est vrai, les noirs sinon.
    /// </summary>
    public PositionMatches Matches(string fen, System.Func<System.Guid, IndexedGameInfo?> resolveGame, System.Guid? folderId = null, string playedBy = null, bool playedAsWhite = true)
    {
        if (!TryCle(fen, out ulong cle) || !_index.TryGetValue(cle, out var liste) || liste.Count == 0)
            return PositionMatches.Empty;

        var accumulateurs = new Dictionary<string, List<MoveSource>>(StringComparer.Ordinal);
        var resultats = new Dictionary<string, (int W, int D, int L)>(StringComparer.Ordinal);
        // A game can reach the same position more than once, or in several variations, so
        // TotalGames counts distinct games, not occurrences.
        var partiesTrouvees = new HashSet<System.Guid>();
        foreach (var occ in liste)
        {
            var info = resolveGame(occ.GameId);
            if (info is null) continue;
            if (folderId is { } dossierCible && info.Value.FolderId != dossierCible) continue;
            if (playedBy is { Length: > 0 })
            {
                string nomDuCamp = playedAsWhite ? info.Value.White : info.Value.Black;
                if (!string.Equals(nomDuCamp, playedBy, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            if (!accumulateurs.TryGetValue(occ.San, out var sources))
            {
                sources = new List<MoveSource>(1);
                accumulateurs[occ.San] = sources;
                resultats[occ.San] = (0, 0, 0);
            }
            // Each occurrence is counted, so a game that reaches the position twice counts twice
            // in the stats for its move.
            sources.Add(new MoveSource(occ.GameId, occ.Ply, occ.OnMainLine));
            var r = resultats[occ.San];
            // Results other than these three strings, such as "*", add to the count of the move
            // but to no W/D/L total.
            switch (info.Value.Result) { case "1-0": r.W++; break; case "0-1": r.L++; break; case "1/2-1/2": r.D++; break; }
            resultats[occ.San] = r;
            partiesTrouvees.Add(occ.GameId);
        }
        if (accumulateurs.Count == 0) return PositionMatches.Empty;

        var moves = accumulateurs
            .Select(kv =>
            {
                var (w, d, l) = resultats[kv.Key];
                return new MoveStat(kv.Key, kv.Value, w, d, l);
            })
            .OrderByDescending(m => m.Count)
            .ThenBy(m => m.San, StringComparer.Ordinal)
            .ToList();
        return new PositionMatches(partiesTrouvees.Count, moves);
    }
}
