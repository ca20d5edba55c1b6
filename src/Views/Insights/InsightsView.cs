/*
 * Turns an InsightsReport into the controls of the statistics section. Each Build method reads one
 * part of the report, shows or hides its card or empty-state text, and fills item sources with
 * row, card or legend view models. Opening rows carry a prebuilt OpenGamesRequest, which the
 * open-games click raises through OpenGamesRequested. The fields _scope, _accountFilter and
 * _usernames decide that request's player filter, and _ratingClass keeps the chosen rating cadence
 * across rebuilds and menu picks. The live Elo pane listens to EloRecap.Changed and redraws on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Section "Statistiques" de la home : recap, bilan deux camps, ouvertures (repliable),
/// par cadence, courbe, carte d’activité, classification et repères de classement.
/// </summary>
public partial class InsightsView : UserControl
{
    /// <summary>
    /// Fills one opening highlight card. With 8 games or more the card is "solid": it is tinted
    /// with the success or error tone and gets metrics and a footer. Below 8 games it is tinted
    /// muted, shows only the unreliable message and returns before any metric is added. For
    /// example, h.Games = 5 shows the message built from 5 and 8, and the metrics and footer stay
    /// empty.
    /// </summary>
    private void FillHighlight(OpeningHighlight? h, bool positive,
        Border card, TextBlock kicker, Avalonia.Controls.Shapes.Ellipse dot,
        TextBlock title, TextBlock subtitle, StackPanel metrics,
        StackPanel footer, TextBlock unreliable)
    {
        // Clearing comes before the null check, so a card hidden for a null highlight keeps no
        // stale metrics or footer items from a previous report.
        metrics.Children.Clear();
        footer.Children.Clear();
        if (h == null)
        {
            card.IsVisible = false;
            return;
        }
        card.IsVisible = true;
        var solid = h.Games >= 8;
        IBrush tone = positive ? InsightsPalette.Success(this) : InsightsPalette.Error(this);
        // The tone chosen from `positive` is kept separately because the delta metric always uses
        // it, while the card, kicker and title colours fall back to muted when the sample is
        // small.
        IBrush color = solid ? tone : ResolveBrush("TextMuted", InsightsPalette.TextMutedDark);
        Tint(card, color, 0.28);

        // Intra-family highlights use the family kicker whatever `positive` is; only other
        // highlights get the strong-point or weak-point label.
        kicker.Text = (h.IntraFamily
            ? InsightsRules.InFamilyKicker(h.FamilyName, h.Owner, h.UserColor)
            : positive ? Loc.T("Statistiques.TonPointFort") : Loc.T("Statistiques.TonPointFaible")
            ).ToUpper(CultureInfo.CurrentCulture);
        kicker.Foreground = color;

        dot.Fill = h.UserColor == PieceColor.White
            ? InsightsPalette.WhiteSide : InsightsPalette.BlackSide;
        // The conditional binds looser than ??, so intra-family titles read VariantName and fall
        // back to FamilyName when it is null.
        title.Text = h.IntraFamily ? h.VariantName ?? h.FamilyName
            : InsightsRules.RoleLabel(h.FamilyName, h.Owner, h.UserColor);
        title.Foreground = solid
            ? ResolveBrush("TextPrimary", Colors.White)
            : ResolveBrush("TextSecondary", Color.Parse("#cccccc"));

        // The low-sample path leaves the subtitle hidden even for intra-family highlights and
        // exits before the metrics and footer are filled.
        if (!solid)
        {
            subtitle.IsVisible = false;
            unreliable.IsVisible = true;
            unreliable.Text = Loc.T("Statistiques.PasAssezParties", h.Games, 8);
            return;
        }

        unreliable.IsVisible = false;
        subtitle.IsVisible = h.IntraFamily;
        if (h.IntraFamily)
            subtitle.Text = positive
                ? Loc.T("Statistiques.TaMeilleureVarianteFamille")
                : Loc.T("Statistiques.TaVarianteCouteuseFamille");

        metrics.Children.Add(Metric(InsightsFormat.Pct1(h.AvgAccuracy), Loc.T("Statistiques.Precision"),
            InsightsPalette.Accuracy(this, h.AvgAccuracy)));
        metrics.Children.Add(Metric(InsightsFormat.Signed1(h.ShrunkDeltaAccuracy), "VS VOTRE MOY.", tone));
        // The second argument sits where the rows pass an opening-data game count. Here it is 0
        // exactly when the average loss is 0, so a zero loss is handed over as if no game had
        // opening data.
        string? losses = InsightsRules.EpLossText(h.AvgOpeningEPLoss,
            h.AvgOpeningEPLoss == 0 ? 0 : 1);
        // The opening-loss metric is added only when EpLossText returns text, so the metrics panel
        // may hold two or three items.
        if (losses != null)
        {
            var lost = Metric(losses, "EN OUVERTURE",
                ResolveBrush("TextTertiary", Color.Parse("#aaaacc")));
            ToolTip.SetTip(lost, Loc.T("Statistiques.EquitePerdueMoyenne12"));
            metrics.Children.Add(lost);
        }

        // A Neutral verdict gets no pill. A pill that is added is always marked reliable, because
        // this point is reached only with 8 or more games.
        if (h.Verdict != Verdict.Neutral) footer.Children.Add(VerdictPill(h.Verdict, true));
        footer.Children.Add(new TextBlock
        {
            Text = $"{h.Games} parties", FontSize = EchelleDeTexte.Taille("FontSizeCaption", 11),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ResolveBrush("TextMuted", InsightsPalette.TextMutedDark),
        });
    }

    private Control Metric(string value, string label, IBrush color) =>
        new MetricView { Valeur = value, Libelle = label, Teinte = color };

    /// <summary>
    /// The pill's text colour comes from the verdict's tone, and its background is that same colour
    /// tinted at 0.12. Family and variant rows use the same pairing.
    /// </summary>
    private Control VerdictPill(Verdict v, bool reliable)
    {
        IBrush color = InsightsPalette.VerdictBrush(this, InsightsRules.ToneOf(v, reliable));
        return new VerdictPillView
        {
            Libelle = InsightsRules.VerdictLabel(v, reliable),
            Teinte = color,
            Fond = InsightsPalette.Tinted(color, 0.12),
        };
    }

    // --- 3. Ouvertures ---

    private void BuildOpeningColumns(InsightsReport r)
    {
        // Families are sorted separately per colour, so each column is ordered on its own.
        var whiteFamilies = InsightsRules.FamiliesSorted(r.FamilyStats, PieceColor.White);
        var blackFamilies = InsightsRules.FamiliesSorted(r.FamilyStats, PieceColor.Black);
        // When neither colour has a family, the method returns before filling the columns; the old
        // column contents stay in place but are hidden with the row.
        OpeningsRow.IsVisible = whiteFamilies.Count > 0 || blackFamilies.Count > 0;
        if (!OpeningsRow.IsVisible) return;
        FillColumn(whiteFamilies, WhiteFamilies, WhiteColumnEmpty, WhiteColumnHint);
        FillColumn(blackFamilies, BlackFamilies, BlackColumnEmpty, BlackColumnHint);
    }

    /// <summary>
    /// Shows either the empty text or the hint and list. ItemsSource is still replaced when the
    /// list is empty, so no earlier rows remain bound.
    /// </summary>
    private void FillColumn(List<FamilyStat> families, ItemsControl list, TextBlock empty, TextBlock hint)
    {
        empty.IsVisible = families.Count == 0;
        hint.IsVisible = families.Count > 0;
        list.IsVisible = families.Count > 0;
        // Only the first ten families of the sorted list become rows; the rest are dropped from
        // the view.
        list.ItemsSource = families.Take(10).Select(FamilyRow).ToList();
    }

    /// <summary>
    /// A family gets an expandable chevron only with more than one variant; with one, the chevron
    /// is drawn at half strength of the subtle colour. The verdict is shown when it is not Neutral
    /// or when it is unreliable, so an unreliable Neutral still shows its label.
    /// </summary>
    private OpeningRowVm FamilyRow(FamilyStat f)
    {
        bool hasVariants = f.Variants.Count > 1;
        bool showVerdict = f.Verdict != Verdict.Neutral || !f.VerdictReliable;
        var tone = InsightsRules.ToneOf(f.Verdict, f.VerdictReliable);
        IBrush verdictColor = InsightsPalette.VerdictBrush(this, tone);
        // A null result drives both the "—" text and the subtle brush of the EP cell; only a real
        // text gets the delta-based colour.
        string? ep = InsightsRules.EpLossText(f.AvgOpeningEPLoss, f.OpeningDataGames);
        // The games request gathers the distinct, non-empty ECO codes of all variants, so a family
        // whose variants lack codes sends an empty list.
        return new OpeningRowVm
        {
            RowId = f.Id, IsFamily = true,
            Title = InsightsRules.RoleLabel(f.FamilyName, f.Owner, f.UserColor),
            HasVariants = hasVariants,
            VariantCountText = $"{f.Variants.Count} var.",
            ChevronBrush = hasVariants
                ? ResolveBrush("TextMuted", InsightsPalette.TextMutedDark)
                : InsightsPalette.Tinted(ResolveBrush("TextSubtle", InsightsPalette.TextSubtleDark), 0.5),
            GamesText = $"{f.Games} parties",
            WinsText = f.Wins.ToString(CultureInfo.InvariantCulture),
            DrawsText = f.Draws.ToString(CultureInfo.InvariantCulture),
            LossesText = f.Losses.ToString(CultureInfo.InvariantCulture),
            ShowVerdict = showVerdict,
            VerdictText = InsightsRules.VerdictLabel(f.Verdict, f.VerdictReliable),
            VerdictBrush = verdictColor,
            VerdictFill = InsightsPalette.Tinted(verdictColor, 0.12),
            // As the EP cell: no analysed game, no accuracy.
            AccuracyText = f.AccuracyGames > 0 ? InsightsFormat.Pct1(f.AvgAccuracy) : "—",
            AccuracyBrush = f.AccuracyGames > 0 ? InsightsPalette.Accuracy(this, f.AvgAccuracy) : ResolveBrush("TextSubtle", InsightsPalette.TextSubtleDark),
            AccuracyFontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
            AccuracyFontWeight = FontWeight.SemiBold,
            EpText = ep ?? "—",
            EpBrush = ep == null
                ? ResolveBrush("TextSubtle", InsightsPalette.TextSubtleDark)
                : InsightsPalette.EpDeltaBrush(this, f.ShrunkDeltaEPLoss),
            MetricsWidth = 118,
            Variants = f.Variants.Select(VariantRow).ToList(),
            Request = new OpenGamesRequest
            {
                EcoCodes = f.Variants
                    .Select(v => v.Eco).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList(),
                PlayerName = PlayerNameForFilter(),
                PlayerColor = PlayerColorForFilter(f.UserColor),
            },
        };
    }

    /// <summary>
    /// Builds a child row under a family. The "v-" prefix keeps its RowId apart from family ids.
    /// The accuracy font is smaller and the metrics width narrower than on family rows, and the
    /// request holds this variant's single ECO code, or none when it is empty.
    /// </summary>
    private OpeningRowVm VariantRow(OpeningStat v)
    {
        bool showVerdict = v.Verdict != Verdict.Neutral || !v.VerdictReliable;
        var tone = InsightsRules.ToneOf(v.Verdict, v.VerdictReliable);
        IBrush verdictColor = InsightsPalette.VerdictBrush(this, tone);
        string? ep = InsightsRules.EpLossText(v.AvgOpeningEPLoss, v.OpeningDataGames);
        return new OpeningRowVm
        {
            RowId = "v-" + v.Id, IsFamily = false,
            Eco = v.Eco,
            Title = InsightsRules.OpeningTitle(v.Eco, v.Name),
            GamesText = $"{v.Games} parties",
            WinsText = v.Wins.ToString(CultureInfo.InvariantCulture),
            DrawsText = v.Draws.ToString(CultureInfo.InvariantCulture),
            LossesText = v.Losses.ToString(CultureInfo.InvariantCulture),
            ShowVerdict = showVerdict,
            VerdictText = InsightsRules.VerdictLabel(v.Verdict, v.VerdictReliable),
            VerdictBrush = verdictColor,
            VerdictFill = InsightsPalette.Tinted(verdictColor, 0.12),
            // As the EP cell: no analysed game, no accuracy.
            AccuracyText = v.AccuracyGames > 0 ? InsightsFormat.Pct1(v.AvgAccuracy) : "—",
            AccuracyBrush = v.AccuracyGames > 0 ? InsightsPalette.Accuracy(this, v.AvgAccuracy) : ResolveBrush("TextSubtle", InsightsPalette.TextSubtleDark),
            AccuracyFontSize = EchelleDeTexte.Taille("FontSizeCaption", 11),
            AccuracyFontWeight = FontWeight.Normal,
            EpText = ep ?? "—",
            EpBrush = ep == null
                ? ResolveBrush("TextSubtle", InsightsPalette.TextSubtleDark)
                : InsightsPalette.EpDeltaBrush(this, v.ShrunkDeltaEPLoss),
            MetricsWidth = 108,
            Request = new OpenGamesRequest
            {
                EcoCodes = string.IsNullOrEmpty(v.Eco) ? Array.Empty<string>() : new[] { v.Eco },
                PlayerName = PlayerNameForFilter(),
                PlayerColor = PlayerColorForFilter(v.UserColor),
            },
        };
    }

    /// <summary>Joueur pour filtrer la liste : en mode Me, le compte filtré,
    /// sinon le premier compte renseigné.</summary>
    private string? PlayerNameForFilter() =>
        _scope == DashboardScope.Me
            ? (!string.IsNullOrEmpty(_accountFilter)
                ? _accountFilter
                : _usernames.FirstOrDefault(n => !string.IsNullOrEmpty(n)))
            : null;

    /// <summary>
    /// The colour filter exists only alongside a player name. Outside the Me scope both are null,
    /// so the request filters on ECO codes alone.
    /// </summary>
    private string? PlayerColorForFilter(PieceColor color) =>
        PlayerNameForFilter() != null
            ? (color == PieceColor.White ? "white" : "black")
            : null;

    /// <summary>
    /// Expansion toggles only for rows with variants. A sender whose DataContext is not an
    /// OpeningRowVm is ignored.
    /// </summary>
    private void OnChevronClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { DataContext: OpeningRowVm row } && row.HasVariants)
            row.IsExpanded = !row.IsExpanded;
    }

    /// <summary>
    /// Forwards the request built with the row; nothing happens when no handler is attached.
    /// </summary>
    private void OnOpenGamesClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Control { DataContext: OpeningRowVm row })
            OpenGamesRequested?.Invoke(this, row.Request);
    }

    // --- 4. Par cadence ---

    private void BuildTimeClasses(InsightsReport r)
    {
        // The all-cadence accuracy is the baseline for each card's delta. Cards follow the order
        // of TimeClassOrder, and a cadence that is missing or has zero games is skipped.
        double overall = r.UserColorStats.GlobalAccuracy;
        var cards = new List<TimeClassCardVm>();
        foreach (var (key, label) in InsightsRules.TimeClassOrder)
        {
            if (!r.AccuracyByTimeClass.TryGetValue(key, out var st) || st.TotalGames == 0) continue;
            // Wins, draws and losses are summed over both colours.
            int wins = st.WhiteWins + st.BlackWins;
            int draws = st.WhiteDraws + st.BlackDraws;
            int losses = st.WhiteLosses + st.BlackLosses;
            double delta = st.GlobalAccuracy - overall;
            // The delta shows only when both accuracies are positive and differ by at least 0.1.
            // For example, 82.3 against 80.0 gives 2.3 with the success brush, while a zero
            // accuracy on either side hides it.
            bool showDelta = st.GlobalAccuracy > 0 && overall > 0 && Math.Abs(delta) >= 0.1;
            // Cards with fewer than 3 games are drawn at half opacity.
            cards.Add(new TimeClassCardVm
            {
                Label = label.ToUpper(CultureInfo.CurrentCulture),
                TotalGamesText = st.TotalGames.ToString(CultureInfo.InvariantCulture),
                ShowDelta = showDelta, DeltaText = InsightsFormat.Signed1(delta),
                DeltaBrush = delta >= 0 ? InsightsPalette.Success(this) : InsightsPalette.Error(this),
                ShowWhite = st.WhiteGames > 0, WhiteAccuracy = st.WhiteAccuracy,
                WhiteAccuracyText = InsightsFormat.Pct0(st.WhiteAccuracy),
                ShowBlack = st.BlackGames > 0, BlackAccuracy = st.BlackAccuracy,
                BlackAccuracyText = InsightsFormat.Pct0(st.BlackAccuracy),
                WinsText = wins.ToString(CultureInfo.InvariantCulture),
                DrawsText = draws.ToString(CultureInfo.InvariantCulture),
                LossesText = losses.ToString(CultureInfo.InvariantCulture),
                WinRateText = InsightsFormat.Pct0(st.GlobalWinRate),
                WinRateBrush = InsightsPalette.WinRateBrush(this, st.GlobalWinRate),
                CardOpacity = st.TotalGames < 3 ? 0.5 : 1,
            });
        }
        TimeClassEmpty.IsVisible = cards.Count == 0;
        TimeClassItems.IsVisible = cards.Count > 0;
        TimeClassItems.ItemsSource = cards;
    }

    // --- 5. Évolution ---

    private static string RatingClassLabelFor(string tc) => tc switch
    {
        "bullet" => "Bullet", "blitz" => "Blitz", "rapid" => "Rapide",
        "classical" => "Classique", _ => "Cadence",
    };

    /// <summary>
    /// Keeps _ratingClass while the report still lists it, otherwise takes the first class. With
    /// classes ["blitz", "rapid"] and a stored "bullet", the card switches to "blitz". The card
    /// shows only with at least two dated points, but the title and chart are updated even when it
    /// is hidden.
    /// </summary>
    private void BuildRating(InsightsReport r)
    {
        var classes = r.RatingTimeClasses;
        // With no classes, the method returns before the selection, so _ratingClass keeps its
        // previous value for a later report.
        if (classes.Count == 0)
        {
            RatingCard.IsVisible = false;
            return;
        }
        if (_ratingClass.Length == 0 || !classes.Contains(_ratingClass))
            _ratingClass = classes[0];
        var points = r.RatingTimeline
            .Where(p => p.TimeClass == _ratingClass)
            .OrderBy(p => p.Date)
            .ToList();
        RatingCard.IsVisible = points.Count >= 2;
        RatingTitle.Text = ("Classement — " + RatingClassLabelFor(_ratingClass)).ToUpperInvariant();
        RatingClassLabel.Text = RatingClassLabelFor(_ratingClass);
        RatingChart.SetPoints(points, r.TimelineGranularity);
    }

    /// <summary>Clic → menu des cadences.</summary>
    private void OnRatingClassMenuClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The menu needs a report and a Control to anchor to; without either it does not open.
        if (_report is not { } r || sender is not Control anchor) return;
        var menu = new ContextMenu();
        foreach (string tc in r.RatingTimeClasses)
        {
            var item = new MenuItem { Header = RatingClassLabelFor(tc) };
            string captured = tc;
            // Each item stores its own cadence and rebuilds only the rating card, from the report
            // captured when the menu opened.
            item.Click += (_, _) =>
            {
                _ratingClass = captured;
                BuildRating(r);
            };
            menu.Items.Add(item);
        }
        menu.Open(anchor);
    }

    /// <summary>
    /// The chart receives the timeline even when it is empty and hidden. The rating card is rebuilt
    /// here, so it refreshes together with the timeline.
    /// </summary>
    private void BuildTimeline(InsightsReport r)
    {
        TimelineTitle.Text = InsightsRules.TimelineTitle(r.TimelineGranularity);
        bool empty = r.Timeline.Count == 0;
        TimelineEmpty.IsVisible = empty;
        TimelineChart.IsVisible = !empty;
        TimelineChart.SetPoints(r.Timeline, r.TimelineGranularity);
        BuildRating(r);
    }

    // --- 6. Activité ---

    private void BuildActivity(InsightsReport r)
    {
        // Values are taken from the daily activity map. The peak is at least 1, so counts [0, 3,
        // 5] give total 8, 2 active days and peak 5, while an empty map gives 0, 0 and 1.
        var counts = r.DailyActivity.Values.ToList();
        int total = counts.Sum();
        int activeDays = counts.Count(v => v > 0);
        int peak = Math.Max(1, counts.Count == 0 ? 1 : counts.Max());
        ActivityGames.Text = total.ToString(CultureInfo.InvariantCulture);
        ActivityDays.Text = activeDays.ToString(CultureInfo.InvariantCulture);
        ActivityPeak.Text = peak.ToString(CultureInfo.InvariantCulture);
        Heatmap.SetActivity(r.DailyActivity, null);
        ApplyHeatmapLegend();
    }

    /// <summary>
    /// The five legend swatches take intensities 0, 0.25, 0.5, 0.75 and 1 from i / 4, coloured for
    /// the current dark or light theme.
    /// </summary>
    private void ApplyHeatmapLegend()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        Border[] swatches = { Legend0, Legend1, Legend2, Legend3, Legend4 };
        for (int i = 0; i < swatches.Length; i++)
            swatches[i].Background = ActivityHeatmapControl.LegendBrush(i / 4d, dark);
    }

    // --- 7. Classification ---

    private void BuildClassifications(InsightsReport r)
    {
        var dist = r.Classifications;
        // The card hides only when both colour totals are zero; one side with moves is enough to
        // draw both donuts.
        bool any = dist.WhiteTotal != 0 || dist.BlackTotal != 0;
        ClassificationsCard.IsVisible = any;
        if (!any) return;
        FillDonut(dist.White, dist.WhiteTotal, WhiteDonut, WhiteDonutTotal, WhiteDonutLegend);
        FillDonut(dist.Black, dist.BlackTotal, BlackDonut, BlackDonutTotal, BlackDonutLegend);
    }

    /// <summary>
    /// Segments follow DonutOrder; missing classes and zero counts are skipped. Each share is taken
    /// against the passed total, not the sum of the listed counts, and a zero total gives share 0.
    /// For example, counts 6 and 2 with total 10 give shares 0.6 and 0.2.
    /// </summary>
    private void FillDonut(IReadOnlyDictionary<MoveClass, int> counts, int total,
        DonutChartControl donut, TextBlock totalText, ItemsControl legend)
    {
        var entries = InsightsRules.DonutOrder
            .Where(c => counts.TryGetValue(c, out int n) && n > 0)
            .Select(c => (Class: c, Count: counts[c], Share: total > 0 ? (double)counts[c] / total : 0d))
            .ToList();
        donut.SetSegments(entries
            .Select(e => new DonutChartControl.Segment(InsightsPalette.ClassColor(this, e.Class), e.Share))
            .ToList());
        totalText.Text = total.ToString(CultureInfo.InvariantCulture);
        // Shares are fractions, while Pct0 receives percent-scale values elsewhere, hence the
        // multiplication by 100.
        legend.ItemsSource = entries.Select(e => new DonutLegendVm
        {
            Dot = InsightsPalette.ClassBrush(this, e.Class),
            Label = InsightsRules.ClassLabel(e.Class),
            CountText = e.Count.ToString(CultureInfo.InvariantCulture),
            ShareText = InsightsFormat.Pct0(e.Share * 100),
        }).ToList();
    }

    // --- 8. Repères de classement ---

    private void BuildEloRanges(InsightsReport r)
    {
        // The card is shown only with at least one range, and the method returns before binding
        // rows when there are none.
        EloCard.IsVisible = r.EloRanges.Count > 0;
        if (r.EloRanges.Count == 0) return;
        EloRows.ItemsSource = r.EloRanges.Select(range =>
        {
            var st = range.Stats;
            // Results are summed over both colours, and ranges with fewer than 3 games are drawn
            // at half opacity.
            return new EloRowVm
            {
                Label = range.Label,
                GamesText = st.TotalGames.ToString(CultureInfo.InvariantCulture),
                WinsText = (st.WhiteWins + st.BlackWins).ToString(CultureInfo.InvariantCulture),
                DrawsText = (st.WhiteDraws + st.BlackDraws).ToString(CultureInfo.InvariantCulture),
                LossesText = (st.WhiteLosses + st.BlackLosses).ToString(CultureInfo.InvariantCulture),
                WinRateText = InsightsFormat.Pct0(st.GlobalWinRate),
                WinRateBrush = InsightsPalette.WinRateBrush(this, st.GlobalWinRate),
                AccuracyText = InsightsFormat.Pct1(st.GlobalAccuracy),
                AccuracyBrush = InsightsPalette.Accuracy(this, st.GlobalAccuracy),
                RowOpacity = st.TotalGames < 3 ? 0.5 : 1,
            };
        }).ToList();
    }

    /// <summary>
    /// Looks the key up for the current theme variant. A missing key or a value that is not an
    /// IBrush yields a new solid brush of the fallback colour on every call.
    /// </summary>
    private IBrush ResolveBrush(string key, Color fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : new SolidColorBrush(fallback);

    /// <summary>
    /// Subscribes before starting the refresh, so a change raised by that refresh still reaches the
    /// pane. Detaching from the visual tree removes the handler. The pane draws the current state
    /// at once, and the refresh is started without waiting for it.
    /// </summary>
    private void WireElo()
    {
        EloRecap.Changed += SurReleve;
        DetachedFromVisualTree += (_, _) => EloRecap.Changed -= SurReleve;
        AfficherElo();
        EloRecap.RefreshAsync();
    }

    /// <summary>
    /// Post queues the redraw on the UI thread, so the Changed handler never touches controls
    /// directly from the thread that raised it.
    /// </summary>
    private void SurReleve() => Dispatcher.UIThread.Post(AfficherElo);

    /// <summary>
    /// The button asks for a forced refresh, unlike the refresh started when the pane is wired.
    /// </summary>
    private void OnEloNowRefresh(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => EloRecap.RefreshAsync(force: true);

    /// <summary>Cartes des comptes dans le volet, spinner pendant le relevé.</summary>
    private void AfficherElo()
    {
        // The card is shown when there are ratings or a fetch is running. The pending text shows
        // whenever there are no ratings, including beside the spinner during a first fetch.
        var ratings = EloRecap.Ratings;
        EloNowCard.IsVisible = ratings.Count > 0 || EloRecap.IsFetching;
        EloNowSpinner.IsVisible = EloRecap.IsFetching;
        EloNowPending.IsVisible = ratings.Count == 0;
        EloNowAccounts.IsVisible = ratings.Count > 0;
        EloNowAccounts.ItemsSource = ratings
            .Select(c => new LigneCompteElo(c))
            .ToList();
    }
}
