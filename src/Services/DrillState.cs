/*
 * Loads per-study drill statistics from a JSON file named after the study GUID, keyed by position
 * string, and answers spaced-repetition questions about them. Load, Reset and Migrate all locate
 * the file through FileFor, which tries the upper-case GUID name before the lower-case one. Parse
 * turns the JSON into a map of PositionStats, and Interval with IsDue define the box schedule that
 * DueCount and Mastery query. I/O and JSON failures give Empty or false instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

public sealed class DrillState
{
    /// <summary>
    /// Parse clamps Box to at least 1; a null LastSeen means IsDue is always false for that
    /// position.
    /// </summary>
    public readonly record struct PositionStats(int Hits, int Misses, int Box, DateTime? LastSeen);

    public const string StateSubpath = "Studies/.drill-state";

    /// <summary>
    /// Numeric lastSeen values are read by Date as seconds counted from this instant.
    /// </summary>
    public static readonly DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private readonly Dictionary<string, PositionStats> _positions;

    private DrillState(Dictionary<string, PositionStats> positions) => _positions = positions;

    /// <summary>
    /// Returned for every missing, unreadable or malformed file.
    /// </summary>
    public static DrillState Empty { get; } = new(new Dictionary<string, PositionStats>());

    public static string StateRoot(string dataDirectory) =>
        Path.Combine(dataDirectory, "Studies", ".drill-state");

    public static string DefaultStateRoot => StateRoot(LibraryPaths.Root);

    public static DrillState Load(Guid studyId, string? stateRoot = null)
    {
        // FileFor gives null when neither file-name casing exists, so a study never drilled loads
        // as Empty.
        var path = FileFor(stateRoot ?? DefaultStateRoot, studyId);
        if (path is null) return Empty;
        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (IOException)
        {
            return Empty;
        }
        catch (UnauthorizedAccessException)
        {
            return Empty;
        }
    }

    private static string? FileFor(string root, Guid studyId)
    {
        // When both casings exist, as on a case-sensitive file system, the upper-case file wins.
        var upper = Path.Combine(root, studyId.ToString("D").ToUpperInvariant() + ".json");
        if (File.Exists(upper)) return upper;
        var lower = Path.Combine(root, studyId.ToString("D") + ".json");
        return File.Exists(lower) ? lower : null;
    }

    public static bool Reset(Guid studyId, string? stateRoot = null)
    {
        var path = FileFor(stateRoot ?? DefaultStateRoot, studyId);
        // A missing file counts as already reset.
        if (path is null) return true;
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool Migrate(Guid oldId, Guid newId, string? stateRoot = null)
    {
        if (oldId == newId) return true;
        var root = stateRoot ?? DefaultStateRoot;
        var source = FileFor(root, oldId);
        if (source is null) return true;
        // The target always takes the upper-case name, the form FileFor checks first.
        var target = Path.Combine(root, newId.ToString("D").ToUpperInvariant() + ".json");
        try
        {
            Directory.CreateDirectory(root);
            File.Copy(source, target, overwrite: true);
            var existing = FileFor(root, newId);
            if (existing is not null &&
                !string.Equals(existing, target, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(existing);
            }
            // The source is removed only after the copy succeeded; if this delete fails the result
            // is false with both files present.
            File.Delete(source);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static DrillState Parse(string json)
    {
        // Ordinal comparison: keys must match exactly, including case.
        var positions = new Dictionary<string, PositionStats>(StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(json);
            // A non-object root or a missing or non-object "positions" gives Empty rather than a
            // partial state.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return Empty;
            if (!document.RootElement.TryGetProperty("positions", out var raw) ||
                raw.ValueKind != JsonValueKind.Object) return Empty;
            foreach (var entry in raw.EnumerateObject())
            {
                // Non-object entries are skipped; a repeated name overwrites the earlier entry.
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                // Missing or non-integer hits and misses become 0; box defaults to 1, and 0 or
                // negative boxes are raised to 1.
                positions[entry.Name] = new PositionStats(
                    Int(entry.Value, "hits"),
                    Int(entry.Value, "misses"),
                    Math.Max(1, Int(entry.Value, "box", 1)),
                    Date(entry.Value, "lastSeen"));
            }
        }
        catch (JsonException)
        {
            return Empty;
        }
        return new DrillState(positions);
    }

    /// <summary>
    /// Example: box 3 waits three days, box 5 or higher waits sixteen.
    /// </summary>
    public static TimeSpan Interval(int box) => box switch
    {
        <= 1 => TimeSpan.Zero,
        2 => TimeSpan.FromDays(1),
        3 => TimeSpan.FromDays(3),
        4 => TimeSpan.FromDays(7),
        _ => TimeSpan.FromDays(16),
    };

    /// <summary>
    /// A box-1 position is due as soon as it has a LastSeen; a box-4 position seen six days ago is
    /// not due, seven days ago it is.
    /// </summary>
    public static bool IsDue(PositionStats stats, DateTime now) =>
        stats.LastSeen is { } last && now - last >= Interval(stats.Box);

    public int DueCount(DateTime? now = null)
    {
        var moment = now ?? DateTime.UtcNow;
        var due = 0;
        foreach (var stats in _positions.Values)
        {
            if (IsDue(stats, moment)) due++;
        }
        return due;
    }

    public (bool Mastered, bool Started, bool Due) Mastery(string positionKey, DateTime? now = null)
    {
        // A position with zero hits and misses reports not started even if it has a box or a date.
        if (!_positions.TryGetValue(positionKey, out var stats) ||
            stats.Hits + stats.Misses == 0)
            return (false, false, false);

        // Box 4 or above, an interval of at least a week, counts as mastered.
        var mastered = stats.Box >= 4;
        return (mastered, true, IsDue(stats, now ?? DateTime.UtcNow));
    }

    public int Count => _positions.Count;

    /// <summary>
    /// Keeps the first three FEN fields, so "rnbqkbnr/... w KQkq - 0 1" becomes "rnbqkbnr/... w
    /// KQkq"; blank input gives an empty key.
    /// </summary>
    public static string PositionKey(string fen)
    {
        if (string.IsNullOrWhiteSpace(fen)) return string.Empty;
        var parts = fen.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 3 ? string.Join(" ", parts) : string.Join(" ", parts[0], parts[1], parts[2]);
    }

    private static int Int(JsonElement element, string name, int fallback = 0)
    {
        // Fractional numbers or values outside the int range fall back.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out var number)
            ? number
            : fallback;
    }

    private static DateTime? Date(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return null;
        // Example: 86400 gives 2 January 2001 UTC; strings are parsed with the invariant culture,
        // zone-less ones taken as UTC, and the result is converted to UTC.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var seconds))
            return AppleEpoch.AddSeconds(seconds);
        return value.ValueKind == JsonValueKind.String &&
               DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;
    }
}
