/*
 * Exercises the online features through CoreClient, the account sheet, the hub window and
 * LichessOAuth. Game data comes from PGN files written under the folder named by the
 * DALLENEX_STANDIN_ONLINE variable. Each test writes its own files under random names from Unique,
 * so tests that share that folder and the library never see each other's games. The sign-in tests
 * replace the HTTP token endpoint with TokenEndpoint. They also play the browser themselves
 * against the redirect_uri callback that the OAuth flow hands out.
 */
using System.Net;
using System.Web;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Studies;

namespace Dallenex.Tests;

/// <summary>Online accounts, games by URL, Lichess studies and sign-in, against the stand-in's online folder.</summary>
public class OnlineTests
{
    /// <summary>
    /// Takes eight hex characters of a fresh GUID ("N" drops the dashes); these keep user names and
    /// game ids apart between tests and runs.
    /// </summary>
    private static string Unique() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>Writes a file of the stand-in's online folder (lichess/&lt;user&gt;.pgn and the like).</summary>
    private static void Online(string file, string? pgn = null)
    {
        // The environment variable must be set for the run. If it is missing, the ! only silences
        // the compiler and Path.Combine throws on the null folder.
        var path = Path.Combine(Environment.GetEnvironmentVariable("DALLENEX_STANDIN_ONLINE")!, file);
        // Without a PGN, the path itself is created as a directory, so a test can make the
        // platform folder ("lichess") with no game file in it.
        if (pgn is null) { Directory.CreateDirectory(path); return; }
        // Parent folders such as lichess/ or lichess-study/ are created first. File.WriteAllText
        // overwrites an existing file, which the first test relies on when it rewrites a user's
        // file with a third game.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, pgn);
    }

    /// <summary>A game of today on lichess.org/&lt;id&gt;.</summary>
    private static string Game(string id, string white, string black, string moves) =>
        $"[Site \"https://lichess.org/{id}\"]\n[UTCDate \"{DateTime.UtcNow:yyyy.MM.dd}\"]\n[UTCTime \"12:00:00\"]\n" +
        $"[White \"{white}\"]\n[Black \"{black}\"]\n[Result \"1-0\"]\n\n{moves} 1-0\n\n";

    /// <summary>The account sheet as the hub wires it, after « Vérifier » on a name: its status and whether « Ajouter » opens.</summary>
    private static async Task<(string Status, bool CanAdd)> Verify(string username)
    {
        // The validator ignores the platform the sheet passes and always asks about "lichess".
        // Each call builds a fresh CoreClient.
        var sheet = new AccountSheet
        {
            Validator = async (platform, name, token) => await new CoreClient().ValidateAccountAsync("lichess", name, token),
        };
        sheet.SetPlatform(Dallenex.Windows.Views.Settings.OnlinePlatform.Lichess);
        var window = new Window { Content = sheet };
        // The sheet is shown in a window so that it runs attached to a visual tree, as it would
        // inside the hub.
        window.Show();
        sheet.FindControl<TextBox>("UsernameBox")!.Text = username;
        // Raising Button.ClickEvent directly is how the test presses « Vérifier ». The validation
        // then runs asynchronously, hence the polling below.
        sheet.FindControl<Button>("VerifyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var status = sheet.FindControl<TextBlock>("StatusText")!;
        // Polls every 20 ms for up to 500 rounds (about 10 s) while the status still shows the
        // in-progress text. If it never changes, that text is returned and shows up in the failing
        // assertion.
        for (int i = 0; i < 500 && status.Text == "Vérification…"; i++) await Task.Delay(20);
        window.Close();
        // AddButton is read after the window has closed. A null status becomes an empty string so
        // the assertion message is never null.
        return (status.Text ?? "", sheet.FindControl<Button>("AddButton")!.IsEnabled);
    }

    /// <summary>The hub's sync of one account (its recent months), then « Importer dans Mes parties » on the online rows.</summary>
    private static async Task<int> Sync(string user)
    {
        // The library store must be loaded before GetGamesAsync and AddGamesAsync are used below.
        await LibraryService.EnsureLoadedAsync();
        var fetched = new List<OnlineGameDto>();
        var core = new CoreClient();
        // Fetched games arrive through the OnlineGameReceived event, possibly off the calling
        // thread, hence the lock around the shared list.
        core.OnlineGameReceived += dto => { lock (fetched) fetched.Add(dto); };
        // Passes 50 and the month two months before now, formatted "yyyy-MM", so the fetch covers
        // the account's recent months.
        await core.FetchOnlineGamesAsync("lichess", user, 50, DateTime.UtcNow.AddMonths(-2).ToString("yyyy-MM"));
        // AccountKey is the key under which the fetched list is given to Compose, and the same key
        // goes in its list of shown accounts.
        var key = UnifiedComposition.AccountKey("lichess", user);
        // Compose merges the stored games with the fetched ones. Rows whose ids are in
        // EphemeralIds exist only online, and those are what the hub's import takes.
        var shown = UnifiedComposition.Compose(true, await LibraryService.Store.GetGamesAsync(), true, [key],
            new Dictionary<string, List<OnlineGameDto>> { [key] = fetched });
        var online = shown.Games.Where(g => shown.EphemeralIds.Contains(g.Id)).ToList();
        // The result counts the games the store reports as added. The first test expects a second
        // sync to add only the games it had not stored before.
        return (await LibraryService.Store.AddGamesAsync(online)).Count;
    }

    [AvaloniaFact]
    public async Task Adding_an_account_and_syncing_brings_its_games_into_the_library_once_and_a_second_sync_only_the_new_ones()
    {
        var user = "u" + Unique();
        // One game has the user as White and the other has the user as Black, so both colours must
        // count as the account's games.
        var two = Game(Unique(), user, "a", "1. e4 e5") + Game(Unique(), "b", user, "1. d4 d5");
        Online($"lichess/{user}.pgn", two);

        // Verifying reads the same file. Game dates both games today, which is why the status
        // counts them as this month's.
        var (status, canAdd) = await Verify(user);
        Assert.True(canAdd, status);
        Assert.Contains("2 parties ce mois", status);
        // The count taken before syncing lets the last check ignore games that other tests have
        // stored in the shared library.
        int before = (await LibraryService.Store.GetGamesAsync()).Count;

        Assert.Equal(2, await Sync(user));
        // Rewrites the file with the same two games plus one new game; only that new one should
        // come in on the next sync.
        Online($"lichess/{user}.pgn", two + Game(Unique(), user, "c", "1. c4 c5"));
        Assert.Equal(1, await Sync(user));
        Assert.Equal(before + 3, (await LibraryService.Store.GetGamesAsync()).Count);
    }

    [AvaloniaFact]
    public async Task An_unknown_user_is_reported_not_found_by_the_account_sheet_and_by_the_sync()
    {
        // A name with no PGN file under lichess/ should be reported as unknown by both the sheet
        // and the fetch.
        var user = "nobody" + Unique();

        var (status, canAdd) = await Verify(user);
        string? failed = null;
        var core = new CoreClient();
        // FetchOnlineGamesAsync reports this failure through the Failed event rather than by
        // throwing, so the message is captured here.
        core.Failed += m => failed = m;
        await core.FetchOnlineGamesAsync("lichess", user);

        Assert.False(canAdd);
        // The two messages differ in form: the sheet's status has the ✗ prefix and no full stop,
        // while the Failed text is a sentence ending in a full stop.
        Assert.Equal($"✗  « {user} » est introuvable sur Lichess", status);
        Assert.Equal($"« {user} » est introuvable sur Lichess.", failed);
    }

    [AvaloniaFact]
    public async Task An_account_of_the_settings_shows_all_its_games_when_the_library_first_opens()
    {
        var user = "w" + Unique();
        // Six games, all with the user as White, so the final count can be checked exactly.
        Online($"lichess/{user}.pgn", string.Concat(Enumerable.Range(0, 6).Select(_ => Game(Unique(), user, "z", "1. e4 e5"))));
        var account = new OnlineAccount(OnlinePlatform.Lichess, user);
        // The account goes into the global settings before the hub is created. It is removed again
        // before the assertion, so a failing count does not leave it behind for other tests.
        AppSettings.Current.Accounts.Add(account);
        var hub = new MainWindow();
        hub.Show();

        // Opening the library is what should start loading this account's games.
        hub.ShowLibrary();
        var library = hub.GetVisualDescendants().OfType<LibraryView>().Single();
        // While the fetch runs (the refresh icon spins) the interface is kept busy: the games received queue up meanwhile.
        for (int i = 0; i < 250 && !library.FindControl<Control>("RefreshIcon")!.Classes.Contains("spinning"); i++) await Task.Delay(20);
        // Thread.Sleep blocks the UI thread itself, not just this test, which is what makes the
        // received games queue up. All six must still reach the table afterwards.
        Thread.Sleep(2000);
        var table = library.GamesTable;
        // Waits up to 250 rounds of 20 ms (about 5 s) for the six rows to appear.
        for (int i = 0; i < 250 && table.Games.Count(g => g.White == user) < 6; i++) await Task.Delay(20);

        AppSettings.Current.Accounts.Remove(account);
        hub.Close();
        Assert.Equal(6, table.Games.Count(g => g.White == user));
    }

    [Fact]
    public async Task A_game_url_opens_that_game_even_with_the_player_suffix()
    {
        // The wanted game is the second one in the file, so the lookup must match by id and cannot
        // just take the first game.
        var (user, id) = ("v" + Unique(), Unique());
        Online($"lichess/{user}.pgn", Game(Unique(), user, "x", "1. d4 d5") + Game(id, user, "y", "1. e4 c5 2. Nf3"));

        // "abcd" follows the 8-character id and the scheme is left out; the test expects this form
        // to resolve to the same game.
        var game = await new CoreClient().GameByUrlAsync($"lichess.org/{id}abcd");

        // The returned Url is the https form with the bare id, without the suffix.
        Assert.Equal((user, "y", "1-0", $"https://lichess.org/{id}"), (game.White, game.Black, game.Result, game.Url));
        // The game's PGN is parsed again to check that the moves came through in order.
        Assert.Equal(["e4", "c5", "Nf3"], (await new CoreClient().ParseAsync(game.Pgn)).Moves.Select(m => m.San));
    }

    [Fact]
    public async Task A_game_url_that_is_not_a_game_or_is_not_found_says_why()
    {
        var id = Unique();
        var client = new CoreClient();
        // Creates the lichess folder with no file holding this id, so the plain game URL is well
        // formed but has nothing behind it.
        Online("lichess");

        // A study URL fails as an unrecognised address, not as a missing game.
        var study = await Assert.ThrowsAsync<UrlGameException>(() => client.GameByUrlAsync("https://lichess.org/study/" + id));
        var missing = await Assert.ThrowsAsync<UrlGameException>(() => client.GameByUrlAsync("https://lichess.org/" + id));

        Assert.StartsWith("Adresse non reconnue", study.Message);
        Assert.Equal($"Partie introuvable sur Lichess : https://lichess.org/{id}", missing.Message);
    }

    [Fact]
    public async Task A_lichess_study_import_brings_its_chapters_into_a_folder_of_studies()
    {
        var id = Unique();
        var name = "Etude " + id;
        // Two chapters whose Event reads "<study name>: <chapter>"; the second also carries an
        // Orientation header.
        Online($"lichess-study/{id}.pgn",
            $"[Event \"{name}: Ouverture\"]\n\n1. e4 e5 *\n\n[Event \"{name}: Finale\"]\n[Orientation \"black\"]\n\n1. d4 d5 *\n");

        var study = await new CoreClient().LichessStudyAsync($"https://lichess.org/study/{id}");
        // A third chapter, with no headers and an empty folder path, is appended to the chapters
        // read, so the writer must store a bare PGN too.
        var (written, folder) = LichessStudyWriter.Write(LibraryService.Studies, study.StudyName,
            study.Chapters.Select(c => new StudyChapterToWrite(c.Title, c.Pgn, null, c.FolderPath!))
                .Append(new StudyChapterToWrite("Sans en-tête", "1. c4 c5 *", null, "")).ToList());

        Assert.Equal(name, study.StudyName);
        // Color comes from Orientation, so it is null for the first chapter, which has none.
        Assert.Equal([(string?)null, "black"], study.Chapters.Select(c => c.Color));
        Assert.Equal(3, written);
        var entries = LibraryService.Studies.Entries.Where(e => e.FolderId == folder).ToList();
        // Order makes the check independent of the order in which the entries were written.
        Assert.Equal(["Finale", "Ouverture", "Sans en-tête"], entries.Select(e => e.Title).Order());
        // The headerless chapter's file ends with a blank line before its moves, the layout of a
        // PGN whose headers come first.
        Assert.EndsWith("\n\n1. c4 c5 *", File.ReadAllText(entries.Single(e => e.Title == "Sans en-tête").FilePath).TrimEnd());
    }

    /// <summary>Answers as Lichess's token endpoint would, keeping the form it received.</summary>
    private sealed class TokenEndpoint(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Replaced on each request, so after a sign-in it holds the form of the last call the
        /// handler received.
        /// </summary>
        public Dictionary<string, string> Form = new();
        /// <summary>
        /// Set by SignIn from the authorization URL, then compared with the challenge computed from
        /// the verifier the client sends.
        /// </summary>
        public string? Challenge;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The token request body is form-encoded, so ParseQueryString turns it into name/value
            // pairs.
            var form = HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(ct));
            Form = form.AllKeys.ToDictionary(k => k!, k => form[k]!);
            // Every request gets the same status and body, whatever it asked for.
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>Signs in, the "browser" first visiting the callback with a wrong state, then returning with the given query.</summary>
    private static async Task<string> SignIn(TokenEndpoint endpoint, Func<string, string> query)
    {
        // Assigned inside the callback that ConnecterAsync invokes with the authorization URL. The
        // finally awaits it so that failures of the browser task's own assertions are not lost.
        Task? browser = null;
        // The handler takes the place of the network for the token exchange. The callback receives
        // the authorization URL instead of a browser opening it.
        var sign = new LichessOAuth(new HttpClient(endpoint)).ConnecterAsync(url =>
        {
            // The URL's query carries code_challenge, redirect_uri and state, which the browser
            // task needs.
            var q = HttpUtility.ParseQueryString(new Uri(url).Query);
            endpoint.Challenge = q["code_challenge"];
            // The browser runs on its own task, so the callback returns at once and ConnecterAsync
            // keeps waiting for the redirect.
            browser = Task.Run(async () =>
            {
                using var http = new HttpClient();
                // A redirect whose state does not match must be answered with 400 and must not end
                // the sign-in, since the real redirect follows on the same callback.
                Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(q["redirect_uri"] + "?state=wrong&code=stolen")).StatusCode);
                // query receives the real state and builds the rest of the query string, either a
                // code or an error.
                await http.GetAsync(q["redirect_uri"] + "?" + query(q["state"]!));
            });
        }).WaitAsync(TimeSpan.FromSeconds(30));
        // sign is already bounded to 30 s by WaitAsync, so a flow that never completes fails the
        // test with a timeout instead of hanging.
        try { return await sign; }
        finally { await browser!; }
    }

    [Fact]
    public async Task Lichess_sign_in_exchanges_the_returned_code_for_a_token_with_its_pkce_verifier()
    {
        // A 200 reply carrying an access_token, whose value ConnecterAsync should return.
        var endpoint = new TokenEndpoint(HttpStatusCode.OK, "{\"access_token\":\"lio_test\"}");

        var token = await SignIn(endpoint, state => $"code=granted&state={state}");

        Assert.Equal("lio_test", token);
        Assert.Equal(("authorization_code", "granted"), (endpoint.Form["grant_type"], endpoint.Form["code"]));
        // Hashing the code_verifier sent to the token endpoint with CodeChallenge must give the
        // code_challenge from the authorization URL; this is the PKCE pairing.
        Assert.Equal(endpoint.Challenge, LichessOAuth.CodeChallenge(endpoint.Form["code_verifier"]));
    }

    [Fact]
    public async Task A_refused_lichess_sign_in_or_a_token_endpoint_error_fails_with_its_reason()
    {
        // An error returned in the redirect must fail with the localised refusal text.
        var refused = await Assert.ThrowsAsync<LichessOAuth.OAuthException>(() =>
            SignIn(new TokenEndpoint(HttpStatusCode.OK, "{}"), state => $"error=access_denied&state={state}"));
        // A 400 from the token endpoint must fail with a message ending in its error_description.
        var rejected = await Assert.ThrowsAsync<LichessOAuth.OAuthException>(() =>
            SignIn(new TokenEndpoint(HttpStatusCode.BadRequest, "{\"error_description\":\"code expired\"}"), state => $"code=old&state={state}"));

        Assert.Equal(Loc.T("Lichess.AutorisationRefusee"), refused.Message);
        Assert.EndsWith("code expired", rejected.Message);
    }
}
