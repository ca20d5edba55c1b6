using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views.Insights;

// ---------------------------------------------------------------------------
// Modèles purs du rapport d'analyse (sans AXAML).
// ---------------------------------------------------------------------------

/// <summary>Bilan par couleur de l'élément montré dans la synthèse de l'analyse.</summary>
public sealed class ColorStats
{
    public int WhiteGames { get; set; }

    public int BlackGames { get; set; }

    public double WhiteAccuracySum { get; set; }

    public double BlackAccuracySum { get; set; }

    public int WhiteAccuracyGames { get; set; }

    public int BlackAccuracyGames { get; set; }

    public int WhiteWins { get; set; }

    public int WhiteDraws { get; set; }

    public int WhiteLosses { get; set; }

    public int BlackWins { get; set; }

    public int BlackDraws { get; set; }

    public int BlackLosses { get; set; }

    /// <summary>
    /// Accuracy averages divide by the games that carried an accuracy value, not by all games, and
    /// fall back to 0 when none did.
    /// </summary>
    public double WhiteAccuracy => WhiteAccuracyGames > 0 ? WhiteAccuracySum / WhiteAccuracyGames : 0;

    public double BlackAccuracy => BlackAccuracyGames > 0 ? BlackAccuracySum / BlackAccuracyGames : 0;

    public int TotalGames => WhiteGames + BlackGames;

    /// <summary>Précision moyenne toutes couleurs confondues.</summary>
    public double GlobalAccuracy
    {
        get
        {
            var total = WhiteAccuracyGames + BlackAccuracyGames;
            // Weighted by game count across both colours, not the mean of the two colour averages:
            // 10 games at 80 and 30 at 60 give 65, not 70.
            return total > 0 ? ( WhiteAccuracySum + BlackAccuracySum ) / total : 0;
        }
    }

    public double WhiteWinRate
    {
        get
        {
            var n = WhiteWins + WhiteDraws + WhiteLosses;
            // Percentage from 0 to 100, with draws counted in the denominator but not as wins; 0
            // when there are no results.
            return n > 0 ? (double)WhiteWins / n * 100.0 : 0;
        }
    }

    public double BlackWinRate
    {
        get
        {
            var n = BlackWins + BlackDraws + BlackLosses;
            return n > 0 ? (double)BlackWins / n * 100.0 : 0;
        }
    }

    /// <summary>Taux de victoire toutes couleurs confondues.</summary>
    public double GlobalWinRate
    {
        get
        {
            var wins = WhiteWins + BlackWins;
            var n = wins + WhiteDraws + BlackDraws + WhiteLosses + BlackLosses;
            // Pools both colours before dividing, so the colour with more games weighs more.
            return n > 0 ? (double)wins / n * 100.0 : 0;
        }
    }
}

/// <summary>Point de la courbe d'évolution (une granularité jour/semaine/mois).</summary>
public sealed class TimelinePoint
{
    public DateTime Date { get; set; }

    public int Games { get; set; }

    public double AvgAccuracy { get; set; }

    /// <summary>Parties du point effectivement analysées par le moteur.</summary>
    public int AnalyzedGames { get; set; }

    /// <summary>Vrai dès qu'au moins une partie du point a été analysée.</summary>
    public bool IsMeasured => AnalyzedGames > 0;

    public string Label { get; set; } = "";
}

/// <summary>Point de l'évolution du rating (une partie chronologique, toutes cadences confondues).</summary>
public sealed class RatingPoint
{
    public DateTime Date { get; set; }

    public int Rating { get; set; }

    public int Games { get; set; }

    public string Label { get; set; } = "";

    public string TimeClass { get; set; } = "";
}

/// <summary>Bilan dans une tranche de rating adverse.</summary>
public sealed class EloRangeStat
{
    public long Id { get; set; }

    public string Label { get; set; } = "";

    /// <summary>
    /// Borne basse en Elo de la tranche. <c>null</c> pour la toute première tranche
    /// ([–, borne haute]).
    /// </summary>
    public int? Lower { get; set; }

    /// <summary><c>null</c> pour la toute dernière tranche ([borne basse, +], voir <see cref="Lower" />).</summary>
    public int? Upper { get; set; }

    public ColorStats Stats { get; set; } = new();
}

/// <summary>
/// Bilan de l'utilisateur sur un code ECO précis et une couleur.
/// </summary>
public sealed class OpeningStat
{
    /// <summary>
    /// Identifiant stable (ECO + couleur), utilisé par les états visuels (dépliés ou non) des
    /// pastilles et des courbes d'indicateur.
    /// </summary>
    public string Id => Eco + "|" + ( UserColor == PieceColor.White ? "white" : "black" );

    public string Eco { get; set; } = "";

    /// <summary>Nom de la ligne choisie pour ce code.</summary>
    public string Name { get; set; }

    public PieceColor UserColor { get; set; }

    public PieceColor? Owner { get; set; }

    public int Games { get; set; }

    public double AvgAccuracy { get; set; }

    public int Wins { get; set; }

    public int Draws { get; set; }

    public int Losses { get; set; }

    public Verdict Verdict { get; set; } = Verdict.Neutral;

    public double DeltaVsGlobalAccuracy { get; set; }

    public int AccuracyGames { get; set; }

    /// <summary>
    /// Perte moyenne en gain espéré pendant la phase d'ouverture, en positif : plus elle est basse,
    /// plus le joueur connaît cette ligne.
    /// </summary>
    public double AvgOpeningEPLoss { get; set; }

    /// <summary>
    /// Nombre de parties du code dont la phase d'ouverture a réellement été analysée. Zéro quand
    /// <c>AvgOpeningEPLoss</c> vaut zéro faute de mesure.
    /// </summary>
    public int OpeningDataGames { get; set; }

    public double DeltaVsGlobalEPLoss { get; set; }

    public double ShrunkDeltaAccuracy { get; set; }

    public double ShrunkDeltaEPLoss { get; set; }

    public double ScoreRate { get; set; }

    /// <summary>
    /// Vrai si l'échantillon du verdict précision est suffisant
    /// (<see cref="InsightsRules.MinReliableGames" />).
    /// </summary>
    public bool VerdictReliable { get; set; }
}

/// <summary>
/// Bilan du joueur sur une famille d'ouvertures, toutes variantes confondues, pour une couleur.
/// Les variantes restent des <see cref="OpeningStat" />.
/// </summary>
public sealed class FamilyStat
{
    /// <summary>Stable (famille + couleur), pour les états visuels des pastilles repliées ou non.</summary>
    public string Id => FamilyKey + "|" + ( UserColor == PieceColor.White ? "white" : "black" );

    /// <summary>Clé stable de la famille — identifie la même famille toutes variantes confondues.</summary>
    public string FamilyKey { get; set; } = "";

    public string FamilyName { get; set; } = "";

    public PieceColor UserColor { get; set; }

    public PieceColor? Owner { get; set; }

    public int Games { get; set; }

    public int Wins { get; set; }

    public int Draws { get; set; }

    public int Losses { get; set; }

    public double AvgAccuracy { get; set; }

    public int AccuracyGames { get; set; }

    /// <summary>Construction-phase EP loss averaged over the games that reached their book theory.</summary>
    public double AvgOpeningEPLoss { get; set; }

    /// <summary>Games behind <see cref="AvgOpeningEPLoss" />; zero means "no opening data".</summary>
    public int OpeningDataGames { get; set; }

    public double DeltaVsGlobalAccuracy { get; set; }

    public double ShrunkDeltaAccuracy { get; set; }

    public double DeltaVsGlobalEPLoss { get; set; }

    public double ShrunkDeltaEPLoss { get; set; }

    public double ScoreRate { get; set; }

    public Verdict Verdict { get; set; } = Verdict.Neutral;

    public bool VerdictReliable { get; set; }

    /// <summary>Sous-lignes de la famille.</summary>
    public List<OpeningStat> Variants { get; set; } = new();
}

/// <summary>
/// Highlight d'ouverture (meilleure ou moins bonne). Volontairement léger : on ne reprend
/// pas tout le bilan.
/// </summary>
public sealed class OpeningHighlight
{
    public string VariantName { get; set; }

    public string Eco { get; set; }

    public PieceColor UserColor { get; set; }

    public PieceColor? Owner { get; set; }

    public int Games { get; set; }

    public double AvgAccuracy { get; set; }

    public double DeltaVsGlobalAccuracy { get; set; }

    /// <summary>
    /// Delta de précision shrinké (le même que celui qui fonde le verdict).
    /// </summary>
    public double ShrunkDeltaAccuracy { get; set; }

    public double AvgOpeningEPLoss { get; set; }

    public double ScoreRate { get; set; }

    public Verdict Verdict { get; set; } = Verdict.Neutral;

    public string FamilyKey { get; set; } = "";

    public string FamilyName { get; set; } = "";

    public bool IntraFamily { get; set; }
}

/// <summary>
/// Répartition des coups du joueur par classification.
/// </summary>
public sealed class ClassificationDistribution
{
    public Dictionary<MoveClass, int> White { get; set; } = new();

    public Dictionary<MoveClass, int> Black { get; set; } = new();

    public int WhiteTotal => White.Values.Sum();

    public int BlackTotal => Black.Values.Sum();
}

/// <summary>Rapport complet du bilan de l'utilisateur (tous ses pseudos pris en compte).</summary>
public sealed class InsightsReport
{
    public List<string> DetectedUsernames { get; set; } = new();

    public int TotalGames { get; set; }

    public int AnalyzedGames { get; set; }

    public ColorStats UserColorStats { get; set; } = new();

    public Dictionary<string, ColorStats> AccuracyByTimeClass { get; set; } = new();

    public List<TimelinePoint> Timeline { get; set; } = new();

    /// <summary>Évolution du rating, une ligne par partie chronologique et toutes cadences confondues.</summary>
    public List<RatingPoint> RatingTimeline { get; set; } = new();

    /// <summary>Cadences distinctes rencontrées dans <see cref="RatingTimeline" />.</summary>
    public List<string> RatingTimeClasses { get; set; } = new();

    public TimeGranularity TimelineGranularity { get; set; } = TimeGranularity.Month;

    public List<OpeningStat> OpeningStats { get; set; } = new();

    public List<FamilyStat> FamilyStats { get; set; } = new();

    public OpeningHighlight? StrongestOpening { get; set; }

    public OpeningHighlight? WeakestOpening { get; set; }

    public double GlobalScoreRate { get; set; }

    /// <summary>Perte moyenne en gain espéré pendant la phase d'ouverture, toutes couleurs confondues (0 si non mesurée).</summary>
    public double GlobalOpeningEPLoss { get; set; }

    public bool CountsBothColors { get; set; }

    public Dictionary<DateTime, int> DailyActivity { get; set; } = new();

    public List<EloRangeStat> EloRanges { get; set; } = new();

    public ClassificationDistribution Classifications { get; set; } = new();
}

// ---------------------------------------------------------------------------
// Modèles purs du bloc "Répertoire" de la Vue d'accueil.
// ---------------------------------------------------------------------------

/// <summary>
/// Part de maîtrise par embranchement du répertoire.
/// </summary>
public sealed class RepertoireBranchSummary
{
    /// <summary>
    /// Identifiant du nœud racine de cet embranchement.
    /// </summary>
    public Guid RootNodeId { get; set; }

    public string Label { get; set; } = "";

    public double MasteryPercent { get; set; }
}

/// <summary>
/// Une position marquante du répertoire.
/// </summary>
public sealed class RepertoirePositionSummary
{
    public string PathSan { get; set; } = "";

    public int Box { get; set; }

    /// <summary>Cumul des coups justes (<see cref="Repertory.RepertoireNode.PracticeHits" />).</summary>
    public int Hits { get; set; }

    /// <summary>Cumul des erreurs.</summary>
    public int Misses { get; set; }
}

/// <summary>
/// Bloc "Répertoire" de la Vue d'accueil.
/// </summary>
public sealed class RepertoireStudyStats
{
    /// <summary>
    /// Pourcentage de maîtrise global.
    /// </summary>
    public double MasteryPercent { get; set; }

    public List<RepertoireBranchSummary> WeakBranches { get; set; } = new();

    public List<RepertoirePositionSummary> PriorityPositions { get; set; } = new();

    public List<int> RecentActivity { get; set; } = new();

    public int MovesFromGames { get; set; }

    public int MovesFromDrills { get; set; }
}

/// <summary>
/// Logique pure des statistiques : verdicts, libellés et bandes des ouvertures.
///
/// Aucune dépendance visuelle ni AXAML.
/// </summary>
public static class InsightsRules
{
    /// <summary>
    /// Effectif minimal pour qu'un couple (code ECO, couleur) entre dans les verdicts
    /// "Point fort" / "Point faible".
    /// </summary>
    public const int MinReliableGames = 8;

    /// <summary>
    /// Constante de lissage bayésien du delta de précision : un couple avec peu de parties penche
    /// vers la moyenne globale.
    /// </summary>
    public const double ShrinkageK = 8;

    public const double ReliabilityFloor = 1.0;

    public const int MinVariantGames = 3;

    /// <summary>Ecart de précision (en pourcentage de points) au-delà duquel le verdict tranche selon la précision.</summary>
    public const double VerdictAccuracyThreshold = 1.5;

    /// <summary>Ecart de taux de victoire (0–1) au-delà duquel le verdict tranche en cas de précision neutre.</summary>
    public const double VerdictScoreThreshold = 0.10;

    public static string VerdictLabel( Verdict v ) => v switch
    {
        Verdict.Strong => Loc.T( "Statistiques.PointFort" ),
        Verdict.Weak => Loc.T( "Statistiques.PointFaible" ),
        Verdict.PreciseButLosing => Loc.T( "Statistiques.PrecisMaisSterile" ),
        Verdict.ImpreciseButWinning => Loc.T( "Statistiques.ImprecisMaisEfficace" ),
        _ => "Neutre",
    };

    /// <summary>Verdict d'une ouverture dont l'échantillon n'atteint pas le seuil : libellé dédié à la place du verdict.</summary>
    public static string VerdictLabel( Verdict v, bool reliable ) => reliable ? VerdictLabel( v ) : Loc.T( "Statistiques.Confirmer" );

    /// <summary>
    /// An unreliable sample always gets the muted tone, whatever the verdict.
    /// </summary>
    public static VerdictTone ToneOf( Verdict v, bool reliable = true ) => reliable ? v switch
    {
        Verdict.Strong => VerdictTone.Positive,
        Verdict.Weak => VerdictTone.Negative,
        Verdict.PreciseButLosing or Verdict.ImpreciseButWinning => VerdictTone.Nuanced,
        _ => VerdictTone.Muted,
    } : VerdictTone.Muted;

    /// <summary>
    /// Libellé de la ligne : le nom seul si <paramref name="owner" /> est nul, "Votre" si
    /// <paramref name="owner" /> est égal à <paramref name="userColor" />, "Contre la" sinon.
    /// </summary>
    public static string RoleLabel( string name, PieceColor? owner, PieceColor userColor )
    {
        // A null owner means the line is not tied to a side, so the bare name is returned.
        if( owner is not { } o )
        {
            return name;
        }

        if( o == userColor )
        {
            return "Votre " + name;
        }

        return "Contre la " + name;
    }

    /// <summary>
    /// Surinscription d'une sous-ligne dépliée : "Dans votre" quand vous utilisez la famille,
    /// "Contre la" quand l'adversaire l'utilise, "Dans" sans propriétaire connu.
    /// </summary>
    public static string InFamilyKicker( string familyName, PieceColor? owner, PieceColor userColor )
        => owner is not { } o ? "Dans " + familyName : o == userColor ? "Dans votre " + familyName : "Contre la " + familyName;

    public static string OpeningTitle( string eco, string? name )
        => !string.IsNullOrEmpty( name ) ? name : "Ouverture " + eco;

    /// <summary>Perte de précision "−xx %" pour le détail d'ouverture, ou <c>null</c> sans donnée.</summary>
    public static string? EpLossText( double avg, int dataGames )
        => dataGames > 0 ? ( avg >= 0 ? "−" : "+" ) + Math.Abs( avg ).ToString( "0.0", CultureInfo.InvariantCulture ) + "%" : null;

    /// <summary>
    /// Win rate is expected on the 0–100 scale: 55 and above is good, from 45 up to 55 neutral,
    /// below 45 poor.
    /// </summary>
    public static WinRateBand BandOfWinRate( double winRate ) =>
        winRate >= 55.0 ? WinRateBand.Good :
        winRate >= 45.0 ? WinRateBand.Neutral :
        WinRateBand.Poor;

    /// <summary>
    /// Positive delta means more EP loss than the global average, hence worse; the neutral band is
    /// ±0.5 inclusive at its edges.
    /// </summary>
    public static EpDeltaBand BandOfEpDelta( double shrunkDeltaEp ) =>
        shrunkDeltaEp > 0.5 ? EpDeltaBand.Worse :
        shrunkDeltaEp < -0.5 ? EpDeltaBand.Better :
        EpDeltaBand.Neutral;

    /// <summary>Familles d'un camp triées par perte la plus élevée d'abord (voir <see cref="InsightsReport.FamilyStats" />).</summary>
    public static List<FamilyStat> FamiliesSorted( IEnumerable<FamilyStat> families, PieceColor color )
        => families.Where( f => f.UserColor == color ).OrderByDescending( f => f.ShrunkDeltaEPLoss ).ToList();

    /// <summary>
    /// Libellé localisé d'une catégorie pour la légende/tooltip du donut.
    /// </summary>
    public static string ClassLabel( MoveClass c ) => c switch
    {
        MoveClass.Brilliant => Loc.T( "Classification.Brillant" ),
        MoveClass.Excellent => Loc.T( "Classification.Excellent" ),
        MoveClass.Book => Loc.T( "Classification.Theorique" ),
        MoveClass.Best => Loc.T( "Classification.Meilleur" ),
        MoveClass.Great => Loc.T( "Classification.TresBien" ),
        MoveClass.Good => Loc.T( "Classification.Bon" ),
        MoveClass.Inaccuracy => Loc.T( "Classification.Imprecision" ),
        MoveClass.Mistake => Loc.T( "Classification.Erreur" ),
        MoveClass.Missed => Loc.T( "Classification.Manque" ),
        MoveClass.Blunder => Loc.T( "Classification.Gaffe" ),
        MoveClass.Forced => Loc.T( "Classification.Force" ),
        _ => "",
    };

    /// <summary>
    /// Glyphe de rendu principal d'une catégorie.
    /// </summary>
    public static string ClassSymbol( MoveClass c ) => c switch
    {
        MoveClass.Brilliant => "‼",
        MoveClass.Excellent => "!",
        MoveClass.Book => "B",
        MoveClass.Best => "★",
        MoveClass.Great => "✓",
        MoveClass.Good => "",
        MoveClass.Inaccuracy => "?!",
        MoveClass.Mistake => "?",
        MoveClass.Missed => "✕",
        MoveClass.Forced => "→",
        _ => "??",
    };

    /// <summary>Titre de la courbe d'évolution selon sa granularité.</summary>
    public static string TimelineTitle( TimeGranularity g ) => g switch
    {
        TimeGranularity.Day => "ÉVOLUTION — PAR JOUR",
        TimeGranularity.Week => "ÉVOLUTION — PAR SEMAINE",
        _ => Loc.T( "Statistiques.EvolutionMois" ),
    };

    /// <summary>Libellé d'axe d'un point de la courbe d'évolution.</summary>
    public static string TimelineAxisLabel( DateTime d, TimeGranularity g )
        => g != TimeGranularity.Month
            ? d.ToString( "d MMM", CultureInfo.CurrentCulture )
            : d.ToString( "MMM yy", CultureInfo.CurrentCulture );

    /// <summary>
    /// Ordre des cadences du graphique "précision + rating par cadence".
    /// </summary>
    public static readonly ( string Key, string Label )[] TimeClassOrder =
    {
        ( "bullet", "Bullet" ),
        ( "blitz", "Blitz" ),
        ( "rapid", "Rapide" ),
        ( "classical", "Classique" ),
    };

    /// <summary>
    /// Ordre fixe du donut, repris de l'ordre d'affichage des classifications de la liste de coups.
    /// </summary>
    public static readonly MoveClass[] DonutOrder =
        MoveClassificationInfo.DisplayOrder.Select( c => Enum.Parse<MoveClass>( c.ToString() ) ).ToArray();
}

// ---------------------------------------------------------------------------
// Palette sémantique du dashboard. Couleurs sourcées depuis les jetons TC
// "Insights*" via PanelBrushes.FindColor — l'objet couleur reste exploitable
// par le code d'interpolation du donut. Le repli codé en dur garde un rendu
// correct hors arbre visuel.
// ---------------------------------------------------------------------------

public static class InsightsPalette
{
    // Couleurs des sides du donut : des teintes fauve/crème désaturées.
    // Constantes (pas TC) : le rendu de la répartition est identique clair/sombre.
    public static readonly Color WhiteSideColor = Color.FromRgb( 245, 237, 217 );

    public static readonly Color BlackSideColor = Color.FromRgb( 230, 148, 71 );

    public static readonly IBrush WhiteSide = new SolidColorBrush( WhiteSideColor );

    public static readonly IBrush BlackSide = new SolidColorBrush( BlackSideColor );

    // Accents : bleu projet (#4a9eff / #2a6fcc) pour les séries "votre moyenne".
    public static readonly Color AccentDark = Color.Parse( "#4a9eff" );

    public static readonly Color AccentLight = Color.Parse( "#2a6fcc" );

    // Neutres exposés pour les Color utilisées par le code de rendu.
    public static readonly Color BorderMutedDark = Color.Parse( "#2a2a4a" );

    public static readonly Color BorderMutedLight = Color.Parse( "#e0e0e8" );

    public static readonly Color TextMutedDark = Color.Parse( "#888899" );

    public static readonly Color TextMutedLight = Color.Parse( "#6a6a7c" );

    public static readonly Color TextSubtleDark = Color.Parse( "#666677" );

    public static readonly Color TextSubtleLight = Color.Parse( "#8a8a9a" );

    public static readonly Color BackgroundPanelDark = Color.Parse( "#16162a" );

    public static readonly Color BackgroundPanelLight = Color.Parse( "#f3f3f8" );

    private static IBrush B( string hex ) => new SolidColorBrush( Color.Parse( hex ) );

    /// <summary>Lit un jeton TC en couleur (sourcée comme PanelBrushes.FindColor), repli hors arbre.</summary>
    private static Color Jeton( StyledElement hote, string key, string repliSombre )
        => PanelBrushes.FindColor( hote, key, repliSombre );

    private static IBrush Pinceau( StyledElement hote, string key, string repliSombre ) => new SolidColorBrush( Jeton( hote, key, repliSombre ) );

    public static IBrush Success( StyledElement hote ) => Pinceau( hote, "SuccessColor", "#56c35c" );

    public static IBrush Warning( StyledElement hote ) => Pinceau( hote, "WarningColor", "#e5a54b" );

    public static IBrush Error( StyledElement hote ) => Pinceau( hote, "ErrorColor", "#e66666" );

    /// <summary>
    /// Couleur de précision par seuils 80/60/40 %, jetons
    /// AccuracyExcellentColor / Good / Average / Poor.
    /// </summary>
    public static Color AccuracyColor( StyledElement hote, double value ) =>
        value >= 80 ? Jeton( hote, "AccuracyExcellentColor", "#56c35c" ) :
        value >= 60 ? Jeton( hote, "AccuracyGoodColor", "#96bc4b" ) :
        value >= 40 ? Jeton( hote, "AccuracyAverageColor", "#e5a54b" ) :
        Jeton( hote, "AccuracyPoorColor", "#e66666" );

    public static IBrush Accuracy( StyledElement hote, double value ) => new SolidColorBrush( AccuracyColor( hote, value ) );

    /// <summary>Couleur (jeton TC) d'une catégorie de coup.</summary>
    public static Color ClassColor( StyledElement hote, MoveClass c ) => c switch
    {
        MoveClass.Brilliant => Jeton( hote, "ClsBrilliantColor", "#1baca6" ),
        MoveClass.Excellent => Jeton( hote, "ClsExcellentColor", "#1b98c6" ),
        MoveClass.Best => Jeton( hote, "ClsBestColor", "#51a03c" ),
        MoveClass.Great => Jeton( hote, "ClsGreatColor", "#56c35c" ),
        MoveClass.Good => Jeton( hote, "ClsGoodColor", "#96bc4b" ),
        MoveClass.Book => Jeton( hote, "ClsBookColor", "#c4a86b" ),
        MoveClass.Inaccuracy => Jeton( hote, "ClsInaccuracyColor", "#e5a54b" ),
        MoveClass.Mistake => Jeton( hote, "ClsMistakeColor", "#e07840" ),
        MoveClass.Missed => Jeton( hote, "ClsMissedColor", "#bd73c9" ),
        MoveClass.Forced => Jeton( hote, "ClsForcedColor", "#8a8f98" ),
        _ => Jeton( hote, "ClsBlunderColor", "#e66666" ),
    };

    public static IBrush ClassBrush( StyledElement hote, MoveClass c ) => new SolidColorBrush( ClassColor( hote, c ) );

    /// <summary>Même couleur mais avec un voile d'opacité (graphiques — fonds de segment atténués).</summary>
    public static IBrush Tinted( Color c, double opacity ) => new SolidColorBrush( c, opacity );

    // Teinte d'un pinceau existant ; les pinceaux non unis sont rendus tels quels.
    public static IBrush Tinted( IBrush brush, double opacity )
        => brush is ISolidColorBrush s ? new SolidColorBrush( s.Color, opacity ) : brush;

    public static IBrush White( double opacity ) => new SolidColorBrush( Colors.White, opacity );

    // ---------------------------------------------------------------------------
    // Bandes de couleur sémantiques : seuils définis dans InsightsRules.
    // ---------------------------------------------------------------------------

    public static IBrush WinRateBrush( StyledElement hote, double winRate )
    {
        return InsightsRules.BandOfWinRate( winRate ) switch
        {
            WinRateBand.Good => Success( hote ),
            WinRateBand.Poor => Error( hote ),
            _ => Pinceau( hote, "TextSecondaryColor", "#cccccc" ),
        };
    }

    public static IBrush VerdictBrush( StyledElement hote, VerdictTone tone )
    {
        return tone switch
        {
            VerdictTone.Positive => Success( hote ),
            VerdictTone.Negative => Error( hote ),
            VerdictTone.Nuanced => Warning( hote ),
            _ => Pinceau( hote, "TextMutedColor", "#888899" ),
        };
    }

    public static IBrush EpDeltaBrush( StyledElement hote, double shrunkDeltaEp )
    {
        return InsightsRules.BandOfEpDelta( shrunkDeltaEp ) switch
        {
            EpDeltaBand.Worse => Error( hote ),
            EpDeltaBand.Better => Success( hote ),
            _ => Pinceau( hote, "TextTertiaryColor", "#aaaacc" ),
        };
    }

    public static IBrush MasteryBrush( StyledElement hote, double pct )
    {
        // Below 50 is an error colour, from 50 up to 75 a warning, 75 and above success.
        if( pct < 50 )
        {
            return Error( hote );
        }

        return pct < 75 ? Warning( hote ) : Success( hote );
    }
}

// Formats de pourcentage pour les libellés du panneau.
public static class InsightsFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Version avec 1 décimale.
    public static string Pct1( double v ) => v.ToString( "0.0", Inv ) + "%";

    // Version avec 0 décimale.
    public static string Pct0( double v ) => v.ToString( "0", Inv ) + "%";

    /// <summary>
    /// Zero is written "+0.0" so every value carries a sign; negatives read e.g. "-1.5".
    /// </summary>
    public static string Signed1( double v ) => v.ToString( "+0.0;-0.0;+0.0", Inv );
}
