using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Library;

/// <summary>Un exercice raté au cours d'une session, conservé avec le titre du plan pour la relecture.</summary>
public sealed class ExerciseMissRecord
{
    [JsonPropertyName("exerciseID")] public Guid? ExerciseId { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("revealed")] public bool Revealed { get; set; }
}

/// <summary>
/// Bilan d'une session d'exercices — ce qui alimente la section « Session précédente » d'Entraînement.
/// </summary>
public sealed class ExerciseSessionRecord
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Stored in UTC; DatePartie.Locale converts it when it is shown.
    /// </summary>
    [JsonPropertyName("date")] public DateTime Date { get; set; } = DateTime.UtcNow;

    /// <summary>Université / Mes exercices / Automatique — d'où la session a été lancée.</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("size")] public int Size { get; set; }
    [JsonPropertyName("accuracy")] public int Accuracy { get; set; }
    [JsonPropertyName("misses")] public List<ExerciseMissRecord> Misses { get; set; } = [];

    /// <summary>
    /// Derived from Misses and not serialized, so it cannot drift from the list.
    /// </summary>
    [JsonIgnore] public int FailedCount => Misses.Count;
}

/// <summary>
/// Journal local des sessions d'exercices : 50 dernières sessions, une seule mémoire pour la section
/// « Session précédente » d'Entraînement.
/// </summary>
public sealed class ExerciseSessionLog
{
    public const int MaxRecords = 50;

    private readonly string _path;

    public ExerciseSessionLog(string? folder = null)
    {
        // The folder parameter lets callers such as tests point elsewhere; otherwise the shared
        // exercises folder is used.
        _path = Path.Combine(folder ?? LibraryPaths.ExercisesDir, "exercise-sessions.json");
        Reload();
    }

    public IReadOnlyList<ExerciseSessionRecord> Records => _records;

    /// <summary>
    /// The newest session is at index 0 because Append inserts at the front, so FirstOrDefault
    /// returns the latest one, or null when the log is empty.
    /// </summary>
    public ExerciseSessionRecord? Last => _records.FirstOrDefault();

    private List<ExerciseSessionRecord> _records = [];

    /// <summary>
    /// A missing or unreadable file, or JSON null, falls back to an empty list, so _records is
    /// never null.
    /// </summary>
    public void Reload() =>
        _records = LibraryJson.ReadOrDefault<List<ExerciseSessionRecord>>(_path) ?? [];

    public void Append(ExerciseSessionRecord record)
    {
        // Inserting at the front keeps newest first; trimming from index MaxRecords drops the
        // oldest. With 51 records, 1 is removed from index 50.
        _records.Insert(0, record);
        if (_records.Count > MaxRecords)
        {
            _records.RemoveRange(MaxRecords, _records.Count - MaxRecords);
        }

        Save();
    }

    public void Clear()
    {
        _records.Clear();
        Save();
    }

    private void Save()
    {
        try
        {
            // The directory is created before every write because the folder may not exist yet on
            // first use.
            LibraryPaths.EnsureDirectory(Path.GetDirectoryName(_path)!);
            LibraryJson.WriteAtomic(_path, _records);
        }
        catch
        {
            // Journal non critique (comme ailleurs dans la bibliothèque) ; aucun risque de perdre des données de partie.
        }
    }
}
