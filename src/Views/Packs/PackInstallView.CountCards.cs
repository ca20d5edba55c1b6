/*
 * Builds in code the count cards of the pack-install view: each card shows a bound Title above a
 * list of Lines, and each line is a small coloured dot followed by text. These controls hold no
 * data; every binding reads from the DataContext the host sets.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// Body of the pack-install window.
/// </summary>
public partial class PackInstallView : UserControl
{

   private static Control BuildSummaryPanel()
   {
      return new StackPanel { Spacing = 9 };
   }

   /// <summary>
   /// Expects a DataContext with Title and Lines properties.
   /// </summary>
   private static Control BuildCountCard()
   {
      var card = new Border();
      card.Classes.Add("card");

      var stack = new StackPanel { Spacing = 7 };
      card.Child = stack;

      var title = new TextBlock();
      title.Bind(TextBlock.TextProperty, new Binding("Title"));
      title.Classes.Add("sectionTitle");
      // The resource observable keeps the foreground tied to TextPrimary, so it follows changes to
      // that resource.
      title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
      stack.Children.Add(title);

      var lines = new ItemsControl();
      lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
      lines.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 5 });
      // The template ignores its arguments; each generated row gets its PackCountLine as
      // DataContext, and its Tint and Text bindings read from it.
      lines.ItemTemplate = new FuncDataTemplate<PackCountLine>((_, _) => BuildCountLine());
      stack.Children.Add(lines);

      return card;
   }

   private static Control BuildCountLine()
   {
      var row = new StackPanel
      {
         Orientation = Orientation.Horizontal,
         Spacing = 9,
      };

      var dot = new Ellipse
      {
         Width = 7,
         Height = 7,
         VerticalAlignment = VerticalAlignment.Center,
      };
      // Tint has to be a value the binding can apply to Fill as a brush.
      dot.Bind(Shape.FillProperty, new Binding("Tint"));
      row.Children.Add(dot);

      var text = new TextBlock();
      text.Bind(TextBlock.TextProperty, new Binding("Text"));
      text.Classes.Add("body");
      text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
      row.Children.Add(text);

      return row;
   }

   private static Control BuildVirtualizingPanel()
   {
      return new VirtualizingStackPanel();
   }
}
