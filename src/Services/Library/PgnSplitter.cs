/*
 * Turns raw PGN text into library records. Split cuts a concatenated blob into game strings, and
 * ToLibraryGame maps one such string to a record, reading its leading tag block through ReadTags
 * and deriving platform and date from the tags. Split and ReadTags share the TagLine pattern, so a
 * line counts as a tag the same way when splitting and when reading. No state is kept between
 * calls.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Splits one or more concatenated PGN games out of an input text blob
/// using a tag-driven state machine.
/// </summary>
public static class PgnSplitter
{
    /// <summary>
    /// Matches a line holding exactly one tag: a key of letters, digits or underscores, then a
    /// double-quoted value where a backslash escapes the next character. Text after the closing
    /// bracket prevents a match.
    /// </summary>
    private static readonly Regex TagLine = new(
        pattern: @"^\s*\[\s*(?<key>[A-Za-z0-9_]+)\s+""(?<value>(?:[^""\\]|\\.)*)""\s*\]\s*$",
        options: RegexOptions.Compiled);

    /// <summary>
    /// Returns an empty list for null, empty or whitespace-only input; otherwise games come back
    /// trimmed, in input order.
    /// </summary>
    public static IReadOnlyList<string> Split(string pgnText)
    {
        var games = new List<string>();
        if (string.IsNullOrWhiteSpace(pgnText))
        {
            return games;
        }

        // Strip a leading BOM.
        pgnText = pgnText.TrimStart('\uFEFF');

        var current = new System.Text.StringBuilder();
        // Set by any non-blank non-tag line, so blank lines between header and movetext never
        // split a game; only a tag arriving after movetext starts a new one.
        var sawMoveSinceLastTag = false;
        var hasContent = false;

        // Splitting on '\n' and trimming '\r' per line handles LF and CRLF alike. Example: "[A
        // \"1\"]\n1. e4\n[A \"2\"]\n1. d4" yields two games, cut at the third line.
        var lines = pgnText.Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            var isTag = TagLine.IsMatch(line);

            // New game header after we've seen movetext: commit and reset.
            if (isTag && sawMoveSinceLastTag)
            {
                if (hasContent)
                {
                    games.Add(current.ToString().Trim());
                }
                current.Clear();
                hasContent = false;
                sawMoveSinceLastTag = false;
            }

            current.Append(line).Append('\n');
            if (line.Trim().Length > 0)
            {
                hasContent = true;
            }
            // A bracketed line that fails TagLine counts as movetext here, so the next valid tag
            // opens a new game.
            if (!isTag && line.Trim().Length > 0)
            {
                sawMoveSinceLastTag = true;
            }
        }

        if (hasContent)
        {
            games.Add(current.ToString().Trim());
        }

        return games.Where(g => g.Length > 0).ToList();
    }

    /// <summary>
    /// Pulls all key/value tag pairs out of a PGN game segment.
    /// Only leading tag-only lines are honored; tags appearing in the
    /// movetext section are ignored.
    /// </summary>
    public static Dictionary<string, string> ReadTags(string pgn)
    {
        // Keys compare case-insensitively and TryAdd keeps the first value, so a later "white"
        // after "White" is ignored.
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in pgn.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var match = TagLine.Match(line);
            if (!match.Success)
            {
                // Reading stops at the first non-blank line not starting with '[', which is where
                // movetext begins; blank lines and malformed bracketed lines are skipped.
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith('['))
                {
                    break;
                }
                continue;
            }

            // Undoes the escapes TagLine accepts: \" becomes a quote, \\ a single backslash.
            var value = match.Groups["value"].Value
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\");
            tags.TryAdd(match.Groups["key"].Value, value);
        }

        return tags;
    }

    public static LibraryGameRecord? ToLibraryGame(string pgn, Guid? folderId = null)
    {
        if (string.IsNullOrWhiteSpace(pgn))
        {
            return null;
        }

        var tags = ReadTags(pgn);
        // A game without a tag block is still accepted if it has movetext.
        var hasMovetext = pgn.Split('\n').Any(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('['));
        if (tags.Count == 0 && !hasMovetext)
        {
            return null;
        }

        // Resolve the platform from the game's own URL, falling back to its Site tag.
        var link = tags.GetValueOrDefault("Link");
        if (string.IsNullOrEmpty(link))
        {
            var site = tags.GetValueOrDefault("Site");
            // Site counts only as an absolute URI; "?" or a plain place name leaves link null, so
            // Url stays null and Platform comes out null.
            if (!string.IsNullOrEmpty(site) && site != "?" && Uri.TryCreate(site, UriKind.Absolute, out _))
            {
                link = site;
            }
        }

        var host = "";
        if (!string.IsNullOrEmpty(link) && Uri.TryCreate(link, UriKind.Absolute, out var url))
        {
            host = url.Host.ToLowerInvariant();
        }

        return new LibraryGameRecord
        {
            FolderId = folderId,
            White = NormalizePlayer(tags.GetValueOrDefault("White")),
            Black = NormalizePlayer(tags.GetValueOrDefault("Black")),
            WhiteElo = ParseInt(tags.GetValueOrDefault("WhiteElo")),
            BlackElo = ParseInt(tags.GetValueOrDefault("BlackElo")),
            Result = tags.GetValueOrDefault("Result") is { Length: > 0 } r ? r : "*",
            TimeControl = Blank(tags.GetValueOrDefault("TimeControl")),
            Date = ParsePreciseDate(tags),
            EcoCode = Blank(tags.GetValueOrDefault("ECO")),
            EcoName = Blank(tags.GetValueOrDefault("Opening")),
            Platform = NormalizePlatform(host),
            Url = string.IsNullOrEmpty(link) ? null : link,
            Pgn = pgn,
            AddedAt = DateTime.UtcNow,
        };
    }

    private static string NormalizePlayer(string? v) => string.IsNullOrEmpty(v) || v == "?" ? "" : v!;
    private static string? Blank(string? v) => string.IsNullOrEmpty(v) || v == "?" ? null : v;
    /// <summary>
    /// Missing or non-numeric values such as "?" give null.
    /// </summary>
    private static int? ParseInt(string? v) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    public static string NormalizePlatform(string host) =>
        host.Contains("chess.com", StringComparison.Ordinal) ? "chesscom" :
        host.Contains("lichess.org", StringComparison.Ordinal) ? "lichess" :
        null!;

    public static DateTime? ParsePreciseDate(IReadOnlyDictionary<string, string> tags)
    {
        // UTCDate + UTCTime give the real moment the game was played. Date
        // alone collapses every game of a day to the same value.
        var utcDate = tags.GetValueOrDefault("UTCDate") ?? "";
        var utcTime = tags.GetValueOrDefault("UTCTime") ?? "";
        // Both tags must be present, not "?", and parse together as "yyyy.MM.dd HH:mm:ss"; the
        // styles read the value as UTC and return a Utc-kind DateTime. Otherwise the day-only Date
        // tag is used.
        if (utcDate.Length > 0 && utcTime.Length > 0 && utcDate != "?" && utcTime != "?"
            && DateTime.TryParseExact($"{utcDate} {utcTime}", "yyyy.MM.dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var precise))
        {
            return precise;
        }

        var raw = tags.GetValueOrDefault("Date") ?? "";
        // A Date starting with '?' has no known year, so no date is returned.
        if (raw.Length == 0 || raw.StartsWith('?'))
        {
            return null;
        }
        // Unknown "??" month or day fields become "01", so a date with only the year known parses
        // to January 1 of that year.
        var cleaned = raw.Replace("??", "01");
        return DateTime.TryParseExact(cleaned, "yyyy.MM.dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;
    }
}
