/*
 * Holds the view models and small value types behind the library screen. GameRow is the model for
 * one row of the games table. Its few settable values (ECO name, analysis state, progress, queue
 * position, accuracies, counts, dimming) raise PropertyChanged for themselves and for the computed
 * display properties that read them, so bound text and flags refresh together. The remaining game
 * facts are init-only and are read only through computed properties. LibraryAccount follows the
 * same notification pattern for its active toggle. LibraryFilters, YearMonth and LibrarySort hold
 * filter state, month keys and sort identifiers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Library;

/// <summary>Étiquette posée sur une partie, au menu « Étiquettes » de la ligne (voir GameTable.axaml.cs).</summary>
public sealed class LibraryTag
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public TagColorKind Color { get; init; }

    /// <summary>Pastille de l'étiquette : la couleur nommée, à la palette du design.</summary>
    public IBrush Brush => TagColorPalette.Brush(Color);
}

/// <summary>
/// Row model of the games table: raw game data plus analysis state, turned into ready-to-bind text,
/// flags and brushes.
/// </summary>
public sealed class GameRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setters call this once per affected name, including derived properties that have no setter
    /// of their own.
    /// </summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public required string White { get; init; }
    public required string Black { get; init; }
    public int? WhiteElo { get; init; }
    public int? BlackElo { get; init; }
    public required string Result { get; init; }
    public DateTime? Date { get; init; }
    public string? EcoCode { get; init; }
    private string? _ecoName;
    public string? EcoName
    {
        get => _ecoName;
        set
        {
            // An unchanged value raises no event. Otherwise EcoDisplay is notified too, because
            // its text is rebuilt from EcoName.
            if (_ecoName == value) return;
            _ecoName = value;
            Notify(nameof(EcoName));
            Notify(nameof(EcoDisplay));
        }
    }
    public string? TimeControl { get; init; }
    public int? MoveCount { get; init; }
    public GameSourceKind Source { get; init; }
    public bool YouAreWhite { get; init; }
    public bool YouAreBlack { get; init; }
    public string? Key { get; init; }
    public string? Url { get; init; }
    /// <summary>
    /// Defaults to an empty array so Count, Take and Select below never need a null check.
    /// </summary>
    public IReadOnlyList<LibraryTag> Tags { get; init; } = Array.Empty<LibraryTag>();
    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public IReadOnlyList<Guid> TagIds => Tags.Select(t => t.Id).ToList();

    // État d'analyse : Propriété pour notifier le XAML
    private AnalysisRowState _analysis;
    public AnalysisRowState AnalysisState
    {
        get => _analysis;
        // This setter has no equality check, so every assignment notifies. It notifies each state
        // flag, plus HasSpecialCounts and HasAccuracy, because both test the state.
        set { _analysis = value; Notify(nameof(AnalysisState)); Notify(nameof(IsAnalyzing)); Notify(nameof(IsQueued)); Notify(nameof(IsAnalyzed)); Notify(nameof(IsPartial)); Notify(nameof(HasSpecialCounts)); Notify(nameof(HasAccuracy)); }
    }
    private double _progress;
    public double Progress
    {
        get => _progress;
        // Progress is a fraction of one; ProgressText depends on it and is notified with it.
        set { _progress = value; Notify(nameof(Progress)); Notify(nameof(ProgressText)); }
    }
    private int _queuePosition;
    public int QueuePosition
    {
        get => _queuePosition;
        // The position is zero-based. QueuedText shows it plus one, so position 0 reads "#1".
        set { _queuePosition = value; Notify(nameof(QueuePosition)); Notify(nameof(QueuedText)); }
    }
    private double? _whiteAccuracy;
    public double? WhiteAccuracy
    {
        get => _whiteAccuracy;
        // HasAccuracy is notified as well, since it turns true as soon as either side has a value.
        set { _whiteAccuracy = value; Notify(nameof(WhiteAccuracy)); Notify(nameof(WhiteAccuracyText)); Notify(nameof(HasAccuracy)); }
    }
    private double? _blackAccuracy;
    public double? BlackAccuracy
    {
        get => _blackAccuracy;
        set { _blackAccuracy = value; Notify(nameof(BlackAccuracy)); Notify(nameof(BlackAccuracyText)); Notify(nameof(HasAccuracy)); }
    }
    private int _brilliant;
    public int Brilliant
    {
        get => _brilliant;
        // The count is notified together with its text and both "has" flags that read it.
        // Excellent below does the same.
        set { _brilliant = value; Notify(nameof(Brilliant)); Notify(nameof(BrilliantText)); Notify(nameof(HasBrilliant)); Notify(nameof(HasSpecialCounts)); }
    }
    private int _excellent;
    public int Excellent
    {
        get => _excellent;
        set { _excellent = value; Notify(nameof(Excellent)); Notify(nameof(ExcellentText)); Notify(nameof(HasExcellent)); Notify(nameof(HasSpecialCounts)); }
    }
    private bool _dimmed;
    /// <summary>Ligne hors filtre : assombrie sans être retirée.</summary>
    public bool Dimmed
    {
        get => _dimmed;
        // RowOpacity is derived from Dimmed and must be notified with it.
        set { _dimmed = value; Notify(nameof(Dimmed)); Notify(nameof(RowOpacity)); }
    }
    /// <summary>
    /// A dimmed (filtered-out) row stays visible at 70 % opacity.
    /// </summary>
    public double RowOpacity => Dimmed ? 0.7 : 1.0;

    // Densité et colonnes optionnelles : réglées par table.
    private bool _showTime;
    private bool _showMoves;
    private bool _compact;

    /// <summary>
    /// The only way to change these three fields, since the exposed properties are read-only. It
    /// sets all three and then notifies the three properties that read them.
    /// </summary>
    internal void ApplyTableSettings(bool showTimeControl, bool showMoveCount, bool compactDensity)
    {
        _showTime = showTimeControl;
        _showMoves = showMoveCount;
        _compact = compactDensity;
        Notify(nameof(ShowTimeControl));
        Notify(nameof(ShowMoveCount));
        Notify(nameof(RowPadding));
    }

    public bool ShowTimeControl => _showTime;
    public bool ShowMoveCount => _showMoves;
    /// <summary>
    /// Keeps 12 horizontal and switches the vertical padding between 1 (compact) and 5.
    /// </summary>
    public Thickness RowPadding => _compact ? new Thickness(12, 1) : new Thickness(12, 5);

    /// <summary>
    /// Exact string comparison: only "0-1" and "1-0" count as decisive; any other result string
    /// makes both false.
    /// </summary>
    public bool WhiteLost => Result == "0-1";
    public bool BlackLost => Result == "1-0";

    public string WhiteEloText => WhiteElo is { } e ? $"({e})" : string.Empty;
    public string BlackEloText => BlackElo is { } e ? $"({e})" : string.Empty;

    /// <summary>La session sur laquelle on a importé est en jeu dans la partie : l'issue s'exprime
    /// alors du point de vue du joueur (« Gagné » / « Perdu »). Hors import, l'infobulle
    /// « Gagnant : Blancs » en dit déjà long.</summary>
    private bool IsViewerInGame => YouAreWhite || YouAreBlack;
    /// <summary>
    /// Won and Lost need the viewer's side. For example, YouAreBlack with "0-1" is a win, and with
    /// "1-0" is a loss.
    /// </summary>
    private bool Won => IsViewerInGame && ((YouAreWhite && Result == "1-0") || (YouAreBlack && Result == "0-1"));
    private bool Lost => IsViewerInGame && ((YouAreWhite && Result == "0-1") || (YouAreBlack && Result == "1-0"));
    /// <summary>
    /// A win gives the localised label and a loss gives "Perdu". "Nulle" appears only when the
    /// viewer played; otherwise the raw result is shown, so a draw between others reads "1/2-1/2".
    /// </summary>
    public string ResultText => Won ? Loc.T("Bibliotheque.Gagne") : (Lost ? "Perdu" : (IsViewerInGame && Result == "1/2-1/2" ? "Nulle" : Result));
    public bool ResultWon => Won;
    public bool ResultLost => Lost;
    /// <summary>
    /// The winner dot appears only for decisive games the viewer did not play; WinnerIsWhite picks
    /// which side it marks.
    /// </summary>
    public bool ShowWinnerDot => !IsViewerInGame && (Result == "1-0" || Result == "0-1");
    public bool WinnerIsWhite => Result == "1-0";
    /// <summary>
    /// At most three dots are shown. With five tags, the row shows three dots and "+2", and the
    /// tooltip lists all five names.
    /// </summary>
    public IReadOnlyList<LibraryTag> TagDots => Tags.Take(3).ToList();
    public bool HasTagOverflow => Tags.Count > 3;
    public string TagOverflowText => Tags.Count > 3 ? $"+{Tags.Count - 3}" : string.Empty;
    public string TagsTooltip => Tags.Count == 0 ? string.Empty : string.Join(" · ", Tags.Select(t => t.Name));

    public string TimeControlText => string.IsNullOrEmpty(TimeControl) ? "—" : TimeControl;
    /// <summary>
    /// A missing move count shows a dash, like a missing time control.
    /// </summary>
    public string MoveCountText => MoveCount is { } n ? n.ToString(CultureInfo.CurrentCulture) : "—";
    public string EcoDisplay
    {
        get
        {
            string code = EcoCode ?? string.Empty;
            string name = EcoName ?? string.Empty;
            // A code counts as a real ECO code only as a letter followed by two digits, such as
            // "B12". Anything else, such as "B1" or an opening title, goes through the branch
            // below.
            bool codeLooksLikeNode = code.Length != 3 || !char.IsLetter(code[0]) || !char.IsDigit(code[1]) || !char.IsDigit(code[2]);
            if (codeLooksLikeNode)
            {
                if (name.Length == 0 && code.Length > 0)
                {
                    // Un code ECO d'import peut porter l'intitulé suivi des coups :
                    // on coupe au premier numéro de coup (« 15. » ou « ...15. »).
                    Match noeud = Regex.Match(code, @"(\.{2,}|\s)\d+\.");
                    name = (noeud.Success ? code[..noeud.Index] : code)
                        .TrimEnd('.', ' ').Trim();
                }
                // A non-standard code is never displayed. If a name was already present, the code
                // is simply dropped.
                code = string.Empty;
            }
            // Placeholder names "Undefined" (any case) and "?" are treated as no name.
            if (name.Equals("Undefined", StringComparison.OrdinalIgnoreCase) || name == "?") name = string.Empty;
            // Preference order: "B12 · name", then the code alone, then the name alone, then a
            // dash.
            if (code.Length > 0 && name.Length > 0) return code + " · " + name;
            if (code.Length > 0) return code;
            if (name.Length > 0) return name;
            return "—";
        }
    }
    public bool IsAnalyzing => AnalysisState == AnalysisRowState.Analyzing;
    public bool IsQueued => AnalysisState == AnalysisRowState.Queued;
    public bool IsPartial => AnalysisState == AnalysisRowState.Partial;
    private string _partialText = "Analyse partielle";
    public string PartialText { get => _partialText; set { _partialText = value; Notify(nameof(PartialText)); } }
    public bool IsAnalyzed => AnalysisState == AnalysisRowState.Analyzed;
    /// <summary>
    /// The percentage is truncated, not rounded: 0.457 gives "45 %".
    /// </summary>
    public string ProgressText => $"{(int)(Progress * 100)} %";
    public string QueuedText => $"En attente · #{QueuePosition + 1}";
    /// <summary>
    /// Rounds half away from zero: 87.5 gives "88" and 87.4 gives "87". A missing accuracy gives
    /// empty text.
    /// </summary>
    public string WhiteAccuracyText => WhiteAccuracy is { } w ? ((int)Math.Round(w, MidpointRounding.AwayFromZero)).ToString(CultureInfo.CurrentCulture) : string.Empty;
    public string BlackAccuracyText => BlackAccuracy is { } b ? ((int)Math.Round(b, MidpointRounding.AwayFromZero)).ToString(CultureInfo.CurrentCulture) : string.Empty;

    // Colorisation bleu/rouge du chiffre de précision, vue côté gagnant.
    // La couleur suit le résultat (vainqueur/perdant), pas le camp du joueur :
    // aperçu côté vainqueur = bleu (positif), aperçu côté perdant = rouge (négatif), nulle = neutre.
    public bool WhiteAccuracyPositive => Result == "1-0";
    /// <summary>
    /// For a draw or any non-decisive result string, all four flags are false and both numbers stay
    /// neutral.
    /// </summary>
    public bool WhiteAccuracyNegative => Result == "0-1";
    public bool BlackAccuracyPositive => Result == "0-1";
    public bool BlackAccuracyNegative => Result == "1-0";
    /// <summary>
    /// Accuracy shows for fully or partially analysed games, and only when at least one side has a
    /// value.
    /// </summary>
    public bool HasAccuracy => (AnalysisState == AnalysisRowState.Analyzed || AnalysisState == AnalysisRowState.Partial) && (WhiteAccuracy is not null || BlackAccuracy is not null);
    public bool HasBrilliant => Brilliant > 0;
    public bool HasExcellent => Excellent > 0;
    /// <summary>
    /// Unlike HasAccuracy, special-move counts show only for fully analysed games, never for
    /// partial ones.
    /// </summary>
    public bool HasSpecialCounts => IsAnalyzed && (Brilliant > 0 || Excellent > 0);
    public string BrilliantText => Brilliant.ToString(CultureInfo.CurrentCulture);
    public string ExcellentText => Excellent.ToString(CultureInfo.CurrentCulture);
    public string DateText => DatePartie.Texte(Date);

    /// <summary>Joueurs, résultat, date : ce qu'annonce le lecteur d'écran au focus de la ligne.</summary>
    public string NomAccessible => $"{White} – {Black}, {ResultText}, {DateText}";

    public bool IsLocalSource => Source == GameSourceKind.Local;
    public bool IsLichessSource => Source == GameSourceKind.Lichess;
    public bool IsChesscomSource => Source == GameSourceKind.Chesscom;
    /// <summary>
    /// Any source kind not listed gives an empty tooltip.
    /// </summary>
    public string SourceTooltip => Source switch
    {
        GameSourceKind.Local => "Local",
        GameSourceKind.Lichess => "Lichess",
        GameSourceKind.Chesscom => "Chess.com",
        _ => string.Empty
    };
}

/// <summary>Une étude trouvée, ligne du panneau « Meilleures études » : un titre, une infobulle
/// et la commande qui l'ouvre.</summary>
public sealed class EtudeTrouvee
{
    public required string Titre { get; init; }
    /// <summary>Phrase d'infobulle, déjà composée.</summary>
    public required string Infobulle { get; init; }
    public required System.Windows.Input.ICommand Ouvrir { get; init; }
}

/// <summary>Une partie d'un compte en ligne (Lichess/Chess.com) affichée dans le panneau « Mes parties » :
/// la manche, les joueurs, l'issue et l'infobulle.</summary>
public sealed class PartieEnLigneAffichee
{
    /// <summary>« rapid 3+2, #18 399 183 », déjà composée.</summary>
    public required string Base { get; init; }
    /// <summary>Les joueurs de la partie.</summary>
    public required string Joueurs { get; init; }
    public required string Resultat { get; init; }
    public required string Detail { get; init; }
    public required string Infobulle { get; init; }
    /// <summary>Indique si la partie peut être ouverte.</summary>
    public required bool Ouvrable { get; init; }
    public required System.Windows.Input.ICommand Ouvrir { get; init; }
}

/// <summary>
/// One online account in the library's account menu, with an on/off toggle whose glyph, tooltip and
/// menu text follow IsActive.
/// </summary>
public sealed class LibraryAccount : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public required Guid Id { get; init; }
    public required string Username { get; init; }
    public LibraryPlatform Platform { get; init; }
    public bool IsEphemeral { get; init; }
    /// <summary>
    /// Accounts start active.
    /// </summary>
    private bool _active = true;
    public bool IsActive
    {
        get => _active;
        // The setter notifies every property that reads IsActive, except ToggleMenuTitle.
        set { _active = value; Notify(nameof(IsActive)); Notify(nameof(CheckGlyph)); Notify(nameof(Tooltip)); }
    }

    /// <summary>La plateforme, lisible (« Lichess », « Chess.com ») plutôt que l'identifiant technique.</summary>
    public string PlatformDisplayName => Platform == LibraryPlatform.Chesscom ? "Chess.com" : "Lichess";

    /// <summary>Icône de la case : cochée quand le compte est actif, vide sinon.</summary>
    public string CheckGlyph => IsActive ? "IconCheckmarkCircleFill" : "IconCircle";

    /// <summary>
    /// As with PlatformDisplayName, any platform other than Chesscom is shown as Lichess.
    /// </summary>
    public string PlatformGlyph => Platform == LibraryPlatform.Chesscom ? "IconGlobe" : "IconPersonCropCircle";
    public bool ShowEphemeralSuffix => IsEphemeral;

    /// <summary>« pseudo · Lichess — session » : le suffixe « session » signale un compte éphémère.</summary>
    public string MenuTitle => IsEphemeral ? $"{Username} · {PlatformDisplayName} — session" : $"{Username} · {PlatformDisplayName}";

    /// <summary>
    /// The tooltip names the action a click would take, so an active account reads "Désactiver …".
    /// </summary>
    public string Tooltip => IsActive ? $"Désactiver {Username} ({PlatformDisplayName})" : $"Activer {Username} ({PlatformDisplayName})";
    public string ToggleMenuTitle => IsActive ? Loc.T("Bibliotheque.Desactiver") : "Activer";
}

/// <summary>Référence à un dossier : identifiant et nom.</summary>
public sealed class LibraryFolderRef
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
}

/// <summary>Un mois calendaire, clé du filtre temporel et libellé du menu.</summary>
public readonly record struct YearMonth(int Year, int Month)
{
    /// <summary>Le mois courant.</summary>
    public static YearMonth CurrentMonth()
    {
        // Uses local time, so the current month follows the machine's clock and time zone.
        DateTime now = DateTime.Now;
        return new YearMonth(now.Year, now.Month);
    }

    /// <summary>Le mois qui précède, en changeant d'année au besoin.</summary>
    public YearMonth Previous() => Month > 1 ? new(Year, Month - 1) : new(Year - 1, 12);

    /// <summary><paramref name="count"/> mois, du courant vers le passé.</summary>
    public static IReadOnlyList<YearMonth> Recent(int count = 24)
    {
        // Returns exactly count months, newest first. A count of 0 gives an empty list, and a
        // negative count makes the List constructor throw. Starting from January, three months
        // give January, then December and November of the previous year.
        List<YearMonth> mois = new(count);
        YearMonth ym = CurrentMonth();
        for (int i = 0; i < count; i++)
        {
            mois.Add(ym);
            ym = ym.Previous();
        }
        return mois;
    }

    /// <summary>« Juin 2026 » : mois et année dans la culture courante, initiale en capitale.</summary>
    public string Label
    {
        get
        {
            // Day 1 only serves to build a valid date. The month name comes from the current
            // culture, and cultures that write it in lower case get their first letter raised
            // below.
            string mois = new DateTime(Year, Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            // The length check keeps an empty string from failing on the index.
            return mois.Length == 0 ? mois : char.ToUpper(mois[0], CultureInfo.CurrentCulture) + mois[1..];
        }
    }
}

public sealed class LibraryFilters
{
    /// <summary>
    /// These keys are the full option sets: a filter holding all of them filters nothing out.
    /// </summary>
    public static readonly IReadOnlyList<string> AllTimeClasses = new[] { "bullet", "blitz", "rapid", "classical" };
    public static readonly IReadOnlyList<string> AllResults = new[] { "win", "loss", "draw" };

    /// <summary>Catégories d'analyse : toutes, analysées, non analysées.</summary>
    public const string AnalysisAll = "all";
    public const string AnalysisAnalyzed = "analyzed";
    public const string AnalysisNotAnalyzed = "notAnalyzed";

    /// <summary>
    /// Both sets start full. ActiveCount counts each group once as soon as one key is missing, so
    /// removing two time classes still adds only 1.
    /// </summary>
    public HashSet<string> TimeClasses { get; } = new(AllTimeClasses);
    public HashSet<string> Results { get; } = new(AllResults);
    public string AnalysisId { get; set; } = AnalysisAll;
    public bool OnlyNonImported { get; set; }
    public bool OnlyInAnalysisQueue { get; set; }

    /// <summary>Filtres réglables dont la valeur n'est pas la valeur initiale.</summary>
    public int ActiveCount =>
        (TimeClasses.Count < AllTimeClasses.Count ? 1 : 0) +
        (Results.Count < AllResults.Count ? 1 : 0) +
        (AnalysisId != AnalysisAll ? 1 : 0) +
        (OnlyNonImported ? 1 : 0) +
        (OnlyInAnalysisQueue ? 1 : 0);

    /// <summary>
    /// Refills the existing sets instead of replacing them, because the set properties are get-only
    /// and callers may hold the instances.
    /// </summary>
    public void Reset()
    {
        TimeClasses.Clear();
        foreach (string c in AllTimeClasses) TimeClasses.Add(c);
        Results.Clear();
        foreach (string r in AllResults) Results.Add(r);
        AnalysisId = AnalysisAll;
        OnlyNonImported = false;
        OnlyInAnalysisQueue = false;
    }

    /// <summary>
    /// Unknown keys are returned unchanged as their own label.
    /// </summary>
    public static string TimeClassLabel(string key) => key switch
    {
        "bullet" => "Bullet",
        "blitz" => "Blitz",
        "rapid" => "Rapid",
        "classical" => "Classical",
        _ => key
    };

    public static string ResultLabel(string key) => key switch
    {
        "win" => Loc.T("Bibliotheque.Gagnees"),
        "loss" => "Perdues",
        "draw" => "Nulles",
        _ => key
    };

    /// <summary>
    /// Any other key, including AnalysisAll and unknown values, gets the "all" label.
    /// </summary>
    public static string AnalysisLabel(string key) => key switch
    {
        AnalysisAnalyzed => Loc.T("Bibliotheque.AnalyseAnalysees"),
        AnalysisNotAnalyzed => Loc.T("Bibliotheque.AnalyseNonAnalysees"),
        _ => Loc.T("Bibliotheque.AnalyseToutes")
    };
}

/// <summary>Ordres de tri de la table.</summary>
public static class LibrarySort
{
    public const string RecentlyAdded = "recentlyOpened";
    public const string GameDate = "datePartie";
    public const string Player = "joueur";
    public const string Default = GameDate;

    /// <summary>
    /// Any id outside the three known values, including null, falls back to Default, which is the
    /// game-date sort.
    /// </summary>
    public static string Sanitize(string id) =>
        id is RecentlyAdded or GameDate or Player ? id : Default;
}
