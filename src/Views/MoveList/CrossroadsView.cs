using Avalonia;
using Dallenex.Windows.Localization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Dallenex.Windows.Views.MoveList;

/// <summary>
/// Un carrefour de la liste des coups, rendu en carte. Il suit le carrefour
/// porté par son <c>DataContext</c> et se rebâtit quand son contenu visible
/// change.
/// </summary>
public sealed class CrossroadsView : ContentControl
{
  /// <summary>Le carrefour source.</summary>
  private CrossroadsRow _row;

  /// <summary>Le propriétaire de la liste, pour le clic et le dépliage.</summary>
  private MoveListControl _owner;

  /// <summary>La signature du dernier rendu.</summary>
  private string _signature;

  /// <summary>La vue est dans l'arbre visuel.</summary>
  private bool _attached;

  // --- DataContext ---

  /// <inheritdoc />
  protected override void OnDataContextChanged(System.EventArgs e)
  {
    base.OnDataContextChanged(e);
    Attach(DataContext as CrossroadsRow);
  }

  // --- Arbre visuel ---

  /// <inheritdoc />
  protected override void OnAttachedToVisualTree(
    VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    _owner = this.FindAncestorOfType<MoveListControl>();
    _attached = true;
    // Dropping the stored signature forces the next RebuildIfNeeded to rebuild, since the owner
    // found just above is part of the signature and may differ from the last rendered one.
    _signature = null;
    Attach(DataContext as CrossroadsRow);
    RebuildIfNeeded();
  }

  /// <inheritdoc />
  protected override void OnDetachedFromVisualTree(
    VisualTreeAttachmentEventArgs e)
  {
    base.OnDetachedFromVisualTree(e);
    _attached = false;
    // Detaching unsubscribes from the row so a view out of the tree does not keep reacting to it;
    // re-attaching or a later DataContext change subscribes again through Attach.
    if (_row is not null) _row.PropertyChanged -= OnRowChanged;
    _row = null;
    _signature = null;
  }

  /// <summary>Suit le carrefour porté par la rangée.</summary>
  private void Attach(CrossroadsRow row)
  {
    // The same row keeps its single subscription; without this test, re-assigning it would add a
    // second handler.
    if (ReferenceEquals(_row, row)) return;
    if (_row is not null) _row.PropertyChanged -= OnRowChanged;
    _row = row;
    if (_row is not null) _row.PropertyChanged += OnRowChanged;
    // A new row always rebuilds once while attached, even if its content would give the same
    // signature as the previous row.
    _signature = null;
    if (_attached) RebuildIfNeeded();
  }

  /// <summary>Le carrefour a changé d'état.</summary>
  private void OnRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    => RebuildIfNeeded();

  /// <summary>Rebâtit si le contenu visible a changé.</summary>
  private void RebuildIfNeeded()
  {
    // With no row there is no signature to compare, so the content is cleared every time.
    if (_row is null)
    {
      Rebuild();
      return;
    }

    string next = Signature(_row);
    if (next == _signature) return;
    _signature = next;
    Rebuild();
  }

  /// <summary>
  /// Empreinte du contenu rendu. Inclut le propriétaire, le mode des
  /// commentaires, l'échelle du texte, la palette, l'étude en cours et
  /// l'état des options et de leurs enfants.
  /// </summary>
  private string Signature(CrossroadsRow row)
  {
    var sb = new System.Text.StringBuilder(64);
    // The first character tells a render made before the owner was found apart from one made
    // after, because both fall back to the same defaults.
    sb.Append(_owner is null ? '0' : '1')
      .Append('|').Append((int)(_owner?.CommentMode ?? CommentDisplayMode.Compact))
      .Append('|').Append(MoveListControl.TextScale)
      .Append('|').Append(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(row.Palette))
      .Append('|').Append(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_owner?.StudyAnalysis))
      .Append('|');
    AppendOptions(sb, row.Options);
    return sb.ToString();
  }

  /// <summary>Ajoute l'état de chaque option, commentaires et enfants compris.</summary>
  private static void AppendOptions(System.Text.StringBuilder sb, System.Collections.Generic.IReadOnlyList<CrossroadsOption> options)
  {
    foreach (CrossroadsOption option in options)
    {
      sb.Append(option.Letter)
        .Append(option.ContainsCurrent ? '*' : '.')
        .Append(option.IsExpanded ? '+' : '-')
        .Append(option.LossLabel).Append(';');
      // A comment counts through its length and its string hash, so an edit of the text changes
      // the signature without copying the whole comment into it.
      foreach (HalfMove m in option.Moves)
        if (m.HasComment) sb.Append(m.Ply).Append('#').Append(m.Comment.Length)
          .Append(':').Append(m.Comment.GetHashCode()).Append(';');
      // Brackets delimit each sub-crossroads, so nested options cannot be confused with following
      // siblings in the flat string.
      foreach (CrossroadsRow child in option.SubCrossroads)
      {
        sb.Append('[');
        AppendOptions(sb, child.Options);
        sb.Append(']');
      }
    }
  }

  /// <summary>Rebâtit le contenu.</summary>
  private void Rebuild()
  {
    if (_row is null)
    {
      Content = null;
      return;
    }

    Content = new CarrefourAffiche(
      _row,
      _owner?.Palette ?? MoveListPalette.Fallback,
      _owner?.StudyAnalysis,
      coup => _owner?.ReportClick(coup),
      (option, rangee) => _owner?.ExpandOption(option, rangee),
      _owner?.CommentMode ?? CommentDisplayMode.Compact);
  }

  /// <summary>Formate une évaluation en pions.</summary>
  internal static string FormatPawns(double? cp, int? mate)
    => Services.EvalFormat.Pions(cp, mate);
}

/// <summary>
/// La file des coups d'une option de carrefour, rendus en jetons.
/// </summary>
public sealed class CrossroadsChainView : MoveFlowPanel
{
  /// <summary>Propriété de la file affichée.</summary>
  public static readonly StyledProperty<CrossroadsOption> OptionProperty =
    AvaloniaProperty.Register<CrossroadsChainView, CrossroadsOption>(
      nameof(Option));

  /// <summary>La file à représenter.</summary>
  public CrossroadsOption Option
  {
    get => GetValue(OptionProperty);
    set => SetValue(OptionProperty, value);
  }

  /// <summary>Les coups déjà rendus.</summary>
  private System.Collections.Generic.List<HalfMove> _rendered = new();

  /// <summary>Le propriétaire, pour le suivi et les couleurs.</summary>
  private MoveListControl _owner;

  /// <summary>La vue est dans l'arbre visuel.</summary>
  private bool _attached;

  /// <inheritdoc />
  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    // A new option always rebuilds fully; before the view is attached, the rebuild waits for
    // OnAttachedToVisualTree.
    if (change.Property == OptionProperty && _attached) Rebuild(force: true);
  }

  /// <inheritdoc />
  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    _attached = true;
    _owner = this.FindAncestorOfType<MoveListControl>();
    Rebuild(force: true);
  }

  /// <inheritdoc />
  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnDetachedFromVisualTree(e);
    _attached = false;
  }

  /// <summary>Bâtit ou retouche les jetons.</summary>
  private void Rebuild(bool force)
  {
    CrossroadsOption option = Option;
    if (option is null)
    {
      Children.Clear();
      _rendered = new();
      return;
    }

    var visible = option.Moves;
    // Without force, the tokens are kept when the move list holds the same HalfMove references in
    // the same order.
    if (!force && visible.Count == _rendered.Count
      && !System.Linq.Enumerable.Any(System.Linq.Enumerable.Where(
        _rendered, (m, i) => m != visible[i])))
      return;

    // A copy is stored so that later changes to the option's list show up as a difference at the
    // next comparison.
    _rendered = System.Linq.Enumerable.ToList(visible);
    Children.Clear();

    MoveListPalette palette = _owner?.Palette ?? MoveListPalette.Fallback;
    for (int i = 0; i < visible.Count; i++)
    {
      HalfMove m = visible[i];
      bool first = i == 0;

      // Le numéro précède chaque coup blanc et le premier coup : un
      // carrefour peut commencer sur un coup noir.
      if (m.IsWhiteMove || first)
        Children.Add(new TextBlock
        {
          Text = m.VariationNumberLabel,
          FontSize = 10 * MoveListControl.TextScale,
          FontWeight = FontWeight.SemiBold,
          Foreground = palette.TextTertiaryBrush,
          VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

      Children.Add(BuildToken(m));
    }
  }

  /// <summary>Le jeton d'un coup.</summary>
  private Control BuildToken(HalfMove move) => new JetonDeCoup(move, _owner);
}
