namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// The raw pieces of a branch, before anything presentation-specific is
/// computed. The panel turns it into a <see cref="BranchRow"/>.
/// </summary>
public sealed class BranchInput
{
   /// <summary>
   /// Stable identity of the underlying branch.
   /// </summary>
   public required string Id
   {
      get;
      init;
   }

   /// <summary>
   /// In-line preview of the continuation. Empty for a branch with no
   /// continuation.
   /// </summary>
   public string Preview
   {
      // Defaults to empty instead of null, so callers may leave it unset for a branch with no
      // continuation.
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// The branched move itself.
   /// </summary>
   public required string Label
   {
      get;
      init;
   }

   /// <summary>
   /// Move classification, or null.
   /// </summary>
   public string? Classification
   {
      // Null and the other nullable members below mean the piece is absent; BranchRow uses empty
      // strings for the same meaning.
      get;
      init;
   }

   /// <summary>
   /// Numeric Annotation Glyph text (<c>!</c>, <c>?!</c>, <c>$13</c>...).
   /// </summary>
   public string? Nag
   {
      get;
      init;
   }

   /// <summary>
   /// Optional name of the move.
   /// </summary>
   public string? Name
   {
      get;
      init;
   }

   /// <summary>
   /// Inline commentary, or null.
   /// </summary>
   public string? Comment
   {
      get;
      init;
   }

   /// <summary>
   /// True when this branch is the variation currently followed.
   /// </summary>
   public bool IsCurrent
   {
      // Defaults to false when not set.
      get;
      init;
   }
}
