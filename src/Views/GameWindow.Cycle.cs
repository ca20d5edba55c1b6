/*
 * Handles two flows of the game window: re-fetching a chess.com game so its PGN gains clock data,
 * and the position-editor overlay for setting up a custom position. The chess.com address is read
 * from the headers of the current session's PGN. Both a successful fetch and a confirmed position
 * replace _pgn and set _session to null, so that ShowSession builds a fresh SessionView from the
 * new text. The editor sheet is wrapped in a dimming Border added to Veil. _positionVeil and
 * _positionSheet are set together and cleared together, and a non-null _positionVeil means an
 * editor is open.
 */
using System;
using System.IO;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.PositionBuilder;

namespace Dallenex.Windows.Views;

public partial class GameWindow
{
    /// <summary>
    /// Adresse chess.com de la partie : le tag Link, sinon Site ; null si ce
    /// n'est pas une partie chess.com.
    /// </summary>
    private string? LienChessCom()
    {
        // Without a session there is no PGN to inspect, so the menu entry and the refresh both see
        // null.
        if (_session is null) return null;
        var pgn = _session.CurrentPgn;
        // Link wins whenever it holds text; Site is only consulted when Link is missing, empty or
        // whitespace.
        var link = StudiesStore.ExtractHeaderTag(pgn, "Link");
        if (string.IsNullOrWhiteSpace(link))
        {
            var site = StudiesStore.ExtractHeaderTag(pgn, "Site");
            // A Site of "?" is the PGN placeholder for an unknown value and counts as no address.
            link = site == "?" ? null : site;
        }
        // The test is a case-insensitive substring match anywhere in the value, so any tag text
        // containing chess.com is returned as is.
        return link is { } && link.Contains("chess.com", StringComparison.OrdinalIgnoreCase)
            ? link : null;
    }

    /// <summary>
    /// EnableSessionMenus uses this to enable the refresh command: it needs a session, one that has
    /// no clock data yet, and a chess.com address.
    /// </summary>
    private bool PeutRafraichirLesHorloges() => _session is not null && !_session.HasClocks && LienChessCom() is not null;

    private async void RafraichirHorlogesChessCom()
    {
        // The flag stops a second fetch from starting while one is still awaited; the finally
        // block clears it on every exit path, including the early returns.
        if (_rafraichissementEnCours) return;

        var url = LienChessCom();
        // This returns before the flag is set, so a missing address never leaves the guard raised.
        if (url is null) return;

        _rafraichissementEnCours = true;
        try
        {
            UrlGame partie;
            // Any failure of the fetch shows one error toast and gives up, leaving the open game
            // and the library untouched.
            try { partie = await new CoreClient().GameByUrlAsync(url); }
            catch (Exception) { ToastCenter.Error(Loc.T("Fenetre.HorlogesChessComMuet")); return; }

            // A fetched PGN without any %clk comment means the site has not written the clocks
            // yet; the user is warned and the current game is kept. The match is case-sensitive.
            if (!partie.Pgn.Contains("%clk", StringComparison.Ordinal))
            {
                ToastCenter.Warning(Loc.T("Fenetre.HorlogesPasEncoreEcrites"));
                return;
            }

            // This only applies when the window came from a library entry; the stored copy is
            // updated before the window reloads.
            if (LibraryGameId is { } idOrigine)
                await LibraryService.Store.UpdatePgnAsync(idOrigine,
                    partie.Pgn);

            _pgn = partie.Pgn;
            // Dropping the session makes the next ShowSession construct a new SessionView from the
            // fetched _pgn.
            _session = null;
            ShowSession();
            // Menus are re-evaluated against the rebuilt session, including the refresh entry
            // itself.
            EnableSessionMenus();
            ToastCenter.Success(Loc.T("Fenetre.HorlogesRecuperees"));
        }
        finally { _rafraichissementEnCours = false; }
    }

    /// <summary>
    /// Read once, when the type is initialised; its value is used as the path of the trace file.
    /// </summary>
    private static readonly string? PbTrace = Banc.Variable("DALLENEX_PB_TRACE");

    /// <summary>Journal de l'éditeur de position, tenu seulement si la variable donne un fichier.</summary>
    private static void Trace(string line)
    {
        // With no path configured, tracing does nothing.
        if (string.IsNullOrEmpty(PbTrace)) return;
        try
        {
            // Only IOException is swallowed, so a missing or locked trace file never interrupts
            // the editor; other exceptions propagate.
            File.AppendAllText(PbTrace, line + Environment.NewLine);
        }
        catch (IOException)
        {
        }
    }

    public void ShowPositionBuilder(string? fen)
    {
        // A second request while the editor is open only refocuses the existing sheet; it never
        // stacks another overlay.
        if (_positionVeil is not null) { _positionSheet?.Focus(); return; }

        var sheet = new PositionBuilderSheet { Name = "PositionBuilderSheet" };
        // The sheet is seeded with the caller's FEN, which may be null. The two traces record both
        // what was passed and what the sheet read back, so the two can be compared.
        sheet.SetInitialFen(fen);
        Trace($"ouverture · FEN courant = {fen}");
        Trace($"ouverture · FEN relu par la feuille = {sheet.CurrentFen}");

        // A 45% opaque black layer covers Veil behind the sheet. The ScrollViewer centres the
        // sheet, scrolls vertically only, and keeps a 12-pixel gap at the top and bottom.
        var veil = new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Colors.Black, 0.45),
            Child = new ScrollViewer
            {
                Content = sheet,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Margin = new Avalonia.Thickness(0, 12, 0, 12),
            },
        };
        Veil.Children.Add(veil);
        // These two fields are the open-state marker checked at the top of this method and in
        // ClosePositionBuilder.
        _positionSheet = sheet;
        _positionVeil = veil;

        // Cancel only closes the overlay. Confirm hands the FEN to ApplyCustomPosition, which
        // closes the overlay itself. An image request copies the position with the sheet's
        // orientation and leaves the editor open.
        sheet.Cancelled += (_, _) => { Trace("annulée"); ClosePositionBuilder(); };
        sheet.Confirmed += (_, e) => ApplyCustomPosition(e.Fen);
        sheet.CopyImageRequested += (_, e) => CopierImageDePosition(e.Fen, e.Flipped);
        sheet.Focus();
    }

    private bool ClosePositionBuilder()
    {
        // Returns whether an editor was actually open and removed; calling it again is harmless
        // and returns false.
        if (_positionVeil is null) return false;
        Veil.Children.Remove(_positionVeil);
        _positionVeil = null;
        _positionSheet = null;
        return true;
    }

    private void ApplyCustomPosition(string fen)
    {
        // The overlay is closed before the document is replaced.
        ClosePositionBuilder();
        var pgn = CustomPositionPgn(fen);
        Trace($"appliquée · FEN = {fen}");
        _pgn = pgn;
        _fallbackTitle = CustomPositionEvent;
        _liveGame = true;
        // The window forgets its file, container origin and library entry. As a result, Save falls
        // through to SaveAs, and a clock refresh can no longer write into a library record.
        SourcePath = null;
        OrigineConteneur = null;
        LibraryGameId = null;
        Title = CustomPositionEvent;
        // La session se reconstruit, et chargera le PGN, à l'affichage.
        _session = null;
        ShowSession();
        // This traces the exact PGN that the rebuilt session will load.
        Trace($"session remplacée · PGN ={Environment.NewLine}{pgn}");
    }

    internal static string CustomPositionPgn(string fen)
    {
        // The date comes from the local clock, formatted with the invariant culture, so its digits
        // and separators follow the PGN year.month.day form whatever the user's locale.
        var date = DateTime.Now.ToString("yyyy.MM.dd",
            System.Globalization.CultureInfo.InvariantCulture);
        // Builds a PGN with headers only: the seven standard tags, with unknowns as "?" and result
        // "*", plus SetUp "1" and the FEN, so a reader starts from the given position. The
        // movetext is a lone "*", and lines are joined with \n.
        return "[Event \"Position personnalisée\"]\n" +
               "[Site \"?\"]\n" +
               "[Date \"" + date + "\"]\n" +
               "[Round \"?\"]\n" +
               "[White \"?\"]\n" +
               "[Black \"?\"]\n" +
               "[Result \"*\"]\n" +
               "[SetUp \"1\"]\n" +
               "[FEN \"" + fen + "\"]\n" +
               "\n*\n";
    }
}
