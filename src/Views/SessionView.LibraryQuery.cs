/*
 * Fills the explorer panel from the local library store, asks for a branch name in a modal dialog,
 * opens an online game from its fetched PGN, and pulls keyboard focus back to the view.
 * QueryLibraryAsync clears the panel, awaits the store's matches for a FEN, then builds one item
 * per move. After each await it compares seq with _explorerSeq, and mostly the source with
 * SourceLibrary, so a newer query or a source switch drops stale results. Awaits use
 * ConfigureAwait(true) so panel updates resume on the UI context.
 */
using Avalonia;
using Avalonia.Controls;

using Avalonia.Layout;

using Avalonia.Media;

using Dallenex.Windows.Services;

using Dallenex.Windows.Services.Library;


using Dallenex.Windows.Views.Explorer;

using System.Collections.Generic;


using Avalonia.Interactivity;

using Avalonia.Controls.Primitives;

using Dallenex.Windows.Localization;



namespace Dallenex.Windows.Views;



public partial class SessionView : UserControl

{

    private async System.Threading.Tasks.Task<string> PromptForNameAsync(string initial)

    {

        // The dialog needs an owning Window to be shown modally; without one, null is returned,
        // the same as a cancel.
        if (TopLevel.GetTopLevel(this) is not Window owner)

        {

            return null;

        }

        TextBox box = new TextBox { Text = initial, Watermark = Loc.T("SessionView.Explorer.PlaceholderName"), MinWidth = 280 };



        // Stays null unless Save is clicked, so closing by Cancel, Escape (IsCancel) or the title
        // bar returns null.
        string result = null;

        Button saveButton = new Button { Content = Loc.T("Common.Save"), Classes = { "primary" }, IsDefault = true };

        Button cancelButton = new Button { Content = Loc.T("Common.Cancel"), IsCancel = true };



        Window dialog = new Window

        {

            Title = Loc.T("SessionView.Explorer.NameBranchTitle"),

            Width = 400,

            SizeToContent = SizeToContent.Height,

            CanResize = false,

            WindowStartupLocation = WindowStartupLocation.CenterOwner,

            Background = this.TryFindResource("BackgroundPrimary", out object bg) && bg is IBrush b ? b : new SolidColorBrush(Colors.Black),

            Content = new StackPanel

            {

                Margin = new Thickness(16),

                Spacing = 12,

                Children =

                {

                    new TextBlock { Text = Loc.T("SessionView.Explorer.NameBranchTitle"), FontSize = EchelleDeTexte.Taille("FontSizeBody", 13), FontWeight = FontWeight.SemiBold },

                    new TextBlock { Text = Loc.T("Flow.LineNameHint"), FontSize = EchelleDeTexte.Taille("FontSizeCaption", 11), TextWrapping = TextWrapping.Wrap, Opacity = 0.75 },

                    box,

                    new StackPanel

                    {

                        Orientation = Orientation.Horizontal,

                        HorizontalAlignment = HorizontalAlignment.Right,

                        Spacing = 8,

                        Children = { cancelButton, saveButton }

                    }

                }

            }

        };



        // Enter also fires Save through IsDefault; the text is returned as typed, so it may be
        // empty or whitespace.
        saveButton.Click += (_, _) => { result = box.Text; dialog.Close(); };

        cancelButton.Click += (_, _) => dialog.Close();



        await dialog.ShowDialog(owner);

        return result;

    }



    private async System.Threading.Tasks.Task QueryLibraryAsync(string fen, int seq)

    {

        // Clearing the key and stats first keeps the panel from showing the previous position's
        // data while the store is queried.
        _explorerKey = null;

        Explorer.ClearStats();

        PositionMatches result;

        try

        {

            result = await LibraryService.Store

                .MatchesAsync(fen, null, null, true)

                .ConfigureAwait(true);

        }

        catch (System.OperationCanceledException)

        {

            // A cancelled query leaves the panel cleared and sets no verdict.
            return;

        }

        catch

        {

            // Any other failure shows the no-games verdict, but only if this query is still the
            // latest.
            if (seq == _explorerSeq)

            {

                ApplyVerdict(ExplorerVerdict.LibraryNoGames);

            }

            return;

        }
        // Both checks are needed: a newer query or a switch away from the library source each make
        // this result stale.
        if (seq != _explorerSeq || _explorerSource != SourceLibrary)
        {
            return;
        }

        if (result.Moves.Count == 0)

        {

            // With no moves here, the total game count and the rebuild flag go to ForLibrary,
            // which picks the verdict.
            int totalGames = (await LibraryService.Store.GetGamesAsync().ConfigureAwait(true)).Count;

            if (seq != _explorerSeq)

            {

                return;

            }

            Explorer.SetMoves(System.Array.Empty<ExplorerMoveItem>());

            ApplyVerdict(ExplorerPresentation.ForLibrary(

                totalGames,

                movesFound: 0,

                indexBuilding: LibraryService.Store.IsRebuildingIndex));

            return;

        }

        List<ExplorerMoveItem> items = new List<ExplorerMoveItem>(result.Moves.Count);

        foreach (MoveStat stat in result.Moves)

        {

            // For example, 5 white wins, 3 draws and 2 black wins give 10 games, and each percent
            // is taken against that 10.
            int games = stat.WhiteWins + stat.Draws + stat.BlackWins;

            ExplorerMoveItem item = new ExplorerMoveItem

            {

                San = stat.San,

                Games = games,

                WhitePercent = ExplorerPresentation.Percent(stat.WhiteWins, games),

                DrawPercent = ExplorerPresentation.Percent(stat.Draws, games),

                BlackPercent = ExplorerPresentation.Percent(stat.BlackWins, games),

                WhiteWins = stat.WhiteWins,

                Draws = stat.Draws,

                BlackWins = stat.BlackWins

            };

            // Sources are fetched one move at a time. The check after each await stops a
            // superseded query mid-loop, so SetMoves never receives a partial list.
            item.Sources = await SourcesDeAsync(stat).ConfigureAwait(true);

            if (seq != _explorerSeq || _explorerSource != SourceLibrary)

            {

                return;

            }

            items.Add(item);

        }

        Explorer.SetMoves(items);

        // The summary uses the store's TotalGames, not the sum of the item counts.
        Explorer.SetSummary(result.TotalGames, ExplorerSourceKind.Library);

        Explorer.SetState(ExplorerState.Data);

        // The panel's content changed size, so the inspector panes are measured again.
        RemeasureInspectorPanes();

    }



    private static async System.Threading.Tasks.Task OpenOnlineGameAsync(string baseLichess, string gameId)

    {

        try

        {

            string pgn = await new CoreClient().PgnDePartieEnLigneAsync(baseLichess, gameId, AppSettings.Current.LichessToken).ConfigureAwait(true);

            // A null or empty PGN shows an error toast and opens nothing.
            if (pgn == null || pgn.Length <= 0)

            {

                ToastCenter.Error(Loc.T("Position.LectureImpossible"));

                return;

            }

            MainWindow.Instance?.OpenGame(pgn, gameId, null, false);

        }

        catch (System.Exception ex)

        {

            // Any exception from the fetch or the open becomes a toast with its message, so
            // nothing reaches the caller.
            ToastCenter.Error($"{Loc.T("Position.LectureImpossible")} {ex.Message}");

        }

    }


    /// <summary>
    /// Fire-and-forget, with up to four attempts to move focus onto the view.
    /// </summary>
    private async void EnsureFocusReturned()
    {
        for (int i = 0; i < 4; i++)
        {
            // A focused TextBox means the user is typing, so focus is left there.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
            {
                return;
            }

            Focus();
            // The first wait is 40 ms and the later ones 150 ms, at most 40 + 3 × 150 = 490 ms in
            // total.
            await System.Threading.Tasks.Task.Delay(i == 0 ? 40 : 150);
            // Stops once the view itself holds focus; otherwise the next attempt calls Focus
            // again.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is SessionView)
            {
                return;
            }
        }
    }
}
