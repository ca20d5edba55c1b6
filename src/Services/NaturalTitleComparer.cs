using System.Globalization;

namespace Dallenex.Windows.Services;

/// <summary>
/// Comparaison naturelle des titres : les groupes numeriques sont compares par leur
/// valeur et non caractere par caractere, de sorte que "Chapitre 2" precede
/// "Chapitre 10" (ordre ASCII habituel : "Chapitre 10" &lt; "Chapitre 2").
/// Les autres caracteres sont compares sans distinction de casse selon la culture
/// courante. A egalite de valeur (p. ex. "2" et "02"), le titre le plus court
/// l'emporte, puis l'ordre ASCII tranche.
/// </summary>
public sealed class NaturalTitleComparer : IComparer<string>
{
    public static readonly NaturalTitleComparer Instance = new();

    private NaturalTitleComparer() { }

    public int Compare(string? a, string? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        // A null sorts before any string, and two nulls are equal.
        if (a is null) return -1;
        if (b is null) return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int debutA = i, debutB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Les zeros de tete ne comptent pas pour la valeur : "2" et "02" sont egaux.
                var segA = a.AsSpan(debutA, i - debutA).TrimStart('0');
                var segB = b.AsSpan(debutB, j - debutB).TrimStart('0');
                // A nombre egal de chiffres significatifs, la comparaison par rangs
                // est egale a la comparaison des valeurs.
                if (segA.Length != segB.Length)
                    return segA.Length - segB.Length;
                int cmp = segA.SequenceCompareTo(segB);
                if (cmp != 0) return cmp;
                // Meme valeur : le titre le plus court ("2" avant "02") debute la presentation.
                int longueur = (i - debutA) - (j - debutB);
                // "2" against "02" gives 1 - 2 = -1, which puts "2" first.
                if (longueur != 0) return longueur;
                // Both indices are already past their digit groups, so the loop carries on at the
                // following characters.
                continue;
            }

            // Characters are compared one at a time, ignoring case, with the current culture.
            int ordre = string.Compare(a[i].ToString(), b[j].ToString(),
                CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
            if (ordre != 0) return ordre;
            i++;
            j++;
        }

        // The string with fewer remaining characters comes first; the ordinal comparison at the
        // end means distinct strings are never reported as equal.
        int reste = (a.Length - i) - (b.Length - j);
        return reste != 0 ? reste : string.CompareOrdinal(a, b);
    }
}
