/*
 * Lazily creates the application's shared library stores and caches under one lock, loads them
 * once at startup and flushes them at shutdown. It also turns PGN text or online game data into
 * library records. Analysis runs one game at a time. Each game is parsed and its move list hashed
 * into a cache key, and a complete cached result is reused unless fresh analysis is forced.
 * Otherwise engine events are gathered per ply, built into a cache record, saved, and the key is
 * linked to the game in the library store. Replay is handed to the library store and the study
 * position index to list positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

public static class LibraryService
{
	/// <summary>
	/// Phase is "analyzing" with a fraction during engine work, and "done" or "partial" with 1.0 at
	/// the end.
	/// </summary>
	public sealed record QueueProgress(Guid GameId, string Phase, double Value);

	/// <summary>
	/// Guards lazy creation of every store and the single load task. Getters return the field after
	/// leaving the lock, because it is only ever assigned once.
	/// </summary>
	private static readonly object Gate = new object();

	/// <summary>
	/// Allows one analysis at a time; the parse, the cache check, the engine run and the save all
	/// happen while it is held.
	/// </summary>
	private static readonly SemaphoreSlim AnalyzeGate = new SemaphoreSlim(1, 1);

	private static LibraryStore _store;

	private static TagStore _tags;

	private static AnalysisResultsCache _cache;

	private static StudiesStore _studies;

	private static StudiesStore _exercises;

	/// <summary>
	/// Keeps the one load task so that repeat callers await the same work, including any fault it
	/// ended with.
	/// </summary>
	private static Task _loading;

	private static ExerciseSessionLog _exerciseSessions;

	private static StudyPositionIndex _studyPositions;

	/// <summary>
	/// Lists each position before a ply. When the parser returns a tree, FenIndex builds the list
	/// from it, keeping the main-line flag. Otherwise the flat move list is walked, pairing each
	/// move with the FEN before it and marking each one as main line. For example, start S, e4
	/// reaching A, e5 reaching B gives (S, e4) then (A, e5).
	/// </summary>
	private static async Task<IReadOnlyList<PlyOccurrence>> Replay(string pgn, CancellationToken cancel)
	{
		CoreClient client = new CoreClient();
		ParsedGame parsed = await client.ParseAsync(pgn, cancel).ConfigureAwait(continueOnCapturedContext: false);
		if (parsed.Nodes.Count > 0)
		{
			return FenIndex.FromTree(parsed.StartFen, parsed.Nodes.Select((ParsedNode n) => (n.Id, n.Parent, n.Ply, n.San, n.Fen, n.Main)).ToList());
		}
		List<PlyOccurrence> list = new List<PlyOccurrence>(parsed.Moves.Count);
		string fenBefore = parsed.StartFen;
		foreach (ParsedMove move in parsed.Moves)
		{
			list.Add(new PlyOccurrence(fenBefore, move.Ply, move.San, true));
			fenBefore = move.Fen;
		}
		return list;
	}

	public static LibraryStore Store
	{
		get
		{
			lock (Gate)
			{
				if (_store == null)
				{
					// Replay lets the library index positions; save errors go to
					// SaveFailure.Report.
					_store = new LibraryStore(null, Replay);
					_store.SaveFailed += SaveFailure.Report;
				}
			}
			return _store;
		}
	}

	public static TagStore Tags
	{
		get
		{
			lock (Gate)
			{
				if (_tags == null)
				{
					_tags = new TagStore(null);
					_tags.SaveFailed += SaveFailure.Report;
				}
			}
			return _tags;
		}
	}

	public static AnalysisResultsCache Cache
	{
		get
		{
			lock (Gate)
			{
				if (_cache == null)
				{
					_cache = new AnalysisResultsCache(null, null);
					_cache.SaveFailed += SaveFailure.Report;
				}
			}
			return _cache;
		}
	}

	public static StudiesStore Studies
	{
		get
		{
			lock (Gate)
			{
				if (_studies == null)
				{
					_studies = new StudiesStore(null);
					_studies.SaveFailed += SaveFailure.Report;
				}
			}
			return _studies;
		}
	}

	public static ExerciseSessionLog ExerciseSessions
	{
		get
		{
			lock (Gate)
			{
				// Unlike the other stores, no SaveFailed handler is attached here or to
				// StudyPositions.
				_exerciseSessions = _exerciseSessions ?? new ExerciseSessionLog(null);
			}
			return _exerciseSessions;
		}
	}

	public static StudyPositionIndex StudyPositions
	{
		get
		{
			lock (Gate)
			{
				_studyPositions = _studyPositions ?? new StudyPositionIndex(Replay);
			}
			return _studyPositions;
		}
	}

	public static StudiesStore Exercises
	{
		get
		{
			lock (Gate)
			{
				if (_exercises == null)
				{
					// Exercises get ExercisesDir, which keeps them apart from the studies store
					// created with null.
					_exercises = new StudiesStore(LibraryPaths.ExercisesDir);
					_exercises.SaveFailed += SaveFailure.Report;
				}
			}
			return _exercises;
		}
	}

	/// <summary>
	/// The first caller starts the load, and later callers get the same task. A faulted task stays
	/// stored, so later calls see the same fault rather than retrying.
	/// </summary>
	public static Task EnsureLoadedAsync()
	{
		lock (Gate)
		{
			if (_loading == null)
			{
				_loading = ChargerAsync();
			}
		}
		return _loading;
	}

	private static async Task ChargerAsync()
	{
		AnalysisResultsCache cache = Cache;
		LibraryStore store = Store;
		try
		{
			// Cache migration runs on the thread pool before the library loads. A migration
			// failure is only logged, but a LoadAsync failure reaches every awaiting caller.
			await Task.Run(() => cache.MigrerAuDemarrage()).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			Journal.Incident("migration du cache d'analyse", ex);
		}
		await store.LoadAsync().ConfigureAwait(continueOnCapturedContext: false);
	}

	public static async Task FlushAllAsync()
	{
		AnalysisResultsCache cache;
		LibraryStore store;
		// Copies the fields under the lock so that flushing never creates a store just to flush
		// it. The library is flushed before the cache index.
		lock (Gate)
		{
			store = _store;
			cache = _cache;
		}
		if (store != null)
		{
			await store.FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
		}
		cache?.FlushIndex();
	}

	public static void FlushAllBlocking(int timeoutMs = 4000)
	{
		try
		{
			// Wait returns after timeoutMs even if flushing is unfinished, and the task is not
			// cancelled. Any exception is swallowed so that shutdown goes on.
			FlushAllAsync().Wait(timeoutMs);
		}
		catch
		{
		}
	}

	private static string Tag(string game, string name)
	{
		// Matches the first [Name "value"] header. The name goes into the pattern as is, so it
		// must hold no regex metacharacters. For example, [Result "1-0"] gives "1-0", while
		// [Result ""] or a missing tag gives null.
		Match m = Regex.Match(game, "\\[" + name + "\\s+\"([^\"]*)\"\\]");
		if (!m.Success || m.Groups[1].Value.Length <= 0)
		{
			return null;
		}
		return m.Groups[1].Value;
	}

	public static LibraryGameRecord RecordFromPgn(string pgn, string platform = null, string url = null)
	{
		// Link order: the url argument, then the Link tag, then Site, but only if it starts with
		// "http" in any case.
		string link = url ?? Tag(pgn, "Link");
		if (link == null)
		{
			string site = Tag(pgn, "Site");
			if (site != null && site.StartsWith("http", StringComparison.OrdinalIgnoreCase))
			{
				link = site;
			}
		}
		// Missing names become "?" and a missing result becomes "*". Elo is null when absent or
		// not an integer. Missing date parts are passed as empty strings.
		return new LibraryGameRecord
		{
			White = (Tag(pgn, "White") ?? "?"),
			Black = (Tag(pgn, "Black") ?? "?"),
			WhiteElo = (int.TryParse(Tag(pgn, "WhiteElo"), out int whiteElo) ? whiteElo : null),
			BlackElo = (int.TryParse(Tag(pgn, "BlackElo"), out int blackElo) ? blackElo : null),
			Result = (Tag(pgn, "Result") ?? "*"),
			Date = PgnSplitter.ParsePreciseDate(new Dictionary<string, string>
			{
				["UTCDate"] = (Tag(pgn, "UTCDate") ?? ""),
				["UTCTime"] = (Tag(pgn, "UTCTime") ?? ""),
				["Date"] = (Tag(pgn, "Date") ?? "")
			}),
			TimeControl = Tag(pgn, "TimeControl"),
			EcoCode = Tag(pgn, "ECO"),
			EcoName = Tag(pgn, "Opening"),
			Platform = platform,
			Url = link,
			Pgn = pgn
		};
	}

	public static LibraryGameRecord RecordFromOnline(OnlineGameDto dto)
	{
		// DTO names, Elo and result overwrite the parsed values even when null. Time control, ECO
		// and date replace them only when the DTO has them.
		LibraryGameRecord libraryGameRecord = RecordFromPgn(dto.Pgn, dto.Platform, dto.Url);
		libraryGameRecord.White = dto.White;
		libraryGameRecord.Black = dto.Black;
		libraryGameRecord.WhiteElo = dto.WhiteElo;
		libraryGameRecord.BlackElo = dto.BlackElo;
		libraryGameRecord.Result = dto.Result;
		libraryGameRecord.TimeControl = dto.TimeControl ?? libraryGameRecord.TimeControl;
		libraryGameRecord.EcoCode = dto.EcoCode ?? libraryGameRecord.EcoCode;
		libraryGameRecord.EcoName = dto.EcoName ?? libraryGameRecord.EcoName;
		libraryGameRecord.Date = (dto.Date.HasValue ? dto.Date.Value.UtcDateTime : libraryGameRecord.Date);
		return libraryGameRecord;
	}

	public static CachedAnalysisRecord BuildCacheRecord(IReadOnlyList<ParsedMove> moves, IReadOnlyDictionary<int, AnalyzedMove> byPly, double? initial, DocumentOrigin origin = default(DocumentOrigin), string startingFen = null)
	{
		CachedAnalysisRecord record = new CachedAnalysisRecord
		{
			ExpectedMoveCount = moves.Count,
			StartingFen = startingFen
		};
		// EvalHistory starts with the initial eval, or 50 when there is none, then gains one value
		// per analyzed move.
		record.EvalHistory.Add(initial ?? 50.0);
		List<string> sanPath = new List<string>();
		foreach (ParsedMove move in moves)
		{
			sanPath.Add(move.San);
			if (!byPly.TryGetValue(move.Ply, out var value))
			{
				// Stops at the first ply with no analysis, so entries cover only a gapless prefix,
				// while ExpectedMoveCount keeps the full count.
				break;
			}
			double winPercentBefore = record.EvalHistory[record.EvalHistory.Count - 1];
			record.EvalHistory.Add(value.WinPercent);
			bool? reachedByWhite = DocumentOrigin.MoverIsWhiteReaching(move.Fen);
			// The mover's colour comes from the reached FEN when it can be told, else from the
			// origin and the ply.
			bool whiteMoved = reachedByWhite ?? origin.IsWhite(move.Ply);
			MoveAnnotationRecord moveAnnotationRecord = new MoveAnnotationRecord
			{
				Classification = value.Classification,
				Accuracy = value.Accuracy,
				WinPercentBefore = (whiteMoved ? winPercentBefore : (100.0 - winPercentBefore)),
				WinPercentAfter = (whiteMoved ? value.WinPercent : (100.0 - value.WinPercent))
			};
			IReadOnlyList<string> bestLine = value.BestLine;
			// BestLine if non-empty, else the single Best move, else null. It is used only when
			// BestLines is empty.
			List<string> fallbackLine = ((bestLine != null && bestLine.Count > 0) ? new List<string>(bestLine) : (string.IsNullOrEmpty(value.Best) ? null : new List<string> { value.Best }));
			IReadOnlyList<AnalyzedLine> bestLines = value.BestLines;
			if (bestLines != null && bestLines.Count > 0)
			{
				foreach (AnalyzedLine item in bestLines)
				{
					moveAnnotationRecord.BestLines.Add(new EngineLineRecord
					{
						Moves = new List<string>(item.Moves),
						EvalCentipawns = (whiteMoved ? item.Cp : item.Cp.Negated()),
						EvalMate = (whiteMoved ? item.Mate : item.Mate.Negated())
					});
				}
			}
			else if (fallbackLine != null)
			{
				moveAnnotationRecord.BestLines.Add(new EngineLineRecord
				{
					Moves = fallbackLine
				});
			}
			record.Entries.Add(new CachedAnalysisEntryRecord
			{
				SanPath = string.Join(' ', sanPath),
				Annotation = moveAnnotationRecord
			});
		}
		return record;
	}

	public static IReadOnlyList<AnalyzedLine> RestoreCachedLines(MoveAnnotationRecord annotation, bool whiteMover)
	{
		List<EngineLineRecord> enrichedLines = annotation.EnrichedLines;
		// With EnrichedLines present, scores are negated for a White mover; otherwise for a Black
		// mover. For example, a Black mover with stored cp 35 and no enriched lines gives -35.
		// Centipawns are rounded to int.
		bool negate = enrichedLines != null && enrichedLines.Count > 0 ? whiteMover : (!whiteMover);
		return annotation.DisplayLines.Select((EngineLineRecord line) => new AnalyzedLine(line.Moves, line.EvalCentipawns.HasValue ? new int?((int)Math.Round(negate ? (0.0 - line.EvalCentipawns.GetValueOrDefault()) : line.EvalCentipawns.GetValueOrDefault())) : null, negate ? line.EvalMate.Negated() : line.EvalMate)).ToList();
	}

	public static async Task<bool> AnalyzeAndPersistAsync(LibraryGameRecord game, IProgress<QueueProgress> progress = null, CancellationToken cancel = default(CancellationToken), Action<AnalyzedMove> onMove = null, Action<double> onInitialEval = null, Action<string> onOpening = null)
	{
		// Taken before the try, so a cancelled wait throws without releasing a slot it never got.
		await AnalyzeGate.WaitAsync(cancel).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			CoreClient client = new CoreClient();
			ParsedGame parsed = await client.ParseAsync(game.Pgn, cancel).ConfigureAwait(continueOnCapturedContext: false);
			if (parsed.Moves.Count == 0)
			{
				// A game with no moves returns false without touching the cache.
				return false;
			}
			List<string> sans = parsed.Moves.Select((ParsedMove m) => m.San).ToList();
			string key = AnalysisResultsCache.ComputeKey(parsed.StartFen, sans);
			// ForceFresh skips the cache lookup and is also passed to the engine.
			if (!BatchAnalysisQueue.Shared.ForceFresh)
			{
				CachedAnalysisRecord record = Cache.LoadValidated(key, sans.Count);
				// Only a complete, validated record is reused; a partial one falls through to a
				// fresh analysis.
				if (record != null && record.IsComplete)
				{
					await Store.SetAnalysisCacheKeyAsync(game.Id, key).ConfigureAwait(continueOnCapturedContext: false);
					progress?.Report(new QueueProgress(game.Id, "done", 1.0));
					return true;
				}
			}
			double? initial = null;
			// Keyed by ply, so a repeat event for the same ply replaces the earlier one.
			SortedDictionary<int, AnalyzedMove> byPly = new SortedDictionary<int, AnalyzedMove>();
			Action<double> onInitial = delegate(double v)
			{
				initial = v;
				onInitialEval?.Invoke(v);
			};
			Action<AnalyzedMove> onAnalyzed = delegate(AnalyzedMove m)
			{
				byPly[m.Ply] = m;
				onMove?.Invoke(m);
			};
			Action<double> onProgress = delegate(double v)
			{
				progress?.Report(new QueueProgress(game.Id, "analyzing", v));
			};
			client.InitialEval += onInitial;
			client.MoveAnalyzed += onAnalyzed;
			client.Progress += onProgress;
			client.Completed += onOpening;
			try
			{
				await client.AnalyzeAsync(game.Pgn, AnalysisProfile.BatchDepth, BatchAnalysisQueue.Shared.ForceFresh, cancel).ConfigureAwait(continueOnCapturedContext: false);
			}
			finally
			{
				client.InitialEval -= onInitial;
				client.MoveAnalyzed -= onAnalyzed;
				client.Progress -= onProgress;
				client.Completed -= onOpening;
			}
			if (byPly.Count == 0)
			{
				return false;
			}
			DocumentOrigin origin = DocumentOrigin.FromStartFen(parsed.StartFen);
			CachedAnalysisRecord built = BuildCacheRecord(parsed.Moves, byPly, initial, origin, parsed.StartFen);
			// If the save fails, false is returned and the game is not linked to the key.
			if (!Cache.Save(key, built, origin))
			{
				return false;
			}
			// A partial record is still linked and saved, but the method reports "partial" and
			// returns false.
			await Store.SetAnalysisCacheKeyAsync(game.Id, key).ConfigureAwait(continueOnCapturedContext: false);
			progress?.Report(new QueueProgress(game.Id, built.IsComplete ? "done" : "partial", 1.0));
			return built.IsComplete;
		}
		finally
		{
			AnalyzeGate.Release();
		}
	}
}
