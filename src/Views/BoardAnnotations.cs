using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Input;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// Les couleurs d'annotation : choisies au clavier, écrites en lettres dans le
/// PGN.
public static class AnnotationColors {
    /// Shift vert, Alt bleu, Ctrl jaune, défaut rouge.
    public static AnnotationColor ForModifiers(KeyModifiers modifiers) {
        // Modifiers are tested in this order, so Shift wins over Alt and Alt over Ctrl when
        // several are held.
        if (modifiers.HasFlag(KeyModifiers.Shift)) return AnnotationColor.Green;
        if (modifiers.HasFlag(KeyModifiers.Alt)) return AnnotationColor.Blue;
        if (modifiers.HasFlag(KeyModifiers.Control)) return AnnotationColor.Yellow;
        return AnnotationColor.Red;
    }

    /// La lettre d'un tracé dans le PGN.
    public static char Letter(this AnnotationColor color) => color switch {
        AnnotationColor.Green => 'G',
        AnnotationColor.Red => 'R',
        AnnotationColor.Yellow => 'Y',
        _ => 'B'
    };

    /// La couleur d'une lettre de jeton `[%cal]` ou `[%csl]`, ou null.
    public static AnnotationColor? FromLetter(char letter) => letter switch {
        'G' => AnnotationColor.Green,
        'R' => AnnotationColor.Red,
        'Y' => AnnotationColor.Yellow,
        'B' => AnnotationColor.Blue,
        _ => null
    };
}

/// Les annotations dessinées par l'utilisateur sur l'échiquier : flèches et
/// cercles de couleur, l'usage de Chess.com et Lichess.
///
/// Elles vivent dans le commentaire PGN du coup, en directives `[%cal]` et
/// `[%csl]`.
public sealed record BoardAnnotations {
    public static readonly BoardAnnotations Empty = new();

    /// <summary>
    /// Captures the directive name and everything up to the first ']' as its body; directives other
    /// than cal and csl are removed from the text without being kept.
    /// </summary>
    private static readonly Regex DirectivePattern =
        new(@"\[%(\w+)\s+([^\]]*)\]", RegexOptions.Compiled);

    public IReadOnlyList<BoardArrow> Arrows { get; init; } = Array.Empty<BoardArrow>();

    public IReadOnlyList<BoardCircle> Circles { get; init; } = Array.Empty<BoardCircle>();

    public BoardAnnotations() { }

    public BoardAnnotations(IReadOnlyList<BoardArrow> arrows, IReadOnlyList<BoardCircle> circles) {
        // A null list becomes an empty one, so Arrows and Circles are never null.
        Arrows = arrows ?? Array.Empty<BoardArrow>();
        Circles = circles ?? Array.Empty<BoardCircle>();
    }

    public bool IsEmpty => Arrows.Count == 0 && Circles.Count == 0;

    /// Ajoute la flèche, change sa couleur, ou la retire si elle porte déjà
    /// cette couleur.
    public BoardAnnotations ToggleArrow(string from, string to, AnnotationColor color) {
        var list = Arrows.ToList();
        // Arrows are matched on both squares in order, so e2e4 and e4e2 are different arrows.
        var index = list.FindIndex(a => a.From == from && a.To == to);
        if (index >= 0) {
            // Same colour removes, another colour replaces in place, so the arrow keeps its
            // position in the list.
            if (list[index].Annotation == color) list.RemoveAt(index);
            else list[index] = BoardArrow.User(from, to, color);
        } else {
            list.Add(BoardArrow.User(from, to, color));
        }
        return this with { Arrows = list };
    }

    public BoardAnnotations ToggleCircle(string square, AnnotationColor color) {
        var list = Circles.ToList();
        // Only one circle is kept per square; a new colour replaces the old one.
        var index = list.FindIndex(c => c.Square == square);
        if (index >= 0) {
            if (list[index].Color == color) list.RemoveAt(index);
            else list[index] = new BoardCircle(square, color);
        } else {
            list.Add(new BoardCircle(square, color));
        }
        return this with { Circles = list };
    }

    /// Les jetons `[%cal]` des seules flèches de l'utilisateur : celles du
    /// moteur n'ont pas de jeton.
    public string Cal => string.Join(",",
        Arrows.Select(a => a.PgnToken).Where(t => t != null));

    /// <summary>
    /// Every circle yields a token; unlike arrows, none is filtered out.
    /// </summary>
    public string Csl => string.Join(",", Circles.Select(c => c.PgnToken));

    public string PgnDirectives {
        get {
            var parts = new List<string>(2);
            var cal = Cal;
            if (cal.Length > 0) parts.Add($"[%cal {cal}]");
            var csl = Csl;
            if (csl.Length > 0) parts.Add($"[%csl {csl}]");
            return string.Join(" ", parts);
        }
    }

    /// Le texte du coup mêlé à ses annotations : ce que devient son `{...}`
    /// dans le PGN.
    public string ComposeComment(string text) {
        var body = text?.Trim() ?? string.Empty;
        var directives = PgnDirectives;
        // With no text and no directives the comment is null rather than empty, so the caller can
        // omit the `{...}` entirely.
        if (body.Length == 0) return directives.Length == 0 ? null : directives;
        // Text is placed before the directives, for example "Good move [%cal Ge2e4]".
        return directives.Length == 0 ? body : $"{body} {directives}";
    }

    /// Le texte à l'envers de ComposeComment : les annotations sortent du
    /// commentaire, le texte en clair reste pour l'affichage.
    public static (BoardAnnotations Annotations, string Text) FromComment(string comment) {
        if (string.IsNullOrEmpty(comment)) return (Empty, string.Empty);

        var arrows = new List<BoardArrow>();
        var circles = new List<BoardCircle>();
        var text = new StringBuilder();
        var cursor = 0;
        foreach (Match match in DirectivePattern.Matches(comment)) {
            // The text between directives is kept and each directive is cut out, so text around
            // several directives is joined without them.
            text.Append(comment, cursor, match.Index - cursor);
            cursor = match.Index + match.Length;

            var body = match.Groups[2].Value;
            switch (match.Groups[1].Value) {
                case "cal":
                    // Invalid tokens are skipped one by one, so one bad token does not drop the
                    // rest of the directive.
                    foreach (var token in Tokens(body)) {
                        var arrow = ParseArrow(token);
                        if (arrow != null) arrows.Add(arrow);
                    }
                    break;
                case "csl":
                    foreach (var token in Tokens(body)) {
                        var circle = ParseCircle(token);
                        if (circle != null) circles.Add(circle);
                    }
                    break;
            }
        }
        text.Append(comment, cursor, comment.Length - cursor);

        // When nothing parses, the shared Empty instance is returned.
        var annotations = arrows.Count == 0 && circles.Count == 0
            ? Empty
            : new BoardAnnotations(arrows, circles);
        return (annotations, text.ToString().Trim());

        static IEnumerable<string> Tokens(string body) =>
            body.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0);
    }

    /// Une flèche `Rh7h5` du PGN : couleur, case de départ, case d'arrivée ;
    /// null si le jeton est invalide.
    public static BoardArrow? ParseArrow(string token) {
        // Exactly five characters: one colour letter and two squares, e.g. "Rh7h5" gives red from
        // h7 to h5.
        if (token.Length != 5) return null;
        if (AnnotationColors.FromLetter(token[0]) is not { } color) return null;
        var from = token.Substring(1, 2);
        var to = token.Substring(3, 2);
        // Both squares must be accepted by BoardGeometry.Parse, or the whole token is rejected.
        if (BoardGeometry.Parse(from) == null || BoardGeometry.Parse(to) == null) return null;
        return BoardArrow.User(from, to, color);
    }

    public static BoardCircle? ParseCircle(string token) {
        // Three characters: colour letter and square, e.g. "Gd4".
        if (token.Length != 3) return null;
        if (AnnotationColors.FromLetter(token[0]) is not { } color) return null;
        var square = token.Substring(1, 2);
        return BoardGeometry.Parse(square) == null ? null : new BoardCircle(square, color);
    }
}

/// Ce qui a changé dans les annotations.
public sealed class BoardAnnotationsChangedEventArgs(
    BoardAnnotations annotations, BoardAnnotationChange change) : EventArgs {
    public BoardAnnotations Annotations { get; } = annotations;
    public BoardAnnotationChange Change { get; } = change;
    public string PgnDirectives => Annotations.PgnDirectives;
}
