/*
 * Sends account and URL requests: it streams a player's games, checks an account, fetches one game
 * from a URL and imports a Lichess study. FetchOnlineGamesAsync runs on the Work channel and
 * decodes each onlineGame event into an OnlineGameDto for OnlineGameReceived until onlineDone
 * arrives. It reports an error reply through Failed rather than throwing. ValidateAccountAsync
 * also uses Work, while the URL and study imports use Projection and throw typed exceptions when
 * the reply is an error.
 */
using Dallenex.Windows.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>
/// Partie <c>partial</c> de <see cref="CoreClient"/> : les requêtes en ligne —
/// collecte des parties d'un compte, validation d'un compte, partie par URL et
/// import d'une étude Lichess.
/// </summary>
public sealed partial class CoreClient
{
    // ----------------------------------------------------------------- en ligne

    /// <summary>
    /// Émis par <see cref="FetchOnlineGamesAsync"/> pour chaque partie
    /// reçue, dans l'ordre du serveur.
    /// </summary>
    public event Action<OnlineGameDto>? OnlineGameReceived;

    /// <summary>
    /// Collecte les parties d'un compte. Chaque partie arrive via
    /// <see cref="OnlineGameReceived"/> ; une erreur du service passe par
    /// <see cref="Failed"/>.
    /// </summary>
    public async Task FetchOnlineGamesAsync(
        string platform,
        string username,
        int max = 50,
        string? since = null,
        string? token = null,
        CancellationToken cancel = default)
    {
        // Uses the same open-ended settings as AnalyzeAsync, timeoutMs -1 with keepAliveOnEvents,
        // and the stream ends on onlineDone.
        JsonElement reponse = await Work.RequestAsync("onlineGames",
                new { platform, username, max, since, token },
                ev => ev == "onlineDone",
                root =>
                {
                    // Only onlineGame events are decoded; every other streamed event is ignored
                    // here.
                    if (root.GetProperty("event").GetString() != "onlineGame") return;
                    // Snapshot the handler, so that with no subscriber nothing is decoded.
                    var emit = OnlineGameReceived;
                    if (emit == null) return;
                    // gameId, platform, white, black, result and pgn are required, and GetProperty
                    // throws when one is absent.
                    string gameId = root.GetProperty("gameId").GetString() ?? "";
                    // A null platform in the event falls back to the platform that was requested.
                    string gamePlatform = root.GetProperty("platform").GetString() ?? platform;
                    string white = root.GetProperty("white").GetString() ?? "?";
                    string black = root.GetProperty("black").GetString() ?? "?";
                    // Ratings stay null when the event omits them.
                    int? whiteElo = root.TryGetProperty("whiteElo", out var we) ? we.GetInt32() : null;
                    int? blackElo = root.TryGetProperty("blackElo", out var be) ? be.GetInt32() : null;
                    string result = root.GetProperty("result").GetString() ?? "*";
                    string? timeControl = root.TryGetProperty("timeControl", out var tc) ? tc.GetString() : null;
                    string? timeClass = root.TryGetProperty("timeClass", out var tk) ? tk.GetString() : null;
                    string? ecoCode = root.TryGetProperty("ecoCode", out var ec) ? ec.GetString() : null;
                    string? ecoName = root.TryGetProperty("ecoName", out var en) ? en.GetString() : null;
                    // A missing or unparseable date, parsed with the current culture, gives null
                    // rather than a placeholder.
                    DateTimeOffset? date = root.TryGetProperty("date", out var dt)
                        && DateTimeOffset.TryParse(dt.GetString(), out var parsed) ? parsed : null;
                    emit(new OnlineGameDto(gameId, gamePlatform, white, black, whiteElo, blackElo,
                        result, timeControl, timeClass, ecoCode, ecoName, date,
                        root.TryGetProperty("url", out var u) ? u.GetString() : null,
                        root.GetProperty("pgn").GetString() ?? ""));
                },
                timeoutMs: -1, keepAliveOnEvents: true, cancel: cancel)
            .ConfigureAwait(false);
        // Only an error reply is reported. A normal end raises nothing, so callers see completion
        // when the task finishes.
        if (IsError(reponse)) Failed?.Invoke(ErrorMessage(reponse));
    }

    /// <summary>Valide un compte avec les mêmes règles que la collecte.</summary>
    /// <param name="username">Identité fournie par l'utilisateur.</param>
    /// <param name="token">Jeton facultatif, jamais stocké ni renvoyé.</param>
    public async Task<OnlineProfile> ValidateAccountAsync(
        string platform,
        string username,
        string? token = null,
        CancellationToken cancel = default)
    {
        // Waits up to 60 seconds with keepAliveOnEvents, and ends on the onlineProfile event.
        JsonElement reponse = await Work.RequestAsync("onlineProfile",
                new { platform, username, token },
                ev => ev == "onlineProfile",
                cancel: cancel, timeoutMs: 60000, keepAliveOnEvents: true)
            .ConfigureAwait(false);
        // An error reply throws InvalidOperationException with the service's message.
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // The service's form of the username is returned, and the input is used only when that
        // value is null.
        string resolvedUsername = reponse.GetProperty("username").GetString() ?? username;
        // exists is required and must be a JSON boolean.
        bool exists = reponse.GetProperty("exists").GetBoolean();
        // gamesCount stays null when the service does not report it.
        int? gameCount = reponse.TryGetProperty("gamesCount", out var count)
            ? count.GetInt32() : null;
        return new OnlineProfile(resolvedUsername, exists, gameCount);
    }

    /// <summary>
    /// Résout une URL de partie et en extrait le PGN et les métadonnées.
    /// </summary>
    public async Task<UrlGame> GameByUrlAsync(string url, CancellationToken cancel = default)
    {
        // Waits up to 60 seconds on Projection.
        JsonElement reponse = await Projection.RequestAsync("gameByUrl", new { url },
                ev => ev == "gameByUrl", timeoutMs: 60000, cancel: cancel).ConfigureAwait(false);
        // Errors throw UrlGameException so callers can tell URL failures apart from other errors.
        if (IsError(reponse)) throw new UrlGameException(ErrorMessage(reponse));
        // pgn, white and black are required; null values become empty or '?'.
        string pgn = reponse.GetProperty("pgn").GetString() ?? "";
        string white = reponse.GetProperty("white").GetString() ?? "?";
        string black = reponse.GetProperty("black").GetString() ?? "?";
        // A missing or null result becomes '*'.
        string result = reponse.TryGetProperty("result", out var r)
            ? r.GetString() ?? "*" : "*";
        // The canonical URL falls back to the input URL when the reply has none.
        string canonicalUrl = reponse.TryGetProperty("url", out var u)
            ? u.GetString() ?? url : url;
        return new UrlGame(pgn, white, black, result, canonicalUrl,
            reponse.TryGetProperty("platform", out var p) ? p.GetString() : null,
            reponse.TryGetProperty("ecoCode", out var eco) ? eco.GetString() : null,
            reponse.TryGetProperty("ecoName", out var ename) ? ename.GetString() : null,
            reponse.TryGetProperty("date", out var date) ? date.GetString() : null);
    }

    /// <summary>
    /// Importe une étude Lichess (URL ou identifiant) : nom et chapitres.
    /// </summary>
    public async Task<LichessStudy> LichessStudyAsync(
        string input,
        string? token = null,
        CancellationToken cancel = default)
    {
        JsonElement reponse = await Projection.RequestAsync("lichessStudy", new { input, token },
                ev => ev == "lichessStudy", timeoutMs: 60000, cancel: cancel).ConfigureAwait(false);
        // Errors throw LichessStudyException with the service's message.
        if (IsError(reponse)) throw new LichessStudyException(ErrorMessage(reponse));
        var chapitres = new List<LichessStudyChapter>();
        // A missing chapters array yields a study with no chapters. Each chapter is kept even with
        // an empty pgn, and an untitled one gets the default title.
        if (reponse.TryGetProperty("chapters", out var cs))
            foreach (JsonElement c in cs.EnumerateArray())
                chapitres.Add(new LichessStudyChapter(
                    c.TryGetProperty("title", out var t) ? t.GetString() ?? "Chapitre sans titre" : "Chapitre sans titre",
                    c.TryGetProperty("color", out var col) ? col.GetString() : null,
                    c.TryGetProperty("pgn", out var pg) ? pg.GetString() ?? "" : "",
                    c.TryGetProperty("folderPath", out var fp) ? fp.GetString() : null));
        // The study name falls back to a fixed label when it is missing or null.
        string nom = reponse.TryGetProperty("studyName", out var sn)
            ? sn.GetString() ?? "Étude Lichess" : "Étude Lichess";
        return new LichessStudy(nom, chapitres);
    }
}
