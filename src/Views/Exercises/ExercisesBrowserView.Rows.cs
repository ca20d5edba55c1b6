/*
 * Builds each exercise row's visual in code and defines the two row models that the browser's
 * lists bind to. Each templated row is a four-column grid wired to the view's context, pointer and
 * drag-and-drop handlers. Its dot, title and badges are bound to ExerciseRow properties through
 * the row's data context. The models are fixed after init, apart from LotRow.IsSelected, and
 * compute counters, ratios and brushes on every read.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.Dialogs;

namespace Dallenex.Windows.Views.Exercises;

public partial class ExercisesBrowserView : UserControl
{
    /// <summary>Modèle d'une ligne de la liste des exercices.</summary>
    private IDataTemplate ExerciseRowTemplate => new FuncDataTemplate<ExerciseRow>((_, _) => BuildExerciseRow());

    private Control BuildExerciseRow()
    {
        // The columns are the dot, the stretching title, the no-solution badge and the theme
        // badge, and a hidden badge leaves its Auto column empty. A fully transparent background,
        // unlike no background, makes the row's empty areas hit-testable, so pointer and context
        // events fire anywhere on it.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        row.ContextRequested += OnExerciseContext;
        row.PointerPressed += OnRowPointerPressed;
        row.PointerMoved += OnRowPointerMoved;
        row.PointerReleased += OnRowPointerReleased;
        // Each row is also a drop target. The drag events are routed events, so they are
        // subscribed through AddHandler.
        DragDrop.SetAllowDrop(row, true);
        row.AddHandler(DragDrop.DragOverEvent, OnExerciseDragOver);
        row.AddHandler(DragDrop.DropEvent, OnExerciseDrop);

        var stateDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(stateDot, 0);
        // These bindings resolve against the row's data context. StateDot builds a new brush on
        // each read.
        stateDot.Bind(Shape.FillProperty, new Binding(nameof(ExerciseRow.StateDot)));
        row.Children.Add(stateDot);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding(nameof(ExerciseRow.Title)));
        row.Children.Add(title);

        var noSolutionText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFF59E0Bu),
        };
        // The text comes from the localization key. The font size follows the FontSizeCaption
        // resource, so it tracks resource changes at run time.
        SetLocalized(noSolutionText, TextBlock.TextProperty, "Exercices.SansSolution");
        noSolutionText.Bind(TextBlock.FontSizeProperty, noSolutionText.GetResourceObservable("FontSizeCaption"));

        var noSolutionBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2, 6, 2),
            Background = new ImmutableSolidColorBrush(0x33F59E0Bu),
            Child = noSolutionText,
        };
        // The no-solution badge sits in column 2 and the theme badge in column 3, so an exercise
        // with no solution and a theme shows both badges side by side.
        Grid.SetColumn(noSolutionBadge, 2);
        noSolutionBadge.Bind(Visual.IsVisibleProperty, new Binding(nameof(ExerciseRow.ShowNoSolution)));
        SetLocalized(noSolutionBadge, ToolTip.TipProperty, "Exercices.SansSolutionAide");
        row.Children.Add(noSolutionBadge);

        var themeText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF3692E7u),
        };
        themeText.Bind(TextBlock.TextProperty, new Binding(nameof(ExerciseRow.Theme)));
        themeText.Bind(TextBlock.FontSizeProperty, themeText.GetResourceObservable("FontSizeCaption"));

        var themeBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2, 6, 2),
            Background = new ImmutableSolidColorBrush(0x263692E7u),
            Child = themeText,
        };
        Grid.SetColumn(themeBadge, 3);
        // ShowTheme is true only for a non-empty Theme, so the default empty theme hides this
        // badge.
        themeBadge.Bind(Visual.IsVisibleProperty, new Binding(nameof(ExerciseRow.ShowTheme)));
        row.Children.Add(themeBadge);

        return row;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // Calls the markup extension directly. When it yields a binding, the property is bound so
        // it can update; otherwise the single value is assigned.
        object? value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}

/// <summary>Ligne de la liste des lots : le lot lui-même ou "Sans lot", avec son ratio de maîtrise.</summary>
public sealed class LotRow
{
    public Guid? LotId { get; init; }
    public required string Label { get; init; }
    public int Count { get; init; }
    public int Mastered { get; init; }
    public bool IsSelected { get; set; }
    /// <summary>
    /// A row without LotId is the no-lot entry: it shows the tray icon, a bare count instead of
    /// mastered/count, no gauge, and it cannot be dragged.
    /// </summary>
    public string Icon => LotId.HasValue ? "IconFolder" : "IconTray";
    public string Counter => LotId.HasValue ? $"{Mastered}/{Count}" : Count.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero count gives 0 instead of dividing by zero. For example, 3 mastered of 4 gives 0.75.
    /// </summary>
    public double Ratio => Count != 0 ? (double)Mastered / Count : 0;
    public bool ShowGauge => LotId.HasValue && Count > 0;
    /// <summary>Only real lots can be reordered; the "no lot" row stays put.</summary>
    public bool IsDraggable => LotId.HasValue;
    /// <summary>
    /// The first colour is used only when every exercise is mastered in a non-empty lot, so 4/4
    /// qualifies but 0/0 does not.
    /// </summary>
    public IBrush GaugeBrush => Mastered == Count && Count > 0
        ? new SolidColorBrush(Color.Parse("#4ade80"))
        : new SolidColorBrush(Color.Parse("#3692e7"));
}

/// <summary>Ligne de la liste des exercices. Le sujet, jamais le fichier.</summary>
public sealed class ExerciseRow
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    /// <summary>Discipline ou module descriptif, vide quand il n'est pas renseigné.</summary>
    public string Theme { get; init; } = string.Empty;
    public required string FilePath { get; init; }
    public bool HasSolution { get; init; }
    public bool Seen { get; init; }
    public bool Due { get; init; }
    public bool ShowTheme => Theme.Length > 0;
    public bool ShowNoSolution => !HasSolution;
    /// <summary>
    /// Unseen exercises get the neutral dot, and Due is ignored while Seen is false. Seen exercises
    /// get one colour when due and another when not.
    /// </summary>
    public IBrush StateDot => Seen
        ? (Due ? new SolidColorBrush(Color.Parse("#f59e0b")) : new SolidColorBrush(Color.Parse("#4ade80")))
        : new SolidColorBrush(Color.Parse("#6b7280"));
}
