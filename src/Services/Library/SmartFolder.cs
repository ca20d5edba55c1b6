namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Le sujet d'un match ou d'une partie — les champs par quoi la partathèque filtre, sans
/// dépendance vers la couche ViewModel (l'appelant convertit).
/// </summary>
public readonly record struct MatchSubject(
    string White,
    string Black,
    string Result,
    DateTime? Date,
    string? EcoCode,
    string? EcoName,
    string? TimeControl,
    string? TimeClass,
    string Url,
    IReadOnlyCollection<Guid> TagIds,
    bool IsAnalyzed)
{
    /// <summary>Fabrique depuis une partie de la partathèque.</summary>
    public static MatchSubject FromGame(LibraryGameRecord g, bool isAnalyzed) => new(
        g.White, g.Black, g.Result, g.Date, g.EcoCode, g.EcoName,
        g.TimeControl, null, g.Url, g.TagIds, isAnalyzed);
}

/// <summary>
/// L'évaluation de dossiers intelligents sur la partathèque — pure, sans état : on lui passe
/// des sujets et des critères, elle renvoie ce qui matche.
/// </summary>
public static class LibraryQuery
{
    /// <summary>
    /// Classe de temps inférée du codage PGN <c>"base+incrément"</c> quand la colonne
    /// <c>time_class</c> est absente : la base en secondes donne le seuil Lichess (bullet
    /// &lt; 180, blitz &lt; 480, rapid &lt; 1500, classical au-delà).
    /// </summary>
    public static string? InferTimeClass(string? timeControl)
    {
        if (string.IsNullOrEmpty(timeControl))
        {
            return null;
        }

        // Only the base before '+' counts; the increment is ignored. For example "300+2" gives 300
        // seconds, which is blitz, and "abc" or "+5" alone gives null.
        var parts = timeControl.Split('+', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !int.TryParse(parts[0], out var seconds))
        {
            return null;
        }

        return seconds < 180 ? "bullet"
            : seconds < 480 ? "blitz"
            : seconds < 1500 ? "rapid"
            : "classical";
    }

    /// <summary>
    /// Le joueur suivi est-il blanc dans cette partie ? La saisie manuelle du nom l'emporte
    /// s'il est renseigné ; sinon on reconnaît l'un des pseudos déclarés dans Paramètres.
    /// Aucun des deux ⇒ le point de vue par défaut est blanc.
    /// </summary>
    public static bool PlayerIsWhite(
        string white,
        string black,
        SmartFolderCriteriaRecord c,
        IReadOnlySet<string> myUsernames)
    {
        // Names are lowered once so that both the manual name and the settings usernames compare
        // ordinally without regard to case.
        var w = white.ToLowerInvariant();
        var b = black.ToLowerInvariant();

        var name = c.PlayerName?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            // Couleur imposée : l'adversaire est l'autre camp, sans regarder le nom.
            switch (c.PlayerColor)
            {
                // A forced colour decides the side outright, even when the name appears on the
                // other side.
                case "white": return true;
                case "black": return false;
            }

            var needle = name.ToLowerInvariant();
            // White is checked first, so a name contained in both players' names places the user
            // on White.
            if (w.Contains(needle, StringComparison.Ordinal))
            {
                return true;
            }
            if (b.Contains(needle, StringComparison.Ordinal))
            {
                return false;
            }

            return true; // aucun des deux camps ne porte le nom : on incline vers blanc
        }

        // Usernames must already be lowered and trimmed, as NormalizeUsernames does, because this
        // comparison is exact equality rather than containment.
        foreach (var me in myUsernames)
        {
            if (w == me)
            {
                return true;
            }
            if (b == me)
            {
                return false;
            }
        }
        // With no match, the default is White, so a decisive result is scored as if the user had
        // White.
        return true;
    }

    /// <summary>Bucket résultat du point de vue du joueur suivi (<see cref="SmartFolderCriteriaRecord.Results"/>).</summary>
    public static string ResultBucket(
        string result,
        string white,
        string black,
        SmartFolderCriteriaRecord c,
        IReadOnlySet<string> myUsernames)
        => result switch
        {
            "1/2-1/2" => "draw",
            "1-0" or "0-1" => PlayerIsWhite(white, black, c, myUsernames)
                ? (result == "1-0" ? "win" : "loss")
                : (result == "0-1" ? "win" : "loss"),
            _ => "ongoing",
        };

    /// <summary>
    /// Un sujet matche-t-il ce dossier ? Tous les critères sont des conjonctions ; les ensembles
    /// vides ne filtrent pas.
    /// </summary>
    public static bool Matches(in MatchSubject g, SmartFolderCriteriaRecord c, IReadOnlySet<string> myUsernames)
    {
        // A game with no ECO code never passes a non-empty ECO filter.
        if (c.EcoCodes.Count > 0 && (g.EcoCode is null || !c.EcoCodes.Contains(g.EcoCode)))
        {
            return false;
        }
        // A game without a date passes both date bounds rather than being excluded.
        if (c.DateFrom is { } from && g.Date is { } d1 && d1 < from)
        {
            return false;
        }
        if (c.DateTo is { } to && g.Date is { } d2 && d2 > to)
        {
            return false;
        }
        if (c.Results.Count > 0)
        {
            var bucket = ResultBucket(g.Result, g.White, g.Black, c, myUsernames);
            if (!c.Results.Contains(bucket))
            {
                return false;
            }
        }
        if (c.TimeClasses.Count > 0)
        {
            // A stored time class takes precedence; otherwise it is inferred from the time
            // control, and a game with neither fails any time-class filter.
            var tc = g.TimeClass ?? InferTimeClass(g.TimeControl);
            if (tc is null || !c.TimeClasses.Contains(tc))
            {
                return false;
            }
        }
        if (!string.IsNullOrEmpty(c.OpponentContains))
        {
            var needle = c.OpponentContains.ToLowerInvariant();
            // The search joins both names with a space, so a search string could match across the
            // boundary between the two names.
            if (!(g.White + " " + g.Black).ToLowerInvariant().Contains(needle, StringComparison.Ordinal))
            {
                return false;
            }
        }
        if (c.RequiredTagIds.Count > 0)
        {
            if (g.TagIds is null)
            {
                return false;
            }
            // Copying into a set is avoided when the tags already form one; every required tag
            // must be present, not just one of them.
            var gotIds = g.TagIds as ISet<Guid> ?? new HashSet<Guid>(g.TagIds);
            if (!c.RequiredTagIds.All(gotIds.Contains))
            {
                return false;
            }
        }
        if (c.AnalyzedOnly && !g.IsAnalyzed)
        {
            return false;
        }

        var search = c.SearchText?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            var needle = search.ToLowerInvariant();
            // The URL is searched as well, so text found in a game link also matches.
            var hay = string.Join(' ', g.White, g.Black, g.EcoCode ?? "", g.EcoName ?? "", g.Url ?? "")
                .ToLowerInvariant();
            if (!hay.Contains(needle, StringComparison.Ordinal))
            {
                return false;
            }
        }
        // This check is placed last because it returns its own result directly; any criterion
        // added after it would never be evaluated.
        var name = c.PlayerName?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            var needle = name.ToLowerInvariant();
            var w = g.White.ToLowerInvariant();
            var b = g.Black.ToLowerInvariant();
            return c.PlayerColor switch
            {
                "white" => w.Contains(needle, StringComparison.Ordinal),
                "black" => b.Contains(needle, StringComparison.Ordinal),
                _ => w.Contains(needle, StringComparison.Ordinal) || b.Contains(needle, StringComparison.Ordinal),
            };
        }
        return true;
    }

    /// <summary>Colonne de tri.</summary>
    public enum SortKey { White, Black, Result, Time, Eco, Date }

    /// <summary>Trie une vue de parties selon la colonne active — stable, pures métadonnées.</summary>
    public static List<LibraryGameRecord> Sort(
        IEnumerable<LibraryGameRecord> games, SortKey key, bool ascending)
    {
        var list = games.ToList();
        Comparison<LibraryGameRecord> primary = key switch
        {
            SortKey.White => (l, r) => string.CompareOrdinal(l.White.ToLowerInvariant(), r.White.ToLowerInvariant()),
            SortKey.Black => (l, r) => string.CompareOrdinal(l.Black.ToLowerInvariant(), r.Black.ToLowerInvariant()),
            SortKey.Result => (l, r) => string.CompareOrdinal(l.Result, r.Result),
            SortKey.Time => (l, r) => string.CompareOrdinal(l.TimeControl ?? "", r.TimeControl ?? ""),
            SortKey.Eco => (l, r) => string.CompareOrdinal(l.EcoCode ?? "", r.EcoCode ?? ""),
            _ => (l, r) => DateTime.Compare(l.Date ?? DateTime.MinValue, r.Date ?? DateTime.MinValue),
        };
        // Id order breaks ties, which keeps equal rows in a fixed order; List.Sort on its own is
        // not stable.
        list.Sort((l, r) =>
        {
            var res = primary(l, r);
            // Le sens s'inverse sur la clé primaire ; l'identifiant trie toujours dans le même
            // sens pour que l'ordre des ex æquo reste stable au basculement croissant/décroissant.
            return res != 0 ? (ascending ? res : -res) : string.CompareOrdinal(l.Id.ToString(), r.Id.ToString());
        });
        return list;
    }
}

/// <summary>
/// Tient les dossiers intelligents de la partathèque et notifie toute modification pour que
/// la section Dossiers intelligents rafraîchisse son compte (le contenu est évalué à la volée,
/// il n'y a que des critères à conserver).
/// </summary>
public sealed class SmartFolderStore
{
    private readonly object _gate = new();
    private readonly List<SmartFolderRecord> _folders = [];

    /// <summary>Une modif de critères/nom/création/suppression vient de se produire.</summary>
    public event Action? Mutated;

    /// <summary>Instantané ordonné.</summary>
    public IReadOnlyList<SmartFolderRecord> All
    {
        // Readers get a copy taken under the lock, so later changes never alter a list a caller is
        // iterating.
        get { lock (_gate) { return _folders.ToList(); } }
    }

    public SmartFolderRecord? Get(Guid id)
    {
        lock (_gate) { return _folders.FirstOrDefault(f => f.Id == id); }
    }

    /// <summary>
    /// Replacing the list does not raise Mutated, unlike the public edits.
    /// </summary>
    internal void Replace(IEnumerable<SmartFolderRecord> folders)
    {
        lock (_gate)
        {
            _folders.Clear();
            _folders.AddRange(folders);
        }
    }

    internal List<SmartFolderRecord> SnapshotForWrite()
    {
        lock (_gate) { return _folders.ToList(); }
    }

    public SmartFolderRecord Create(string name, SmartFolderCriteriaRecord? criteria = null)
    {
        // A blank or null name becomes "Sans titre" instead of being rejected, whereas Rename
        // refuses a blank name.
        var trimmed = name?.Trim() ?? "";
        var f = new SmartFolderRecord
        {
            Name = trimmed.Length == 0 ? "Sans titre" : trimmed,
            Criteria = criteria ?? new SmartFolderCriteriaRecord(),
        };
        lock (_gate) { _folders.Add(f); }
        // Mutated is raised outside the lock, so a handler can read All or Get without
        // deadlocking.
        Mutated?.Invoke();
        return f;
    }

    public bool Rename(Guid id, string newName)
    {
        var trimmed = newName?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return false;
        }
        lock (_gate)
        {
            var f = _folders.FirstOrDefault(x => x.Id == id);
            if (f == null)
            {
                return false;
            }
            f.Name = trimmed;
        }
        Mutated?.Invoke();
        return true;
    }

    public bool UpdateCriteria(Guid id, SmartFolderCriteriaRecord criteria)
    {
        lock (_gate)
        {
            var f = _folders.FirstOrDefault(x => x.Id == id);
            if (f == null)
            {
                return false;
            }
            f.Criteria = criteria;
        }
        Mutated?.Invoke();
        return true;
    }

    public bool Delete(Guid id)
    {
        var removed = false;
        lock (_gate)
        {
            removed = _folders.RemoveAll(x => x.Id == id) > 0;
        }
        // The event is raised only when something was actually removed; an unknown id is silent.
        if (removed)
        {
            Mutated?.Invoke();
        }
        return removed;
    }

    /// <summary>Vue virtuelle d'un dossier intelligent : sous-ensemble de la partathèque filtrée
    /// par ses critères, dans l'ordre source.</summary>
    public static List<LibraryGameRecord> Apply(
        IEnumerable<LibraryGameRecord> games,
        SmartFolderCriteriaRecord criteria,
        ISet<Guid> analyzedIds,
        IReadOnlySet<string>? myUsernames = null)
    {
        var all = games.ToList();
        // Empty criteria return every game without evaluating them, keeping the source order.
        if (criteria.IsEmpty)
        {
            return all;
        }

        // Without usernames, the result view falls back on the manual name, or on the White
        // default.
        IReadOnlySet<string> names = myUsernames ?? new HashSet<string>();
        return all.Where(g =>
        {
            var subject = MatchSubject.FromGame(g, analyzedIds.Contains(g.Id));
            return LibraryQuery.Matches(subject, criteria, names);
        }).ToList();
    }

    /// <summary>Pseudos des paramètres normalisés : minuscules, dédoublonnés, sans vides
    /// (comparaison ordinale).</summary>
    public static IReadOnlySet<string> NormalizeUsernames(IEnumerable<string> raw)
        => raw.Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
}
