using System.Collections.Generic;
using Avalonia.Media;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.MoveList;

/// <summary>
/// Présentation graphique des classifications de coups : leur libellé,
/// leur symbole et la clé de leur ressource.
/// </summary>
public static class MoveClassificationInfo
{
  /// <summary>L'ordre d'affichage des légendes.</summary>
  public static readonly IReadOnlyList<MoveClassification> DisplayOrder = new[]
  {
    MoveClassification.Brilliant,
    MoveClassification.Excellent,
    MoveClassification.Best,
    MoveClassification.Great,
    MoveClassification.Good,
    MoveClassification.Book,
    MoveClassification.Forced,
    MoveClassification.Inaccuracy,
    MoveClassification.Mistake,
    MoveClassification.Missed,
    MoveClassification.Blunder,
  };

  /// <summary>Le qualificatif affiché.</summary>
  public static string Label(this MoveClassification c) => c switch
  {
    MoveClassification.Brilliant => Loc.T("Classification.Brillant"),
    MoveClassification.Excellent => Loc.T("Classification.Excellent"),
    MoveClassification.Book => Loc.T("Classification.Theorique"),
    MoveClassification.Best => Loc.T("Classification.Meilleur"),
    MoveClassification.Great => Loc.T("Classification.TresBien"),
    MoveClassification.Good => Loc.T("Classification.Bon"),
    MoveClassification.Inaccuracy => Loc.T("Classification.Imprecision"),
    MoveClassification.Mistake => Loc.T("Classification.Erreur"),
    MoveClassification.Missed => Loc.T("Classification.Manque"),
    MoveClassification.Blunder => Loc.T("Classification.Gaffe"),
    MoveClassification.Forced => Loc.T("Classification.Force"),
    _ => "",
  };

  /// <summary>Le symbole de la classification.</summary>
  public static string Symbol(this MoveClassification c) => c switch
  {
    MoveClassification.Brilliant => "‼",
    MoveClassification.Excellent => "!",
    MoveClassification.Book => "B",
    MoveClassification.Best => "★",
    MoveClassification.Great => "✓",
    MoveClassification.Good => "",
    MoveClassification.Inaccuracy => "?!",
    MoveClassification.Mistake => "?",
    MoveClassification.Missed => "✕",
    MoveClassification.Blunder => "??",
    MoveClassification.Forced => "→",
    _ => "",
  };

  /// <summary>
  /// La glyphe de la classification : le symbole, ou « ● » pour « Bon »
  /// qui n'en a pas.
  /// </summary>
  public static string Glyph(this MoveClassification c)
    => c == MoveClassification.Good ? "●" : c.Symbol();

  /// <summary>Clé de ressource de la gemme, ex. <c>Cls&lt;Classe&gt;</c>.</summary>
  public static string ResourceKey(this MoveClassification c)
    => "Cls" + c.ToString();

  /// <summary>
  /// Classe d'un nom texte ; <c>null</c> s'il n'en désigne aucune.
  /// </summary>
  public static MoveClassification? Parse(string key) => key?.ToLowerInvariant() switch
  {
    "brilliant" => MoveClassification.Brilliant,
    "excellent" => MoveClassification.Excellent,
    "book" => MoveClassification.Book,
    "best" => MoveClassification.Best,
    "great" => MoveClassification.Great,
    "good" => MoveClassification.Good,
    "inaccuracy" => MoveClassification.Inaccuracy,
    "mistake" => MoveClassification.Mistake,
    "missed" => MoveClassification.Missed,
    "blunder" => MoveClassification.Blunder,
    "forced" => MoveClassification.Forced,
    _ => null,
  };

  /// <summary>Clé dans le dictionnaire <c>ClassificationStyles</c>.</summary>
  public static string Key(this MoveClassification c)
    => c.ToString().ToLowerInvariant();
}

/// <summary>
/// Présentation graphique des NAG portés par la notation.
/// </summary>
public static class MoveNagInfo
{
  /// <summary>
  /// La classification qu'un NAG <i>affiche</i> ; <c>null</c> pour un NAG
  /// qui n'en a pas.
  /// </summary>
  public static MoveClassification? DisplayClassification(this MoveNag n) => n switch
  {
    MoveNag.Good => MoveClassification.Excellent,
    MoveNag.Brilliant => MoveClassification.Brilliant,
    MoveNag.Mistake => MoveClassification.Mistake,
    MoveNag.Blunder => MoveClassification.Blunder,
    MoveNag.Dubious => MoveClassification.Inaccuracy,
    _ => null,
  };

  /// <summary>Le symbole graphique du NAG.</summary>
  public static string Symbol(this MoveNag n) => n switch
  {
    MoveNag.Good => "!",
    MoveNag.Mistake => "?",
    MoveNag.Brilliant => "!!",
    MoveNag.Blunder => "??",
    MoveNag.Interesting => "!?",
    MoveNag.Dubious => "?!",
    _ => "",
  };
}

/// <summary>
/// Présentation graphique de <see cref="VariationDisplayMode"/>.
/// </summary>
public static class VariationDisplayModeInfo
{
  /// <summary>Profondeur maximale des variations montrées.</summary>
  public static int MaxDepth(this VariationDisplayMode m) => m switch
  {
    VariationDisplayMode.All => int.MaxValue,
    VariationDisplayMode.Principal => 1,
    VariationDisplayMode.None => 0,
    _ => 0,
  };

  /// <summary>Le mode suivant dans le cycle des trois boutons.</summary>
  public static VariationDisplayMode Next(this VariationDisplayMode m) => m switch
  {
    VariationDisplayMode.All => VariationDisplayMode.Principal,
    VariationDisplayMode.Principal => VariationDisplayMode.None,
    _ => VariationDisplayMode.All,
  };
}

/// <summary>
/// Présentation graphique de <see cref="CommentDisplayMode"/>.
/// </summary>
public static class CommentDisplayModeInfo
{
  /// <summary>Le mode suivant dans le cycle des trois boutons.</summary>
  public static CommentDisplayMode Next(this CommentDisplayMode m) => m switch
  {
    CommentDisplayMode.Hidden => CommentDisplayMode.Compact,
    CommentDisplayMode.Compact => CommentDisplayMode.Article,
    _ => CommentDisplayMode.Hidden,
  };

  /// <summary>Si les commentaires sont affichés.</summary>
  public static bool ShowsText(this CommentDisplayMode m)
    => m != CommentDisplayMode.Hidden;

  /// <summary>Nombre maximal de lignes par commentaire (0 = illimité).</summary>
  public static int MaxLines(this CommentDisplayMode m)
    => m == CommentDisplayMode.Compact ? 2 : 0;

  /// <summary>Taille de la police du commentaire.</summary>
  public static double FontSize(this CommentDisplayMode m)
    => (m == CommentDisplayMode.Article ? 12 : 11) * MoveListControl.TextScale;

  /// <summary>Style de la police du commentaire.</summary>
  public static FontStyle FontStyle(this CommentDisplayMode m)
    => m == CommentDisplayMode.Article ? Avalonia.Media.FontStyle.Normal : Avalonia.Media.FontStyle.Italic;

  /// <summary>Interligne du commentaire ; NaN = automatique.</summary>
  public static double LineHeight(this CommentDisplayMode m)
    => m == CommentDisplayMode.Article ? FontSize(m) + 5 : double.NaN;
}
