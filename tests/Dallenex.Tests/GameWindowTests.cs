/*
 * Drives the game window headless, as a user would. Each test writes a PGN into its own temp
 * directory, opens it through the hub and waits for the session to hold moves. It then acts
 * through title-bar menus, mouse drags and key presses, and checks the session's PGN and the file
 * on disk. Settings the tests change are captured when the instance is built and put back in
 * Dispose; auto-analysis on open stays off in between. Until polls for every asynchronous effect,
 * and multi-game files are split with PgnConteneur and opened with an origin holding the game's
 * index and text fingerprint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Chess;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Welcome2;

namespace Dallenex.Tests;

/// <summary>The game window driven headless: open a PGN file, play on the board, annotate, save.</summary>
public sealed class GameWindowTests : IDisposable
{
    /// <summary>
    /// Ends with a newline because the backup check later compares the file with this exact text.
    /// </summary>
    private const string Partie = "[Event \"GW\"]\n[White \"A\"]\n[Black \"B\"]\n[Result \"*\"]\n\n1. e4 e5 2. Nf3 (2. f4 exf4) 2... Nc6 *\n";
    private readonly bool _autoAnalyse = AppSettings.Current.AutoAnalyzeOnOpen;
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the user's values rather
    /// than the test's.
    /// </summary>
    private readonly (string?, string) _sources = (AppSettings.Current.ExplorerSource, AppSettings.Current.GhostPrimarySource);
    /// <summary>
    /// Each test instance gets its own directory, so tests do not share PGN files or backups.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gw-").FullName;
    private readonly MainWindow _hub = new();
    private GameWindow? _window;

    public GameWindowTests()
    {
        // The review on open would spend a trial analysis per window: switched off as in the settings.
        AppSettings.Current.AutoAnalyzeOnOpen = false;
        _hub.Show();
    }

    public void Dispose()
    {
        // Closes the game window before the hub, then restores the three captured settings.
        _window?.Close();
        _hub.Close();
        AppSettings.Current.AutoAnalyzeOnOpen = _autoAnalyse;
        (AppSettings.Current.ExplorerSource, AppSettings.Current.GhostPrimarySource) = _sources;
    }

    private async Task<SessionView> Open(string fileText, int rang = 0)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".pgn");
        File.WriteAllText(path, fileText);
        var segments = PgnConteneur.Decouper(PgnText.Read(path));
        // Only a file with more than one game gets an origin. It holds the path, the zero-based
        // rang and the fingerprint of that game's text; the saving tests rely on it to rewrite
        // only that game.
        var origine = segments.Count > 1 ? new PartieDeConteneur(path, rang, PgnConteneur.Empreinte(segments[rang].Texte)) : null;
        _window = _hub.OpenGame(segments[rang].Texte.Trim(), "gw", path, false, null, origine)!;
        var session = _window.GetVisualDescendants().OfType<SessionView>().Single();
        // Waits until the session shows moves, so callers act on a loaded game.
        await Until(() => session.MoveCount > 0);
        return session;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls at most 200 times at 50 ms, about 10 s. The final assert turns a timeout into a
        // failure instead of a silent pass.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Flattens a menu depth-first, each item before its own children, so nested entries can be
    /// found by header.
    /// </summary>
    private static IEnumerable<MenuItem> All(ItemsControl c) =>
        c.Items.OfType<MenuItem>().SelectMany(i => All(i).Prepend(i));

    /// <summary>Clicks a menu entry of the window's title bar, as a user would.</summary>
    private void Menu(string libelle)
    {
        var menu = _window!.GetLogicalDescendants().OfType<TitleBarMenu>().Single();
        // Raises Click directly on the first entry with that header, without opening the menu.
        All(menu).First(i => (string?)i.Header == libelle).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>Drags a piece from one square to another with the mouse.</summary>
    private void Drag(SessionView session, string from, string to)
    {
        var board = session.GetVisualDescendants().OfType<BoardControl>().Single();
        Point At(string sq)
        {
            double w = board.Bounds.Width, h = board.Bounds.Height;
            // size is the largest multiple of 8 that fits min(w,h) − 16, never under 240. A
            // 400×400 board gives size 384 and square 48, and b1 lands at x = 0 + 16 + 1.5·48 =
            // 88, y = 0 + 7.5·48 = 360 in board coordinates.
            double size = Math.Max(Math.Floor((Math.Min(w, h) - 16) / 8) * 8, 240), s = size / 8;
            var p = new Point(Math.Floor((w - size - 16) / 2) + 16 + (sq[0] - 'a' + .5) * s,
                Math.Floor((h - size - 16) / 2) + ('8' - sq[1] + .5) * s);
            // Converted to window coordinates because the headless mouse events are sent to the
            // window.
            return board.TranslatePoint(p, _window!)!.Value;
        }
        _window!.MouseDown(At(from), MouseButton.Left);
        _window.MouseMove(At(to));
        _window.MouseUp(At(to), MouseButton.Left);
    }

    private static Task<ParsedGame> Parse(string pgn) => new CoreClient().ParseAsync(pgn);

    [AvaloniaFact]
    public async Task Opening_a_pgn_file_fills_the_tree_with_its_main_line_and_its_variation()
    {
        var session = await Open(Partie);

        Assert.Equal(4, session.MoveCount);
        // Follows the side line: after 2. f4 exf4 a black pawn stands on f4 with White to move.
        _window!.ShowSessionAt(["e4", "e5", "f4", "exf4"]);
        Assert.Equal("rnbqkbnr/pppp1ppp/8/8/4Pp2/8/PPPP2PP/RNBQKBNR w KQkq - 0 3", session.DisplayFen);
    }

    [AvaloniaFact]
    public async Task A_move_dropped_on_the_board_and_kept_is_written_as_a_variation_behind_a_backup()
    {
        var session = await Open(Partie);
        var path = _window!.SourcePath!;
        _window.ShowSessionAt(["e4", "e5"]);
        Menu("Gaffe (??)");
        await Until(() => session.CurrentPgn.Contains("$4"));

        Drag(session, "b1", "c3");
        // 2N5 on the third rank is the knight now on c3, with e4 and e5 still in place.
        await Until(() => session.DisplayFen.StartsWith("rnbqkbnr/pppp1ppp/8/4p3/4P3/2N5/"));
        Menu("Garder la variante");
        // Keeping the variation writes the file itself, so this waits on the disk, not on the
        // session.
        await Until(() => File.ReadAllText(path).Contains("Nc3"));

        var game = await Parse(File.ReadAllText(path));
        Assert.Equal(["e4", "e5", "Nf3", "Nc6"], game.Moves.Select(m => m.San));
        Assert.Contains(game.Nodes, n => !n.Main && n.San == "Nc3");
        // The backup equals the text first written, without the $4 set earlier, and the main line
        // above is unchanged.
        Assert.Equal(Partie, File.ReadAllText(path + ".bak"));

        _window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        // One undo removes only the kept variation; the earlier $4 survives it.
        await Until(() => !session.CurrentPgn.Contains("Nc3"));
        Assert.Contains("$4", session.CurrentPgn);
    }

    [AvaloniaFact]
    public async Task A_comment_and_a_nag_on_a_move_are_written_back_into_the_pgn()
    {
        var session = await Open(Partie);
        var path = _window!.SourcePath!;
        _window.ShowSessionAt(["e4", "e5", "Nf3"]);

        Menu("Commenter…");
        var popover = _window.GetVisualDescendants().OfType<CommentEditorPopover>().Single();
        // Fills the popover's only text box, then clicks its button carrying the primary class.
        popover.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Le cavalier sort.";
        popover.GetLogicalDescendants().OfType<Button>().Single(b => b.Classes.Contains("primary"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => File.ReadAllText(path).Contains("Le cavalier sort."));
        Menu("Gaffe (??)");
        await Until(() => File.ReadAllText(path).Contains("$4"));

        var nf3 = (await Parse(File.ReadAllText(path))).Nodes.Single(n => n.San == "Nf3");
        Assert.Equal("blunder", nf3.Nag);
        Assert.Equal("Le cavalier sort.", nf3.Comment);
        // Session and file must match exactly after both edits.
        Assert.Equal(session.CurrentPgn, File.ReadAllText(path));
    }

    [AvaloniaFact]
    public async Task A_game_cited_by_the_masters_explorer_opens_in_a_game_window()
    {
        var id = Guid.NewGuid().ToString("N")[..8];
        // The game is written into the masters folder of the directory named by the environment
        // variable. Its unique White name, M plus the id, lets the test find this game's button
        // and no other.
        var masters = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("DALLENEX_STANDIN_ONLINE")!, "masters"));
        File.WriteAllText(Path.Combine(masters.FullName, id + ".pgn"),
            $"[White \"M{id}\"]\n[Black \"N\"]\n[Date \"2999.01.01\"]\n[GameId \"{id}\"]\n[Result \"1-0\"]\n\n1. e4 e5 1-0\n");
        AppSettings.Current.ExplorerSource = "lichessMasters";
        var session = await Open(Partie);

        Button? cited = null;
        // Assigning inside the predicate keeps the found button for the click below.
        await Until(() => (cited = session.GetLogicalDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Content is string s && s.Contains("M" + id))) != null);
        cited!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => MainWindow.FenetresDePartie.Any(w => w != _window && w.GetVisualDescendants().OfType<SessionView>()
            .Any(v => v.CurrentPgn.Contains("M" + id))));
        // Closes the cited game's window, since Dispose closes only _window.
        MainWindow.FenetresDePartie.Single(w => w != _window).Close();
    }

    [AvaloniaFact]
    public async Task Hovering_a_move_of_a_ghost_line_shows_the_position_after_it_on_the_preview_board()
    {
        var study = "Ghost " + Guid.NewGuid();
        // The saved study's file path becomes the primary ghost source.
        AppSettings.Current.GhostPrimarySource = "study:" + LibraryService.Studies.Save("[Event \"G\"]\n\n1. e4 e5 2. Nf3 Nc6 3. Bb5 *", study);
        var session = await Open(Partie);
        _window!.ShowSessionAt(["e4", "e5"]);

        var ghost = session.GetVisualDescendants().OfType<GhostPanel>().Single();
        // Point (2,2) inside the border tagged with the token of that step, in window coordinates.
        Point Move(int step) => ghost.GetVisualDescendants().OfType<Border>().Single(b => b.Tag is GhostMoveToken t && t.StepIndex == step)
            .TranslatePoint(new Point(2, 2), _window)!.Value;
        // The panel keeps the start position's line until its coalesced refresh: wait for the line from e4 e5.
        await Until(() => ghost.GetVisualDescendants().OfType<Border>().Any(b => b.Tag is GhostMoveToken { RawMoves: ["Nf3", ..] }));

        async Task Follow(string source)
        {
            Popup? flyout = null;
            // Keeps the first popup whose IsOpen changes. The using removes the handler before the
            // menu is searched.
            using (Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((p, _) => flyout ??= p))
            {
                session.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "GhostButton").Command!.Execute(null);
                await Until(() => flyout is not null);
            }
            // Sources are listed with two spaces before their name, so the header must end with
            // that pair plus the source.
            All((ItemsControl)flyout!.Child!).First(i => i.Header is string h && h.EndsWith("  " + source)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            flyout.IsOpen = false;
        }
        // Engine, then the study again, twice: the second time the study's scored line is the very one
        // the panel showed before it was cleared, and it shows again at once.
        for (var i = 0; i < 2; i++)
        {
            await Follow("Moteur");
            await Until(() => !ghost.IsVisible);
            await Follow(study);
            // A row with a score whose first move is Nf3 means the study line is back.
            await Until(() => ghost.GetVisualDescendants().Any(c => c.DataContext is GhostLineRow { HasScore: true, RawMoves: ["Nf3", ..] }));
        }
        // Straight into the line on its second move, Nc6.
        _window.MouseMove(Move(1));
        // Hovering Nc6 gives the FEN after 1. e4 e5 2. Nf3 Nc6: halfmove 2, move 3.
        await Until(() => ghost.PreviewBoardHost.Content is BoardControl { Fen: "r1bqkbnr/pppp1ppp/2n5/4p3/4P3/5N2/PPPP1PPP/RNBQKB1R w KQkq - 2 3" });
    }

    private const string Premiere = "[Event \"Un\"]\n[Result \"*\"]\n\n1. d4 d5 *";

    [AvaloniaFact]
    public async Task Saving_a_game_of_a_multi_game_file_replaces_that_game_only()
    {
        // Rang 1 opens the second game, so the file gets an origin.
        var session = await Open(Premiere + "\n\n" + Partie, 1);
        var path = _window!.SourcePath!;
        _window.ShowSessionAt(["e4"]);
        Menu("Bon coup (!)");
        await Until(() => session.CurrentPgn.Contains("$1"));

        Menu("Enregistrer");
        // Waits until the file holds both games and the new $1 before splitting it.
        await Until(() => PgnConteneur.Decouper(File.ReadAllText(path)).Count == 2 && File.ReadAllText(path).Contains("$1"));

        var parties = PgnConteneur.Decouper(File.ReadAllText(path));
        // The untouched first game keeps its text; only the second is rewritten.
        Assert.Equal(Premiere, parties[0].Texte.Trim());
        Assert.Equal(session.CurrentPgn.Trim(), parties[1].Texte.Trim());
    }

    [AvaloniaFact]
    public async Task Saving_leaves_the_file_alone_when_its_game_was_changed_elsewhere_meanwhile()
    {
        await Open(Premiere + "\n\n" + Partie, 1);
        var path = _window!.SourcePath!;
        // The first game is the same, but the opened game's Nc6 becomes d6, so its text no longer
        // matches the fingerprint taken at open.
        var ailleurs = Premiere + "\n\n" + Partie.Replace("Nc6", "d6");
        File.WriteAllText(path, ailleurs);

        Menu("Enregistrer");
        // There is no event to wait on when nothing gets written. The test waits a fixed half
        // second, then runs pending UI jobs before checking the file.
        for (var i = 0; i < 10; i++) await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(ailleurs, File.ReadAllText(path));
    }

    [AvaloniaFact]
    public async Task A_game_picked_from_a_multi_game_file_opens_as_that_game_of_the_file()
    {
        var path = Path.Combine(_dir, "deux.pgn");
        File.WriteAllText(path, Premiere + "\n\n" + Partie);
        RecentGames.AddFile(path);
        _hub.ShowWelcome();
        var recents = _hub.GetLogicalDescendants().OfType<ItemsControl>().Single(c => c.Name == "RecentsList");
        recents.ItemsSource!.OfType<RecentRow>().First().Ouvrir.Execute(null);
        // Picker items are numbered from 1, so Number 2 is the second game.
        await Until(() => _hub.GetVisualDescendants().OfType<Button>().Any(b => b.DataContext is GamePickerItem { Number: 2 }));

        _hub.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext is GamePickerItem { Number: 2 })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        _window = MainWindow.FenetresDePartie[^1];

        // Rang counts from 0, so picking item 2 gives rang 1.
        Assert.Equal(1, _window.OrigineConteneur?.Rang);
    }

    [AvaloniaFact]
    public async Task Ctrl_S_in_a_game_window_saves_its_game()
    {
        var session = await Open(Partie);
        var path = _window!.SourcePath!;
        File.WriteAllText(path, "");  // emptied behind the window's back: only a save writes the game back

        _window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);

        await Until(() => File.ReadAllText(path) == session.CurrentPgn);
    }

    [AvaloniaFact]
    public async Task Ctrl_Z_and_Ctrl_Y_undo_and_redo_the_last_edit_after_a_menu_was_opened_and_closed()
    {
        var session = await Open(Partie);
        _window!.ShowSessionAt(["e4"]);
        Menu("Bon coup (!)");
        await Until(() => session.CurrentPgn.Contains("$1"));
        Menu("Gaffe (??)");
        await Until(() => session.CurrentPgn.Contains("$4"));
        // Opens the Édition menu with a real click and closes it with Escape, so the shortcuts
        // below are sent after a menu has been open.
        var edition = _window.GetLogicalDescendants().OfType<MenuItem>().Single(i => (string?)i.Header == "Édition");
        var titre = edition.TranslatePoint(new Point(5, 5), _window)!.Value;
        _window.MouseDown(titre, MouseButton.Left);
        _window.MouseUp(titre, MouseButton.Left);
        Assert.True(edition.IsSubMenuOpen);
        _window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);

        _window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        // Undo restores the previous mark on e4, $1, which $4 replaced above.
        await Until(() => session.CurrentPgn.Contains("$1"));
        await Until(() => session.CanRedo);
        Dispatcher.UIThread.RunJobs();  // the menu's Rétablir follows the undo state through a post
        _window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        await Until(() => session.CurrentPgn.Contains("$4"));
    }

    [AvaloniaFact]
    public async Task Quitting_from_the_hub_with_a_game_open_closes_the_game_without_reshowing_the_hub()
    {
        await Open(Partie);

        MainWindow.QuitApp();
        _window!.Close();

        // Once quitting has begun, closing the last game must not show the hub again.
        Assert.False(_hub.IsVisible);
    }
}
