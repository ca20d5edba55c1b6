/*
 * Runs full-game analysis and turns the service's dashboard, repertoire-study and pack replies
 * into typed records. AnalyzeAsync streams its work on the Work channel. Its callback decodes each
 * move, initialEval and progress event into the matching C# event, and the terminal reply then
 * raises Completed or Failed. The other requests go to Interactive and produce a single reply that
 * ReadReport, ReadStudyStats, ReadIdentity or ReadPlan decode. The decoding relies on small
 * helpers (JStr, JInt, JDate, JColor, Int, Date and others) that substitute empty, zero, null,
 * DateTime.MinValue or the current time for absent or mistyped fields, so a partial reply still
 * yields an object. An error reply raises Failed in AnalyzeAsync and throws
 * InvalidOperationException in every other request method here.
 */
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.Insights;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>
/// Partie <c>partial</c> de <see cref="CoreClient"/> : l'analyse complète d'une
/// partie, les statistiques du tableau de bord, les chiffres d'une étude de
/// répertoire et les packs.
/// </summary>
public sealed partial class CoreClient
{
    /// <summary>
    /// Raised once for each move event that AnalyzeAsync receives, with the fully decoded
    /// AnalyzedMove.
    /// </summary>
    public event Action<AnalyzedMove>? MoveAnalyzed;

    /// <summary>
    /// Carries the starting position's win percentage, or 50 when the event leaves it out.
    /// </summary>
    public event Action<double>? InitialEval;

    /// <summary>
    /// Receives the progress value exactly as the service sends it; no scaling happens here.
    /// </summary>
    public event Action<double>? Progress;

    /// <summary>
    /// Raised only when the terminal reply is not an error. It carries the reply's ecoName, or null
    /// when there is none.
    /// </summary>
    public event Action<string?>? Completed;

    /// <summary>
    /// Carries either the service's error text or the localized disabled-analysis message.
    /// RunEvaluate in the live-evaluation path raises it as well.
    /// </summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Vrai quand la dernière analyse s'est terminée sans être coupée.
    /// </summary>
    public bool LastAnalysisComplete { get; private set; }

    /// <summary>
    /// Analyse toutes les positions d'une partie. Les lignes de progression
    /// remplissent <see cref="Progress"/>, les coups <see cref="MoveAnalyzed"/>,
    /// à la fin <see cref="Completed"/> — ou <see cref="Failed"/> si le service
    /// a rapporté une erreur.
    /// </summary>
    public async Task AnalyzeAsync(
        string pgn,
        int depth = 0,
        bool force = false,
        CancellationToken cancel = default)
    {
        // A depth of 0 or less means the batch default, so AnalyzeAsync(pgn) sends
        // AnalysisProfile.BatchDepth.
        if (depth <= 0) depth = AnalysisProfile.BatchDepth;
        // Reset before the early return and before the request, so a disabled or failing run never
        // leaves an earlier true value visible.
        LastAnalysisComplete = false;
        // When analysis is disabled, nothing is sent: Failed fires once and Completed never does.
        if (VeilleDuService.AnalyseDesactivee)
        {
            Failed?.Invoke(Loc.T("Fenetre.ServiceDivergent"));
            return;
        }

        // The request finishes on the 'done' event. The lambda decodes the events streamed in
        // between, and the predicate after it names the three event kinds that lambda handles.
        JsonElement r = await Work.RequestAsync(
            "analyze",
            new { pgn, depth, force },
            ev => ev == "done",
            root =>
            {
                // GetProperty throws if an event has no 'event' field. Event names other than the
                // three cases fall through and are ignored.
                switch (root.GetProperty("event").GetString())
                {
                    case "move":
                        {
                            // Snapshot the handler once. With no subscriber the whole decode is
                            // skipped, and a handler removed mid-decode is not read again.
                            var emit = MoveAnalyzed;
                            if (emit == null) break;
                            // ply is required, so GetProperty throws if it is absent. A null san
                            // or classification becomes '?'.
                            int ply = root.GetProperty("ply").GetInt32();
                            string san = root.GetProperty("san").GetString() ?? "?";
                            string cls = root.GetProperty("classification").GetString() ?? "?";
                            // Optional figures fall back to neutral values: accuracy 0, win
                            // percent 50, and an empty best move.
                            double acc = root.TryGetProperty("accuracy", out var ap) ? ap.GetDouble() : 0;
                            double winPct = root.TryGetProperty("winPercent", out var wp) ? wp.GetDouble() : 50;
                            string best = root.TryGetProperty("best", out var bp) ? bp.GetString() ?? "" : "";
                            // Both scores stay null when absent, so a receiver can tell 'no score'
                            // apart from a score of 0.
                            int? evalCpLine = root.TryGetProperty("evalCp", out var cp) ? cp.GetInt32() : null;
                            int? evalMateLine = root.TryGetProperty("evalMate", out var mt) ? mt.GetInt32() : null;
                            // ligne principale + lignes supplémentaires.
                            var mainLine = root.TryGetProperty("bestLine", out var bl)
                                ? bl.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : null;
                            // Each extra line keeps its moves and its optional cp and mate. Lines
                            // whose moves array is absent or empty are dropped, and the whole list
                            // is null, not empty, when bestLines is absent.
                            var lines = root.TryGetProperty("bestLines", out var bls)
                                ? bls.EnumerateArray().Select(l => new AnalyzedLine(
                                    l.TryGetProperty("moves", out var lmv)
                                        ? lmv.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                                        : new List<string>(),
                                    l.TryGetProperty("cp", out var lc) ? lc.GetInt32() : (int?)null,
                                    l.TryGetProperty("mate", out var lm) ? lm.GetInt32() : (int?)null))
                                    .Where(l => l.Moves.Count > 0).ToList()
                                : null;
                            // -1 marks a move event that carries no tree node id.
                            int node = root.TryGetProperty("node", out var np) ? np.GetInt32() : -1;
                            emit(new AnalyzedMove(ply, san, cls, acc, winPct, best, evalCpLine, evalMateLine, mainLine, node, lines));
                            break;
                        }
                    case "initialEval":
                        {
                            var emit = InitialEval;
                            if (emit == null) break;
                            // Only the win percentage is read from this event, with 50 when it is
                            // missing.
                            emit(root.TryGetProperty("winPercent", out var wp) ? wp.GetDouble() : 50);
                            break;
                        }
                    case "progress":
                        // value is required, so a progress event without it throws from inside the
                        // callback.
                        Progress?.Invoke(root.GetProperty("value").GetDouble());
                        break;
                }
            },
            ev => ev == "move" || ev == "initialEval" || ev == "progress",
            timeoutMs: -1, keepAliveOnEvents: true,
            cancel: cancel).ConfigureAwait(false);

        // Only the JSON literal true counts. A missing field, false, or the string "true" all
        // leave the flag false.
        LastAnalysisComplete = r.TryGetProperty("complete", out var cp2)
            && cp2.ValueKind == JsonValueKind.True;
        // An error reply raises Failed alone. Any other terminal reply raises Completed with the
        // opening name, or null.
        if (IsError(r)) Failed?.Invoke(ErrorMessage(r));
        else Completed?.Invoke(r.TryGetProperty("ecoName", out var e) ? e.GetString() : null);
    }

    /// <summary>
    /// Rapport du tableau de bord pour les comptes donnés. Vide si la base de
    /// parties n'existe pas encore.
    /// </summary>
    public async Task<InsightsReport> InsightsAsync(
        IReadOnlyList<string> usernames,
        DashboardScope scope,
        string? granularity = null,
        CancellationToken cancel = default)
    {
        // Without a games file there is nothing to aggregate, so an empty report is returned and
        // the service is never contacted.
        if (!File.Exists(LibraryPaths.GamesFile))
            return new InsightsReport();
        // DashboardScope.All maps to 'all' and every other scope to 'me'. A granularity of null or
        // 'auto' is sent as null, while 'week' passes through unchanged. The reply may take up to
        // 120000 ms, which is two minutes.
        JsonElement r = await Interactive.RequestAsync("insights", new
        {
            query = new
            {
                gamesFile = LibraryPaths.GamesFile,
                cacheDir = LibraryPaths.AnalysisCacheDir,
                usernames,
                scope = scope == DashboardScope.All ? "all" : "me",
                granularity = granularity == null || granularity == "auto" ? null : granularity,
            },
        },
            ev => ev == "insights", timeoutMs: 120000, cancel: cancel).ConfigureAwait(false);
        // Unlike AnalyzeAsync, an error reply here reaches the caller as an exception.
        if (IsError(r)) throw new InvalidOperationException(ErrorMessage(r));

        // report is required; a reply without it makes GetProperty throw KeyNotFoundException.
        return ReadReport(r.GetProperty("report"));
    }

    /// <summary>
    /// Fills an InsightsReport field by field. Scalars default to 0, empty or false, and each
    /// collection is filled from an array that JArray turns into nothing when absent. Only
    /// userColorStats at the top level and each eloRanges entry's stats are required.
    /// countsBothColors throws if present but not a boolean.
    /// </summary>
    private static InsightsReport ReadReport(JsonElement j)
    {
        // Any timelineGranularity other than 'day' or 'week', including an absent one, becomes
        // Month.
        var report = new InsightsReport
        {
            TotalGames = JInt(j, "totalGames"),
            AnalyzedGames = JInt(j, "analyzedGames"),
            UserColorStats = ReadColorStats(j.GetProperty("userColorStats")),
            GlobalScoreRate = JNum(j, "globalScoreRate"),
            GlobalOpeningEPLoss = JNum(j, "globalOpeningEPLoss"),
            TimelineGranularity = JStr(j, "timelineGranularity") switch
            {
                "day" => TimeGranularity.Day,
                "week" => TimeGranularity.Week,
                _ => TimeGranularity.Month,
            },
            CountsBothColors = j.TryGetProperty("countsBothColors", out var cb)
                && cb.GetBoolean(),
        };
        // A null name is kept as an empty string rather than skipped, so the count matches the
        // JSON array.
        foreach (var u in JArray(j, "detectedUsernames")) report.DetectedUsernames.Add(u.GetString() ?? "");
        // Keyed by property name, so a repeated name overwrites the earlier entry. A non-object
        // value leaves the map untouched.
        if (j.TryGetProperty("accuracyByTimeClass", out var abtc)
            && abtc.ValueKind == JsonValueKind.Object)
            foreach (var tc in abtc.EnumerateObject())
                report.AccuracyByTimeClass[tc.Name] = ReadColorStats(tc.Value);
        // Dates that fail invariant parsing become DateTime.MinValue through JDate, so points are
        // kept and nothing throws.
        foreach (var p in JArray(j, "timeline"))
            report.Timeline.Add(new TimelinePoint
            {
                Date = JDate(p, "date"), Label = JStr(p, "label"), Games = JInt(p, "games"),
                AvgAccuracy = JNum(p, "avgAccuracy"), AnalyzedGames = JInt(p, "analyzedGames"),
            });
        foreach (var p in JArray(j, "ratingTimeline"))
            report.RatingTimeline.Add(new RatingPoint
            {
                Date = JDate(p, "date"), Label = JStr(p, "label"),
                TimeClass = JStr(p, "timeClass"), Rating = JInt(p, "rating"),
                Games = JInt(p, "games"),
            });
        // Unlike detectedUsernames, null or empty time-class names are skipped here.
        foreach (var tc in JArray(j, "ratingTimeClasses"))
        {
            string? raw = tc.GetString();
            if (!string.IsNullOrEmpty(raw)) report.RatingTimeClasses.Add(raw);
        }
        foreach (var o in JArray(j, "openingStats")) report.OpeningStats.Add(ReadOpening(o));
        // userColor collapses to the enum's default when missing or unrecognised, while owner
        // keeps null. Each family's variants are decoded with the same ReadOpening used for
        // top-level openings.
        foreach (var f in JArray(j, "familyStats"))
        {
            var family = new FamilyStat
            {
                FamilyKey = JStr(f, "familyKey"), FamilyName = JStr(f, "familyName"),
                UserColor = JColor(f, "userColor").GetValueOrDefault(),
                Owner = JColor(f, "owner"),
                Games = JInt(f, "games"), Wins = JInt(f, "wins"),
                Draws = JInt(f, "draws"), Losses = JInt(f, "losses"),
                AvgAccuracy = JNum(f, "avgAccuracy"),
                AccuracyGames = JInt(f, "accuracyGames"),
                AvgOpeningEPLoss = JNum(f, "avgOpeningEPLoss"),
                OpeningDataGames = JInt(f, "openingDataGames"),
                DeltaVsGlobalAccuracy = JNum(f, "deltaVsGlobalAccuracy"),
                ShrunkDeltaAccuracy = JNum(f, "shrunkDeltaAccuracy"),
                DeltaVsGlobalEPLoss = JNum(f, "deltaVsGlobalEPLoss"),
                ShrunkDeltaEPLoss = JNum(f, "shrunkDeltaEPLoss"),
                ScoreRate = JNum(f, "scoreRate"),
                Verdict = ReadVerdict(JStr(f, "verdict")),
                VerdictReliable = JBool(f, "verdictReliable"),
            };
            foreach (var v in JArray(f, "variants")) family.Variants.Add(ReadOpening(v));
            report.FamilyStats.Add(family);
        }
        // Each highlight is null when its property is absent or not an object.
        report.StrongestOpening = ReadHighlight(j, "strongestOpening");
        report.WeakestOpening = ReadHighlight(j, "weakestOpening");

        // Entries whose dates parse to the same day overwrite one another. For example, two
        // unparseable dates both land on DateTime.MinValue and only the last count survives.
        foreach (var d in JArray(j, "dailyActivity"))
            report.DailyActivity[JDate(d, "date")] = JInt(d, "count");
        // lower and upper are null unless they are JSON numbers, so an open-ended range can be
        // represented. stats is required and throws if absent.
        foreach (var erg in JArray(j, "eloRanges"))
            report.EloRanges.Add(new EloRangeStat
            {
                Id = JLong(erg, "id"),
                Lower = erg.TryGetProperty("lower", out var lo) && lo.ValueKind == JsonValueKind.Number ? lo.GetInt32() : null,
                Upper = erg.TryGetProperty("upper", out var up) && up.ValueKind == JsonValueKind.Number ? up.GetInt32() : null,
                Label = JStr(erg, "label"),
                Stats = ReadColorStats(erg.GetProperty("stats")),
            });
        // Without a classifications object, both distributions stay exactly as the new report
        // built them.
        if (j.TryGetProperty("classifications", out var cls))
        {
            ReadDistribution(cls, "white", report.Classifications.White);
            ReadDistribution(cls, "black", report.Classifications.Black);
        }
        return report;
    }

    /// <summary>
    /// name stays null unless it is a JSON string, whereas the JStr fields such as Eco default to
    /// empty.
    /// </summary>
    private static OpeningStat ReadOpening(JsonElement o) => new()
    {
        Eco = JStr(o, "eco"),
        Name = o.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString() : null,
        UserColor = JColor(o, "userColor").GetValueOrDefault(),
        Games = JInt(o, "games"), AvgAccuracy = JNum(o, "avgAccuracy"),
        Wins = JInt(o, "wins"), Draws = JInt(o, "draws"), Losses = JInt(o, "losses"),
        DeltaVsGlobalAccuracy = JNum(o, "deltaVsGlobalAccuracy"),
        AccuracyGames = JInt(o, "accuracyGames"),
        AvgOpeningEPLoss = JNum(o, "avgOpeningEPLoss"),
        OpeningDataGames = JInt(o, "openingDataGames"),
        DeltaVsGlobalEPLoss = JNum(o, "deltaVsGlobalEPLoss"),
        ShrunkDeltaAccuracy = JNum(o, "shrunkDeltaAccuracy"),
        ShrunkDeltaEPLoss = JNum(o, "shrunkDeltaEPLoss"),
        ScoreRate = JNum(o, "scoreRate"),
        Owner = JColor(o, "owner"),
        Verdict = ReadVerdict(JStr(o, "verdict")),
        VerdictReliable = JBool(o, "verdictReliable"),
    };

    /// <summary>
    /// Returns null when the named property is missing or not an object. Otherwise it reads the
    /// same per-opening figures plus VariantName and Eco, which are null unless they are strings,
    /// and the IntraFamily flag.
    /// </summary>
    private static OpeningHighlight? ReadHighlight(JsonElement reponse, string name)
    {
        if (!reponse.TryGetProperty(name, out var h) || h.ValueKind != JsonValueKind.Object)
            return null;
        return new OpeningHighlight
        {
            FamilyKey = JStr(h, "familyKey"),
            FamilyName = JStr(h, "familyName"),
            VariantName = h.TryGetProperty("variantName", out var vn)
                && vn.ValueKind == JsonValueKind.String ? vn.GetString() : null,
            Eco = h.TryGetProperty("eco", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null,
            UserColor = JColor(h, "userColor").GetValueOrDefault(),
            Owner = JColor(h, "owner"),
            Games = JInt(h, "games"),
            AvgAccuracy = JNum(h, "avgAccuracy"),
            DeltaVsGlobalAccuracy = JNum(h, "deltaVsGlobalAccuracy"),
            ShrunkDeltaAccuracy = JNum(h, "shrunkDeltaAccuracy"),
            AvgOpeningEPLoss = JNum(h, "avgOpeningEPLoss"),
            ScoreRate = JNum(h, "scoreRate"),
            Verdict = ReadVerdict(JStr(h, "verdict")),
            IntraFamily = JBool(h, "intraFamily"),
        };
    }

    /// <summary>
    /// Reads accuracy sums alongside their game counts rather than averages. All twelve fields
    /// default to 0.
    /// </summary>
    private static ColorStats ReadColorStats(JsonElement s) => new()
    {
        WhiteGames = JInt(s, "whiteGames"), BlackGames = JInt(s, "blackGames"),
        WhiteAccuracySum = JNum(s, "whiteAccuracySum"),
        BlackAccuracySum = JNum(s, "blackAccuracySum"),
        WhiteAccuracyGames = JInt(s, "whiteAccuracyGames"),
        BlackAccuracyGames = JInt(s, "blackAccuracyGames"),
        WhiteWins = JInt(s, "whiteWins"), WhiteDraws = JInt(s, "whiteDraws"),
        WhiteLosses = JInt(s, "whiteLosses"), BlackWins = JInt(s, "blackWins"),
        BlackDraws = JInt(s, "blackDraws"), BlackLosses = JInt(s, "blackLosses"),
    };

    /// <summary>
    /// Writes into the given dictionary only the entries whose names ParseClass recognises. For
    /// example, {"best":12,"unknown":3} sets Best to 12 and ignores the other entry. Values go
    /// through IntValeur with 0 as the fallback, and an absent or non-object sub-object leaves the
    /// dictionary unchanged.
    /// </summary>
    private static void ReadDistribution(JsonElement parent, string name, Dictionary<MoveClass, int> into)
    {
        if (!parent.TryGetProperty(name, out var obj) || obj.ValueKind != JsonValueKind.Object) return;
        foreach (var p in obj.EnumerateObject())
            if (ParseClass(p.Name) is { } mc) into[mc] = p.Value.IntValeur(0);
    }

    /// <summary>
    /// Chiffres d'une étude de répertoire : maîtrise, provenance des coups,
    /// branches faibles, positions prioritaires et activité récente.
    /// </summary>
    public async Task<Dallenex.Windows.Views.Insights.RepertoireStudyStats> RepertoireStatsAsync(
        string studyPath, Guid studyId, CancellationToken cancel = default)
    {
        // The study id is formatted with hyphens ('D') and upper-cased before it is sent,
        // alongside the library root.
        JsonElement r = await Interactive.RequestAsync(
            "repertoireStats",
            new
            {
                study = new
                {
                    studyPath,
                    studyID = studyId.ToString("D").ToUpperInvariant(),
                    root = LibraryPaths.Root,
                },
            },
            ev => ev == "repertoireStats", cancel: cancel).ConfigureAwait(false);
        // Error replies throw, and a reply without stats throws in GetProperty.
        if (IsError(r)) throw new InvalidOperationException(ErrorMessage(r));
        return ReadStudyStats(r.GetProperty("stats"));
    }

    /// <summary>Décode les chiffres d'un repertoireStats.</summary>
    private static Dallenex.Windows.Views.Insights.RepertoireStudyStats ReadStudyStats(JsonElement s)
    {
        // The three headline figures default to 0 when absent.
        var stats = new Dallenex.Windows.Views.Insights.RepertoireStudyStats
        {
            MasteryPercent = JNum(s, "masteryPercent"),
            MovesFromGames = JInt(s, "movesFromGames"),
            MovesFromDrills = JInt(s, "movesFromDrills"),
        };
        // A missing or malformed rootNodeID becomes Guid.Empty, and the branch is still kept.
        foreach (var w in JArray(s, "weakBranches"))
            stats.WeakBranches.Add(new Dallenex.Windows.Views.Insights.RepertoireBranchSummary
            {
                RootNodeId = Guid.TryParse(JStr(w, "rootNodeID"), out var gid) ? gid : Guid.Empty,
                Label = JStr(w, "label"),
                MasteryPercent = JNum(w, "masteryPercent"),
            });
        foreach (var p in JArray(s, "priorityPositions"))
            stats.PriorityPositions.Add(new Dallenex.Windows.Views.Insights.RepertoirePositionSummary
            {
                PathSan = JStr(p, "pathSAN"),
                Hits = JInt(p, "hits"), Misses = JInt(p, "misses"), Box = JInt(p, "box"),
            });
        // Each recentActivity entry must be a number that fits an int, or GetInt32 throws.
        foreach (var d in JArray(s, "recentActivity")) stats.RecentActivity.Add(d.GetInt32());
        return stats;
    }

    // ── Décodage ──

    private static IEnumerable<JsonElement> JArray(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? (IEnumerable<JsonElement>)v.EnumerateArray() : NoElements;

    /// <summary>
    /// Non-string values such as numbers or null read as an empty string, never as null.
    /// </summary>
    private static string JStr(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Delegates to JsonLecture with 0 as the fallback, as JLong and JNum do for their types.
    /// </summary>
    private static int JInt(JsonElement e, string name) => JsonLecture.Int(e, name, 0);

    private static long JLong(JsonElement e, string name) => JsonLecture.Long(e, name, 0L);

    private static double JNum(JsonElement e, string name) => JsonLecture.Num(e, name, 0d);

    /// <summary>
    /// Only the JSON literal true gives true; the string "true" or an absent field gives false.
    /// </summary>
    private static bool JBool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Parses with the invariant culture. An empty or unparseable value gives DateTime.MinValue.
    /// </summary>
    private static DateTime JDate(JsonElement e, string name) =>
        DateTime.TryParse(JStr(e, name), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    /// <summary>
    /// Only exact lowercase 'white' and 'black' match; anything else, including 'White', gives
    /// null.
    /// </summary>
    private static PieceColor? JColor(JsonElement e, string name) => JStr(e, name) switch
    {
        "white" => PieceColor.White,
        "black" => PieceColor.Black,
        _ => null,
    };

    /// <summary>
    /// Any unrecognised or empty verdict, including an absent one read as "" by JStr, becomes
    /// Neutral.
    /// </summary>
    private static Verdict ReadVerdict(string raw) => raw switch
    {
        "strong" => Verdict.Strong,
        "weak" => Verdict.Weak,
        "preciseButLosing" => Verdict.PreciseButLosing,
        "impreciseButWinning" => Verdict.ImpreciseButWinning,
        _ => Verdict.Neutral,
    };

    /// <summary>
    /// Returns null for unknown names so that callers such as ReadDistribution can skip them.
    /// Eleven names are recognised, all lowercase.
    /// </summary>
    internal static MoveClass? ParseClass(string raw) => raw switch
    {
        "brilliant" => MoveClass.Brilliant,
        "excellent" => MoveClass.Excellent,
        "book" => MoveClass.Book,
        "best" => MoveClass.Best,
        "great" => MoveClass.Great,
        "good" => MoveClass.Good,
        "inaccuracy" => MoveClass.Inaccuracy,
        "mistake" => MoveClass.Mistake,
        "missed" => MoveClass.Missed,
        "blunder" => MoveClass.Blunder,
        "forced" => MoveClass.Forced,
        _ => null,
    };
    /// <summary>
    /// Identité d'un pack, lue à l'ouverture. Statique : un pack s'ouvre sans
    /// instance de client.
    /// </summary>
    public static async Task<PackPlan> PackOpenAsync(
        string path, CancellationToken cancel = default)
    {
        // The reply is read as an identity only, through ReadIdentity, and no library root is
        // sent.
        JsonElement r = await Interactive.RequestAsync("packOpen", new { pack = new { path } },
            ev => ev == "pack", cancel: cancel).ConfigureAwait(false);
        if (IsError(r)) throw new InvalidOperationException(ErrorMessage(r));
        return ReadIdentity(r);
    }

    /// <summary>
    /// Plan d'installation d'un pack par rapport à la bibliothèque.
    /// </summary>
    public static async Task<PackPlan> PackPlanAsync(
        string path, CancellationToken cancel = default)
    {
        // Sends the library root so the reply can describe the pack relative to the library.
        // ReadPlan then decodes entries, per-kind counts and unreadable items.
        JsonElement r = await Interactive.RequestAsync("packPlan", new { pack = new { path, root = LibraryPaths.Root } },
            ev => ev == "packPlan", cancel: cancel).ConfigureAwait(false);
        if (IsError(r)) throw new InvalidOperationException(ErrorMessage(r));
        return ReadPlan(r);
    }

    /// <summary>
    /// Éléments à installer, extraits et normalisés par le service.
    /// </summary>
    public static async Task<IReadOnlyList<PackReadyItem>> PackItemsAsync(
        string path, IReadOnlyList<string> itemIds, string? resolution,
        CancellationToken cancel = default)
    {
        // An empty itemIds list is sent as null instead of an empty array; resolution is passed
        // through unchanged.
        JsonElement r = await Interactive.RequestAsync("packItems",
            new
            {
                pack = new
                {
                    path,
                    root = LibraryPaths.Root,
                    itemIDs = itemIds.Count > 0 ? itemIds : null,
                    resolution,
                },
            },
            ev => ev == "packItems", cancel: cancel)
            .ConfigureAwait(false);
        if (IsError(r)) throw new InvalidOperationException(ErrorMessage(r));
        var items = new List<PackReadyItem>();
        // items is required. A missing action defaults to 'install', most other strings default to
        // empty, and folderPath, localPath and studyColor stay null.
        foreach (var it in r.GetProperty("items").EnumerateArray())
        {
            // Tag names default to empty and colour ids stay nullable. A missing or non-array tags
            // field gives no tags.
            var tags = new List<(string, string?)>();
            if (it.TryGetProperty("tags", out var tg) && tg.ValueKind == JsonValueKind.Array)
                foreach (var t in tg.EnumerateArray())
                    tags.Add((Str(t, "name") ?? "", Str(t, "colorID")));
            items.Add(new PackReadyItem(
                Str(it, "itemID") ?? "", Str(it, "kind") ?? "", Str(it, "title") ?? "",
                Str(it, "action") ?? "install", Str(it, "pgn") ?? "",
                Str(it, "suggestedFilename") ?? "", Str(it, "folderPath"), tags,
                Str(it, "target") ?? "", Str(it, "localPath"), Str(it, "studyColor")));
        }
        return items;
    }

    /// <summary>Construit un pack à partir des brouillons donnés.</summary>
    public static async Task<PackBuilt> PackBuildAsync(
        string name, string author, string? authorUrl, string description,
        string coverEmoji, IReadOnlyList<PackDraft> drafts,
        IReadOnlyDictionary<string, string>? tagColors = null, string? previousPath = null,
        CancellationToken cancel = default)
    {
        // language is fixed to 'fr' and appVersion comes from VersionDeLApplication. authorUrl is
        // sent as authorURL, and drafts keep the order they are given in.
        JsonElement r = await Interactive.RequestAsync("packBuild", new
        {
            pack = new
            {
                name, author, authorURL = authorUrl,
                description, coverEmoji, language = "fr", appVersion = VersionDeLApplication(), previousPath,
                drafts = drafts.Select(d => new
                {
                    kind = d.Kind, title = d.Title, pgn = d.Pgn, folderPath = d.FolderPath,
                    tags = d.TagNames, studyColor = d.StudyColor, sortIndex = d.SortIndex,
                }).ToList(),
                tagColors,
            },
        }, ev => ev == "packBuild", cancel: cancel)
            .ConfigureAwait(false);
        if (IsError(r)) throw new InvalidOperationException(ErrorMessage(r));
        // counts is required, and each per-kind count defaults to 0 through Int.
        var c = r.GetProperty("counts");
        return new PackBuilt(Str(r, "json") ?? "", Str(r, "packID") ?? "",
            Int(r, "version"), Int(c, "study"), Int(c, "exercise"), Int(c, "game"));
    }

    /// <summary>
    /// Builds a plan for a freshly opened pack. Each kind's count goes into the New slot, kinds
    /// whose counts are empty are removed, and the total New is the sum. For example, study 3,
    /// exercise 0 and game 2 give a total New of 5. The installed version is null, and the entries
    /// and unreadable lists are empty.
    /// </summary>
    private static PackPlan ReadIdentity(JsonElement r)
    {
        var c = r.GetProperty("counts");
        var counts = new Dictionary<string, PackVerdictCounts>
        {
            ["study"] = new(Int(c, "study"), 0, 0, 0),
            ["exercise"] = new(Int(c, "exercise"), 0, 0, 0),
            ["game"] = new(Int(c, "game"), 0, 0, 0),
        };
        // À l'ouverture, tout est neuf : on ne retient que ce qui existe.
        foreach (var k in counts.Where(p => p.Value.IsEmpty).Select(p => p.Key).ToList())
            counts.Remove(k);
        return new PackPlan(
            Str(r, "packID") ?? "", Int(r, "version"), null,
            Str(r, "name") ?? "", Str(r, "author") ?? "", Str(r, "authorURL"), Str(r, "description"),
            Str(r, "coverEmoji"), Date(r, "createdAt"),
            new PackVerdictCounts(counts.Values.Sum(v => v.New), 0, 0, 0), counts, [], []);
    }

    /// <summary>
    /// entries and counts are required, while countsByKind and unreadable are optional. Each
    /// entry's verdict defaults to 'new'.
    /// </summary>
    private static PackPlan ReadPlan(JsonElement r)
    {
        var entries = new List<PackPlanEntry>();
        foreach (var e in r.GetProperty("entries").EnumerateArray())
            entries.Add(new PackPlanEntry(
                Str(e, "itemID") ?? "", Str(e, "kind") ?? "", Str(e, "title") ?? "",
                Str(e, "displayTitle") ?? "", Str(e, "verdict") ?? "new",
                Str(e, "localPath")));
        var byKind = new Dictionary<string, PackVerdictCounts>();
        if (r.TryGetProperty("countsByKind", out var ck))
            foreach (var p in ck.EnumerateObject()) byKind[p.Name] = ReadCounts(p.Value);
        var unreadable = new List<string>();
        if (r.TryGetProperty("unreadable", out var un) && un.ValueKind == JsonValueKind.Array)
            unreadable.AddRange(un.EnumerateArray().Select(x => x.GetString() ?? ""));
        return new PackPlan(
            Str(r, "packID") ?? "", Int(r, "version"),
            r.TryGetProperty("installedPackVersion", out var iv)
                && iv.ValueKind == JsonValueKind.Number ? iv.GetInt32() : null,
            Str(r, "name") ?? "", Str(r, "author") ?? "", Str(r, "authorURL"), Str(r, "description"),
            Str(r, "coverEmoji"), Date(r, "createdAt"),
            ReadCounts(r.GetProperty("counts")), byKind, entries, unreadable);
    }

    /// <summary>
    /// Arguments follow the order new, update, identical, locallyModified, and each defaults to 0.
    /// </summary>
    private static PackVerdictCounts ReadCounts(JsonElement e) => new(
        Int(e, "new"), Int(e, "update"), Int(e, "identical"), Int(e, "locallyModified"));

    /// <summary>
    /// Version de l'application inscrite dans un pack construit.
    /// </summary>
    private static string VersionDeLApplication()
    {
        // Version informative de l'assemblée d'entrée, sans suffixe de
        // build ; sinon numéro brut ; jamais vide.
        var informative = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // Gives '?' when the entry assembly has neither an informational version nor a version
        // number.
        if (string.IsNullOrEmpty(informative)) return "?";
        // Cuts a build suffix after '+', so '1.2.0+local' becomes '1.2.0'. A '+' at index 0 is
        // left in place.
        int suffixe = informative.IndexOf('+');
        return suffixe > 0 ? informative[..suffixe] : informative;
    }

    /// <summary>
    /// Non-number values give 0, while a number with a fraction or outside int range makes GetInt32
    /// throw.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Parses with the current culture. On failure the current time is used, so an unreadable
    /// createdAt looks like the moment of reading.
    /// </summary>
    private static DateTimeOffset Date(JsonElement e, string name)
        => DateTimeOffset.TryParse(Str(e, name), out var d) ? d : DateTimeOffset.Now;
}
