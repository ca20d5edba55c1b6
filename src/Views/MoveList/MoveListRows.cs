using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.MoveList;

/// <summary>
/// One alternative of a crossroads: the variation that starts at <see cref="Root"/>, labelled by a letter.
/// </summary>
public sealed class CrossroadsOption
{
  /// <summary>
  /// Moves is collected from root along Next, so it holds only the variation's own line;
  /// sub-alternatives appear through SubCrossroads.
  /// </summary>
  public CrossroadsOption(HalfMove root, string letter, double? loss, IReadOnlyList<CrossroadsRow> subCrossroads)
  {
    Root = root;
    Letter = letter;
    Loss = loss;
    SubCrossroads = subCrossroads;
    Moves = MoveListRowModel.CollectVariationMoves(root);
  }

  /// <summary>
  /// The variation's first move.
  /// </summary>
  public HalfMove Root { get; }
  /// <summary>
  /// Every move of this group, root first.
  /// </summary>
  public IReadOnlyList<HalfMove> Moves { get; }
  /// <summary>
  /// Its letter.
  /// </summary>
  public string Letter { get; }
  /// <summary>
  /// Its loss, when known.
  /// </summary>
  public double? Loss { get; }
  /// <summary>
  /// The crossroads found on this group's own later moves.
  /// </summary>
  public IReadOnlyList<CrossroadsRow> SubCrossroads { get; }
  /// <summary>
  /// Whether this group is shown expanded.
  /// </summary>
  public bool IsExpanded { get; internal set; }

  /// <summary>The number of crossroads nested below this group, at every level.</summary>
  public int NestedCrossroadsCount =>
    SubCrossroads.Count + SubCrossroads.Sum(r => r.Options.Sum(o => o.NestedCrossroadsCount));

  /// <summary>
  /// A loss below 3 shows as "="; otherwise it is rounded and prefixed with a minus sign, e.g. 4.6
  /// shows as "−5". No loss gives an empty label.
  /// </summary>
  public string LossLabel =>
    Loss is { } l ? (l < 3 ? "=" : $"−{Math.Round(l)}") : "";
  /// <summary>Whether the current or a highlighted move lies in this group.</summary>
  public bool ContainsCurrent =>
    Moves.Any(m => m.IsCurrent || m.IsHighlighted);

  /// <summary>
  /// As <see cref="ContainsCurrent"/>, but anywhere in the crossroads nested below this group.
  /// </summary>
  public bool SubtreeHoldsCurrent =>
    SubCrossroads.Any(row => row.Options.Any(o => o.ContainsCurrent || o.SubtreeHoldsCurrent));
}

/// <summary>
/// A row listing the alternatives to a move, nested by depth.
/// </summary>
public sealed class CrossroadsRow : MoveListRow
{
  /// <summary>
  /// Rows deeper than this share the indent of depth 3: depth 1 gives 34, depth 2 gives 44, depth 3
  /// and beyond give 54.
  /// </summary>
  public const int MaxIndentDepth = 3;
  public const int CollapsedFromDepth = 3;

  public CrossroadsRow(HalfMove replaced, IReadOnlyList<CrossroadsOption> options, int depth, double? replacedLoss)
  {
    Replaced = replaced;
    Options = options;
    Depth = depth;
    ReplacedLoss = replacedLoss;
  }

  public HalfMove Replaced { get; }
  public IReadOnlyList<CrossroadsOption> Options { get; }
  public int Depth { get; }
  public double? ReplacedLoss { get; }
  public override HalfMove? Anchor => Replaced;
  public double Indent => 34 + (Math.Min(Depth, CrossroadsRow.MaxIndentDepth) - 1) * 10;
  /// <summary>The card's margin in the list: indented by depth, clear of the right edge.</summary>
  public Thickness IndentMargin => new(Indent, 2, 8, 2);

  /// <summary>
  /// Whether the first option loses less than the replaced move by more than one.
  /// </summary>
  public bool BestOptionBeatsStudyChoice
  {
    get
    {
      // With no loss for the replaced move or no options there is nothing to compare, so the flag
      // stays off.
      if (ReplacedLoss is not { } replaced || Options.Count == 0)
        return false;

      // Only the first option is compared, e.g. best 2.0 against replaced 3.5 is true, while 2.5
      // against 3.5 is false because the margin must exceed one.
      return Options[0].Loss is { } best && best + 1 < replaced;
    }
  }
}

public sealed class MoveListRowModel
{
  public MoveListRowModel(HalfMove mainlineHead, VariationDisplayMode mode,
                          StudyTreeAnalysis? analysis = null)
  {
    // Rows must exist before the map is filled, since each entry points at a row instance.
    Rows = BuildPairRows(mainlineHead, mode, analysis);
    var map = new Dictionary<HalfMove, MoveListRow>();
    foreach (var row in Rows)
      switch (row)
      {
      case PairRow pair:
        if (pair.White is { } white) map[white] = row;
        if (pair.Black is { } black) map[black] = row;
        break;
      case CrossroadsRow crossroads:
        // Every move inside a crossroads, at any nesting depth, maps to the top-level crossroads
        // row, so lookup finds the visible row.
        MapCrossroads(crossroads, row, map);
        break;
      }

    RowByMove = map;
  }

  public IReadOnlyList<MoveListRow> Rows { get; }

  public IReadOnlyDictionary<HalfMove, MoveListRow> RowByMove { get; }

  private static List<MoveListRow> BuildPairRows(HalfMove? head, VariationDisplayMode mode, StudyTreeAnalysis? analysis)
  {
    var rows = new List<MoveListRow>();
    HalfMove? halfMove = null;
    // Holds the number shown on the next row; a black move with no pending white move takes its
    // own number.
    var lastAddedMoveNumber = 1;
    // Flips once per emitted pair row so rows alternate in shading; crossroads rows do not flip
    // it.
    var isAltRow = false;
    for (var node = head; node != null; node = node.Next) {
      if (node.IsWhiteMove) {
        // A white move arriving while another is still pending means the earlier one had no black
        // reply, so it gets a row of its own.
        if (halfMove != null) {
          rows.Add(new PairRow(lastAddedMoveNumber, halfMove, null, isAltRow));
          // The crossroads for a move goes right after the row that shows that move.
          AppendCrossroads(halfMove, mode, analysis, rows);
          isAltRow = !isAltRow;
        }

        halfMove = node;
        lastAddedMoveNumber = node.MoveNumber;
      } else {
        if (halfMove == null) {
          lastAddedMoveNumber = node.MoveNumber;
        }

        rows.Add(new PairRow(lastAddedMoveNumber, halfMove, node, isAltRow));
        // White's alternatives are listed before black's, both below the shared row.
        if (halfMove != null) {
          AppendCrossroads(halfMove, mode, analysis, rows);
        }

        AppendCrossroads(node, mode, analysis, rows);
        halfMove = null;
        isAltRow = !isAltRow;
      }
    }

    // A trailing white move with no black reply would otherwise be lost.
    if (halfMove != null) {
      rows.Add(new PairRow(lastAddedMoveNumber, halfMove, null, isAltRow));
      AppendCrossroads(halfMove, mode, analysis, rows);
    }
    return rows;
  }
  private static void AppendCrossroads(HalfMove node, VariationDisplayMode mode, StudyTreeAnalysis? analysis,
                                       List<MoveListRow> rows)
  {
    // In None mode no crossroads rows are added at any depth.
    if (mode == VariationDisplayMode.None) { return; }

    if (MakeCrossroads(node, 1, mode, analysis) is { } crossroads) { rows.Add(crossroads); }
  }

  private static CrossroadsRow? MakeCrossroads(HalfMove node, int depth, VariationDisplayMode mode,
                                               StudyTreeAnalysis? analysis)
  {
    if (node.Alternatives.Count == 0) { return null; }

    double? LossOf(HalfMove m) => analysis?.Move(m.NodeId)?.Loss;

    var group = node.Alternatives.ToList();
    var options = new List<CrossroadsOption>(group.Count);
    for (var i = 0; i < group.Count; i++) {
      var start = group[i];
      var moves = CollectVariationMoves(start);
      // Nesting stops at the mode's maximum depth; deeper options get an empty list.
      List<CrossroadsRow> subCrossroads = depth < VariationDisplayModeInfo.MaxDepth(mode)
          ? CollectSubCrossroads(moves, depth + 1, mode, analysis) : [];
      options.Add(new CrossroadsOption(start, Letter(i), LossOf(start), subCrossroads));
    }

    return new CrossroadsRow(node, options, depth, LossOf(node));
  }

  /// <summary>Subordinate crossroads on non-main moves of a variation, in move order.</summary>
  private static List<CrossroadsRow> CollectSubCrossroads(IReadOnlyList<HalfMove> moves, int depth, VariationDisplayMode mode, StudyTreeAnalysis? analysis)
  {
    var result = new List<CrossroadsRow>();
    // Starts at 1 because the first move's alternatives are its siblings, already listed as
    // options of this crossroads.
    for (int i = 1; i < moves.Count; i++) {
      if (MakeCrossroads(moves[i], depth, mode, analysis) is { } c) { result.Add(c); }
    }

    return result;
  }

  /// <summary>Letters for alternatives: A, B … Z, then Z for all further ones.</summary>
  public static string Letter(int index) => ((char)('A' + Math.Min(index, 25))).ToString();

  public static IReadOnlyList<HalfMove> CollectVariationMoves(HalfMove start)
  {
    var moves = new List<HalfMove> {start};
    for (var n = start; n.Next != null; n = n.Next) { moves.Add(n.Next); }

    return moves;
  }

  private static void MapCrossroads(CrossroadsRow c, MoveListRow row, Dictionary<HalfMove, MoveListRow> map)
  {
    foreach (var option in c.Options) {
      // A later crossroads overwrites an earlier entry for the same move.
      foreach (var m in option.Moves) { map[m] = row; }

      foreach (var sub in option.SubCrossroads) { MapCrossroads(sub, row, map); }
    }
  }
}
