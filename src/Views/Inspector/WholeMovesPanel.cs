using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Linq;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>
/// Panel that lays out its children in a row and hides whole children that
/// don't fit. The last child acts as an ellipsis marker and is shown only
/// when the others overflow or when <see cref="ForceEllipsis"/> is set.
/// </summary>
public sealed class WholeMovesPanel : Panel
{
   public static readonly StyledProperty<bool> ForceEllipsisProperty =
      AvaloniaProperty.Register<WholeMovesPanel, bool>(
         nameof(ForceEllipsis));

   static WholeMovesPanel()
   {
      AffectsMeasure<WholeMovesPanel>(ForceEllipsisProperty);
   }

   /// <summary>
   /// Shows the trailing ellipsis child even when all other children fit.
   /// </summary>
   public bool ForceEllipsis
   {
      get => GetValue(ForceEllipsisProperty);
      set => SetValue(ForceEllipsisProperty, value);
   }

   public WholeMovesPanel()
   {
      ClipToBounds = true;
   }

   /// <summary>
   /// Children are measured with unbounded space so each reports its full width; the panel hides
   /// whole children instead of squeezing them.
   /// </summary>
   protected override Size MeasureOverride(Size availableSize)
   {
      foreach (var child in Children)
      {
         child.Measure(Size.Infinity);
      }

      double desiredWidth = Children.Sum(c => c.DesiredSize.Width);
      var desiredHeight = Children.Count == 0
         ? 0d
         : Children.Max(c => c.DesiredSize.Height);

      // Width is capped at the space offered, but the height takes in every child, hidden ones
      // too, so the row height stays stable as moves drop out.
      return new Size(Math.Min(desiredWidth, availableSize.Width), desiredHeight);
   }

   protected override Size ArrangeOverride(Size finalSize)
   {
      if (Children.Count == 0)
      {
         return finalSize;
      }

      var targetIndex = Children.Count - 1;
      // Overflow is judged without the ellipsis child. With 40, 50 and 60 wide moves and a 140
      // wide panel, the total of 150 overflows and the ellipsis is shown.
      double widthWithoutTarget = Children.Take(targetIndex).Sum(c => c.DesiredSize.Width);
      bool showTarget = ForceEllipsis || widthWithoutTarget > finalSize.Width;
      // The ellipsis width is reserved first, clamped at zero so a very narrow panel gives no
      // negative space.
      double availableWidth = Math.Max(
         0,
         finalSize.Width - (showTarget ? Children[targetIndex].DesiredSize.Width : 0));

      double x = 0;
      bool hitTestingCut = false;

      for (var i = 0; i < Children.Count; i++)
      {
         var child = Children[i];
         var desired = child.DesiredSize;
         bool visible = i == targetIndex
            ? showTarget
            : !hitTestingCut && x + desired.Width <= availableWidth;

         // Once one move fails to fit, every later move stays hidden even if it is narrower, so
         // the visible moves are always an unbroken prefix.
         if (i < targetIndex && !visible)
         {
            hitTestingCut = true;
         }

         // Hidden children are still arranged, so an empty clip and disabled hit testing keep them
         // from drawing or taking the pointer.
         child.Clip = visible ? null : new RectangleGeometry(new Rect());
         child.IsHitTestVisible = visible;

         // Hidden children sit at the current x without advancing it, so the ellipsis lands right
         // after the last visible move.
         child.Arrange(new Rect(x, 0, desired.Width, desired.Height));

         if (visible)
         {
            x += desired.Width;
         }
      }

      return finalSize;
   }
}
