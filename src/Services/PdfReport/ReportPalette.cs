/*
 * Holds the report's fixed colours as hex strings, which Of turns into QuestPDF colours, plus the
 * font names and letter spacing the layout draws with. Semantic names such as Surface, Text or
 * Accent alias the raw tones. Move classifications and accuracy scores map to tones through two
 * lookups. The tracking values convert a spacing set in points into the EM unit QuestPDF expects.
 */
using Dallenex.Windows.Views.MoveList;
using QColor = QuestPDF.Infrastructure.Color;

namespace Dallenex.Windows.Services.PdfReport;

internal static class ReportPalette
{

    public const string Gold = "#FFD4AF37";
    public const string Rule = "#8CD4AF37";

    public const string Ink = "#E0000000";
    public const string Muted = "#73000000";

    public const string Hairline = "#14000000";

    public const string PlayedMove = "#FFF5A623";

    public const string BestMove = "#FF33B34D";

    public const string AccuracyBandBackground = "#09000000";

    public const string SparklineBackground = "#0A000000";
    public const string SparklineMedian = "#47000000";
    public const string SparklineArea = "#1AD4AF37";

    public const string HandwritingRule = "#4D808080";

    public const string Seal = "#FF4E9A3A";

    public const string PlayerTokenRing = "#FF808080";

    public const string BoardBorder = "#FFE0E0E8";
    public const string SquareLight = "#FFF0D9B5";
    public const string SquareDark = "#FFB58863";

    public const string LastMoveHighlight = "#80F5A623";

    public const string ArrowShadow = "#47000000";

    public const string White = "#FFFFFFFF";
    public const string Black = "#FF000000";

    /// <summary>Page and panel tones, and the text tones the document draws with.</summary>
    public const string Surface = White;
    public const string Surface2 = AccuracyBandBackground;
    public const string Text = Ink;
    public const string TextMuted = Muted;
    /// <summary>
    /// Tertiary is declared further down; a const may refer to a later const in the same type.
    /// </summary>
    public const string TextFaint = Tertiary;
    public const string Accent = Gold;
    public const string AccentLine = Rule;

    /// <summary>The players' colour tokens: a grey ring keeps the white one visible on the page.</summary>
    public static class Piece
    {
        public const string White = ReportPalette.White;
        public const string Black = ReportPalette.Black;
        public const string Outline = PlayerTokenRing;
    }

    public const string Primary = "#D9000000";
    public const string Secondary = "#80000000";
    public const string Tertiary = "#42000000";
    public const string Divider = "#1A000000";

    /// <summary>
    /// Any classification without a case, including a value outside the enum, falls back to
    /// Secondary.
    /// </summary>
    public static string Classification(MoveClassification classification) => classification switch
    {
        MoveClassification.Brilliant => "#FF1BACA6",
        MoveClassification.Excellent => "#FF1B98C6",
        MoveClassification.Best => Seal,
        MoveClassification.Great => "#FF56C35C",
        MoveClassification.Good => "#FF96BC4B",
        MoveClassification.Book => "#FFC4A86B",
        MoveClassification.Inaccuracy => "#FFE5A54B",
        MoveClassification.Mistake => "#FFE07840",
        MoveClassification.Missed => "#FFB766C4",
        MoveClassification.Blunder => "#FFE04040",
        MoveClassification.Forced => "#FF8A8F98",
        _ => Secondary
    };

    /// <summary>
    /// Picks a tone by band, checked from the top: 80 and above, 60 to below 80, 40 to below 60,
    /// and everything lower. A score of 75 lands in the second band. NaN fails every comparison and
    /// gets the last tone.
    /// </summary>
    public static string Accuracy(double value)
    {
        string hex;
        if (value >= 80) hex = "#FF56C35C";
        else if (value >= 60) hex = "#FF96BC4B";
        else if (value >= 40) hex = "#FFE5A54B";
        else hex = "#FFE04040";
        return hex;
    }

    /// <summary>
    /// Converts any of the hex constants above into a QuestPDF colour.
    /// </summary>
    public static QColor Of(string argb) => QColor.FromHex(argb);
}

internal static class ReportTypography
{
    public const string Ui = "Segoe UI";
    public const string Mono = "Consolas";

    // QuestPDF letterSpacing est en EM, mais la marque a ete tracee en points. On pose le pas en points
    // et on le convertit à la taille réelle du texte.
    public static float Tracking(float points, float fontSize) => points / fontSize;

    /// <summary>
    /// 2 points at 13-point text gives about 0.154 EM; the other three follow the same division.
    /// </summary>
    public static float WordmarkTracking => Tracking(2, 13);
    public static float KickerTracking => Tracking(1.5f, 11);
    public static float SectionTitleTracking => Tracking(0.5f, 11);
    public static float MetaLabelTracking => Tracking(0.4f, 9);
}
