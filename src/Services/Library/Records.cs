/*
 * Defines the JSON records for the game library's persisted data: game and study folders, games,
 * smart-folder criteria, tags, a position index, snapshots and cached engine analysis. Wire names
 * are fixed by JsonPropertyName, and every property marked JsonIgnore is derived from stored
 * fields rather than saved. Ids and timestamps default to a fresh Guid and the current UTC time,
 * and deserialization replaces them when the JSON supplies them. Two records cache derived values:
 * a game caches its deduplication key and an analysis entry caches its ply count, and the setters
 * of their source fields reset those caches.
 */
using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Library;

public sealed class GameFolderRecord
{
  [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
  [JsonPropertyName("parentID")] public Guid? ParentId { get; set; }
  [JsonPropertyName("name")] public string Name { get; set; } = "";
  [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class LibraryGameRecord
{
  [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

  [JsonPropertyName("folderID")] public Guid? FolderId { get; set; }
  /// <summary>
  /// Read from the "collectionID" key; Normalize moves its value into FolderId and then clears it.
  /// </summary>
  [JsonPropertyName("collectionID")] public Guid? LegacyCollectionId { get; set; }

  [JsonPropertyName("white")] public string White { get; set; } = "";
  [JsonPropertyName("black")] public string Black { get; set; } = "";
  [JsonPropertyName("whiteElo")] public int? WhiteElo { get; set; }
  [JsonPropertyName("blackElo")] public int? BlackElo { get; set; }
  [JsonPropertyName("result")] public string Result { get; set; } = "*";
  [JsonPropertyName("timeControl")] public string? TimeControl { get; set; }
  [JsonPropertyName("date")] public DateTime? Date { get; set; }

  [JsonPropertyName("ecoCode")] public string? EcoCode { get; set; }
  [JsonPropertyName("ecoName")] public string? EcoName { get; set; }
  [JsonPropertyName("ecoFamily")] public string? EcoFamily { get; set; }
  [JsonPropertyName("openingClassVersion")] public int? OpeningClassVersion { get; set; }
  [JsonPropertyName("platform")] public string? Platform { get; set; }

  private string? _url;
  [JsonPropertyName("url")]
  public string? Url
  {
    get => _url;
    // Clearing the cached key makes the next DedupeKey read recompute it from the new URL.
    set { _url = value; _dedupeKey = null; }
  }

  private string _pgn = "";
  [JsonPropertyName("pgn")]
  public string Pgn
  {
    get => _pgn;
    // A null PGN is stored as an empty string, so DedupKeyFor always receives a non-null value to
    // hash.
    set { _pgn = value ?? ""; _dedupeKey = null; }
  }

  [JsonPropertyName("addedAt")] public DateTime AddedAt { get; set; } = DateTime.UtcNow;
  [JsonPropertyName("tagIDs")] public List<Guid> TagIds { get; set; } = new();
  [JsonPropertyName("lastMatchedAt")] public DateTime? LastMatchedAt { get; set; }
  [JsonPropertyName("analysisCacheKey")] public string? AnalysisCacheKey { get; set; }

  /// <summary>Numérotation du document, tirée de la FEN de départ du PGN.</summary>
  [JsonIgnore] public DocumentOrigin SourceDocument => DocumentOrigin.FromPgn(Pgn);

  /// <summary>
  /// An existing FolderId wins over the legacy id. TagIds is reset to an empty list when it is
  /// null, for example when the JSON holds an explicit null. The method returns the same instance,
  /// so calls can be chained.
  /// </summary>
  public LibraryGameRecord Normalize()
  {
    FolderId ??= LegacyCollectionId;
    LegacyCollectionId = null;
    TagIds ??= new();
    return this;
  }

  /// <summary>
  /// Null means the key has not been computed since the last change to Url or Pgn.
  /// </summary>
  private string? _dedupeKey;

  [JsonIgnore]
  public string DedupeKey
  {
    get
    {
      if (_dedupeKey != null) return _dedupeKey;
      // Incremented only on a real computation, not on a cached read.
      CalculsDeCle++;
      return _dedupeKey = DedupKeyFor(_url, _pgn);
    }
  }

  /// <summary>
  /// Nombre de calculs effectifs de la clé de déduplication (la clé reste en
  /// cache jusqu'au prochain changement d'URL ou de PGN).
  /// </summary>
  internal int CalculsDeCle;

  /// <summary>
  /// Clé de déduplication : le <see cref="Url"/> (ID de partie lichess etc.)
  /// tient lieu d'identité stable. Le hachage du PGN ne sert qu'en repli pour
  /// les parties sans URL.
  /// </summary>
  public static string DedupKeyFor(string? url, string pgn)
  {
    // Any non-empty URL is the whole key, so two records with the same URL collide even if their
    // PGN text differs.
    if (!string.IsNullOrEmpty(url)) return url;
    // "\r\n" is replaced before lone "\r", so a CRLF pair becomes one newline instead of two.
    // Trimming then makes the same game saved with different line endings or surrounding
    // whitespace hash the same.
    var normalized = pgn.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    var hash = System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(normalized));
    // Only the first 16 of SHA-256's 32 bytes are kept, giving 32 lowercase hex characters after
    // the "pgn:" prefix, which marks the key as a hash rather than a URL.
    return "pgn:" + System.Convert.ToHexString(hash[..16]).ToLowerInvariant();
  }

  [JsonIgnore]
  public string DisplayTitle => $"{White} – {Black}";
}

/// <summary>
/// Filter set for a smart folder; the counts it exposes through ICriteresLisibles are explicit
/// interface members, so they are reachable only through that interface.
/// </summary>
public sealed class SmartFolderCriteriaRecord : ICriteresLisibles
{
  [JsonPropertyName("ecoCodes")] public List<string> EcoCodes { get; set; } = new();
  [JsonPropertyName("dateFrom")] public DateTime? DateFrom { get; set; }
  [JsonPropertyName("dateTo")] public DateTime? DateTo { get; set; }
  [JsonPropertyName("results")] public List<string> Results { get; set; } = new();
  [JsonPropertyName("timeClasses")] public List<string> TimeClasses { get; set; } = new();
  [JsonPropertyName("opponentContains")] public string? OpponentContains { get; set; }
  [JsonPropertyName("requiredTagIDs")] public List<Guid> RequiredTagIds { get; set; } = new();
  [JsonPropertyName("analyzedOnly")] public bool AnalyzedOnly { get; set; }
  [JsonPropertyName("searchText")] public string? SearchText { get; set; }

  [JsonPropertyName("playerName")] public string? PlayerName { get; set; }
  [JsonPropertyName("playerColor")] public string? PlayerColor { get; set; }

  /// <summary>
  /// PlayerColor is not among these checks, so criteria that set only a colour still count as
  /// empty.
  /// </summary>
  [JsonIgnore]
  public bool IsEmpty =>
      EcoCodes.Count == 0 && DateFrom == null && DateTo == null && Results.Count == 0 && TimeClasses.Count == 0 &&
      string.IsNullOrEmpty(OpponentContains) && RequiredTagIds.Count == 0 && !AnalyzedOnly && string.IsNullOrEmpty(SearchText) && string.IsNullOrEmpty(PlayerName);

  [JsonIgnore] int ICriteresLisibles.NombreOuvertures => EcoCodes.Count;
  [JsonIgnore] string? ICriteresLisibles.Joueur => PlayerName;
  [JsonIgnore] string? ICriteresLisibles.Adversaire => OpponentContains;
  [JsonIgnore] int ICriteresLisibles.NombreResultats => Results.Count;
  [JsonIgnore] int ICriteresLisibles.NombreCadences => TimeClasses.Count;
  [JsonIgnore] bool ICriteresLisibles.APeriode => DateFrom != null || DateTo != null;
  [JsonIgnore] int ICriteresLisibles.NombreTags => RequiredTagIds.Count;
  [JsonIgnore] bool ICriteresLisibles.AnalyseesSeulement => AnalyzedOnly;
  [JsonIgnore] string? ICriteresLisibles.Recherche => SearchText;
}

public sealed class SmartFolderRecord
{
  [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
  [JsonPropertyName("name")] public string Name { get; set; } = "";
  [JsonPropertyName("criteria")] public SmartFolderCriteriaRecord Criteria { get; set; } = new();
  [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// OnMainLine defaults to true, so an occurrence read without a "main" key counts as being on the
/// main line.
/// </summary>
public sealed class PositionOccurrenceRecord
{
  [JsonPropertyName("gameID")] public Guid GameId { get; set; }
  [JsonPropertyName("ply")] public int Ply { get; set; }
  [JsonPropertyName("san")] public string San { get; set; } = "";
  [JsonPropertyName("main")] public bool OnMainLine { get; set; } = true;
}

/// <summary>
/// Format fil :
/// { "version": 1, "gamesCount": 450, "occurrences": { "FEN clé": [ { "gameID": "...", "ply": 3, "san": "e4", "main": true } ] } }
/// </summary>
public sealed class PositionIndexFileRecord
{
  [JsonPropertyName("version")] public int Version { get; set; }
  [JsonPropertyName("gamesCount")] public int GamesCount { get; set; }
  /// <summary>
  /// Keyed by the FEN string of a position; each list holds every place that position occurs across
  /// the indexed games.
  /// </summary>
  [JsonPropertyName("occurrences")] public Dictionary<string, List<PositionOccurrenceRecord>> Occurrences { get; set; } = new();
}

public sealed class TagRecord
{
  [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
  [JsonPropertyName("name")] public string Name { get; set; } = "";
  [JsonPropertyName("colorID")] public string? ColorId { get; set; }
  [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

  /// <summary>
  /// Parsed case-insensitively, so "Red" and "red" both match; a null or unrecognised ColorId falls
  /// back to Gray.
  /// </summary>
  [JsonIgnore]
  public TagColorKey Color => Enum.TryParse<TagColorKey>(ColorId, true, out var key) ? key : TagColorKey.Gray;

  /// <summary>
  /// Inverse of Color: it writes the lowercase enum name, so TagColorKey.Gray becomes "gray", and a
  /// null colour gives a null id.
  /// </summary>
  public static string? ColorIdFor(TagColorKey? color) => color?.ToString().ToLowerInvariant();
}

public sealed class StudyFolderRecord
{
  [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
  [JsonPropertyName("parentID")] public Guid? ParentId { get; set; }
  [JsonPropertyName("name")] public string Name { get; set; } = "";
  [JsonPropertyName("sortIndex")] public int? SortIndex { get; set; }
}

public sealed class StudyIndexEntryRecord
{
  [JsonPropertyName("folderID")] public Guid? FolderId { get; set; }
  [JsonPropertyName("sortIndex")] public int? SortIndex { get; set; }
  [JsonPropertyName("tagIDs")] public List<Guid> TagIds { get; set; } = new();
}

public sealed class StudyMetaRecord
{
  [JsonPropertyName("mainLineCount")] public int MainLineCount { get; set; }
  [JsonPropertyName("variationCount")] public int VariationCount { get; set; }
  [JsonPropertyName("firstMoves")] public List<string> FirstMoves { get; set; } = new();
  [JsonPropertyName("previewFEN")] public string? PreviewFen { get; set; }
  [JsonPropertyName("computedAt")] public DateTime ComputedAt { get; set; } = DateTime.UtcNow;
}

public sealed class SnapshotMetaRecord
{
  [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
  [JsonPropertyName("label")] public string? Label { get; set; }
  [JsonPropertyName("moveCount")] public int MoveCount { get; set; }
}

public sealed class EngineLineRecord
{
  [JsonPropertyName("evalCentipawns")] public double? EvalCentipawns { get; set; }
  [JsonPropertyName("evalMate")] public int? EvalMate { get; set; }
  [JsonPropertyName("moves")] public List<string> Moves { get; set; } = new();
}

public sealed class MoveAnnotationRecord
{
  /// <summary>
  /// Kind parses this string case-insensitively and falls back to Good for unknown values.
  /// </summary>
  [JsonPropertyName("classification")] public string Classification { get; set; } = "good";
  [JsonPropertyName("winPercentBefore")] public double WinPercentBefore { get; set; }
  [JsonPropertyName("winPercentAfter")] public double WinPercentAfter { get; set; }
  [JsonPropertyName("accuracy")] public double Accuracy { get; set; }
  [JsonPropertyName("bestMoveFromSquare")] public int? BestMoveFromSquare { get; set; }
  [JsonPropertyName("bestMoveToSquare")] public int? BestMoveToSquare { get; set; }
  [JsonPropertyName("bestLines")] public List<EngineLineRecord> BestLines { get; set; } = new();
  [JsonPropertyName("enrichedLines")] public List<EngineLineRecord>? EnrichedLines { get; set; }
  [JsonPropertyName("enrichedDepth")] public int? EnrichedDepth { get; set; }

  [JsonIgnore]
  public double WinPercentDrop => WinPercentBefore - WinPercentAfter;

  [JsonIgnore]
  public List<EngineLineRecord> DisplayLines => EnrichedLines ?? BestLines;

  [JsonIgnore]
  public MoveClassificationKind Kind =>
      Enum.TryParse<MoveClassificationKind>(Classification, true, out var kind) ? kind : MoveClassificationKind.Good;
}

/// <summary>
/// One cached annotation for the move reached by a space-separated SAN path from the start
/// position.
/// </summary>
public sealed class CachedAnalysisEntryRecord
{
  [JsonPropertyName("sanPath")]
  public string SanPath
  {
    get => _sanPath;
    // Le ply est mis en cache ; le setter l'invalide.
    set { _sanPath = value ?? ""; _ply = -1; }
  }

  private string _sanPath = "";

  [JsonIgnore]
  public int Ply
  {
    // A value of -1 means the ply is not computed; it is computed on first read and kept until
    // SanPath changes.
    get => _ply < 0 ? _ply = ComputePly(_sanPath) : _ply;
  }
  private int _ply = -1;

  /// <summary>
  /// Counts runs of non-space characters, so "e4  e5 Nf3" gives 3. Only the space character
  /// separates moves, and a blank or whitespace-only path gives 0.
  /// </summary>
  internal static int ComputePly(string sanPath)
  {
    if (string.IsNullOrWhiteSpace(sanPath)) return 0;
    // Comptage en une passe et sans allocation (pas de split).
    var count = 0;
    // True while inside a move token; the count rises only when a token starts.
    var sansEspace = false;
    foreach (var c in sanPath.AsSpan())
    {
      if (c == ' ') sansEspace = false;
      else if (!sansEspace) { sansEspace = true; count++; }
    }
    return count;
  }
  [JsonPropertyName("annotation")] public MoveAnnotationRecord Annotation { get; set; } = new();
}

public sealed class CachedAnalysisRecord
{
  /// <summary>
  /// Each entry holds the annotation for one SAN path; AnalyzedMoveCount counts distinct paths, so
  /// repeated paths are counted once.
  /// </summary>
  [JsonPropertyName("entries")] public List<CachedAnalysisEntryRecord> Entries { get; set; } = new();
  [JsonPropertyName("startingFEN")] public string? StartingFen { get; set; }
  [JsonPropertyName("expectedMoveCount")] public int? ExpectedMoveCount { get; set; }
  [JsonPropertyName("evalHistory")] public List<double> EvalHistory { get; set; } = new();

  [JsonIgnore]
  public DocumentOrigin Origin => DocumentOrigin.FromStartFen(StartingFen);

  /// <summary>Nombre de coups analysés (chemins de coups distincts annotés).</summary>
  [JsonIgnore]
  public int AnalyzedMoveCount => Entries.Select(e => e.SanPath).Distinct().Count();

  /// <summary>
  /// Le document est entièrement analysé si on en connaît la longueur attendue, que
  /// le compte de coups distincts annotés l'atteint exactement, et que la ligne la
  /// plus longue a cette longueur avec chacun de ses préfixes annoté.
  /// </summary>
  [JsonIgnore]
  public bool IsComplete
  {
    get
    {
      // Requires a positive expected length equal to the number of distinct annotated paths; for
      // instance, expected 3 with paths "e4", "e4 e5" and "e4 e5 Nf3" passes this step.
      if (!(ExpectedMoveCount is > 0 && AnalyzedMoveCount == ExpectedMoveCount)) return false;
      var paths = Entries.Select(e => e.SanPath).ToHashSet(StringComparer.Ordinal);
      // First() cannot fail here, because the check above implies at least one path. When several
      // paths tie on length, the first one in set order is chosen.
      var longest = paths.OrderByDescending(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length).First();
      var moves = longest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      // Each prefix is rebuilt with single spaces, so a stored path must use single spaces to
      // match. With paths "e4", "d4" and "d4 d5" and an expected count of 3, the longest path has
      // 2 moves, so the result is false.
      return moves.Length == ExpectedMoveCount &&
          Enumerable.Range(1, moves.Length).All(n => paths.Contains(string.Join(' ', moves.Take(n))));
    }
  }
}

/// <summary>
/// Per-game summary of a finished analysis: each side's accuracy plus counts of brilliant and
/// excellent moves.
/// </summary>
public sealed class AnalysisIndexEntryRecord
{
  [JsonPropertyName("whiteAccuracy")] public double WhiteAccuracy { get; set; }
  [JsonPropertyName("blackAccuracy")] public double BlackAccuracy { get; set; }
  [JsonPropertyName("brilliant")] public int Brilliant { get; set; }
  [JsonPropertyName("excellent")] public int Excellent { get; set; }
}
