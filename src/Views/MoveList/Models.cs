/*
 * Supplies the colours and brushes for a chess move list, plus the row models that move-list
 * templates bind to. MoveListPalette starts from built-in defaults, and Resolve builds a fresh
 * instance from the host control's theme resources for the current variant. HalfMove holds one
 * move's notation, annotations and links to neighbouring moves. It turns them into brushes,
 * weights, sizes and labels by reading whichever palette it has been handed. HalfMove and
 * MoveListRow both announce changes with an empty property name, so a bound row re-reads every
 * value at once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.MoveList;

/// <summary>Colours and pre-built brushes for the move list, resolved from
/// the theme dictionaries with built-in defaults as fallback.</summary>
public sealed class MoveListPalette
{
    /// <summary>Default palette for rows that have not been handed a
    /// resolved one.</summary>
    public static MoveListPalette Fallback { get; } = new MoveListPalette();

    /// <summary>
    /// These defaults serve twice: as the property initialisers of a new palette, and as the
    /// fallbacks Resolve passes when a theme key is missing.
    /// </summary>
    private static readonly Color DefTextPrimary = Color.Parse("#ffffff");
    private static readonly Color DefTextSecondary = Color.Parse("#cccccc");
    private static readonly Color DefTextTertiary = Color.Parse("#aaaacc");
    private static readonly Color DefAccent = Color.Parse("#4a9eff");
    private static readonly Color DefElevated = Color.Parse("#22223a");
    private static readonly Color DefSubtle = Color.Parse("#1e1e38");
    private static readonly Color DefMoveHighlight = Color.Parse("#3a3a6a");
    private static readonly Color DefMoveNumber = Color.Parse("#666688");
    private static readonly Color DefDivider = Color.Parse("#333355");

    public Color Accent { get; private set; } = DefAccent;
    public Color TextPrimary { get; private set; } = DefTextPrimary;
    public Color TextSecondary { get; private set; } = DefTextSecondary;
    public Color TextTertiary { get; private set; } = DefTextTertiary;
    public Color TextMuted => TextTertiary;
    public Color MoveHighlight { get; private set; } = DefMoveHighlight;
    public Color MoveNumber { get; private set; } = DefMoveNumber;
    public Color Divider { get; private set; } = DefDivider;
    public Color BackgroundElevated { get; private set; } = DefElevated;
    public Color BackgroundSubtle { get; private set; } = DefSubtle;
    /// <summary>
    /// These roles have no separate default constant, so Resolve uses the fresh instance's current
    /// value as its fallback.
    /// </summary>
    public Color SuccessColor { get; private set; } = Color.Parse("#56c35c");
    public Color WarningColor { get; private set; } = Color.Parse("#e5a54b");
    public Color ErrorColor { get; private set; } = Color.Parse("#e66666");
    public Color VariationDepth2 { get; private set; } = Color.Parse("#bf5af2");
    public Color VariationDepth3 { get; private set; } = Color.Parse("#40c8e0");
    public Color VariationDepth4 { get; private set; } = Color.Parse("#ff9f0a");

    /// <summary>
    /// Per-instance map from classification to colour, seeded by the constructor and overwritten
    /// entry by entry in Resolve.
    /// </summary>
    private readonly Dictionary<MoveClassification, Color> _classification = new();

    public MoveListPalette()
    {
        _classification[MoveClassification.Brilliant] = Color.Parse("#1baca6");
        _classification[MoveClassification.Excellent] = Color.Parse("#1b98c6");
        _classification[MoveClassification.Best] = Color.Parse("#51a03c");
        _classification[MoveClassification.Great] = Color.Parse("#56c35c");
        _classification[MoveClassification.Good] = Color.Parse("#96bc4b");
        _classification[MoveClassification.Book] = Color.Parse("#c4a86b");
        _classification[MoveClassification.Inaccuracy] = Color.Parse("#e5a54b");
        _classification[MoveClassification.Mistake] = Color.Parse("#e07840");
        _classification[MoveClassification.Missed] = Color.Parse("#bd73c9");
        _classification[MoveClassification.Blunder] = Color.Parse("#e66666");
        _classification[MoveClassification.Forced] = Color.Parse("#8a8f98");
    }

    /// <summary>
    /// An unmapped classification gets the built-in secondary text default, not the theme-resolved
    /// TextSecondary.
    /// </summary>
    public Color ClassificationColor(MoveClassification c)
        => _classification.TryGetValue(c, out var v) ? v : DefTextSecondary;

    public IBrush AccentBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent);
    public IBrush Accent85 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.85);
    public IBrush Accent75 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.75);
    public IBrush Accent90 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.9);
    public IBrush Accent50 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.5);
    public IBrush Accent20 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.2);
    public IBrush Accent15 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.15);
    public IBrush Accent10 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.1);
    public IBrush TextPrimaryBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefTextPrimary);
    public IBrush TextSecondaryBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefTextSecondary);
    public IBrush TextTertiaryBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefTextTertiary);
    public IBrush MoveNumberBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefMoveNumber);
    public IBrush MoveHighlightBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefMoveHighlight);
    public IBrush ElevatedBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefElevated);
    // Theme-invariant white overlay; not re-resolved.
    public IBrush AltRowBrush { get; } = new ImmutableSolidColorBrush(Colors.White, 0.03);
    public IBrush CommentBackgroundBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefSubtle, 0.5);
    public IBrush CommentBackgroundStrongBrush { get; private set; }
        = new ImmutableSolidColorBrush(DefSubtle, 0.8);
    public IBrush Accent45 { get; private set; }
        = new ImmutableSolidColorBrush(DefAccent, 0.45);
    public IBrush BookHeaderBrush { get; private set; }
        = new ImmutableSolidColorBrush(Color.Parse("#a58b5a"), 0.08);
    public IBrush BookBrush { get; private set; }
        = new ImmutableSolidColorBrush(Color.Parse("#a58b5a"));
    // Used for NAG glyphs that have no classification colour.
    public IBrush NagBrush { get; } = new ImmutableSolidColorBrush(Color.Parse("#ff9f0a"));
    /// <summary>
    /// Lazily filled brush cache; Resolve never calls ClassificationBrush, so a freshly resolved
    /// palette returns with this cache empty.
    /// </summary>
    private readonly Dictionary<MoveClassification, IBrush> _classificationBrushes = new();

    /// <summary>
    /// The first request for a classification builds its brush from ClassificationColor and stores
    /// it, and later calls return that same instance.
    /// </summary>
    public IBrush ClassificationBrush(MoveClassification c)
    {
        if (!_classificationBrushes.TryGetValue(c, out var brush))
        {
            brush = new ImmutableSolidColorBrush(ClassificationColor(c));
            _classificationBrushes[c] = brush;
        }
        return brush;
    }

    /// <summary>Tint for a variation at the given nesting depth.</summary>
    public Color VariationTint(int depth) => depth switch
    {
        <= 1 => Accent,
        2 => VariationDepth2,
        3 => VariationDepth3,
        _ => VariationDepth4
    };

    /// <summary>
    /// Index 0 maps to Accent, 1 and 2 to depth colours 2 and 3, and any other value, negative ones
    /// included, to depth 4. By contrast, VariationTint maps depth -1 to Accent.
    /// </summary>
    public Color OptionTint(int index) =>
        index == 0 ? Accent : (index == 1 ? VariationDepth2 : (index == 2 ? VariationDepth3 : VariationDepth4));

    /// <summary>
    /// Matching is exact and case-sensitive; a null or unrecognised outcome, such as "Winning",
    /// falls through to TextMuted.
    /// </summary>
    public Color OutcomeTint(string outcome) => outcome switch
    {
        "winning" => SuccessColor,
        "better" => SuccessColor,
        "worse" => WarningColor,
        "losing" => ErrorColor,
        _ => TextMuted
    };

    /// <summary>Loads every role from the host's resources for its current
    /// theme variant, falling back to the defaults, and rebuilds the
    /// brushes from the resolved colours.</summary>
    public static MoveListPalette Resolve(Control host)
    {
        // Starting from a new instance means every role already holds its default before any
        // lookup runs.
        var p = new MoveListPalette();
        // The variant is read once, so every lookup below resolves against the same theme.
        var theme = host.ActualThemeVariant;

        // Keys are tried in order. A key that is absent, or whose value is neither a Color nor a
        // solid-colour brush, is skipped. For example, a brush under "TextTertiaryColor" wins;
        // otherwise "MlTextTertiaryColor" is tried, then the default.
        Color ResolveColor(Color fallback, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (!host.TryFindResource(key, theme, out var value)) continue;
                if (value is Color c) return c;
                if (value is ISolidColorBrush b) return b.Color;
            }
            return fallback;
        }

        p.Accent = ResolveColor(DefAccent, "AccentColor");
        p.TextPrimary = ResolveColor(DefTextPrimary, "TextPrimaryColor");
        p.TextSecondary = ResolveColor(DefTextSecondary, "TextSecondaryColor");
        p.TextTertiary = ResolveColor(DefTextTertiary, "TextTertiaryColor", "MlTextTertiaryColor");
        p.MoveHighlight = ResolveColor(DefMoveHighlight, "MoveHighlightColor", "MlMoveHighlightColor");
        p.MoveNumber = ResolveColor(DefMoveNumber, "MoveNumberColor", "MlMoveNumberColor");
        p.Divider = ResolveColor(DefDivider, "DividerColor");
        p.BackgroundElevated = ResolveColor(DefElevated, "BackgroundElevatedColor");
        p.BackgroundSubtle = ResolveColor(DefSubtle, "BackgroundSubtleColor");
        p.VariationDepth2 = ResolveColor(p.VariationDepth2, "MlVariationDepth2Color");
        p.VariationDepth3 = ResolveColor(p.VariationDepth3, "MlVariationDepth3Color");
        p.VariationDepth4 = ResolveColor(p.VariationDepth4, "MlVariationDepth4Color");
        p.SuccessColor = ResolveColor(p.SuccessColor, "SuccessColor");
        p.WarningColor = ResolveColor(p.WarningColor, "WarningColor");
        p.ErrorColor = ResolveColor(p.ErrorColor, "ErrorColor");
        // Each enum value is resolved, so afterwards the map holds an entry for every
        // classification. The "…Color" key is tried before the bare resource key.
        foreach (var c in System.Enum.GetValues<MoveClassification>())
        {
            // Values the constructor did not seed fall back to the secondary text default.
            var def = p._classification.TryGetValue(c, out var v) ? v : DefTextSecondary;
            p._classification[c] = ResolveColor(def, MoveClassificationInfo.ResourceKey(c) + "Color",
                                      MoveClassificationInfo.ResourceKey(c));
        }

        // Brushes are built after the colour lookup so they wrap the
        // theme-resolved colours rather than the defaults.
        p.AccentBrush = new ImmutableSolidColorBrush(p.Accent);
        // AltRowBrush and NagBrush are get-only and are not rebuilt here, so they keep their fixed
        // colours whatever the theme.
        p.Accent85 = new ImmutableSolidColorBrush(p.Accent, 0.85);
        p.Accent75 = new ImmutableSolidColorBrush(p.Accent, 0.75);
        p.Accent90 = new ImmutableSolidColorBrush(p.Accent, 0.9);
        p.Accent50 = new ImmutableSolidColorBrush(p.Accent, 0.5);
        p.Accent20 = new ImmutableSolidColorBrush(p.Accent, 0.2);
        p.Accent15 = new ImmutableSolidColorBrush(p.Accent, 0.15);
        p.Accent10 = new ImmutableSolidColorBrush(p.Accent, 0.1);
        p.TextPrimaryBrush = new ImmutableSolidColorBrush(p.TextPrimary);
        p.TextSecondaryBrush = new ImmutableSolidColorBrush(p.TextSecondary);
        p.TextTertiaryBrush = new ImmutableSolidColorBrush(p.TextTertiary);
        p.MoveNumberBrush = new ImmutableSolidColorBrush(p.MoveNumber);
        p.MoveHighlightBrush = new ImmutableSolidColorBrush(p.MoveHighlight);
        p.ElevatedBrush = new ImmutableSolidColorBrush(p.BackgroundElevated);
        p.CommentBackgroundBrush = new ImmutableSolidColorBrush(p.BackgroundSubtle, 0.5);
        p.CommentBackgroundStrongBrush = new ImmutableSolidColorBrush(p.BackgroundSubtle, 0.8);
        p.Accent45 = new ImmutableSolidColorBrush(p.Accent, 0.45);
        // Both book brushes derive from the resolved Book classification colour.
        var book = p.ClassificationColor(MoveClassification.Book);
        p.BookBrush = new ImmutableSolidColorBrush(book);
        p.BookHeaderBrush = new ImmutableSolidColorBrush(book, 0.08);
        return p;
    }
}

/// <summary>One half-move in the move list, with its annotations and the
/// presentation values the row templates bind to.</summary>
public sealed class HalfMove : INotifyPropertyChanged
{
    /// <summary>Palette the control hands every row; Fallback until then.</summary>
    internal MoveListPalette Palette { get; set; } = MoveListPalette.Fallback;

    /// <summary>
    /// Ply and San are fixed at construction. Palette stays the shared Fallback until the control
    /// assigns one, and assigning it raises no notification.
    /// </summary>
    public HalfMove(int ply, string san)
    {
        Ply = ply;
        San = san;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// An empty property name tells bindings that every property may have changed, so one call
    /// refreshes the whole row.
    /// </summary>
    public void RaiseVisualsChanged()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>Id of the document node this move renders (-1 when the
    /// move has no node).</summary>
    public int NodeId { get; set; } = -1;
    /// <summary>
    /// Moves that could be played instead of this one; the preceding move reads this list through
    /// Next to show its branch marker.
    /// </summary>
    public IList<HalfMove> Alternatives { get; } = new List<HalfMove>();
    public DocumentOrigin Origin { get; set; } = DocumentOrigin.Standard;

    public int Ply { get; }
    public string San { get; }
    public string? Comment { get; set; }
    /// <summary>
    /// Ephemeral moves render in italics at reduced opacity.
    /// </summary>
    public bool IsEphemeral { get; set; }
    public bool OutOfBook { get; set; }

    /// <summary>
    /// Hiding clears Shown, which removes the dot and the classification colour. A NAG symbol still
    /// appears, because SymbolText checks Nag before Shown.
    /// </summary>
    internal bool HideClassification { get; set; }

    /// <summary>Font sizes scaled by the move list's text-size setting.</summary>
    public double SanFontSize => (IsVariation ? 11 : 13) * MoveListControl.TextScale;
    public double SymbolFontSize => (IsVariation ? 9 : 11) * MoveListControl.TextScale;
    public double BookFontSize => (IsVariation ? 9 : 10) * MoveListControl.TextScale;
    public double EvalFontSize => 10 * MoveListControl.TextScale;
    public double NumberFontSize => 11 * MoveListControl.TextScale;
    public string Name { get; set; }
    public string? Fen { get; set; }
    public string From { get; set; }
    public string To { get; set; }

    // Arrow (Cal) and square (Csl) annotations; null when the move has none.
    public string? Cal { get; set; }
    public string? Csl { get; set; }
    /// <summary>Seconds on the mover's clock after this half-move.</summary>
    public double? Clock { get; set; }
    public HalfMove? Parent { get; set; }
    public bool IsMainLineNode { get; set; }

    public HalfMove? Next { get; set; }

    /// <summary>Move number and side, read from the position when known,
    /// otherwise derived from the ply and the origin.</summary>
    public int MoveNumber => DocumentOrigin.MoveNumberReaching(Fen) ?? Origin.MoveNumber(Ply);
    public bool IsWhiteMove => DocumentOrigin.MoverIsWhiteReaching(Fen) ?? Origin.IsWhite(Ply);

    /// <summary>
    /// Links the moves in enumeration order by setting each one's Next to its successor. The last
    /// move's Next is left as it was, and an empty sequence returns null.
    /// </summary>
    public static HalfMove Line(IEnumerable<HalfMove> moves)
    {
        HalfMove head = null!, prev = null!;
        foreach (var m in moves)
        {
            if (head == null) head = m;
            if (prev != null) prev.Next = m;
            prev = m;
        }
        return head;
    }

    // Every mutation of a visual state raises VisualsChanged so bound rows repaint.
    private MoveClassification? _classification;
    /// <summary>
    /// The setter notifies even when the value is unchanged.
    /// </summary>
    public MoveClassification? Classification
    { get => _classification; set { _classification = value; RaiseVisualsChanged(); } }
    /// <summary>
    /// Nag raises no notification, so after changing it the owner must call RaiseVisualsChanged for
    /// bound rows to update.
    /// </summary>
    public MoveNag? Nag { get; set; }

    private string? _eval;
    public string? Eval
    { get => _eval; set { _eval = value; RaiseVisualsChanged(); } }
    /// <summary>
    /// IsVariation, ShowEvalColumn and IsEphemeral also do not notify, even though many computed
    /// values depend on them.
    /// </summary>
    internal bool IsVariation { get; set; }
    // Whether this row shows a live eval column.
    internal bool ShowEvalColumn { get; set; }
    private bool _isCurrent;
    public bool IsCurrent
    { get => _isCurrent; internal set { _isCurrent = value; RaiseVisualsChanged(); } }
    private bool _isHighlighted;
    public bool IsHighlighted
    { get => _isHighlighted; internal set { _isHighlighted = value; RaiseVisualsChanged(); } }
    /// <summary>
    /// For example, a NAG whose DisplayClassification is non-null overrides any stored
    /// Classification; a NAG that maps to null falls back to Classification.
    /// </summary>
    public MoveClassification? Shown => HideClassification
        ? null
        // A NAG's display classification takes precedence over the stored one.
        : (Nag is { } n ? MoveNagInfo.DisplayClassification(n) : null) ?? Classification;
    public string SanText => Notation.Styled(San);
    // Null for unclassified and Book moves; otherwise the classification colour.
    private System.Nullable<Color> SanColor =>
        Shown switch
        {
            { } c and not MoveClassification.Book => Palette.ClassificationColor(c),
            _ => null
        };
    /// <summary>
    /// True exactly when SanColor is non-null: a classification is shown and it is not Book.
    /// </summary>
    public bool ShowClassDot => Shown switch { { } c and not MoveClassification.Book => true, _ => false };
    /// <summary>
    /// A Book move still gets a brush here, but ShowClassDot keeps its dot hidden.
    /// </summary>
    public IBrush ClassDotBrush => Shown is { } c ? Palette.ClassificationBrush(c) : Brushes.Transparent;
    public IBrush SanBrush
    {
        get
        {
            // The order matters. A variation is primary when current and accent otherwise,
            // ignoring its classification. A current main-line move is primary. Otherwise the
            // classification colour gets a new brush on every read, and unclassified or Book moves
            // get secondary text.
            if (IsVariation) return IsCurrent ? Palette.TextPrimaryBrush : Palette.AccentBrush;
            if (IsCurrent) return Palette.TextPrimaryBrush;
            return SanColor is { } c ? new ImmutableSolidColorBrush(c) : Palette.TextSecondaryBrush;
        }
    }
    /// <summary>
    /// Only variations react to IsHighlighted. Main-line moves go SemiBold when current and Normal
    /// otherwise.
    /// </summary>
    public FontWeight SanWeight =>
        IsVariation ? (IsCurrent || IsHighlighted ? FontWeight.Bold : FontWeight.Medium)
                    : (IsCurrent ? FontWeight.SemiBold : FontWeight.Normal);
    public FontStyle SanStyle => IsEphemeral ? FontStyle.Italic : FontStyle.Normal;

    /// <summary>
    /// Unlike the dot, a Book classification does produce a symbol here. The text is empty only
    /// when there is neither a NAG nor a shown classification.
    /// </summary>
    public string SymbolText => Nag is { } n ? MoveNagInfo.Symbol(n)
                                             : Shown is { } c ? MoveClassificationInfo.Symbol(c) : "";
    public bool HasSymbol => SymbolText.Length > 0;

    /// <summary>Variation rows use the tertiary text colour. A NAG uses its
    /// display classification's colour, or the NAG brush when it has none;
    /// otherwise the shown classification's colour.</summary>
    public IBrush SymbolBrush
    {
        get
        {
            // Variation rows keep a neutral symbol colour even when they carry a NAG or a
            // classification.
            if (IsVariation) return Palette.TextTertiaryBrush;
            if (Nag is { } n)
                return MoveNagInfo.DisplayClassification(n) is { } nc
                    ? Palette.ClassificationBrush(nc)
                    : Palette.NagBrush;
            return Shown is { } c
                ? Palette.ClassificationBrush(c)
                : Palette.TextTertiaryBrush;
        }
    }
    public IBrush CellBackground
    {
        get
        {
            // A current main-line move with a classification colour gets that colour at 0.12
            // opacity. Current variations and unclassified moves get the highlight brush. A
            // highlighted move that is not current gets Accent20, and anything else stays
            // transparent.
            if (IsCurrent)
                return !IsVariation && SanColor is { } c
                    ? new ImmutableSolidColorBrush(c, 0.12)
                    : Palette.MoveHighlightBrush;
            return IsHighlighted ? Palette.Accent20 : Brushes.Transparent;
        }
    }
    public IBrush EphemeralStroke => Palette.Accent50;
    public IBrush HighlightStroke => Palette.Accent90;
    /// <summary>SAN and symbol fade together on ephemeral moves.</summary>
    public double ContentOpacity => IsEphemeral ? 0.55 : 1;

    public bool HasComment => !string.IsNullOrEmpty(Comment);
    public IBrush AccentBrush => Palette.AccentBrush;
    public double CommentDotSize => IsVariation ? 3 : 4;

    // Branch affordance: alternatives to the following move.
    public int BranchCount => Next?.Alternatives.Count ?? 0;
    public bool HasBranch => BranchCount > 0;
    public IBrush BranchBrush => Palette.Accent75;
    public double BranchGlyphSize => IsVariation ? 7 : 8;
    public double BranchCountSize => IsVariation ? 8 : 9;
    public string BranchTooltip
    {
        get
        {
            // No next move, or one with no alternatives, gives an empty tooltip. Otherwise the
            // count comes first, with singular wording for exactly one alternative and plural
            // wording for more, followed by the styled SANs joined by commas.
            var alts = Next?.Alternatives;
            if (alts == null || alts.Count == 0) return "";
            var lines = string.Join(", ", alts.Select(a => Notation.Styled(a.San)));
            return alts.Count == 1 ? $"1 suite alternative : {lines}"
                                   : $"{alts.Count} suites alternatives : {lines}";
        }
    }

    public double OutOfBookSize => IsVariation ? 9 : 10;
    public double SymbolSize => IsVariation ? 9 : 11;
    /// <summary>
    /// Both conditions must hold: the row must have the eval column enabled and carry a non-empty
    /// eval string.
    /// </summary>
    public bool ShowEval => ShowEvalColumn && !string.IsNullOrEmpty(Eval);
    /// <summary>Empty when there is no eval.</summary>
    public string EvalText => Eval ?? "";
    public IBrush EvalBrush => Palette.TextTertiaryBrush;
    /// <summary>
    /// For move 12, white reads "12." and black reads "12 ...". NumberedLabel instead joins the
    /// number to SanText directly: "12." for white and "12…" for black, with no space.
    /// </summary>
    public string VariationNumberLabel => IsWhiteMove ? $"{MoveNumber}." : $"{MoveNumber} ...";
    public string NumberedLabel => IsWhiteMove ? $"{MoveNumber}.{SanText}" : $"{MoveNumber}…{SanText}";

    /// <summary>
    /// Uses the raw San rather than the styled SanText.
    /// </summary>
    public override string ToString() => $"{Ply}. {San}";
}

/// <summary>Base for move-list projection rows.</summary>
public abstract class MoveListRow : INotifyPropertyChanged
{
    /// <summary>Palette the control hands every row; Fallback until then.</summary>
    internal MoveListPalette Palette { get; set; } = MoveListPalette.Fallback;

    /// <summary>
    /// The half-move that a row represents.
    /// </summary>
    public abstract HalfMove Anchor { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised with an empty property name, as in HalfMove, so every binding on the row is re-read.
    /// </summary>
    public void RaiseVisualsChanged()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

}
