using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Une ouverture connue de la bibliothèque : son code ECO, son nom et le nombre de parties.
/// </summary>
public sealed record OuvertureConnue(string Eco, string Nom, int Parties);

/// <summary>
/// Les ouvertures que la bibliothèque connaît, construites à partir du nom ECO des parties,
/// nettoyé et regroupé sans tenir compte de la casse.
/// </summary>
public static class CatalogueDOuvertures
{
    private const int LongueurMaximale = 60;

    public static IReadOnlyList<OuvertureConnue> Construire(IEnumerable<LibraryGameRecord> parties)
    {
        // The key is the lower-cased name, so "Sicilian Defense" and "sicilian defense" merge; the
        // first spelling seen is the one kept.
        var parNom = new Dictionary<string, (string Eco, string Nom, int Parties)>(StringComparer.Ordinal);

        foreach (var partie in parties)
        {
            var nom = NettoyerLeNom(partie.EcoName ?? string.Empty);
            // Names that clean down to nothing are skipped, so games without an ECO name are not
            // counted.
            if (nom.Length == 0) continue;

            var eco = (partie.EcoCode ?? string.Empty).Trim();
            var cle = nom.ToLowerInvariant();

            // The tuple is a value copy, so the changes below only take effect once written back
            // on the next step.
            var entree = parNom.TryGetValue(cle, out var dejaVu) ? dejaVu : (Eco: eco, Nom: nom, Parties: 0);
            entree.Parties++;

            // Le premier code ECO non vide rencontré est retenu.
            if (entree.Eco.Length == 0 && eco.Length > 0) entree.Eco = eco;

            // Writing back is required; without it the count and ECO changes on the copy would be
            // lost.
            parNom[cle] = entree;
        }

        // Les plus jouées en tête, puis par nom.
        return parNom.Values
            .OrderByDescending(o => o.Parties)
            .ThenBy(o => o.Nom, StringComparer.OrdinalIgnoreCase)
            .Select(o => new OuvertureConnue(o.Eco, o.Nom, o.Parties))
            .ToList();
    }

    /// <summary>
    /// « Queen's Gambit Declined: Fianchetto Variation 5. f4 c6 6. Nc3 ... 15. Nf3 » →
    /// <c>Queen's Gambit Declined: Fianchetto Variation</c> : le nom est coupé au premier coup
    /// numéroté ou à la première élision, puis raccourci au-delà de la longueur maximale.
    /// </summary>
    public static string NettoyerLeNom(string brut)
    {
        var nom = brut.Trim();
        var coup = PremierCoup.Match(nom);
        // The move pattern needs whitespace before the number, so a leading "1." at the very start
        // is not cut.
        if (coup.Success) nom = nom[..coup.Index];

        var coupure = Elision.Match(nom);
        if (coupure.Success) nom = nom[..coupure.Index];

        nom = EspacesMultiples.Replace(nom, " ").Trim();

        // The cut counts UTF-16 chars: a 75-char name becomes its first 60 chars plus "…", 61 in
        // all.
        return nom.Length <= LongueurMaximale ? nom : nom[..LongueurMaximale] + "…";
    }

    /// <summary>
    /// « C41 Philidor: 3.Bc4 » → (C41, Philidor: 3.Bc4). A leading ECO code (a letter A to E and
    /// two digits) followed by whitespace is split off; any other text is kept whole as the code
    /// with no name.
    /// </summary>
    public static (string Code, string? Nom) SeparerEco(string eco)
    {
        var m = Regex.Match(eco, @"^([A-E]\d{2})\s+(.*)$");
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : (eco, null);
    }

    private static readonly Regex PremierCoup = new(@"\s+\d+\.+", RegexOptions.Compiled);
    /// <summary>
    /// Any "..." cuts the name, with or without a preceding space.
    /// </summary>
    private static readonly Regex Elision = new(@"\s*\.\.\.", RegexOptions.Compiled);
    private static readonly Regex EspacesMultiples = new(@"\s+", RegexOptions.Compiled);
}
