using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// One chapter to write : its title, its RAW PGN (no tags injected yet — this writer does that),
/// its 2-side assignment, and where the editor put it (a "/"-joined folder path, "" = study root).
/// </summary>
public sealed record StudyChapterToWrite(string Title, string Pgn, StudySide? Color, string FolderPath);

/// <summary>
/// Injects our study tags into a chapter's PGN and materialises a lichess import into the
/// optimized-fork library shape : one study = one folder ; its chapters are top-level entries under it,
/// placed in their own subfolder ; color and movable folder live in the PGN headers.
///
/// Split out of <see cref="LichessStudyWindow"/> (pure data shaping, no UI) so the whole "what do we
/// write" half is unit-testable on its own — the window only drives the I/O around it.
/// </summary>
public static class LichessStudyWriter
{
    /// <summary>
    /// Writes <paramref name="chapters"/> as a study named <paramref name="studyName"/> under a freshly
    /// created <see cref="LibraryFolder"/>. A lone unfiled chapter stays a plain top-level entry — a
    /// study only becomes a folder when there is something to group.
    /// </summary>
    public static (int Written, Guid? FolderId) Write(
        StudiesStore                store,
        string                      studyName,
        IReadOnlyList<StudyChapterToWrite> chapters)
    {
        // No chapters means no folder is created and nothing is written.
        if (chapters.Count == 0)
            return (0, null);

        // Wrap only when there is something to wrap : several chapters, or one the user put in a
        // subfolder. A lone chapter at the root is just a chapter.
        bool hasNesting = chapters.Any(c => !string.IsNullOrEmpty(c.FolderPath));

        // Two chapters at the root, or one chapter with a subfolder, get a wrapper; one chapter at
        // the root stays a plain top-level entry.
        Guid? wrapper = (chapters.Count >= 2 || hasNesting)
            ? store.CreateFolder(CleanName(studyName)).Id
            : null;

        int written = 0;

        foreach (var chapter in chapters)
        {
            string path;
            try
            {
                // No DisplayName : the PGN's [Event] already IS the chapter name, written as-is.
                string pgn = ApplyStudyTags(chapter.Pgn, chapter.Title, chapter.Color);
                // A chapter whose tagging or save throws is skipped: it is not counted and gets no
                // folder placement, and the remaining chapters still run.
                path       = store.Save(pgn, chapter.Title);
            }
            catch (Exception) { continue; }

            // Without a wrapper the chapter stays at the root, so FolderPath is ignored.
            if (wrapper is { } w)
            {
                // Place the chapter in the folder the user chose (creating it if needed).
                var entry = store.Entries.FirstOrDefault(e =>
                    string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase));

                // The saved file is matched back to its entry by path, ignoring case. If no entry
                // matches, the chapter is still counted but stays unfiled.
                if (entry is not null)
                {
                    // "a//b/" gives ["a","b"], and an empty or null path gives no parts, so the
                    // chapter lands directly in the wrapper.
                    string[] parts = (chapter.FolderPath ?? string.Empty)
                        .Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // If the subfolder chain cannot be resolved, the chapter falls back to the
                    // study folder itself.
                    Guid target = store.EnsureFolderPath(parts, w) ?? w;
                    store.SetFolderId(entry.Id, target);
                }
            }

            written++;
        }

        return (written, wrapper);
    }

    // ── The shared study-tag layer (on loaded chapters) ───────────────────

    /// <summary>
    /// Reconcile the folder-placement tags with a move : drop any existing
    /// <c>[StudyName "…"]</c> / <c>[StudyFolder "…"]</c>, then stamp one per the destination. They are
    /// what make the grouping survive the commit (git has no empty folders), so a move that didn't
    /// rewrite them would only move it for one session. No folder → no tags → back at root.
    /// The side tag is untouched. Pure text in, text out.
    /// </summary>
    public static string WithFolderTags(string pgn, string studyName, string folderPath)
    {
        // Output always uses "\n" line endings, with one blank line between the tags and the
        // movetext.
        var (header, body) = SplitHeader(pgn ?? string.Empty);
        var tags = new List<string>();

        foreach (var line in header)
        {
            string key = TagKey(line);
            // Every existing placement tag is dropped, including duplicates, so at most one of
            // each comes back.
            if (key == "StudyName" || key == "StudyFolder")
                continue;          // replaced below
            tags.Add(line);
        }

        // An empty name or path stamps no tag, which returns the chapter to the root.
        var placement = new List<string>();
        if (!string.IsNullOrEmpty(studyName)) placement.Add(Tag("StudyName",   studyName));
        if (!string.IsNullOrEmpty(folderPath)) placement.Add(Tag("StudyFolder", folderPath));

        // Land them with the other structured tags rather than at the very top.
        tags.InsertRange(tags.FindLastIndex(l => TagKey(l) is not null) + 1, placement);

        var sb = new System.Text.StringBuilder();
        foreach (var t in tags) sb.Append(t).Append('\n');
        sb.Append('\n').Append(body);
        return sb.ToString();
    }

    /// <summary>
    /// Reconcile a chapter's PGN with the optimized-fork study registry :
    /// <list type="bullet">
    ///   <item><c>[Event]</c> = the displayed title (lichess wrote its name there — this is where
    ///         "transfert les noms" actually lands) ;</item>
    ///   <item><c>[Type "Study"]</c> = the discriminant every reader checks ;</item>
    ///   <item><c>[StudyColor]</c> = the 2-side pick.</item>
    /// </list>
    /// The "Chapitre N" buttons then show the names with no further change.
    /// Pure text in, text out — the whole contract in one testable function.
    /// </summary>
    public static string ApplyStudyTags(string pgn, string title, StudySide? color)
    {
        // An [Event] line already present is rewritten in place, so tag order is kept. A missing
        // one goes first.
        var (header, body) = SplitHeader(pgn ?? string.Empty);
        var tags = new List<string>();

        bool hasEvent = false, hasType = false, hasColor = false;

        foreach (var line in header)
        {
            switch (TagKey(line))
            {
                case "Event":
                    tags.Add(Tag("Event", title));
                    hasEvent = true;
                    break;
                case "Type":
                    tags.Add(Tag("Type", "Study"));
                    hasType = true;
                    break;
                case "StudyColor":
                    // A null color drops an existing StudyColor tag instead of keeping the old
                    // side.
                    if (color.HasValue) tags.Add(Tag("StudyColor", Side(color.Value)));
                    hasColor = true;
                    break;
                case "StudyFolder":
                // Placement tags are stripped here so they can't carry over from the import.
                case "StudyName":
                    // Move tags : placement is reconciled on every save by
                    // WithFolderTags — it must not be frozen by the import.
                    break;
                default:
                    tags.Add(line);
                    break;
            }
        }

        if (!hasEvent) tags.Insert(0, Tag("Event", title));
        // A missing Type is appended last, so every written chapter carries [Type "Study"].
        if (!hasType)  tags.Add(Tag("Type", "Study"));
        if (!hasColor && color.HasValue) tags.Add(Tag("StudyColor", Side(color.Value)));

        var sb = new System.Text.StringBuilder();
        foreach (var t in tags) sb.Append(t).Append('\n');
        sb.Append('\n').Append(body);
        return sb.ToString();
    }

    /// <summary>
    /// Any value other than White is written as Black.
    /// </summary>
    private static string Side(StudySide s) => s == StudySide.White ? "White" : "Black";

    /// <summary>
    /// Double quotes inside the value become single quotes, so the value can't end the tag early. A
    /// null value gives an empty string.
    /// </summary>
    private static string Tag(string key, string value)
        => $"[{key} \"{(value ?? string.Empty).Replace("\"", "'")}\"]";

    /// <summary>The tag key of a header line, or null when it isn't one.</summary>
    private static string? TagKey(string line)
    {
        // Accept leading whitespace but nothing else (`1. e4 {[x]}` is not a header).
        string s = line.TrimStart();
        // A lone "[" has no key. "[1. e4" still yields "1", because digits are accepted.
        if (s.Length < 2 || s[0] != '[') return null;

        int i = 1;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
        // A "[" followed directly by a non-key character, as in "[ Event", is not a tag.
        return i <= 1 ? null : s[1..i];
    }

    /// <summary>
    /// Splits a PGN into its header lines and its movetext, on the blank line that ends the tag
    /// section.
    /// </summary>
    private static (List<string> Header, string Body) SplitHeader(string pgn)
    {
        var header = new List<string>();

        // CRLF is normalised first, so the +1 per line below matches the "\n" separators in whole.
        using var reader = new StringReader(pgn.Replace("\r\n", "\n"));

        // Characters consumed by the header, so the body can resume at the same offset.
        int read = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // A line that is not a tag starts the movetext : it is left unread for the body.
            if (line.Trim().Length != 0 && TagKey(line) is null)
                break;

            // Each line is counted with one "\n". The last line may have none, which is why read
            // can reach past the end.
            read += line.Length + 1;

            // The first whitespace-only line ends the header. A PGN with no tags therefore gets an
            // empty header, and its movetext starts at that line.
            if (line.Trim().Length == 0)
                break;

            header.Add(line.TrimEnd());
        }

        string whole = pgn.Replace("\r\n", "\n");
        // A header-only PGN, with no blank line, yields an empty body.
        string after = read >= whole.Length ? string.Empty : whole[read..];
        // Extra blank lines before the movetext are dropped, so rewriting never piles up empty
        // lines.
        return (header, after.TrimStart('\n'));
    }

    private static string CleanName(string name)
    {
        // "/" is replaced because it is the folder-path separator. For example, "A/B" becomes
        // "A-B".
        string s = (name ?? string.Empty).Replace("/", "-").Trim();
        // A fully emptied study must still get a pickable row — lichess names it itself anyway.
        return s.Length == 0 ? "Étude importée" : s;
    }
}
