/*
 * Builds a fixed, fictional insights report so the visual layers can be opened without a saved
 * game. DemoReport assembles an eight-month timeline, ninety days of pseudo-random daily activity,
 * two opening lines and their matching family and highlight entries, Elo brackets and move-class
 * counts. The two internal helpers turn compact per-colour totals or opening figures into full
 * ColorStats and OpeningStat records, deriving the sums and rates that the report otherwise
 * stores. Apart from the dates, which follow the given day, the output is identical on every call.
 */
using System;
using System.Collections.Generic;
using Dallenex.Windows.Views.Insights;

namespace Dallenex.Windows.Services;

/// <summary>
/// Jeu de données fictif pour ouvrir les couches visuelles sans partie enregistrée.
/// </summary>
/// <remarks>
/// <para>
/// Des valeurs plausibles suffisent — il s'agit de voir une couche occupée, pas de juger Dallenex.
/// </para>
/// </remarks>
public static class DemoData
{
    /// <summary>Rapport fictif couvrant assez de domaines pour distinguer les couches vides des couches occupées.</summary>
    public static InsightsReport DemoReport(DateTime today)
    {
        // Index i pairs each month with the same slot in the accuracy and game-count arrays, so
        // both arrays need exactly eight entries to match the loop.
        var timeline = new List<TimelinePoint>();
        var accuracies = new double[] { 71.2, 72.8, 70.9, 74.1, 75.6, 74.9, 76.3, 77.1 };
        var games = new[] { 14, 19, 11, 22, 17, 25, 20, 16 };
        for (var i = 0; i < 8; i++)
        {
            // AddMonths(i - 7) runs from seven months back (i = 0) to the current month (i = 7),
            // so points come out oldest first; Date then pins each to the first of its month.
            var d = today.AddMonths(i - 7);
            timeline.Add(new TimelinePoint
            {
                Date = new DateTime(d.Year, d.Month, 1),
                Label = d.ToString("MMM", new System.Globalization.CultureInfo("fr-FR")),
                Games = games[i],
                AvgAccuracy = accuracies[i],
            });
        }

        // Keys are date-only values, so one entry exists per day at most; days never assigned are
        // simply absent rather than zero.
        var daily = new Dictionary<DateTime, int>();
        // A fixed seed and the recurrence below make the activity pattern the same on every run.
        // Traced: i = 0 gives seed (7 × 31 + 17) % 97 = 40, not divisible by 3, so today gets no
        // entry; i = 1 gives (40 × 31 + 17) % 97 = 93, so yesterday gets 1 + 93 % 4 = 2.
        var seed = 7;
        for (var i = 0; i < 90; i++)
        {
            seed = (seed * 31 + 17) % 97;
            // A seed divisible by 3 marks an active day, and seed % 4 keeps the count between 1
            // and 4.
            if (seed % 3 == 0) daily[today.AddDays(-i).Date] = 1 + (seed % 4);
        }

        // The helper derives the score rate and shrunk delta from these figures: for the Italian
        // line, (13 + 6 × 0.5) / 24 ≈ 0.67 and 3.1 × 0.8 = 2.48, matching the 0.67 and 2.5 written
        // by hand in the family and highlight entries below.
        var italienne = LigneDOuverture("C50", "Partie italienne", PieceColor.White, 24, 78.2, 13, 6, 5, 3.1, Verdict.Strong);
        var sicilienne = LigneDOuverture("B20", "Défense sicilienne", PieceColor.Black, 31, 69.4, 9, 8, 14, -4.2, Verdict.Weak);

        // Besides the derived opening values, every figure in the report is written by hand here.
        return new InsightsReport
        {
            TotalGames = 144,
            AnalyzedGames = 128,
            DetectedUsernames = new List<string> { "Démonstration" },
            UserColorStats = StatsParCouleur(66, 62, 31, 15, 20, 24, 14, 24, 75.1, 72.3),
            GlobalScoreRate = 0.52,
            GlobalOpeningEPLoss = 4.6,
            AccuracyByTimeClass = new Dictionary<string, ColorStats>
            {
                ["blitz"] = StatsParCouleur(38, 35, 17, 8, 13, 13, 8, 14, 72.4, 70.1),
                ["rapid"] = StatsParCouleur(28, 27, 14, 7, 7, 11, 6, 10, 78.9, 75.6),
            },
            Timeline = timeline,
            TimelineGranularity = TimeGranularity.Month,
            OpeningStats = new List<OpeningStat> { italienne, sicilienne },
            FamilyStats = new List<FamilyStat>
            {
                new()
                {
                    // The variant list reuses the same OpeningStat instance built above, so the
                    // family and its single variant share one object.
                    FamilyKey = "italienne", FamilyName = "Partie italienne", UserColor = PieceColor.White,
                    Owner = PieceColor.White, Games = 24, AccuracyGames = 24, AvgAccuracy = 78.2,
                    Wins = 13, Draws = 6, Losses = 5, ScoreRate = 0.67, DeltaVsGlobalAccuracy = 3.1,
                    ShrunkDeltaAccuracy = 2.5, AvgOpeningEPLoss = 3.4, OpeningDataGames = 24,
                    Verdict = Verdict.Strong, VerdictReliable = true, Variants = new List<OpeningStat> { italienne },
                },
                new()
                {
                    FamilyKey = "sicilienne", FamilyName = "Défense sicilienne", UserColor = PieceColor.Black,
                    Owner = PieceColor.Black, Games = 31, AccuracyGames = 31, AvgAccuracy = 69.4,
                    Wins = 9, Draws = 8, Losses = 14, ScoreRate = 0.42, DeltaVsGlobalAccuracy = -4.2,
                    ShrunkDeltaAccuracy = -3.4, AvgOpeningEPLoss = 6.3, OpeningDataGames = 31,
                    Verdict = Verdict.Weak, VerdictReliable = true, Variants = new List<OpeningStat> { sicilienne },
                },
            },
            StrongestOpening = new OpeningHighlight
            {
                FamilyKey = "italienne", FamilyName = "Partie italienne", Eco = "C50", UserColor = PieceColor.White,
                Owner = PieceColor.White, Games = 24, AvgAccuracy = 78.2, DeltaVsGlobalAccuracy = 3.1,
                ShrunkDeltaAccuracy = 2.5, AvgOpeningEPLoss = 3.4, ScoreRate = 0.67,
            },
            WeakestOpening = new OpeningHighlight
            {
                FamilyKey = "sicilienne", FamilyName = "Défense sicilienne", Eco = "B20", UserColor = PieceColor.Black,
                Owner = PieceColor.Black, Games = 31, AvgAccuracy = 69.4, DeltaVsGlobalAccuracy = -4.2,
                ShrunkDeltaAccuracy = -3.4, AvgOpeningEPLoss = 6.3, ScoreRate = 0.42,
            },
            DailyActivity = daily,
            EloRanges = new List<EloRangeStat>
            {
                new() { Id = 0, Upper = 1400, Label = "< 1400", Stats = StatsParCouleur(11, 9, 8, 2, 1, 6, 2, 1, 79.4, 77.0) },
                new() { Id = 1, Lower = 1400, Upper = 1600, Label = "1400-1600", Stats = StatsParCouleur(30, 28, 15, 7, 8, 11, 7, 10, 74.8, 72.5) },
                new() { Id = 2, Lower = 1600, Label = "> 1600", Stats = StatsParCouleur(25, 25, 8, 6, 11, 7, 5, 13, 71.2, 69.3) },
            },
            Classifications = new ClassificationDistribution
            {
                White = new Dictionary<MoveClass, int>
                {
                    [MoveClass.Brilliant] = 4, [MoveClass.Great] = 23, [MoveClass.Best] = 428,
                    [MoveClass.Excellent] = 251, [MoveClass.Good] = 204, [MoveClass.Book] = 151,
                    [MoveClass.Inaccuracy] = 84, [MoveClass.Mistake] = 41, [MoveClass.Missed] = 11, [MoveClass.Blunder] = 20,
                },
                Black = new Dictionary<MoveClass, int>
                {
                    [MoveClass.Brilliant] = 2, [MoveClass.Great] = 18, [MoveClass.Best] = 384,
                    [MoveClass.Excellent] = 235, [MoveClass.Good] = 203, [MoveClass.Book] = 138,
                    [MoveClass.Inaccuracy] = 89, [MoveClass.Mistake] = 48, [MoveClass.Missed] = 13, [MoveClass.Blunder] = 27,
                },
            },
            CountsBothColors = true,
        };
    }

    /// <summary>
    /// Construit un <see cref="ColorStats"/> à partir des totaux par couleur ; la somme des précisions
    /// est déduite de la précision moyenne et du nombre de parties.
    /// </summary>
    internal static ColorStats StatsParCouleur(int wg, int bg, int ww, int wd, int wl, int bw, int bd, int bl, double wAcc, double bAcc) => new()
    {
        WhiteGames = wg, BlackGames = bg,
        WhiteWins = ww, WhiteDraws = wd, WhiteLosses = wl,
        BlackWins = bw, BlackDraws = bd, BlackLosses = bl,
        WhiteAccuracySum = wAcc * wg, WhiteAccuracyGames = wg,
        BlackAccuracySum = bAcc * bg, BlackAccuracyGames = bg,
    };

    /// <summary>Construit une ligne d'ouverture fictive ; le score, l'écart réduit et la perte sont déduits des valeurs données.</summary>
    internal static OpeningStat LigneDOuverture(string eco, string name, PieceColor color, int games, double acc,
        int w, int d, int l, double delta, Verdict verdict) => new()
    {
        Eco = eco, Name = name, UserColor = color, Owner = color, Games = games, AccuracyGames = games,
        AvgAccuracy = acc, Wins = w, Draws = d, Losses = l, ScoreRate = games == 0 ? 0 : (w + d * 0.5) / games,
        DeltaVsGlobalAccuracy = delta, ShrunkDeltaAccuracy = delta * 0.8, AvgOpeningEPLoss = 4.2 - delta / 2,
        OpeningDataGames = games, Verdict = verdict, VerdictReliable = games >= 8,
    };
}
