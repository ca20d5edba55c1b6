/*
 * Obtains a Lichess personal access token through the OAuth2 authorization-code flow with PKCE.
 * ConnecterAsync first creates a verifier, its S256 challenge and a random state. It then opens a
 * loopback listener on a free port and starts waiting for the callback before handing the
 * authorization URL to the browser. Callbacks whose state does not match are answered and skipped.
 * The returned code and the verifier are posted to the token endpoint, and access_token is read
 * from the JSON reply. Every failure reaches the caller as an OAuthException with a localized
 * message, except in RevoquerAsync, which swallows all errors.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services;

/// <summary>
/// OAuth2 a Lichess pour l'import d'etudes privees : autorisation dans le
/// navigateur, rappel sur un serveur local de l'application, echange d'un
/// code d'autorisation PKCE contre un jeton d'acces personnel.
/// </summary>
public sealed class LichessOAuth
{
    // Identifiant de l'application aupres de Lichess. L'identifiant
    // n'est pas confidentiel : PKCE supprime le besoin de secret dans le client.
    public const string ClientId = "YOUR_LICHESS_CLIENT_ID";
    public const string Scope = "study:read";

    public const string AuthorizeUrl = "https://lichess.org/oauth";
    public const string TokenUrl = "https://lichess.org/api/token";

    /// <summary>
    /// Shared by the token exchange and the revocation; when the caller passes none, one is created
    /// here, and this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public LichessOAuth(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
    }

    public sealed class OAuthException : Exception
    {
        public OAuthException(string message) : base(message) { }
    }

    /// <summary>Serveur local qui attend exactement un rappel de Lichess sur le bouclage.</summary>
    internal sealed class RappelLocal : IDisposable
    {
        private readonly System.Net.Sockets.TcpListener _ecoute;
        /// <summary>
        /// The check runs before each accept, so up to 21 rejected visits are answered before the
        /// 22nd attempt throws.
        /// </summary>
        private const int MaximumVisitesIgnorees = 20;

        public RappelLocal()
        {
            // Port 0 lets the system pick a free port, and the listener starts right away, so the
            // port, and with it RedirectUri, is fixed before the authorization URL is built.
            _ecoute = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            _ecoute.Start();
            int port = ((IPEndPoint)_ecoute.LocalEndpoint).Port;
            // Lichess exige l'hote litteral 127.0.0.1 pour les clients natifs.
            RedirectUri = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"http://127.0.0.1:{port}/oauth/callback");
        }

        public string RedirectUri { get; }

        /// <summary>Attend le premier rappel et renvoie ses parametres de requete.</summary>
        public Task<IReadOnlyDictionary<string, string>> AttendreAsync(CancellationToken ct = default)
            => AttendreAsync(static _ => true, ct);

        /// <summary>
        /// Connections are handled one after another; the predicate decides whether a request is
        /// the real callback, and the token cancels both the accept and the reads.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, string>> AttendreAsync(
            Func<IReadOnlyDictionary<string, string>, bool> retenir, CancellationToken ct = default)
        {
            int ignorees = 0;
            while (true)
            {
                if (ignorees > MaximumVisitesIgnorees)
                    throw new OAuthException(Loc.T("Lichess.RetourInattendu"));
                // Both usings close this connection at the end of each loop pass, whether the
                // visit was kept or ignored.
                using var client = await _ecoute.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                using var flux = client.GetStream();
                string premiereLigne = await LirePremiereLigneAsync(flux, ct).ConfigureAwait(false);
                var parametres = ParametresDeLaLigne(premiereLigne);
                bool bonne = retenir(parametres);
                // Every visit gets a reply before the decision is acted on, so the browser shows a
                // page (200 or 400) in both cases.
                await RepondreAsync(client, flux, bonne, ct).ConfigureAwait(false);
                if (bonne)
                    return parametres;
                Journal.Ecrire("lichess", "visite ignorée sur le rappel OAuth (état absent ou faux)");
                ignorees++;
            }
        }

        private static async Task RepondreAsync(
            System.Net.Sockets.TcpClient client, Stream flux, bool acceptee, CancellationToken ct)
        {
            // The localized text is HTML-encoded so that any markup characters in a translation
            // stay literal.
            string titre = Loc.T(acceptee ? "Lichess.PageRetour" : "Lichess.RequeteIgnoree");
            byte[] corps = Encoding.UTF8.GetBytes(
                "<!doctype html><html><head><meta charset=\"utf-8\"><title>Régence</title></head>" +
                "<body style=\"font-family:sans-serif;text-align:center;padding:3rem\"><p>" +
                WebUtility.HtmlEncode(titre) + "</p></body></html>");
            // Content-Length is the UTF-8 byte count of the body, not its character count, because
            // the page contains accented text.
            byte[] entete = Encoding.ASCII.GetBytes(string.Concat(
                acceptee ? "HTTP/1.1 200 OK\r\n" : "HTTP/1.1 400 Bad Request\r\n",
                "Content-Type: text/html; charset=utf-8\r\nContent-Length: ", corps.Length.ToString(),
                "\r\nConnection: close\r\n\r\n"));
            try
            {
                await flux.WriteAsync(entete, ct).ConfigureAwait(false);
                await flux.WriteAsync(corps, ct).ConfigureAwait(false);
                await flux.FlushAsync(ct).ConfigureAwait(false);
                // Closing only the send side tells the browser the response is complete, while the
                // stream is still read until it closes its side.
                client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
                // Attend la fermeture normale du navigateur pour eviter un RST.
                using var fin = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The drain stops after two seconds at most; the cancellation it causes is
                // swallowed by the catch below.
                fin.CancelAfter(TimeSpan.FromSeconds(2));
                var drain = new byte[1024];
                while (await flux.ReadAsync(drain, fin.Token).ConfigureAwait(false) > 0) { }
            }
            catch (Exception) { /* navigateur deja ferme : sans consequence */ }
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the first line is consumed. It stops at LF, at
        /// end of stream or after 8192 characters, and drops CR. Each byte becomes one char
        /// unchanged, which is enough for a percent-encoded query.
        /// </summary>
        private static async Task<string> LirePremiereLigneAsync(Stream flux, CancellationToken ct)
        {
            var tampon = new byte[1];
            var ligne = new StringBuilder();
            while (ligne.Length < 8192)
            {
                if (await flux.ReadAsync(tampon.AsMemory(0, 1), ct).ConfigureAwait(false) == 0) break;
                char c = (char)tampon[0];
                if (c == '\n') break;
                if (c != '\r') ligne.Append(c);
            }
            return ligne.ToString();
        }

        /// <summary>Extrait les parametres de la cible de "GET /oauth/callback?a=b&amp;c=d HTTP/1.1".</summary>
        internal static IReadOnlyDictionary<string, string> ParametresDeLaLigne(string ligne)
        {
            var parametres = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] morceaux = ligne.Split(' ');
            if (morceaux.Length < 2) return parametres;
            string cible = morceaux[1];
            int marque = cible.IndexOf('?');
            if (marque < 0) return parametres;
            foreach (string paire in cible[(marque + 1)..].Split('&'))
            {
                if (paire.Length == 0) continue;
                int egal = paire.IndexOf('=');
                string cle = Uri.UnescapeDataString((egal < 0 ? paire : paire[..egal]).Replace('+', ' '));
                string valeur = egal < 0 ? string.Empty : Uri.UnescapeDataString(paire[(egal + 1)..].Replace('+', ' '));
                parametres.TryAdd(cle, valeur);
            }
            return parametres;
        }

        /// <summary>
        /// Stopping the listener frees the port; ConnecterAsync does this through its using once
        /// the token exchange returns or throws.
        /// </summary>
        public void Dispose() => _ecoute.Stop();
    }

    /// <summary>
    /// Ouvre la page d'autorisation via <paramref name="ouvrirNavigateur"/> puis attend
    /// le retour. Renvoie le jeton d'acces personnel.
    /// </summary>
    public async Task<string> ConnecterAsync(Action<string> ouvrirNavigateur, CancellationToken ct = default)
    {
        string verifier = MakeRandomToken(64); // 43 a 128 caracteres non reserves
        string challenge = CodeChallenge(verifier);
        string etat = MakeRandomToken(32);

        using var rappel = new RappelLocal();
        string redirectUri = rappel.RedirectUri;
        Uri url = BuildAuthorizationUrl(redirectUri, challenge, etat);
        // The wait begins before the browser opens, so no callback can arrive unseen. A missing or
        // different state makes the predicate false, and that visit is answered 400 and skipped.
        var retour = rappel.AttendreAsync(p =>
            p.TryGetValue("state", out string? recu) && FixedTimeEquals(recu, etat), ct);
        ouvrirNavigateur(url.ToString());
        var parametres = await retour.ConfigureAwait(false);

        // An error reply from Lichess is checked before the code; its details go only to the log,
        // and the user gets a generic localized message.
        if (parametres.TryGetValue("error", out string? erreur))
        {
            parametres.TryGetValue("error_description", out string? description);
            Journal.Ecrire("lichess", $"autorisation refusée : {erreur}" + (description is null ? "" : $" — {description}"));
            throw new OAuthException(Loc.T("Lichess.AutorisationRefusee"));
        }
        if (!parametres.TryGetValue("code", out string? code) || code.Length == 0)
            throw new OAuthException(Loc.T("Lichess.RetourMalforme"));

        // The token endpoint needs the same redirect URI that was sent in the authorization
        // request, so the value read from the listener is reused.
        return await EchangerCodeAsync(code, verifier, redirectUri, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each key and value is percent-escaped and the pairs are joined with '&amp;' in a fixed order
    /// after the question mark.
    /// </summary>
    public static Uri BuildAuthorizationUrl(string redirectUri, string challenge, string state)
    {
        var requete = new StringBuilder();
        void Ajouter(string cle, string valeur)
        {
            if (requete.Length > 0) requete.Append('&');
            requete.Append(Uri.EscapeDataString(cle)).Append('=').Append(Uri.EscapeDataString(valeur));
        }
        Ajouter("response_type", "code");
        Ajouter("client_id", ClientId);
        Ajouter("redirect_uri", redirectUri);
        Ajouter("scope", Scope);
        Ajouter("code_challenge_method", "S256");
        Ajouter("code_challenge", challenge);
        Ajouter("state", state);
        return new Uri(AuthorizeUrl + "?" + requete);
    }

    private async Task<string> EchangerCodeAsync(string code, string verifier, string redirectUri,
        CancellationToken ct)
    {
        // No client secret is sent; the code_verifier proves that this client requested the code.
        using var contenu = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["client_id"] = ClientId,
            ["redirect_uri"] = redirectUri,
        });
        HttpResponseMessage reponse;
        try
        {
            // Any failure of the request, including cancellation, is turned into an OAuthException
            // that carries the original message.
            reponse = await _http.PostAsync(TokenUrl, contenu, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new OAuthException($"{Loc.T("Lichess.ErreurReseau")} {ex.Message}");
        }
        using (reponse)
        {
            string corps = await reponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
            {
                // The message is chosen in order: error_description, then error, then the status,
                // for example "HTTP 400".
                string details = MessageDErreur(corps) ?? "HTTP " + (int)reponse.StatusCode;
                throw new OAuthException(Loc.T("Lichess.ErreurLichess") + " " + details);
            }
            // The token is accepted only if it is a non-empty JSON string at the top level of an
            // object.
            string? jeton = ChampTexte(corps, "access_token");
            if (string.IsNullOrEmpty(jeton))
                throw new OAuthException(Loc.T("Lichess.ReponseInattendue"));
            return jeton;
        }
    }

    /// <summary>
    /// Supprime le jeton chez Lichess (bonne pratique de securite). Silencieux en cas
    /// d'echec : la deconnexion locale doit aboutir meme hors ligne.
    /// </summary>
    public async Task RevoquerAsync(string jeton, CancellationToken ct = default)
    {
        // A blank token sends nothing.
        if (string.IsNullOrWhiteSpace(jeton)) return;
        try
        {
            // A DELETE on the token endpoint, authenticated with the token itself; the response
            // status is ignored.
            using var requete = new HttpRequestMessage(HttpMethod.Delete, TokenUrl);
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            using var reponse = await _http.SendAsync(requete, ct).ConfigureAwait(false);
        }
        catch { /* sans importance */ }
    }

    /// <summary>Challenge PKCE : S256 encode en base64url sans remplissage.</summary>
    public static string CodeChallenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));

    /// <summary>Chaine aleatoire de caracteres sans danger pour une URL.</summary>
    public static string MakeRandomToken(int length)
    {
        // The alphabet has 64 characters and 256 is a multiple of 64, so the modulo below keeps
        // each character equally likely. For example, byte 200 gives 200 % 64 = 8, which is 'I'.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        byte[] octets = RandomNumberGenerator.GetBytes(length);
        var car = new char[length];
        for (int i = 0; i < length; i++)
            car[i] = alphabet[octets[i] % alphabet.Length];
        return new string(car);
    }

    /// <summary>
    /// A 32-byte SHA-256 hash gives 44 Base64 characters ending in one '='; after the characters
    /// are swapped and the padding trimmed, the challenge is 43 characters long.
    /// </summary>
    private static string Base64Url(byte[] donnees)
        => Convert.ToBase64String(donnees).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Differing byte lengths give false at once; for equal lengths, the time taken does not depend
    /// on where the strings differ.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static string? MessageDErreur(string corps)
        => ChampTexte(corps, "error_description") ?? ChampTexte(corps, "error");

    /// <summary>
    /// Returns null when the body is not valid JSON, is not an object, lacks the property, or holds
    /// a non-string value there.
    /// </summary>
    private static string? ChampTexte(string json, string nom)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(nom, out var el)
                && el.ValueKind == JsonValueKind.String
                    ? el.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
