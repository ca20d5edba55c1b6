using System.Globalization;
using System.Text;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// Composants purs du panneau Études : résumé de l'étude (comptages et aperçu des
/// premiers coups). Calcul sur le texte, sans objet Avalonia.
/// </summary>
public static class StudyMetadataBuilder
{
    /// <summary>
    /// Analyse la ligne principale de la partie : (coups racines, ramifications,
    /// premiers coups SAN). Plusieurs variantes partant du même coup ne comptent
    /// qu'une ramification.
    /// </summary>
    public static (int Plies, int Variations, List<string> FirstMoves) Analyze(string pgn)
    {
        // Headers are stripped first so tag values inside [ ] are never tokenised as moves.
        string movetext = Movetext(pgn);
        List<string> first = new();
        int plies = 0, variations = 0;
        int depth = 0;

        // frontier[d] = dernière ply atteinte au niveau d,
        // parent[d] = ply d'où est partie la dernière branche ouverte au niveau d.
        var frontier = new List<long> { 0L };
        // -1 is never a ply, so the first "(" at a level always counts as a new branch point.
        var parent = new List<long> { -1L };
        long ply = 0;

        foreach (string tok in Tokens(movetext))
        {
            if (tok == "(")
            {
                // A branch point counts once per starting ply: "1. e4 (1. d4) (1. c4)" gives
                // variations = 1, because the second "(" sees parent == frontier.
                if (parent[depth] != frontier[depth]) { variations++; parent[depth] = frontier[depth]; }
                depth++;
                while (frontier.Count <= depth) { frontier.Add(0L); parent.Add(-1L); }
                // The variation replaces the last move at the parent level, so it starts from that
                // level's current frontier.
                frontier[depth] = frontier[depth - 1];  // ramification : repart du frontier
                parent[depth] = -1;
            }
            else if (tok == ")")
            {
                // An unmatched ")" is ignored, so depth never goes negative.
                if (depth > 0) depth--;
            }
            else
            {
                // ply is a global counter across all levels, so frontier values stay unique and
                // comparable between branches; only depth-0 moves count toward plies.
                ply++;
                frontier[depth] = ply;
                if (depth == 0)
                {
                    plies++;
                    // The preview keeps at most the first five main-line moves.
                    if (first.Count < 5) first.Add(tok);
                }
            }
        }

        return (plies, variations, first);
    }

    /// <summary>
    /// « 1. e4 e5 2. Nf3 » — <paramref name="origin"/> donne la numérotation et le
    /// camp du premier coup affiché.
    /// </summary>
    public static string FormatPreview(IReadOnlyList<string> sans, DocumentOrigin origin = default)
    {
        // Empty input gives an empty string, not a lone move number.
        if (sans.Count == 0)
            return string.Empty;
        var sb = new StringBuilder();
        for (int i = 0; i < sans.Count; i++)
        {
            int ply = i + 1;
            // Example: with an origin where ply 1 is Black at move 12, ["Nf6","Nc3"] gives "12...
            // Nf6 13. Nc3".
            if (origin.IsWhite(ply))
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(origin.MoveNumber(ply).ToString(CultureInfo.InvariantCulture)).Append(". ");
            }
            else if (sb.Length == 0)
            {
                // Première ply noire : numéro suivi de "...".
                sb.Append(origin.MoveNumber(ply).ToString(CultureInfo.InvariantCulture)).Append("... ");
            }
            else
            {
                sb.Append(' ');
            }
            sb.Append(sans[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Origine de la numérotation des coups, tirée du PGN.
    /// </summary>
    public static DocumentOrigin OriginOf(string pgn)
        => DocumentOrigin.FromPgn(pgn);

    /// <summary>Mouvetexte : en-têtes [Tag "…"] et lignes vides de tête ignorés, tout
    /// le reste conservé.</summary>
    private static string Movetext(string pgn)
    {
        var sb = new StringBuilder(pgn.Length);
        bool inHeaders = true;
        foreach (string raw0 in pgn.Split('\n'))
        {
            string raw = raw0.TrimEnd('\r');
            if (inHeaders)
            {
                string st = raw.TrimStart();
                // Only leading header lines and blank lines are skipped; once a move line is
                // reached, later "[" lines are kept.
                if (st.StartsWith('[') || st.Length == 0) continue;
                inHeaders = false;
            }
            sb.Append(raw).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Segmentation du mouvetexte : coups SAN, parenthèses ; fins de partie,
    /// commentaires {…} (y compris multi-ligne) et ;…, $nnn et numéros
    /// ignorés.</summary>
    private static IEnumerable<string> Tokens(string movetext)
    {
        int i = 0, n = movetext.Length;
        while (i < n)
        {
            char c = movetext[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '{')
            {
                // An unclosed "{" swallows the rest of the text.
                int end = movetext.IndexOf('}', i + 1);
                i = end < 0 ? n : end + 1;
                continue;
            }
            if (c == ';')
            {
                int end = movetext.IndexOf('\n', i + 1);
                i = end < 0 ? n : end + 1;
                continue;
            }
            if (c == '(') { yield return "("; i++; continue; }
            if (c == ')') { yield return ")"; i++; continue; }
            if (c == '$') { i++; while (i < n && char.IsDigit(movetext[i])) i++; continue; }
            if (c == '.' || c == '*') { i++; continue; }
            if (char.IsDigit(c))  // numéros 12. ou 12... (« 1.e4 » garde son coup ; « 1-0 » laisse « -0 », écarté plus bas)
            {
                while (i < n && (char.IsDigit(movetext[i]) || movetext[i] == '.')) i++;
                continue;
            }
            int start = i;
            while (i < n && !char.IsWhiteSpace(movetext[i]) && movetext[i] != '(' && movetext[i] != ')'
                   && movetext[i] != '{' && movetext[i] != ';') i++;
            string tok = movetext[start..i];
            // Result markers and the null move "--" are not counted as moves.
            if (tok.Length == 0 || tok is "1-0" or "0-1" or "1/2-1/2" or "*" or "--")
                continue;
            // Drops leftovers that start with a non-letter, such as "!?" annotations.
            if (!char.IsLetter(tok[0])) continue;
            yield return tok;  // coup SAN
        }
    }
}
