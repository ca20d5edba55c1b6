/*
 * Fetches the current online ratings of each active account from Chess.com or Lichess and keeps
 * the latest set in static state. RefreshAsync reads the active accounts from settings and skips
 * the network while a 15-minute cache still covers the same account set. Otherwise it queries
 * every account in parallel through ChesscomAsync or LichessAsync, which both read JSON through
 * LireJsonAsync and sort through Trier. Ratings, IsFetching and LastError are shared static state,
 * and Changed tells subscribers to re-read them.
 */
using System.Net.Http;
using System.Text.Json;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Services;

/// <summary>Récapitulatif des classements en ligne des comptes actifs.</summary>
public static class EloRecap
{
    /// <summary>
    /// Classement en ligne d'un compte <see cref="OnlinePlatform"/>, par cadence connue.
    /// <see cref="ByTimeClass"/> peut être vide (compte sans assez de parties classées).
    /// </summary>
    public sealed record AccountRating(
        OnlinePlatform Platform,
        string Username,
        IReadOnlyList<(TimeClass TimeClass, int Rating)> ByTimeClass);

    /// <summary>Cadence d'une partie en ligne.</summary>
    public enum TimeClass { Bullet, Blitz, Rapid, Classical, Daily }

    /// <summary>Classements les plus récents connus.</summary>
    public static IReadOnlyList<AccountRating> Ratings { get; private set; } = Array.Empty<AccountRating>();

    /// <summary>
    /// A refresh is skipped only while the last success is younger than this, Ratings is non-empty
    /// and the account set is unchanged.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(15);

    /// <summary>Évite des requêtes réseau si l'utilisateur change simplement de page.</summary>
    private static DateTime? _lastFetchedAt;
    /// <summary>
    /// Holds the Platform|Username keys of the last successful fetch. It is replaced by a new set
    /// on success and cleared when no account is active.
    /// </summary>
    private static HashSet<string> _lastFetchedIds =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// One client serves all requests; a request exceeding 10 seconds throws, and RefreshAsync
    /// records that per account.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Libellé affiché de la cadence.</summary>
    public static string LabelOf(TimeClass tc) => tc switch
    {
        TimeClass.Bullet => "Bullet",
        TimeClass.Blitz => "Blitz",
        TimeClass.Rapid => "Rapide",
        TimeClass.Classical => "Classique",
        _ => "Daily",
    };

    /// <summary>Vrai pendant le rechargement.</summary>
    public static bool IsFetching { get; private set; }
    /// <summary>Erreur de réseau/parse du dernier cycle ; conservée jusqu'au prochain succès.</summary>
    public static string? LastError { get; private set; }

    /// <summary>
    /// Raised without arguments, so subscribers read Ratings, IsFetching and LastError themselves.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Rafraîchit les comptes actifs, respectant le cache 15 min hors <paramref name="force"/>.</summary>
    public static async Task RefreshAsync(bool force = false)
    {
        List<OnlineAccount> actifs = AppSettings.Current.Accounts.Where(a => a.IsActive).ToList();
        if (actifs.Count == 0)
        {
            // _lastFetchedAt is left as is, but the now empty Ratings forces a fetch once an
            // account becomes active again.
            Ratings = Array.Empty<AccountRating>();
            _lastFetchedIds.Clear();
            Changed?.Invoke();
            return;
        }

        // A Lichess account named Bob gives the key "Lichess|Bob". With ordinal comparison, "bob"
        // counts as a different account.
        var empreinte = new HashSet<string>(
            actifs.Select(a => a.Platform + "|" + a.Username), StringComparer.Ordinal);

        // An empty Ratings always refetches, so a cycle where every account failed is retried on
        // the next call.
        if (!force && _lastFetchedAt is { } t && DateTime.UtcNow - t < Ttl
            && Ratings.Count > 0 && _lastFetchedIds.SetEquals(empreinte))
        {
            return;
        }

        IsFetching = true;
        Changed?.Invoke();

        string? premiereErreur = null;
        try
        {
            // Each account's failure becomes null, so one bad account does not abort the others.
            IReadOnlyList<AccountRating?> recus = await Task.WhenAll(actifs.Select(async compte =>
            {
                try
                {
                    return compte.Platform == OnlinePlatform.Chesscom
                        ? await ChesscomAsync(compte.Username).ConfigureAwait(false)
                        : await LichessAsync(compte.Username).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Only the first message is kept. CompareExchange is used because the lambdas
                    // may run concurrently after ConfigureAwait(false).
                    Interlocked.CompareExchange(ref premiereErreur, ex.Message, null);
                    return null;
                }
            })).ConfigureAwait(true);

            // Ordering by platform name, then username, keeps the display stable whatever order
            // the requests finish in.
            List<AccountRating> resultat = recus.Where(r => r is not null).Cast<AccountRating>()
                .OrderBy(r => r.Platform.ToString(), StringComparer.Ordinal)
                .ThenBy(r => r.Username, StringComparer.Ordinal)
                .ToList();

            // A partial success still replaces Ratings and clears LastError. If every account
            // failed, the previous Ratings and cache timestamp stay.
            if (resultat.Count > 0)
            {
                Ratings = resultat;
                _lastFetchedAt = DateTime.UtcNow;
                _lastFetchedIds = empreinte;
                LastError = null;
            }
            else if (premiereErreur is not null)
            {
                LastError = premiereErreur;
            }
        }
        finally
        {
            // Runs even when an exception escapes, so IsFetching never stays true.
            IsFetching = false;
            Changed?.Invoke();
        }
    }

    private static async Task<AccountRating> ChesscomAsync(string pseudo)
    {
        // The name is lowercased only for the URL, and the record keeps the spelling from
        // settings. No classical key is read here.
        string url = "https://api.chess.com/pub/player/" + Uri.EscapeDataString(pseudo.ToLowerInvariant()) + "/stats";
        using JsonDocument json = await LireJsonAsync(url).ConfigureAwait(false);
        JsonElement root = json.RootElement;
        var notes = new List<(TimeClass, int)>();
        foreach ((string cle, TimeClass tc) in new[]
                 {
                     ("chess_bullet", TimeClass.Bullet),
                     ("chess_blitz", TimeClass.Blitz),
                     ("chess_rapid", TimeClass.Rapid),
                     ("chess_daily", TimeClass.Daily),
                 })
        {
            // Each step must succeed. A missing mode or a non-integer rating is skipped, so the
            // list may end up empty.
            if (root.TryGetProperty(cle, out JsonElement mode)
                && mode.TryGetProperty("last", out JsonElement last)
                && last.TryGetProperty("rating", out JsonElement note)
                && note.TryGetInt32(out int valeur))
            {
                notes.Add((tc, valeur));
            }
        }
        return new AccountRating(OnlinePlatform.Chesscom, pseudo, Trier(notes));
    }

    private static async Task<AccountRating> LichessAsync(string pseudo)
    {
        string url = "https://lichess.org/api/user/" + Uri.EscapeDataString(pseudo);
        using JsonDocument json = await LireJsonAsync(url).ConfigureAwait(false);
        JsonElement root = json.RootElement;
        var notes = new List<(TimeClass, int)>();
        // correspondence = daily chez Lichess.
        if (root.TryGetProperty("perfs", out JsonElement perfs))
        {
            foreach ((string cle, TimeClass tc) in new[]
                     {
                         ("bullet", TimeClass.Bullet),
                         ("blitz", TimeClass.Blitz),
                         ("rapid", TimeClass.Rapid),
                         ("classical", TimeClass.Classical),
                         ("correspondence", TimeClass.Daily),
                     })
            {
                // Lichess puts the rating directly under each perf, with no "last" level as on
                // Chess.com.
                if (perfs.TryGetProperty(cle, out JsonElement mode)
                    && mode.TryGetProperty("rating", out JsonElement note)
                    && note.TryGetInt32(out int valeur))
                {
                    notes.Add((tc, valeur));
                }
            }
        }
        return new AccountRating(OnlinePlatform.Lichess, pseudo, Trier(notes));
    }

    private static async Task<JsonDocument> LireJsonAsync(string url)
    {
        using var requete = new HttpRequestMessage(HttpMethod.Get, url);
        requete.Headers.Add("User-Agent", "Dallenex");
        using HttpResponseMessage reponse = await Http.SendAsync(requete).ConfigureAwait(false);
        // A non-success status throws here; RefreshAsync turns that into a null result and a
        // candidate LastError.
        reponse.EnsureSuccessStatusCode();
        await using Stream flux = await reponse.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // The caller owns the returned document and disposes it.
        return await JsonDocument.ParseAsync(flux).ConfigureAwait(false);
    }

    /// <summary>
    /// Sorts by enum order, so Daily followed by Blitz becomes Blitz, then Daily.
    /// </summary>
    private static IReadOnlyList<(TimeClass TimeClass, int Rating)> Trier(
        List<(TimeClass TimeClass, int Rating)> notes)
        => notes.OrderBy(n => (int)n.TimeClass).ToList();
}
