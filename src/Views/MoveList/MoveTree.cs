/*
 * Builds a linked move tree from a flat list of parsed nodes and answers navigation queries over
 * it. Build turns each node that has both a move and a parent into a HalfMove and groups these by
 * parent id. It then sets each parent's first child as its Next and hangs that parent's other
 * children on the first child's Alternatives, so a variation is reached from the main move it
 * replaces, not from the parent. The first node lacking a move or a parent supplies the root
 * comment, arrows and starting position. Moves directly under it get a null Parent, and the static
 * queries walk only the Next, Alternatives and Parent links.
 */
namespace Dallenex.Windows.Views.MoveList;

using System;
using System.Collections.Generic;
using System.Linq;
using Dallenex.Windows.Services;

public sealed class MoveTree
{
  private MoveTree(HalfMove? head, IReadOnlyList<HalfMove> mainLine, IReadOnlyDictionary<int, HalfMove> byNodeId,
                   ParsedNode? root)
  {
    Head = head;
    MainLine = mainLine;
    ByNodeId = byNodeId;
    RootComment = root?.Comment;
    RootCal = root?.Cal;
    RootCsl = root?.Csl;
    Origin = DocumentOrigin.FromStartFen(root?.Fen);
  }

  public HalfMove? Head { get; }
  public IReadOnlyList<HalfMove> MainLine { get; }
  public IReadOnlyDictionary<int, HalfMove> ByNodeId { get; }
  public string? RootComment { get; }
  public string? RootCal { get; }
  public string? RootCsl { get; }
  public DocumentOrigin? Origin { get; }
  /// <summary>
  /// Returned for null or empty input, so callers always get a tree: its Head is null, its MainLine
  /// and lookup are empty, and its Origin comes from a null FEN.
  /// </summary>
  public static MoveTree Empty { get; } = new(null, new List<HalfMove>(), new Dictionary<int, HalfMove>(), null);

  public static MoveTree Build(IReadOnlyList<ParsedNode> nodes)
  {
    if (nodes == null || nodes.Count == 0) {
      return Empty;
    }

    var origin = DocumentOrigin.FromStartFen(nodes.FirstOrDefault(n => !n.Parent.HasValue)?.Fen);
    var byNodeId = new Dictionary<int, HalfMove>(nodes.Count);
    var childrenByParent = new Dictionary<int, List<HalfMove>>(nodes.Count);
    ParsedNode? rootParsed = null;
    foreach (var p in nodes) {
      // A node without a move or without a parent is not turned into a move; only the first such
      // node is kept as the root, and any later ones are skipped.
      if (p.San == null || p.Parent == null) {
        if (rootParsed == null) { rootParsed = p; }

        continue;
      }
      var hm = new HalfMove(p.Ply, p.San) {
          NodeId = p.Id, Fen = p.Fen, From = p.From, To = p.To,
          Comment = string.IsNullOrEmpty(p.Comment) ? null : p.Comment,
          Nag = ParseNag(p.Nag), Clock = p.Clock, Cal = p.Cal, Csl = p.Csl,
          Name = string.IsNullOrEmpty(p.Name) ? null : p.Name,
          IsMainLineNode = p.Main, Origin = origin
      };
      byNodeId[p.Id] = hm;
      // The check above guarantees Parent has a value here. Children keep their input order, and
      // that order decides which child becomes the main move.
      if (!childrenByParent.TryGetValue(p.Parent!.Value, out var list)) { childrenByParent[p.Parent.Value] = list = new List<HalfMove>(); }

      list.Add(hm);
    }

    foreach (var (parentId, children) in childrenByParent) {
      // A parent id that is not a move, such as the root or an id absent from the input, gives
      // null, so those children get no predecessor and a null Parent.
      var parent = byNodeId.GetValueOrDefault(parentId);
      HalfMove? main = children[0];
      if (parent != null) { parent.Next = main; }

      foreach (var child in children) {
        child.Parent = parent;
        // For example, children [e4, d4, c4] give parent.Next = e4, and e4.Alternatives receives
        // d4 and then c4.
        if (child != main) { main.Alternatives.Add(child); }
      }
    }

    // Without a root node, the head is looked up among children of id 0.
    var rootId = rootParsed?.Id ?? 0;
    HalfMove? head = childrenByParent.TryGetValue(rootId, out var rc) && rc.Count > 0 ? rc[0] : null;
    var mainLine = new List<HalfMove>();
    for (var n = head; n != null; n = n.Next) { mainLine.Add(n); }

    return new MoveTree(head, mainLine, byNodeId, rootParsed);
  }

  private static MoveNag? ParseNag(string key) => key switch
                                                  {
                                                      "good" => MoveNag.Good, "mistake" => MoveNag.Mistake,
                                                      "brilliant" => MoveNag.Brilliant, "blunder" => MoveNag.Blunder,
                                                      "interesting" => MoveNag.Interesting, "dubious" => MoveNag.Dubious,
                                                      _ => null
                                                  };

  /// <summary>
  /// All selectable continuations from a board position. At the starting position (<paramref name="node"/>
  /// null) that is the head; otherwise the node's successor plus any alternatives. Unknown positions (null
  /// <paramref name="node"/> with no head) yield an empty list.
  /// </summary>
  public static IReadOnlyList<HalfMove> ChildrenOf(HalfMove? node, HalfMove? head)
  {
    // A null node means the starting position, whose first choice is Head.
    var first = node == null ? head : node.Next;
    if (first == null) { return Array.Empty<HalfMove>(); }

    var result = new List<HalfMove>(1 + first.Alternatives.Count) {first};
    result.AddRange(first.Alternatives);
    return result;
  }

  /// <summary>
  /// The unique known continuation matching from/to, or null.
  /// </summary>
  public static HalfMove? UniqueChildMatching(HalfMove? node, HalfMove? head, string from, string to)
  {
    var children = ChildrenOf(node, head);
    if (children.Count == 0) { return null; }

    var lines = new (string From, string To, string San)[children.Count];
    for (var i = 0; i < children.Count; i++) { lines[i] = (children[i].From, children[i].To, children[i].San); }

    var index = KnownMoveReplay.UniqueIndex(lines, from, to);
    return index >= 0 ? children[index] : null;
  }

  /// <summary>A move and its recorded alternatives.
  /// A head move with no alternatives is its own group.
  /// </summary>
  public IReadOnlyList<HalfMove> SiblingsOf(HalfMove node)
  {
    // Moves under the root have a null Parent, so the group start is the node itself when it is
    // Head or carries alternatives, and Head otherwise.
    var first = node.Parent?.Next ?? (node.Alternatives.Count > 0 || IsHead(node) ? node : FirstSiblingOf(node));
    if (first == null) { return new[] {node}; }

    var result = new List<HalfMove> {first};
    result.AddRange(first.Alternatives);
    // When the node is not in the group found, it is returned alone.
    return result.Contains(node) ? result : new List<HalfMove> {node};
  }

  private bool IsHead(HalfMove node) => ReferenceEquals(node, Head);

  private HalfMove? FirstSiblingOf(HalfMove node) => node.Parent == null ? Head : node.Parent.Next;

  /// <summary>The path from the root to <paramref name="node"/>, root first.</summary>
  public static IReadOnlyList<HalfMove> PathTo(HalfMove node)
  {
    var path = new List<HalfMove>();
    // The walk stops at a move whose Parent is null, so the first element is a move directly under
    // the root, not the root node itself.
    for (var n = node; n != null; n = n.Parent) { path.Add(n); }

    path.Reverse();
    return path;
  }
}
