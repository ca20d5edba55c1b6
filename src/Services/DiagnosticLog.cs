/*
 * Records diagnostic events as one JSON line each in a per-instance session file, and reads them
 * back as a report. Record turns a Kind and up to three counters into an Entry. When the next line
 * would push the current file past the size cap, Record moves that file to a ".previous" file
 * first. Each time Record starts a new file, it prunes old or surplus files. Snapshot runs the
 * newest files through Decode and keeps valid entries from the last seven days. Both methods hold
 * the same lock, and failures are counted rather than thrown.
 */
using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>Journal de diagnostic local, privé et limité par construction.

/// 

/// On n’écrit aucun texte de position ni de PGN : les entrées portent des kinds, des compteurs

/// bornés, un identifiant de session et un build. Les fichiers sont en append, avec rotation en

/// taille (nombre et poids plafonnés) : le journal ne grossit jamais indéfiniment. Les erreurs

/// d’écriture sont comptées puis oubliées — un défaut de diagnostic ne doit jamais gêner

/// l’utilisateur. Les lignes corrompues ou aux kinds inconnus sont ignorées au décodage. </summary>

public sealed class DiagnosticLog

{

    /// <summary>
    /// The private constructor takes a function, so the directory path is worked out again on each
    /// use, not fixed at construction.
    /// </summary>
    public static DiagnosticLog Shared { get; } = new(() => Path.Combine(Journal.Dossier, "Diagnostics"));



    private readonly Func<string> _directory;

    private readonly int _maxBytes;

    private readonly int _maxFiles;

    private readonly object _lock = new();

    /// <summary>
    /// A new Guid per instance names that instance's files, so two instances never append to the
    /// same file.
    /// </summary>
    private readonly Guid _session = Guid.NewGuid();

    /// <summary>
    /// Counts only failures since this instance was created; Snapshot reports it as WriteFailures.
    /// </summary>
    private int _failures;



    public DiagnosticLog(string directory, int maxBytes = 262_144, int maxFiles = 12)

        : this(() => directory, maxBytes, maxFiles) { }



    private DiagnosticLog(Func<string> directory, int maxBytes = 262_144, int maxFiles = 12)

    {

        _directory = directory;

        // These are floors, not defaults: a maxBytes of 500 becomes 1024, and a maxFiles of 1
        // becomes 2.
        _maxBytes = Math.Max(1024, maxBytes);

        _maxFiles = Math.Max(2, maxFiles);

    }



    public void Record(Kind kind, int? total = null, int? pending = null, int? completed = null)

    {

        lock (_lock)

        {

            try

            {

                var directory = _directory();

                Directory.CreateDirectory(directory);

                var metrics = new Dictionary<string, long>();

                if (total.HasValue) metrics["total"] = total.Value;

                if (pending.HasValue) metrics["pending"] = pending.Value;

                if (completed.HasValue) metrics["completed"] = completed.Value;

                // This writer always emits build 0 and no operation. The kind is camel-cased, so
                // QueueChanged is written as "queueChanged", which Decode parses back
                // case-insensitively.
                var entry = new Entry(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _session, "windowsApp", 0,

                    JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()), null, metrics);

                var bytes = JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions);

                var path = Path.Combine(directory, $"diag-{_session}.jsonl");

                var previous = Path.Combine(directory, $"diag-{_session}.previous.jsonl");

                // The extra byte is the newline. A line that could never fit in an empty file is
                // dropped and counted as a failure.
                if (bytes.Length + 1 > _maxBytes) { _failures++; return; }

                // Example with the default cap of 262144: a 262000-byte file plus a 200-byte line
                // gives 262201, so the file replaces any earlier previous file. Each session
                // therefore keeps at most two files.
                if (File.Exists(path) && new FileInfo(path).Length + bytes.Length + 1 > _maxBytes)

                    File.Move(path, previous, overwrite: true);

                // Read before writing, so pruning only runs when this call opens a fresh file.
                var created = !File.Exists(path);

                // Sharing for read and delete lets Snapshot read, and other pruning delete, a file
                // while it is open here.
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write,

                                                   FileShare.ReadWrite | FileShare.Delete))

                {

                    stream.Write(bytes);

                    stream.WriteByte((byte)'\n');

                }

                if (created)

                {

                    var files = Files();

                    for (var index = 0; index < files.Length; index++)

                    {

                        // Files is ordered oldest first, so the last _maxFiles indexes are the
                        // newest. A file survives only if it is among those and was written within
                        // seven days. With 14 files and a cap of 12, indexes 0 and 1 go.
                        if (index >= files.Length - _maxFiles && files[index].LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-7)) continue;

                        try { files[index].Delete(); } catch { }

                    }

                }

            }

            catch { _failures++; }

        }

    }



    /// <summary>Fichiers de diagnostic au nom valide (session et éventuel précédent), hors liens,

    /// du plus ancien au plus récent ; à date égale, le précédent passe avant le courant.</summary>

    private FileInfo[] Files()

    {

        // A missing directory yields an empty array, not an exception.
        if (!Directory.Exists(_directory())) return Array.Empty<FileInfo>();

        // Name lengths 47 and 56 are "diag-" plus a 36-character Guid plus ".jsonl" (5+36+6) or
        // ".previous.jsonl" (5+36+15). Reparse points are excluded.
        return new DirectoryInfo(_directory())

            .EnumerateFiles("diag-*.jsonl")

            .Where(f => f.Name.Length is 47 or 56 && Guid.TryParse(f.Name.AsSpan(5, 36), out _)

                     && !f.Attributes.HasFlag(FileAttributes.ReparsePoint))

            .OrderBy(f => f.LastWriteTimeUtc)

            .ThenBy(f => f.Name.EndsWith(".previous.jsonl", StringComparison.Ordinal) ? 0 : 1)

            .ToArray();

    }



    public Report Snapshot()

    {

        lock (_lock)

        {

            var entries = new List<Entry>();

            var discarded = 0;

            try

            {

                var cutoff = DateTimeOffset.UtcNow.AddDays(-7).ToUnixTimeMilliseconds();

                // An oversized file is skipped whole and counts once as discarded. A file that
                // fails to open or read also counts once.
                foreach (var info in Files().TakeLast(_maxFiles))

                {

                    if (info.Length > _maxBytes) { discarded++; continue; }

                    try

                    {

                        using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read,

                                                          FileShare.ReadWrite | FileShare.Delete);

                        using var reader = new StreamReader(stream);

                        string? line;

                        while ((line = reader.ReadLine()) is not null)

                        {

                            var entry = Decode(line);

                            // Each corrupt line counts as discarded. Valid entries older than the
                            // cutoff are dropped without being counted.
                            if (entry is null) discarded++;

                            else if (entry.TimestampMs >= cutoff) entries.Add(entry);

                        }

                    }

                    catch { discarded++; }

                }

            }

            catch { discarded++; }

            // Entries from all sessions and files are merged and ordered by timestamp.
            return new Report(1, entries.OrderBy(e => e.TimestampMs).ToArray(), _failures, discarded);

        }

    }



    /// <summary>
    /// Decode keeps only these metric names. Any other metric is silently dropped, but the line
    /// itself is still kept.
    /// </summary>
    private static readonly HashSet<string> AllowedMetrics =

        new() { "depth", "multiPV", "elapsedMs", "total", "pending", "completed", "nodes", "threads" };



    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };



    public sealed record Entry(long TimestampMs, Guid Session, string Role, int Build, string Kind,

                               Guid? Operation, Dictionary<string, long> Metrics);



    public sealed record Report(int SchemaVersion, IReadOnlyList<Entry> Events, int WriteFailures,

                                int DiscardedEntries);



    public enum Kind

    {

        ApplicationStarted, ApplicationStopped, ApplicationError,

        AnalysisStarted, AnalysisCompleted, AnalysisPartial, AnalysisFailed, AnalysisCancelled,

        QueueChanged, PositionStarted, PositionCompleted, PositionProgress, PositionTimedOut,

        EngineStarted, EngineStopped, EngineStreamEnded, ThermalChanged,

        ImportFailed, StorageFailed, SupportExported,

    }



    /// <summary>Décode une ligne ; <c>null</c> si la ligne est corrompue, d’un kind inconnu, d’un

    /// rôle inconnu ou hors schéma. Jamais d’exception.</summary>

    internal static Entry? Decode(string line)

    {

        try

        {

            using var document = JsonDocument.Parse(line);

            var root = document.RootElement;

            // IsDefined rejects numeric kinds outside the enum, such as "999", which TryParse
            // alone would accept.
            if (!Enum.TryParse(root.GetProperty("kind").GetString(), ignoreCase: true, out Kind kind) ||

                !Enum.IsDefined(kind)) return null;

            var role = root.GetProperty("role").GetString();

            // Three roles are accepted, although this writer only produces "windowsApp".
            if (role is not ("macApp" or "coreService" or "windowsApp")) return null;

            var session = root.GetProperty("session").GetGuid();

            // The operation is optional: a missing, non-string or malformed value becomes null
            // instead of rejecting the line.
            Guid? operation = root.TryGetProperty("operation", out var operationElement) &&

                              operationElement.ValueKind == JsonValueKind.String &&

                              operationElement.TryGetGuid(out var g) ? g : null;

            var metrics = new Dictionary<string, long>();

            // A "metrics" value that is not an object makes EnumerateObject throw, so the whole
            // line decodes to null. Non-integer values, or values outside the long range, are
            // skipped.
            if (root.TryGetProperty("metrics", out var metricsElement))

                foreach (var property in metricsElement.EnumerateObject())

                    if (AllowedMetrics.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.Number &&

                        property.Value.TryGetInt64(out var value))

                        metrics[property.Name] = value;

            // Missing timestampMs or build makes GetProperty throw, and the catch turns that into
            // null. The kind is re-normalised to camelCase whatever casing was read.
            return new Entry(root.GetProperty("timestampMs").GetInt64(), session, role!,

                             root.GetProperty("build").GetInt32(),

                             JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()), operation, metrics);

        }

        catch { return null; }

    }

}
