/*
 * Sends the opening-database requests on the Projection channel: the Lichess explorer table, games
 * reached from a position, one online game's PGN, and move counts across local studies. Each
 * method sends one request and turns the reply into records, with absent fields becoming empty
 * strings, zeros or null. A failed request or an error reply is folded into a value
 * (ExplorerReply.Failed, PartiesEnLigneReponse.Echec, null or StudyExplorerReply.Empty) instead of
 * being thrown, while cancellation is always rethrown. OpeningExplorerAsync also reports each
 * request and outcome through ExplorerTrace.
 */
using Dallenex.Windows.Services.Library;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>
/// Partie <c>partial</c> de <see cref="CoreClient"/> : la base d'ouvertures
/// (explorateur Lichess, parties d'une position, études locales).
/// </summary>
public sealed partial class CoreClient
{
    // ---- base d'ouvertures ------------------------------------------

    /// <summary>
    /// État d'une consultation des parties jouées depuis une position.
    /// </summary>
    public enum PartiesEnLigneEtat { Success, Empty, NeedsToken, Failed }

    /// <summary>
    /// Une partie trouvée pour une position. <paramref name="GameId"/> sert à
    /// récupérer son PGN ; <paramref name="Id"/> distingue une même partie
    /// présente dans plusieurs bases.
    /// </summary>
    public sealed record PartieEnLigne(
        string Id,
        string GameId,
        string Base,
        string Joueurs,
        string Resultat,
        string? Annee,
        string? Cadence,
        string? Url,
        bool Ouvrable);

    /// <param name="Etat">Succès, vide ou jeton requis — la liste suit.</param>
    /// <param name="Parties">Les parties correspondant à la position.</param>
    public sealed record PartiesEnLigneReponse(
        PartiesEnLigneEtat Etat,
        IReadOnlyList<PartieEnLigne> Parties)
    {
        /// <summary>Défaillance du service ou de l'aller-retour.</summary>
        public static readonly PartiesEnLigneReponse Echec =
            new(PartiesEnLigneEtat.Failed, []);
    }

    /// <summary>
    /// Coup joué dans les études locales depuis une position, avec le nombre
    /// d'études qui le contiennent.
    /// </summary>
    public sealed record StudyExplorerMove(
        string San,
        int Count,
        IReadOnlyList<string> StudyIds);

    /// <param name="MatchedStudies">Études dans lesquelles la position apparaît.</param>
    public sealed record StudyExplorerReply(
        int MatchedStudies,
        IReadOnlyList<StudyExplorerMove> Moves)
    {
        /// <summary>
        /// Shared empty reply, returned both when no study is given and when the request fails.
        /// </summary>
        public static readonly StudyExplorerReply Empty =
            new(0, []);
    }

    /// <summary>
    /// Trace des requêtes de l'explorateur (demande, échec, réponse).
    /// </summary>
    public static event Action<string>? ExplorerTrace;

    /// <summary>
    /// Table des ouvertures d'une position dans une base Lichess. Le jeton du
    /// compte sert aux bases qui l'exigent ; il n'est jamais écrit dans la trace.
    /// </summary>
    public async Task<ExplorerReply> OpeningExplorerAsync(
        string fen,
        string database,
        string? token,
        CancellationToken cancel = default)
    {
        // The trace records only whether a token is present, never its value.
        ExplorerTrace?.Invoke($"DEMANDE db={database} jeton={(string.IsNullOrWhiteSpace(token) ? "absent" : "présent")} fen={fen}");
        JsonElement reponse;
        try
        {
            // Waits up to 60 seconds; the token is passed for bases that require it.
            reponse = await Projection.RequestAsync("explorer",
                new { fen, database, token },
                ev => ev == "explorer", timeoutMs: 60000, cancel: cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any non-cancellation failure is traced with its exception type and message, then
            // becomes the shared Failed reply.
            ExplorerTrace?.Invoke($"  ÉCHEC   {ex.GetType().Name}: {ex.Message}");
            return ExplorerReply.Failed;
        }
        // An error event from the service is traced with its message and also yields Failed.
        if (IsError(reponse))
        {
            ExplorerTrace?.Invoke($"  ERREUR  {ErrorMessage(reponse)}");
            return ExplorerReply.Failed;
        }
        // A missing or unrecognised state maps to Failed even when the reply is not an error
        // event.
        var etat = (reponse.TryGetProperty("state", out var st) ? st.GetString() : null) switch
        {
            "success" => ExplorerReplyState.Success,
            "notFound" => ExplorerReplyState.NotFound,
            "needsToken" => ExplorerReplyState.NeedsToken,
            _ => ExplorerReplyState.Failed,
        };
        // The try covers only the round trip, so a non-integer totalGames throws from here to the
        // caller.
        int total = reponse.TryGetProperty("totalGames", out var tg) ? tg.GetInt32() : 0;
        var moves = new List<ExplorerMove>();
        if (reponse.TryGetProperty("moves", out var ms))
            foreach (var e in ms.EnumerateArray())
            {
                var games = new List<ExplorerGameRef>();
                // A move with no games array keeps an empty list; missing game fields become empty
                // strings or null.
                if (e.TryGetProperty("games", out var gs))
                    foreach (var g in gs.EnumerateArray())
                        games.Add(new ExplorerGameRef(
                            g.TryGetProperty("gameID", out var gid) ? gid.GetString() ?? "" : "",
                            g.TryGetProperty("players", out var pl) ? pl.GetString() ?? "" : "",
                            g.TryGetProperty("result", out var res) ? res.GetString() ?? "" : "",
                            g.TryGetProperty("year", out var y) ? y.GetString() : null,
                            g.TryGetProperty("speed", out var sp) ? sp.GetString() : null));
                // White, draw and black counts each default to 0 when absent.
                moves.Add(new ExplorerMove(
                    e.TryGetProperty("uci", out var u) ? u.GetString() ?? "" : "",
                    e.TryGetProperty("san", out var s) ? s.GetString() ?? "" : "",
                    e.TryGetProperty("white", out var w) ? w.GetInt32() : 0,
                    e.TryGetProperty("draws", out var d) ? d.GetInt32() : 0,
                    e.TryGetProperty("black", out var b) ? b.GetInt32() : 0,
                    games));
            }
        // The trace shows the state, the total game count and how many moves were decoded.
        ExplorerTrace?.Invoke($"  RÉPONSE {etat} parties={total} coups={moves.Count}");
        return new ExplorerReply(etat, total, moves);
    }

    /// <summary>
    /// Parties jouées depuis une position, toutes bases confondues. Une
    /// défaillance rend <see cref="PartiesEnLigneReponse.Echec"/>.
    /// </summary>
    public async Task<PartiesEnLigneReponse> PartiesDeLaPositionAsync(
        string fen,
        string? token,
        CancellationToken cancel = default)
    {
        JsonElement reponse;
        try
        {
            // Allows 120 seconds, twice the explorer's limit.
            reponse = await Projection.RequestAsync("positionGames",
                new { fen, token },
                ev => ev == "positionGames", timeoutMs: 120000, cancel: cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Any failure other than cancellation yields Echec, with no detail kept.
            return PartiesEnLigneReponse.Echec;
        }
        if (IsError(reponse)) return PartiesEnLigneReponse.Echec;
        // This request uses 'empty' where the explorer uses 'notFound'; anything unrecognised
        // becomes Failed.
        var etat = (reponse.TryGetProperty("state", out var st) ? st.GetString() : null) switch
        {
            "success" => PartiesEnLigneEtat.Success,
            "empty" => PartiesEnLigneEtat.Empty,
            "needsToken" => PartiesEnLigneEtat.NeedsToken,
            _ => PartiesEnLigneEtat.Failed,
        };
        var parties = new List<PartieEnLigne>();
        // gameID is preferred, and mastersID is used only when gameID is absent. Id is read
        // separately, so one game found in several bases keeps distinct entries. openable is false
        // when absent.
        if (reponse.TryGetProperty("games", out var gs))
            foreach (var g in gs.EnumerateArray())
                parties.Add(new PartieEnLigne(
                    g.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    g.TryGetProperty("gameID", out var gid) ? gid.GetString() ?? ""
                        : g.TryGetProperty("mastersID", out var mid) ? mid.GetString() ?? "" : "",
                    g.TryGetProperty("db", out var db) ? db.GetString() ?? "" : "",
                    g.TryGetProperty("players", out var pl) ? pl.GetString() ?? "" : "",
                    g.TryGetProperty("result", out var res) ? res.GetString() ?? "" : "",
                    g.TryGetProperty("year", out var y) ? y.GetString() : null,
                    g.TryGetProperty("speed", out var sp) ? sp.GetString() : null,
                    g.TryGetProperty("url", out var u) ? u.GetString() : null,
                    g.TryGetProperty("openable", out var o) && o.GetBoolean()));
        return new PartiesEnLigneReponse(etat, parties);
    }

    /// <summary>
    /// PGN d'une partie d'une base en ligne ; null si indisponible.
    /// </summary>
    public async Task<string?> PgnDePartieEnLigneAsync(
        string database,
        string gameId,
        string? token,
        CancellationToken cancel = default)
    {
        JsonElement reponse;
        try
        {
            // Waits up to 60 seconds; both the base name and the game id are sent as given.
            reponse = await Projection.RequestAsync("onlineGamePGN",
                new { database, gameId, token },
                ev => ev == "onlineGamePGN", timeoutMs: 60000, cancel: cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Failures other than cancellation give null, the same as an error reply.
            return null;
        }
        if (IsError(reponse)) return null;
        // A null or empty pgn counts as unavailable, so callers get either null or a non-empty
        // string.
        return reponse.TryGetProperty("pgn", out var p) && p.GetString() is { Length: > 0 } pgn
            ? pgn : null;
    }

    /// <summary>
    /// Coups des études locales depuis une position. Sans étude, ou en cas de
    /// défaillance, la réponse est vide.
    /// </summary>
    public async Task<StudyExplorerReply> StudyExplorerAsync(
        string fen,
        IReadOnlyList<(string Path, string StudyId)> studies,
        CancellationToken cancel = default)
    {
        // With no study, nothing is sent and the shared empty reply is returned.
        if (studies.Count == 0) return StudyExplorerReply.Empty;
        JsonElement reponse;
        try
        {
            // Studies are sent as path and studyID pairs in the order given.
            reponse = await Projection.RequestAsync("studyExplorer",
                new { fen, studies = studies.Select(s => new { path = s.Path, studyID = s.StudyId }).ToArray() },
                ev => ev == "studyExplorer", timeoutMs: 60000, cancel: cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // A failed round trip and an error reply both give the shared empty reply.
            return StudyExplorerReply.Empty;
        }
        if (IsError(reponse)) return StudyExplorerReply.Empty;
        // matchedStudies defaults to 0 when absent.
        int matched = reponse.TryGetProperty("matchedStudies", out var mt) ? mt.GetInt32() : 0;
        var moves = new List<StudyExplorerMove>();
        if (reponse.TryGetProperty("moves", out var ms))
            foreach (var m in ms.EnumerateArray())
            {
                var ids = new List<string>();
                // Null study ids are skipped rather than stored as empty strings.
                if (m.TryGetProperty("studies", out var ss))
                    foreach (var s in ss.EnumerateArray())
                        if (s.GetString() is { } sid) ids.Add(sid);
                // A move's san defaults to empty and its count to 0.
                moves.Add(new StudyExplorerMove(
                    m.TryGetProperty("san", out var san) ? san.GetString() ?? "" : "",
                    m.TryGetProperty("count", out var c) ? c.GetInt32() : 0,
                    ids));
            }
        return new StudyExplorerReply(matched, moves);
    }
}
