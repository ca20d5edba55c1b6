using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.MoveList;

public sealed class PairRow : MoveListRow
{
  internal CommentDisplayMode CommentMode { get; set; } = CommentDisplayMode.Compact;

  public PairRow(int number, HalfMove? white, HalfMove? black, bool alt)
  {
    Number = number;
    White = white;
    Black = black;
    // Chosen by the builder so consecutive pair rows alternate shading.
    IsAltRow = alt;
  }

  public int Number { get; }
  public HalfMove? White { get; }
  public HalfMove? Black { get; }
  public bool IsAltRow { get; }

  /// <summary>
  /// Either side may be missing, so the row anchors on whichever move it has.
  /// </summary>
  public override HalfMove? Anchor => White ?? Black;

  /// <summary>"12." for a row that opens on White's move; "12…" when the row holds only Black's
  /// move (after a variation block, or a game that starts with Black to move).</summary>
  public string NumberLabel => White is null && Black is not null ? $"{Number}…" : $"{Number}.";
  public double NumberFontSize => 11 * MoveListControl.TextScale;
  public IBrush NumberBrush => Palette.MoveNumberBrush;
  private bool IsActive => White?.IsCurrent == true || Black?.IsCurrent == true;

  /// <summary>
  /// The current move's highlight takes precedence over alternate-row shading.
  /// </summary>
  public IBrush RowBackground => IsActive ? Palette.ElevatedBrush
                                          : IsAltRow ? Palette.AltRowBrush : Brushes.Transparent;

  /// <summary>
  /// A comment shows only when the mode displays text and the move has one.
  /// </summary>
  public bool HasWhiteComment => CommentDisplayModeInfo.ShowsText(CommentMode) && White?.HasComment == true;

  public bool HasBlackComment => CommentDisplayModeInfo.ShowsText(CommentMode) && Black?.HasComment == true;

  /// <summary>
  /// Returns the row itself so a template can bind to it, or null to hide the comment block.
  /// </summary>
  public PairRow? Bulles => HasWhiteComment || HasBlackComment ? this : null;

  public string WhiteComment => White?.Comment ?? "";

  public string BlackComment => Black?.Comment ?? "";

  public IBrush CommentBackground => Palette.CommentBackgroundBrush;

  public int CommentMaxLines => CommentDisplayModeInfo.MaxLines(CommentMode);

  public double CommentFontSize => CommentDisplayModeInfo.FontSize(CommentMode);

  public FontStyle CommentFontStyle => CommentDisplayModeInfo.FontStyle(CommentMode);

  public double CommentLineHeight => CommentDisplayModeInfo.LineHeight(CommentMode);

  /// <summary>
  /// Article mode uses wider padding, 10 by 8 against 8 by 4.
  /// </summary>
  public Thickness CommentPadding => CommentMode == CommentDisplayMode.Article ? new Thickness(10, 8) : new Thickness(8, 4);

  /// <summary>Narrower number column in article mode so the pull-quote and the
  /// prose line up with the moves above rather than sitting in the gutter.</summary>
  public GridLength CommentGutter => new(CommentMode == CommentDisplayMode.Article ? 12 : 44);

  /// <summary>The comment block sits under the moves, past the number gutter.</summary>
  public Thickness CommentMargin => new(CommentGutter.Value, 1, 8, 3);

  public bool CommentIsArticle => CommentMode == CommentDisplayMode.Article;

  public IBrush CommentRule => CommentMode == CommentDisplayMode.Article ? Palette.Accent45 : Brushes.Transparent;

  public IBrush CommentBackgroundTinted => CommentMode == CommentDisplayMode.Article
      ? Palette.CommentBackgroundStrongBrush : Palette.CommentBackgroundBrush;

  public IBrush CommentForeground => CommentMode == CommentDisplayMode.Article
      ? Palette.TextSecondaryBrush : Palette.TextTertiaryBrush;
}
