/*
 * Builds a multi-page A4 PDF report for one or more analysed games on top of the QuestPDF fluent
 * API. Compose sets up a single page template: the header and footer repeat on every page, and one
 * content column carries every game. Inside that column, explicit page breaks separate the parts.
 * For a batch, a cover page comes first and links to each game through the section names
 * "partie-0", "partie-1" and so on. Each game then gets a summary page, an opening page with a
 * move grid, and either one block per critical mistake or a single "no mistakes" page. Move cells
 * and cover rows point to these sections by name, and their page numbers are resolved when the
 * document is generated.
 */
using System.Globalization;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Services.PdfReport;

/// <summary>
/// Le document PDF d'une ou plusieurs analyses. Pour un lot, la première
/// page est un sommaire lié aux parties. Puis, pour chaque partie, la fiche
/// (synthèse, graphe d'évaluation), l'ouverture avec le déroulé des coups
/// et une fiche par erreur critique.
/// </summary>
internal sealed class GameReportDocument : IDocument
{
    /// <summary>
    /// The order of this list fixes each game's section index, so cover numbering, section names
    /// and page order all follow it.
    /// </summary>
    private readonly IReadOnlyList<ReportInput> _games;
    /// <summary>
    /// Only printed on the batch cover, so a single-game export never shows the timestamp the
    /// convenience constructor takes.
    /// </summary>
    private readonly DateTime _exportedAt;
    /// <summary>
    /// Loaded once per document and reused by every repeated header; when it is null the header
    /// simply leaves out the image cell.
    /// </summary>
    private readonly byte[]? _logo;

    /// <summary>
    /// Wraps a single game in a one-element list and stamps it with the current local time, so
    /// single and batch exports share the same code path.
    /// </summary>
    public GameReportDocument(ReportInput game)
        : this([game], DateTime.Now)
    {
    }

    /// <summary>
    /// The caller owns the list; it is kept by reference and read in order by the cover, the
    /// content and the metadata.
    /// </summary>
    public GameReportDocument(IReadOnlyList<ReportInput> games, DateTime exportedAt)
    {
        _games = games;
        _exportedAt = exportedAt;
        _logo = PieceSprites.Logo();
    }

    /// <summary>
    /// Lot de plusieurs parties : sommaire en première page puis, pour
    /// chaque partie dans l'ordre, la fiche annotée complète.
    /// </summary>
    private bool IsBatch => _games.Count > 1;

    /// <summary>
    /// For a batch the title is the formatted batch title with the game count, for example 5 games
    /// gives the BatchTitle pattern filled with 5; a single game's title is "White – Black".
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = IsBatch
            ? string.Format(CultureInfo.CurrentCulture, ReportStrings.BatchTitle, _games.Count)
            : _games[0].White + " – " + _games[0].Black,
        Author = "RÉGENCE",
        Subject = ReportStrings.Kicker,
        Creator = "RÉGENCE",
    };

    public DocumentSettings GetSettings() => DocumentSettings.Default;

    /// <summary>
    /// One page descriptor holds the whole report; the different page types come from page breaks
    /// in Content, not from separate page definitions.
    /// </summary>
    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(40);
            page.PageColor(ReportPalette.Of(ReportPalette.Surface));
            // Sets the default text style once for every page, so spans below only override size,
            // weight or colour.
            page.DefaultTextStyle(t => t.FontFamily("Segoe UI").FontSize(11)
                .FontColor(ReportPalette.Of(ReportPalette.Text)));
            // Header and footer are repeated by QuestPDF on every page, which is why the header
            // shows per-game details only when there is exactly one game.
            page.Header().Element(Header);
            page.Content().PaddingVertical(14).Element(Content);
            page.Footer().Element(Footer);
        });
    }

    // En-tête : logo et marque RÉGENCE, joueurs et identifiants de la
    // partie à droite (partie seule).
    private void Header(IContainer container)
    {
        container.Column(col =>
        {
            col.Spacing(7);
            col.Item().Row(row =>
            {
                row.Spacing(8);
                // Without a logo the row starts directly with the wordmark, since the fixed
                // 20-point cell is never added.
                if (_logo is not null)
                    row.ConstantItem(20, Unit.Point).Height(20, Unit.Point).AlignMiddle()
                        .Image(_logo).FitArea();
                row.AutoItem().AlignMiddle().Text("RÉGENCE")
                    .FontSize(13).SemiBold()
                    .LetterSpacing(ReportTypography.WordmarkTracking)
                    .FontColor(ReportPalette.Of("#E0000000"));
                // An empty stretching item pushes the player block that follows to the right edge.
                row.RelativeItem();
                // In a batch every page would otherwise carry the first game's players, so the
                // right-hand block is shown only for a single game.
                if (!IsBatch)
                {
                    var game = _games[0];
                    row.AutoItem().AlignMiddle().Column(right =>
                    {
                        right.Item().AlignRight().Text(game.White + " – " + game.Black)
                            .FontSize(10).Medium().FontColor(ReportPalette.Of("#E0000000"))
                            .ClampLines(1, "…");
                        // The second line is skipped when MetaLine is empty, so a game with no
                        // usable event, result or date shows only the players.
                        var line = MetaLine(game);
                        if (line.Length > 0)
                            right.Item().AlignRight().Text(line).FontSize(9)
                                .FontColor(ReportPalette.Of("#73000000")).ClampLines(1, "…");
                    });
                }
            });
            col.Item().LineHorizontal(1).LineColor(ReportPalette.Of(ReportPalette.AccentLine));
        });
    }

    /// <summary>
    /// Collects the event, result and date in that order, dropping any that
    /// ReportStrings.IsSentinel flags, and joins the rest with " · ". For example, an event, a
    /// result and a sentinel date give "Event · Result"; three sentinels give "".
    /// </summary>
    private static string MetaLine(ReportInput game)
    {
        var parts = new List<string>();
        if (!ReportStrings.IsSentinel(game.Event)) parts.Add(game.Event!);
        if (!ReportStrings.IsSentinel(game.Result)) parts.Add(game.Result!);
        if (!ReportStrings.IsSentinel(game.Date)) parts.Add(game.Date!);
        return string.Join(" · ", parts);
    }

    // Pied : nom de l'appli + numérotation.
    private static void Footer(IContainer container)
    {
        // A thin rule sits above a label on the left and "current / total" page numbers on the
        // right, both filled in by QuestPDF at generation time.
        container.Column(col =>
        {
            col.Spacing(5);
            col.Item().LineHorizontal(0.5f).LineColor(ReportPalette.Of("#14000000"));
            col.Item().Row(row =>
            {
                row.RelativeItem().Text("app.example")
                    .FontSize(8).FontColor(ReportPalette.Of("#73000000"));
                row.RelativeItem().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(8).Medium()
                        .FontColor(ReportPalette.Of("#73000000")));
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        });
    }

    /// <summary>
    /// Lays out the content column for the whole document: the optional cover, then every game in
    /// list order.
    /// </summary>
    private void Content(IContainer container)
    {
        container.Column(col =>
        {
            // The break after the cover is why the first game needs no break of its own, and why
            // the loop below only breaks before games with index 1 and up.
            if (IsBatch)
            {
                // Première page : le sommaire. Les liens internes amènent au
                // début de chaque partie.
                BatchCover(col);
                col.Item().PageBreak();
            }

            for (var i = 0; i < _games.Count; i++)
            {
                // With three games the sequence is cover, break, game 0, break, game 1, break,
                // game 2, with no trailing blank page.
                if (i > 0) col.Item().PageBreak();
                ComposeGame(col, _games[i], i);
            }
        });
    }

    // La fiche complète d'une partie : sa propre section, liée depuis le
    // sommaire.
    private void ComposeGame(ColumnDescriptor col, ReportInput game, int index)
    {
        // The selected critical blocks drive three things: the marks on the evaluation curve, the
        // links in the move grid and the detail pages, so they are computed once and passed to
        // each.
        var blocks = ReportPlan.SelectCriticals(game);

        // The section name must match the one built in BatchCover ("partie-" + index), or the
        // cover's link and page reference cannot resolve.
        col.Item().Section($"partie-{index}").Element(c => Overview(c, game, blocks));

        // The summary always takes its own page; the opening page begins after it whatever the
        // summary's height.
        col.Item().PageBreak();

        col.Item().Element(c => Opening(c, game, blocks));

        // The mistake blocks start on a fresh page and then flow one after another, several per
        // page when they fit.
        if (blocks.Count > 0)
        {
            col.Item().PageBreak();
            for (var i = 0; i < blocks.Count; i++)
            {
                // The separator rule goes only between blocks, never above the first one.
                if (i > 0)
                    col.Item().PaddingVertical(9)
                        .LineHorizontal(1).LineColor(ReportPalette.Of("#1A000000"));
                var block = blocks[i];
                // ShowEntire : une fiche n'est jamais coupée entre deux pages.
                col.Item().ShowEntire().Section(block.SectionName).Element(c => CriticalBlockView(c, game, block));
            }
        }
        else
        {
            // Extend makes the empty-state element fill the rest of the page, which lets its
            // centre alignment place the seal in the middle of the page.
            col.Item().PageBreak();
            col.Item().Extend().Element(EmptyCriticals);
        }
    }

    #region Fiche partie

    /// <summary>
    /// Stacks the report's front page for one game: kicker, both player rows, a metadata row, the
    /// accuracy band, the classification counts and the evaluation sparkline. Critical plies from
    /// the blocks are marked on the sparkline.
    /// </summary>
    private static void Overview(IContainer container, ReportInput game,
        IReadOnlyList<CriticalBlock> blocks)
    {
        container.Column(col =>
        {
            col.Spacing(15);
            col.Item().Text(ReportStrings.Kicker.ToUpperInvariant()).FontSize(11).SemiBold()
                .LetterSpacing(ReportTypography.KickerTracking)
                .FontColor(ReportPalette.Of(ReportPalette.Accent));
            col.Item().Column(players =>
            {
                players.Spacing(10);
                players.Item().Element(c => PlayerRow(c, game, white: true));
                players.Item().Element(c => PlayerRow(c, game, white: false));
            });
            // Result is always shown and Date only when it is not a sentinel; both are auto-sized.
            // Event and opening share the remaining width as relative items.
            col.Item().Row(row =>
            {
                row.Spacing(28);
                row.AutoItem().Element(c =>
                    ReportComponents.MetaField(c, ReportStrings.Result, game.Result));
                if (!ReportStrings.IsSentinel(game.Date))
                    row.AutoItem().Element(c =>
                        ReportComponents.MetaField(c, ReportStrings.Date, game.Date!));
                // OpeningLabel returns null when neither the ECO name nor the code is set, and
                // then the opening field is left out of the row.
                var opening = OpeningLabel(game);
                var metaFields = 0;
                if (!ReportStrings.IsSentinel(game.Event))
                {
                    metaFields++;
                    row.RelativeItem().Element(c =>
                        ReportComponents.MetaField(c, ReportStrings.Event, game.Event!));
                }
                if (opening is not null)
                {
                    metaFields++;
                    row.RelativeItem().Element(c =>
                        ReportComponents.MetaField(c, ReportStrings.Opening, opening));
                }
                // When neither event nor opening is shown, an empty relative item is added so the
                // row still has a stretching item to take the leftover width.
                if (metaFields == 0)
                    row.RelativeItem();
            });
            col.Item().Element(c => AccuracyBand(c, game));
            col.Item().Element(c => ClassificationTable(c, game));
            col.Item().Column(curve =>
            {
                curve.Spacing(8);
                curve.Item().Element(c => ReportComponents.SectionTitle(c, ReportStrings.EvalCurve));
                // The plies of the critical blocks are passed to the sparkline renderer together
                // with the evaluation history, at the chart's 84-point height and the width
                // QuestPDF provides.
                var plies = ReportPlan.CriticalPlies(blocks);
                curve.Item().Height(84, Unit.Point)
                    .Svg(size => EvalSparklineSvg.Render(size.Width, size.Height,
                        game.EvalHistory, plies));
            });
        });
    }

    /// <summary>
    /// Combines the ECO fields. Name and code give "Name (code)"; only one of them gives that value
    /// alone; both blank or whitespace give null.
    /// </summary>
    private static string? OpeningLabel(ReportInput game)
    {
        var name = !string.IsNullOrWhiteSpace(game.EcoName);
        var code = !string.IsNullOrWhiteSpace(game.EcoCode);
        if (!name && !code) return null;
        if (name && code) return game.EcoName + " (" + game.EcoCode + ")";
        return code ? game.EcoCode! : game.EcoName!;
    }

    private static void PlayerRow(IContainer container, ReportInput game, bool white)
    {
        var name = white ? game.White : game.Black;
        var elo = white ? game.WhiteElo : game.BlackElo;
        // The user is the white player exactly when UserIsBlack is false, and the black player
        // when it is true; that row gets a bold name and the "You" tag.
        var isUser = white != game.UserIsBlack;
        container.Row(row =>
        {
            row.Spacing(10);
            // Pastille de la couleur cerclée de gris : le Blanc reste
            // visible sur fond blanc.
            row.ConstantItem(14, Unit.Point).Height(14, Unit.Point).AlignMiddle()
                .Border(0.5f, ReportPalette.Of(ReportPalette.Piece.Outline))
                .Background(ReportPalette.Of(white ? ReportPalette.Piece.White : ReportPalette.Piece.Black))
                .CornerRadius(7);
            row.AutoItem().AlignMiddle().Text(white ? ReportStrings.White : ReportStrings.Black)
                .FontSize(13).Medium().FontColor(ReportPalette.Of(ReportPalette.TextMuted));
            row.AutoItem().AlignMiddle().Text(text =>
            {
                var t = text.Span(name).FontSize(16);
                if (isUser) t.Bold(); else t.SemiBold();
            });
            // The rating is shown in parentheses with tabular figures only when it is not blank,
            // so unrated players show just their name.
            if (!string.IsNullOrWhiteSpace(elo))
                row.AutoItem().AlignMiddle().Text("(" + elo + ")")
                    .FontSize(13).FontColor(ReportPalette.Of(ReportPalette.TextMuted)).EnableFontFeature("tnum");
            if (isUser)
                row.AutoItem().AlignMiddle().Text(ReportStrings.You).FontSize(11).SemiBold()
                    .FontColor(ReportPalette.Of(ReportPalette.Accent));
            // The trailing stretching item keeps all the auto-sized cells packed to the left.
            row.RelativeItem();
        });
    }

    // Bandeau précision, réplique du bandeau or de la fiche écran.
    private static void AccuracyBand(IContainer container, ReportInput game)
    {
        // A rounded background row with a 3-point accent strip on its left edge; both accuracy
        // values sit in the padded remainder, split by a 52-point vertical rule.
        container.Background(ReportPalette.Of(ReportPalette.Surface2)).CornerRadius(8).Row(outer =>
        {
            outer.ConstantItem(3).Background(ReportPalette.Of(ReportPalette.Accent));
            outer.RelativeItem().PaddingVertical(14).PaddingHorizontal(20).Row(row =>
            {
                row.Spacing(36);
                row.AutoItem().Element(c => AccuracyValue(
                    c, ReportStrings.WhiteAccuracy, game.WhiteAccuracy));
                row.AutoItem().Height(52, Unit.Point).LineVertical(1)
                    .LineColor(ReportPalette.Of(ReportPalette.Divider));
                row.AutoItem().Element(c => AccuracyValue(
                    c, ReportStrings.BlackAccuracy, game.BlackAccuracy));
                row.RelativeItem();
            });
        });
    }

    /// <summary>
    /// Prints the label over the value, using one decimal in the current culture; for example 87.46
    /// becomes "87.5 %", or "87,5 %" in a French culture. The colour comes from
    /// ReportPalette.Accuracy for that value.
    /// </summary>
    private static void AccuracyValue(IContainer container, string label, double value)
    {
        container.Column(col =>
        {
            col.Spacing(4);
            col.Item().Text(label).FontSize(11).Medium()
                .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
            col.Item().Text(value.ToString("0.0", CultureInfo.CurrentCulture) + " %")
                .FontSize(28).Bold().EnableFontFeature("tnum")
                .FontColor(ReportPalette.Of(ReportPalette.Accuracy(value)));
        });
    }

    private static void ClassificationTable(IContainer container, ReportInput game)
    {
        // Counts come from ReportPlan; rows follow ReportPlan.SummaryOrder, so a classification
        // missing from the counts still gets its row with the default entry.
        var counts = ReportPlan.Counts(game);
        container.Column(col =>
        {
            col.Spacing(8);
            col.Item().Element(c => ReportComponents.SectionTitle(
                c, ReportStrings.MovesByClassification));
            col.Item().Row(row =>
            {
                // The empty 150-point cell matches the label column of the rows below, so the
                // White and Black headings line up over their 80-point count columns.
                row.ConstantItem(150);
                row.ConstantItem(80).AlignRight().Text(ReportStrings.White).FontSize(11).SemiBold()
                    .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                row.ConstantItem(80).AlignRight().Text(ReportStrings.Black).FontSize(11).SemiBold()
                    .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                row.RelativeItem();
            });
            col.Item().LineHorizontal(0.5f).LineColor(ReportPalette.Of("#14000000"));
            foreach (var verdict in ReportPlan.SummaryOrder)
            {
                var entry = counts.GetValueOrDefault(verdict);
                col.Item().PaddingVertical(1.5f).Row(row =>
                {
                    row.ConstantItem(150).Row(cell =>
                    {
                        cell.Spacing(8);
                        cell.AutoItem().AlignMiddle().Element(c => ReportComponents.Dot(
                            c, 8, ReportPalette.Classification(verdict)));
                        cell.AutoItem().AlignMiddle().Text(verdict.Label()).FontSize(12);
                    });
                    row.ConstantItem(80).AlignRight().Element(c => Count(c, entry.White));
                    row.ConstantItem(80).AlignRight().Element(c => Count(c, entry.Black));
                    row.RelativeItem();
                });
            }
        });
    }

    /// <summary>
    /// Zero counts are drawn in the faint text colour, so the non-zero ones stand out in the table;
    /// tabular figures keep the digits aligned in the column.
    /// </summary>
    internal static void Count(IContainer c, int value) =>
        c.Text(value.ToString(CultureInfo.CurrentCulture)).FontSize(12).EnableFontFeature("tnum")
            .FontColor(ReportPalette.Of(value == 0 ? ReportPalette.TextFaint : ReportPalette.Text));

    #endregion

    #region Ouverture

    /// <summary>
    /// Builds the opening page: a board of the extracted opening position next to the ECO details
    /// and first moves, followed by the full move grid and, when needed, the legend.
    /// </summary>
    private static void Opening(IContainer container, ReportInput game, IReadOnlyList<CriticalBlock> blocks)
    {
        // OpeningExtract provides the position for the diagram and the text of the first moves.
        // BuildPairs uses the critical blocks to attach a section name to each move that has a
        // detail page.
        var (fen, moves) = ReportPlan.OpeningExtract(game);
        var pairs = ReportPlan.BuildPairs(game, blocks);
        container.Column(col =>
        {
            // Marge généreuse avant la grille des coups : avec le grand
            // bandeau d'indications, l'ensemble tenait trop juste sur la
            // page et le dernier coup passait sur la page suivante.
            col.Spacing(14);
            col.Item().Text(ReportStrings.Opening).FontSize(22).Bold();
            col.Item().Row(row =>
            {
                row.Spacing(24);
                // The opening diagram is drawn from the user's side (flipped when UserIsBlack) and
                // carries no last-move highlight and no arrow.
                row.ConstantItem(180).Element(c =>
                    BoardDiagram.Compose(c, fen, BoardDiagramSvg.OpeningSize,
                                         game.UserIsBlack,
                                         lastMove: null, arrow: null,
                                         game.PieceStyleId));
                row.RelativeItem().Column(side =>
                {
                    side.Spacing(8);
                    var name = game.EcoName;
                    var code = game.EcoCode;
                    // With a name, the name is the heading and the code a muted line below it;
                    // with only a code, the code becomes the heading; with neither, the
                    // out-of-book text is shown.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        side.Item().Text(name).FontSize(16).SemiBold().ClampLines(2, "…");
                        if (!string.IsNullOrWhiteSpace(code))
                            side.Item().Text(string.Format(CultureInfo.CurrentCulture, ReportStrings.EcoCode, code))
                                .FontSize(11).FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                    }
                    else if (!string.IsNullOrWhiteSpace(code))
                    {
                        side.Item().Text(string.Format(CultureInfo.CurrentCulture, ReportStrings.EcoCode, code))
                            .FontSize(16).SemiBold();
                    }
                    else
                    {
                        side.Item().Text(ReportStrings.OutOfBook).FontSize(14).SemiBold()
                            .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                    }
                    // The "first moves" caption and line appear only when the extract returned
                    // some moves.
                    if (moves.Length > 0)
                    {
                        side.Item().PaddingTop(4).Text(ReportStrings.FirstMoves).FontSize(10).SemiBold()
                            .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                        side.Item().Text(moves).FontSize(12).EnableFontFeature("tnum");
                    }
                });
            });
            col.Item().LineHorizontal(1).LineColor(ReportPalette.Of(ReportPalette.Divider));
            col.Item().Text(ReportStrings.AllMoves).FontSize(14).SemiBold()
                .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
            col.Item().Element(c => MoveGrid(c, pairs));
            // The legend only explains critical classifications, so it appears only when at least
            // one cell in the grid carries a critical dot.
            if (pairs.Any(p => ReportPlan.IsCritical(p.WhiteClass) || ReportPlan.IsCritical(p.BlackClass)))
                col.Item().PaddingTop(4).Element(Legend);
        });
    }

    /// <summary>
    /// Trois colonnes séquentielles de même hauteur, toute la largeur de la
    /// page. Chaque cellule renvoie à la page de sa fiche détaillée : le
    /// lecteur repère une erreur puis rejoint l'étude qui l'explique.
    /// </summary>
    private static void MoveGrid(IContainer container, IReadOnlyList<MovePair> pairs)
    {
        // Pairs are split into three columns in reading order, each with up to ceil(count / 3)
        // rows. For example, 40 pairs give 14 per column (14, 14, 12), and 4 pairs give 2, 2 and
        // an empty third column.
        var perCol = (int)Math.Ceiling(pairs.Count / 3.0);
        container.Row(row =>
        {
            row.Spacing(18);
            for (var c = 0; c < 3; c++)
            {
                // Skip and Take on the same per-column size keep the columns contiguous: column 0
                // holds pairs 0 to 13, column 1 holds pairs 14 to 27, and so on in the 40-pair
                // example.
                var slice = pairs.Skip(c * perCol).Take(perCol).ToList();
                row.RelativeItem().Column(column =>
                {
                    column.Spacing(4);
                    foreach (var pair in slice)
                    {
                        column.Item().Row(line =>
                        {
                            line.Spacing(3);
                            line.ConstantItem(22).AlignRight().Text(pair.MoveNumber + ".")
                                .FontFamily("Consolas").FontSize(11).Medium()
                                .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                            line.RelativeItem().Element(x => MoveCell(
                                x, pair.WhiteSan, pair.WhiteClass, pair.WhiteSection));
                            line.RelativeItem().Element(x => MoveCell(
                                x, pair.BlackSan, pair.BlackClass, pair.BlackSection));
                        });
                    }
                });
            }
        });
    }

    // Coup = pastille (coup critique) + SAN + renvoi cliquable vers la page
    // de sa fiche.
    private static void MoveCell(IContainer container, string? san,
        MoveClassification? verdict, string? section)
    {
        // A missing move is drawn as a faint dash so the two-cell row keeps its shape.
        if (san is null)
        {
            container.Text("—").FontFamily("Consolas").FontSize(11)
                .FontColor(ReportPalette.Of(ReportPalette.TextFaint));
            return;
        }
        container.Row(row =>
        {
            row.Spacing(3);
            // Only critical classifications get a dot; other moves show just the SAN text.
            if (ReportPlan.IsCritical(verdict))
                row.AutoItem().AlignMiddle().Element(c => ReportComponents.Dot(
                    c, 5, ReportPalette.Classification(verdict!.Value)));
            row.AutoItem().AlignMiddle().Text(san).FontFamily("Consolas").FontSize(11);
            // The cell is a link to its detail section, and the span after PageRef is filled with
            // that section's starting page number when the PDF is generated.
            if (section is not null)
                row.AutoItem().AlignMiddle().SectionLink(section).Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(9)
                        .FontColor(ReportPalette.Of(ReportPalette.TextMuted)));
                    t.Span(ReportStrings.PageRef);
                    t.BeginPageNumberOfSection(section);
                });
            row.RelativeItem();
        });
    }

    /// <summary>
    /// Seules les catégories qui décident d'un coup sont affichées : les
    /// pastilles neutres n'ajoutent que du bruit dans un lexique, et la
    /// définition de chaque catégorie reste à son vrai endroit — en tête
    /// de sa fiche.
    /// </summary>
    private static void Legend(IContainer container)
    {
        container.Row(row =>
        {
            row.Spacing(14);
            // Entries follow ReportComponents.LegendOrder, using the same round dot and colour as
            // the grid cells, so the grid and the legend match.
            foreach (var verdict in ReportComponents.LegendOrder)
                row.AutoItem().Element(c => ReportComponents.LegendEntry(
                    c, verdict.Label(), 6, ReportPalette.Classification(verdict), round: true));
            row.RelativeItem();
            row.AutoItem().AlignMiddle().Text(ReportStrings.LegendHint).FontSize(9)
                .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
        });
    }

    #endregion

    #region Corps d'une erreur critique

    /// <summary>
    /// Draws one mistake page block: a heading with move number, classification pill and side to
    /// move, then a diagram with its key on the left and the figures, best move, engine line and
    /// notes on the right.
    /// </summary>
    private static void CriticalBlockView(IContainer container, ReportInput game, CriticalBlock block)
    {
        container.Column(col =>
        {
            col.Spacing(8);
            col.Item().Row(row =>
            {
                row.Spacing(12);
                row.AutoItem().AlignMiddle().Text(block.MoveNumberText).FontSize(16).SemiBold();
                row.AutoItem().AlignMiddle().Element(c =>
                    ReportComponents.ClassificationPill(c, block.Classification));
                row.RelativeItem();
                row.AutoItem().AlignMiddle().Text(block.WhoseMove).FontSize(11).Medium()
                    .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
            });
            col.Item().Row(row =>
            {
                row.Spacing(20);
                // The diagram shows the position before the move. The played-move highlight is
                // passed only when both squares are known, otherwise null; the best-move squares
                // are passed as they are and may be null.
                row.ConstantItem(220).Column(left =>
                {
                    left.Spacing(8);
                    // Diagramme de la position avant le coup, suivi de sa
                    // légende : case du coup joué et coup conseillé.
                    left.Item().Element(c => BoardDiagram.Compose(
                        c, block.PositionBefore, BoardDiagramSvg.CriticalSize,
                        game.UserIsBlack,
                        block.PlayedFrom is not null && block.PlayedTo is not null
                            ? (block.PlayedFrom, block.PlayedTo) : null,
                        block.BestMoveSquares,
                        game.PieceStyleId));
                    left.Item().Row(legend =>
                    {
                        legend.Spacing(14);
                        legend.AutoItem().Element(c => ReportComponents.LegendEntry(
                            c, ReportStrings.PlayedMove, 10,
                            // Le carré du coup joué reprend le surlignage de la
                            // case : même couleur, même opacité (0,55).
                            "8CF5A623", round: false));
                        // The best-move key entry appears only when the diagram has a best-move
                        // arrow to explain.
                        if (block.BestMoveSquares is not null)
                            legend.AutoItem().Element(c => ReportComponents.LegendEntry(
                                c, ReportStrings.BestMove, 8,
                                ReportPalette.BestMove, round: true));
                        legend.RelativeItem();
                    });
                });
                row.RelativeItem().Column(right =>
                {
                    right.Spacing(10);
                    right.Item().Row(measures =>
                    {
                        measures.Spacing(16);
                        measures.AutoItem().Element(c => ReportComponents.Measure(
                            c, ReportStrings.EvalBefore, Percent(block.WinPercentBefore)));
                        measures.AutoItem().Element(c => ReportComponents.Measure(
                            c, ReportStrings.EvalAfter, Percent(block.WinPercentAfter)));
                        measures.AutoItem().Element(c => ReportComponents.Measure(
                            c, ReportStrings.Delta,
                            // Le signe est TOUJOURS présent : un delta sans
                            // signe ne dit pas dans quel sens on a glissé.
                            SignedPercent(block.WinPercentAfter - block.WinPercentBefore)));
                        measures.RelativeItem();
                    });
                    // The best-move, engine-line and notes parts are each optional except the
                    // notes, which always show their caption.
                    if (block.BestMoveDisplay.Length > 0)
                        right.Item().Column(best =>
                        {
                            best.Spacing(2);
                            best.Item().Row(head =>
                            {
                                head.Spacing(5);
                                head.AutoItem().AlignMiddle().Element(c =>
                                    ReportComponents.Dot(c, 7, ReportPalette.BestMove));
                                head.AutoItem().AlignMiddle().Text(ReportStrings.BestMove)
                                    .FontSize(10).SemiBold()
                                    .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                            });
                            best.Item().Text(block.BestMoveDisplay).FontSize(12)
                                .SemiBold().EnableFontFeature("tnum");
                        });
                    if (block.EngineLine.Count > 0)
                        right.Item().Column(line =>
                        {
                            line.Spacing(2);
                            line.Item().Text(ReportStrings.RecommendedLine)
                                .FontSize(10).SemiBold()
                                .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                            line.Item().Text(string.Join(" ", block.EngineLine))
                                .FontSize(12).EnableFontFeature("tnum");
                        });
                    right.Item().Column(notes =>
                    {
                        notes.Spacing(2);
                        notes.Item().Text(ReportStrings.Notes)
                             .FontSize(10).SemiBold()
                             .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                        // When there is no coach note, a blank handwriting rule is drawn so the
                        // reader can annotate the printed page.
                        if (!string.IsNullOrWhiteSpace(block.CoachNote))
                            notes.Item().Text(block.CoachNote).FontSize(12);
                        else
                            notes.Item().Element(ReportComponents.HandwritingRule);
                    });
                });
            });
        });
    }

    /// <summary>
    /// Rounds to a whole percent with Math.Round's default midpoint-to-even rule before formatting;
    /// for example 62.5 gives "62 %" and 63.5 gives "64 %".
    /// </summary>
    private static string Percent(double v) =>
        Math.Round(v).ToString("0", CultureInfo.CurrentCulture) + " %";

    /// <summary>Avec signe explicite (+7 % ou −7 %, U+2212) : un delta d'un
    /// bilan ne vaut quelque chose que dans un sens donné.</summary>
    private static string SignedPercent(double v) =>
        (v >= 0 ? "+" : "−") + Math.Abs(Math.Round(v)).ToString("0", CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// Used only when a game has no critical blocks, this fills the page with a centred seal, a
    /// headline and a detail line.
    /// </summary>
    private static void EmptyCriticals(IContainer container)
    {
        container.AlignCenter().AlignMiddle().Column(col =>
        {
            col.Spacing(16);
            // The seal's SVG is fixed, so the size QuestPDF passes to the callback is ignored and
            // the image is placed in a 48 by 48 box.
            col.Item().AlignCenter().Width(48).Height(48).Svg(_ => Seal());
            col.Item().AlignCenter().Text(ReportStrings.NoMistakes).FontSize(18).SemiBold();
            col.Item().AlignCenter().Text(ReportStrings.NoMistakesDetail).FontSize(13)
                .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
        });
    }

    // Sceau : rosace festonnée et coche blanche, en aplats.
    private static string Seal()
    {
        // Builds a 48 by 48 SVG: a 24-point star polygon and a filled circle in the same colour,
        // with a white check stroke drawn on top.
        var sb = new StringBuilder();
        sb.Append("<svg xmlns='http://www.w3.org/2000/svg' width='48' height='48' ")
          .Append("viewBox='0 0 48 48'>");
        var fill = BoardDiagramSvg.Hex("#FF4E9A3A");
        var points = new StringBuilder();
        // Each step adds 15 degrees (Tau / 24). Points are centred at (24, 24) with radii
        // alternating 23 and 19.5, which produces twelve outer tips; the first point is at (47,
        // 24).
        for (var i = 0; i < 24; i++)
        {
            var angle = Math.Tau * i / 24;
            var radius = i % 2 == 0 ? 23.0 : 19.5;
            points.Append(BoardDiagramSvg.N(24 + radius * Math.Cos(angle)))
                  .Append(',').Append(BoardDiagramSvg.N(24 + radius * Math.Sin(angle))).Append(' ');
        }
        // The trimmed point list fills the polygon; BoardDiagramSvg.N formats each coordinate
        // before it is appended.
        sb.Append($"<polygon points='{points.ToString().Trim()}' fill='{fill}'/>");
        // The circle of radius 19 sits just inside the inner radius of 19.5, so it fills the
        // centre and closes any gap between the star's inner points.
        sb.Append($"<circle cx='24' cy='24' r='19' fill='{fill}'/>");
        // The white check is drawn last so it paints over both filled shapes.
        sb.Append("<path d='M15 24.5 L21.5 31 L33 19' fill='none' stroke='#FFFFFF' ")
          .Append("stroke-width='4' stroke-linecap='round' stroke-linejoin='round'/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    #endregion

    #region Lot — page de garde

    /// <summary>
    /// Première page d'un lot : sommaire des parties, liées à leur fiche.
    /// La date d'export répond à une question que le sommaire, seul, ne
    /// pose pas : de quand date ce relevé ?
    /// </summary>
    private void BatchCover(ColumnDescriptor container)
    {
        // The cover shows a large title with the game count and the export date, then a rule and
        // one linked summary row per game.
        container.Item().Column(col =>
        {
            col.Spacing(24);
            col.Item().Text(string.Format(CultureInfo.CurrentCulture,
                    ReportStrings.BatchTitle, _games.Count))
                .FontSize(28).Bold();
            // The date is formatted with the current culture's month names; the literal 'à' is
            // quoted so that it is not read as a format specifier.
            col.Item().Text(string.Format(CultureInfo.CurrentCulture,
                    ReportStrings.BatchExportedOn,
                    _exportedAt.ToString("d MMMM yyyy 'à' HH:mm", CultureInfo.CurrentCulture)))
                .FontSize(13).FontColor(ReportPalette.Of(ReportPalette.TextMuted));
            col.Item().LineHorizontal(1).LineColor(ReportPalette.Of(ReportPalette.Divider));
            col.Item().Column(summary =>
            {
                summary.Spacing(8);
                summary.Item().Text(ReportStrings.BatchSummary).FontSize(16).SemiBold()
                    .FontColor(ReportPalette.Of(ReportPalette.TextMuted));
                // Rows follow the game list order, so row i links to the section that ComposeGame
                // created for index i.
                for (var i = 0; i < _games.Count; i++)
                {
                    var game = _games[i];
                    // This must be built the same way as in ComposeGame; the rows display i + 1,
                    // so the game shown as "1." links to "partie-0".
                    var section = "partie-" + i;
                    summary.Item().SectionLink(section).Row(row =>
                    {
                        row.Spacing(8);
                        row.ConstantItem(24).AlignRight().Text((i + 1) + ".")
                            .FontSize(12).Medium().EnableFontFeature("tnum")
                            .FontColor(ReportPalette.Of(ReportPalette.TextFaint));
                        row.AutoItem().Text(game.SummaryLabel).FontSize(13);
                        row.RelativeItem();
                        // The date column is skipped for sentinel dates, while the result and
                        // page-reference columns keep fixed widths so they stay aligned across
                        // rows.
                        if (!ReportStrings.IsSentinel(game.Date))
                            row.AutoItem().Text(game.Date!).FontSize(11)
                                .FontColor(ReportPalette.Of(ReportPalette.TextMuted)).EnableFontFeature("tnum");
                        row.ConstantItem(40).AlignRight().Text(game.Result).FontSize(12).Medium();
                        // The page number is resolved from the game's section when the PDF is
                        // generated, so the cover stays correct however many pages each game
                        // before it takes.
                        row.ConstantItem(34).AlignRight().Text(text =>
                        {
                            text.DefaultTextStyle(s => s.FontSize(11)
                                .FontColor(ReportPalette.Of(ReportPalette.Accent)));
                            text.Span(ReportStrings.PageRef);
                            text.BeginPageNumberOfSection(section);
                        });
                    });
                }
            });
        });
    }

    #endregion
}
