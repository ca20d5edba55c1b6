/*
 * Gathers the report's text: fixed marks and separators as constants, and every translatable label
 * as a property that looks up its key through Loc.T on each read. Because of that lookup, the text
 * follows whatever language is set when the PDF is drawn.
 */
namespace Dallenex.Windows.Services.PdfReport;
using Dallenex.Windows.Localization;

// Every string the PDF shows is in ReportStrings.
internal static class ReportStrings
{
    public const string Wordmark = "RÉGENCE";
    public const string Site = "chess-report.example";

    public const string MetaSeparator = " · ";

    public const string PlayersSeparator = " – ";

    public const string MissingHalfMove = "—";
    public const string Delta = "Δ";

    public static string Kicker => Loc.T("Rapport.Kicker");

    public static string White => Loc.T("Rapport.Blancs");
    public static string Black => Loc.T("Rapport.Noirs");
    public static string Result => Loc.T("Rapport.Resultat");

    public static string Event => Loc.T("Rapport.Evenement");
    public static string Date => Loc.T("Rapport.Date");
    public static string Opening => Loc.T("Rapport.Ouverture");

    public static string WhiteAccuracy => Loc.T("Rapport.PrecisionBlancs");
    public static string BlackAccuracy => Loc.T("Rapport.PrecisionNoirs");
    public static string MovesByClassification => Loc.T("Rapport.CoupsClassification");
    public static string EvalCurve => Loc.T("Rapport.CourbeEval");
    public static string You => Loc.T("Rapport.Vous");

    public static string EcoCode => Loc.T("Rapport.CodeEco");
    public static string OutOfBook => Loc.T("Rapport.HorsRepertoire");
    public static string FirstMoves => Loc.T("Rapport.PremiersCoups");

    public static string AllMoves => Loc.T("Rapport.TousCoups");
    public static string AllMovesContinued => Loc.T("Rapport.TousCoupsSuite");
    public static string PageRef => Loc.T("Rapport.RenvoiPage");
    public static string LegendHint => Loc.T("Rapport.LegendeRenvoi");

    public static string EvalBefore => Loc.T("Rapport.EvalAvant");
    public static string EvalAfter => Loc.T("Rapport.EvalApres");
    public static string BestMove => Loc.T("Rapport.MeilleurCoup");
    public static string RecommendedLine => Loc.T("Rapport.SuiteRecommandee");
    public static string Notes => Loc.T("Rapport.Notes");
    public static string PlayedMove => Loc.T("Rapport.CoupJoue");

    // "Clean game" state : a game with no weak move.
    public static string NoMistakes => Loc.T("Rapport.AucuneErreur");
    public static string NoMistakesDetail => Loc.T("Rapport.PartieContientNiGaffe");

    // ---------------------------------------------------------------------
    // Export par lot
    // ---------------------------------------------------------------------
    public static string BatchTitle => Loc.T("Rapport.TitreLot");
    public static string BatchExportedOn => Loc.T("Rapport.ExporteLe");
    public static string BatchSummary => Loc.T("Rapport.Sommaire");

    /// <summary>
    /// True for null, empty or blank text and for the placeholder values "?", "*" and "????.??.??".
    /// The first two are ReportInput's defaults for the player names and the result, so a header
    /// left at its default is caught here.
    /// </summary>
    public static bool IsSentinel(string? value) =>
        string.IsNullOrWhiteSpace(value) || value == "?" || value == "*" || value == "????.??.??";
}
