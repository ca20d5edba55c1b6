using Avalonia.Media;
using System.ComponentModel;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// One branch row as shown in the branch panel, with its presentation
/// already resolved into text and brushes.
/// </summary>
public sealed class BranchRow : INotifyPropertyChanged
{
   public event PropertyChangedEventHandler? PropertyChanged;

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
   /// Colour of the label.
   /// </summary>
   public required IBrush LabelBrush
   {
      get;
      init;
   }

   /// <summary>
   /// The move's move-quality symbol ("?!", "!!"...), drawn in
   /// <see cref="ClassBrush"/>.
   /// </summary>
   public string ClassSymbol
   {
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// Colour of the move-quality symbol.
   /// </summary>
   public IBrush ClassBrush
   {
      get;
      init;
   } = Brushes.Transparent;

   /// <summary>
   /// Numeric Annotation Glyph text ("$13"...). Empty for none.
   /// </summary>
   public string Nag
   {
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// Optional name of the move. Empty for none.
   /// </summary>
   public string Name
   {
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// Inline commentary. Empty for none.
   /// </summary>
   public string Comment
   {
      get;
      init;
   } = string.Empty;

   /// <summary>
   /// These flags treat an empty string as absent, which is why the text properties default to
   /// empty rather than null.
   /// </summary>
   public bool HasClassSymbol => ClassSymbol.Length > 0;
   public bool HasNag => Nag.Length > 0;
   public bool ShowNag => HasNag;
   public bool HasName => Name.Length > 0;
   public bool HasPreview => Preview.Length > 0;
   public bool HasComment => Comment.Length > 0;

   /// <summary>
   /// Tooltip for the row's rename button.
   /// </summary>
   public required string RenameTooltip
   {
      get;
      init;
   }

   /// <summary>
   /// True when this branch is the variation currently followed.
   /// </summary>
   public required bool IsCurrent
   {
      // Only IsHovered can change after construction, so every other property is fixed once the
      // row is built and raises no change notification.
      get;
      init;
   }

   private bool _isHovered;

   /// <summary>
   /// True while the pointer is over the row. A plain bool flipped from
   /// code-behind, raising change notification.
   /// </summary>
   public bool IsHovered
   {
      get => _isHovered;
      set
      {
         // Setting the same value returns early, so repeated pointer events raise no redundant
         // notifications.
         if (_isHovered == value)
         {
            return;
         }
         _isHovered = value;
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHovered)));
      }
   }

   /// <summary>
   /// Tint of the row's marker.
   /// </summary>
   public IBrush MarkerBrush
   {
      get;
      init;
   } = Brushes.Transparent;

   /// <summary>
   /// True when the marker is rendered as the accent.
   /// </summary>
   public required bool MarkerIsAccent
   {
      // Required, unlike MarkerBrush and MarkerHasTint, which default to a transparent brush and
      // false.
      get;
      init;
   }

   /// <summary>
   /// True when the marker carries a tint.
   /// </summary>
   public bool MarkerHasTint
   {
      get;
      init;
   }
}
