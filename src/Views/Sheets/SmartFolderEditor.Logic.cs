/*
 * Edits a smart folder's criteria through a form split into five sections, each of which can be
 * shown or hidden. Load copies a criteria object into the controls and shows only the sections
 * where a criterion is set. The add-criterion menu offers only the hidden sections. OnSave builds
 * a new criteria object from the visible sections alone and raises Confirmed with it. The openings
 * and tags keep their selection in their own IsChecked and IsRequired flags. Load marks only the
 * items already passed to SetOpenings and SetTags, so those calls must come before Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>Comportement de l'éditeur de dossier intelligent : chargement des critères,
/// sections de critères ajoutées ou retirées, et relevé des critères à l'enregistrement.</summary>
public partial class SmartFolderEditor
{
    /// <summary>
    /// Raised only from OnSave, and only when the trimmed name is not empty, with a newly built
    /// criteria object.
    /// </summary>
    public event Action<string, SmartFolderCriteria>? Confirmed;
    public event Action? Cancelled;

    /// <summary>
    /// The full opening list. Search filtering shows subsets of it, but selection lives on the
    /// items themselves, so an opening hidden by the search stays checked and is still saved.
    /// </summary>
    private IReadOnlyList<OpeningItem> _openings = Array.Empty<OpeningItem>();
    private IReadOnlyList<SmartFolderTagItem> _tags = Array.Empty<SmartFolderTagItem>();

    /// <summary>Sections de critères (nom du contrôle, étiquette, clé de libellé) dans l'ordre du menu.</summary>
    private static readonly (string Section, string Tag, string Key)[] Criteres =
    {
        ("SectionOuvertures", "Ouvertures", "Feuilles.Ouvertures"),
        ("SectionPeriode", "Periode", "Feuilles.PeriodeAdversaire"),
        ("SectionJoueur", "Joueur", "Feuilles.RechercheJoueur"),
        ("SectionResultats", "Resultats", "Feuilles.Resultats"),
        ("SectionCadences", "Cadences", "Feuilles.Cadences"),
    };

    /// <summary>
    /// Maps each checkbox name to its stored value. OnSave compares against the array length to
    /// detect the case where every box is checked.
    /// </summary>
    private static readonly (string Box, string Value)[] ResultBoxes = { ("ResultWin", "win"), ("ResultLoss", "loss"), ("ResultDraw", "draw") };
    private static readonly (string Box, string Value)[] TimeBoxes =
        { ("TimeBullet", "bullet"), ("TimeBlitz", "blitz"), ("TimeRapid", "rapid"), ("TimeClassical", "classical") };

    /// <summary>
    /// The menu is rebuilt after the layout exists because it reads each section's visibility to
    /// decide which entries to offer.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout(null!);
        RebuildAddCriterionMenu();
    }

    /// <summary>
    /// Uses the null-forgiving operator on the lookup, so a misspelled control name fails later
    /// with a NullReferenceException where the result is used.
    /// </summary>
    private T N<T>(string name) where T : Control => this.FindControl<T>(name)!;

    public void SetTitle(string title) => N<TextBlock>("TitleText").Text = title;

    public void SetTags(IReadOnlyList<SmartFolderTagItem> tags)
    {
        _tags = tags;
        N<ItemsControl>("Tags").ItemsSource = tags;
        // Hides the whole tag block when there are no tags to require.
        N<StackPanel>("TagsSection").IsVisible = tags.Count > 0;
    }

    public void SetOpenings(IReadOnlyList<OpeningItem> openings)
    {
        _openings = openings;
        // With no openings, a message replaces the search box.
        N<TextBlock>("NoOpeningsText").IsVisible = openings.Count == 0;
        N<TextBox>("OpeningSearchBox").IsVisible = openings.Count > 0;
        ApplyOpeningFilter();
    }

    /// <summary>Remplit le formulaire ; seules les sections dont un critère est posé s'affichent.</summary>
    public void Load(string? name, SmartFolderCriteria? c)
    {
        N<TextBox>("NameBox").Text = name ?? string.Empty;
        c ??= new SmartFolderCriteria();
        // Only openings with an ECO code can be checked. Items without one are always cleared
        // here.
        foreach (var o in _openings) o.IsChecked = o.HasEco && c.EcoCodes.Contains(o.Eco);
        N<TextBox>("OpponentBox").Text = c.OpponentContains;
        N<CheckBox>("UseDateFrom").IsChecked = c.DateFrom.HasValue;
        N<DatePicker>("DateFromPicker").SelectedDate = c.DateFrom;
        N<CheckBox>("UseDateTo").IsChecked = c.DateTo.HasValue;
        N<DatePicker>("DateToPicker").SelectedDate = c.DateTo;
        N<CheckBox>("AnalyzedOnly").IsChecked = c.AnalyzedOnly;
        N<TextBox>("SearchBox").Text = c.SearchText;
        N<TextBox>("PlayerNameBox").Text = c.PlayerName;
        // Index 0 stands for any colour. It also covers any value other than "white" or "black".
        N<ComboBox>("PlayerColorBox").SelectedIndex = c.PlayerColor switch { "white" => 1, "black" => 2, _ => 0 };
        // An empty Results list means no filter, so all boxes are checked. For example, {"win"}
        // checks only ResultWin, while {} checks all three. OnSave reverses this mapping.
        foreach (var (box, value) in ResultBoxes) N<CheckBox>(box).IsChecked = c.Results.Count == 0 || c.Results.Contains(value);
        foreach (var (box, value) in TimeBoxes) N<CheckBox>(box).IsChecked = c.TimeClasses.Count == 0 || c.TimeClasses.Contains(value);
        foreach (var t in _tags) t.IsRequired = c.RequiredTagIds.Contains(t.Id);
        // Clearing and reassigning ItemsSource makes the control regenerate its items, so the
        // checkboxes show the IsRequired values just set.
        N<ItemsControl>("Tags").ItemsSource = null;
        N<ItemsControl>("Tags").ItemsSource = _tags;

        ShowSection("Ouvertures", c.EcoCodes.Count > 0);
        // The period section also covers the opponent text and the analysed-only flag, so any one
        // of them makes it visible.
        ShowSection("Periode", c.DateFrom.HasValue || c.DateTo.HasValue || !string.IsNullOrEmpty(c.OpponentContains) || c.AnalyzedOnly);
        ShowSection("Joueur", !string.IsNullOrEmpty(c.SearchText) || !string.IsNullOrEmpty(c.PlayerName));
        ShowSection("Resultats", c.Results.Count > 0);
        ShowSection("Cadences", c.TimeClasses.Count > 0);
        RefreshOpeningCount();
        // This must follow the ShowSection calls, because the menu lists whichever sections are
        // still hidden.
        RebuildAddCriterionMenu();
    }

    /// <summary>
    /// First throws InvalidOperationException for a tag that is not in Criteres.
    /// </summary>
    private StackPanel SectionOf(string tag) => N<StackPanel>(Criteres.First(x => x.Tag == tag).Section);

    private void ShowSection(string tag, bool visible) => SectionOf(tag).IsVisible = visible;

    /// <summary>Le menu « Ajouter un critère » ne propose que les sections masquées.</summary>
    private void RebuildAddCriterionMenu()
    {
        var button = N<Button>("AddCriterionButton");
        var flyout = (MenuFlyout)button.Flyout!;
        flyout.Items.Clear();
        // Entries follow the Criteres order. Clicking one shows its section and rebuilds the menu,
        // which drops that entry.
        foreach (var (_, tag, key) in Criteres.Where(x => !SectionOf(x.Tag).IsVisible))
        {
            var item = new MenuItem { Header = Loc.T(key) };
            item.Click += (_, _) => { ShowSection(tag, true); RebuildAddCriterionMenu(); };
            flyout.Items.Add(item);
        }
        // Once all five sections are shown, the button itself disappears.
        button.IsVisible = flyout.Items.Count > 0;
    }

    private void OnRemoveCriterion(object? sender, RoutedEventArgs e)
    {
        // A section's remove button carries the section tag. Senders without a string Tag are
        // ignored.
        if (sender is not Control { Tag: string tag }) return;
        ShowSection(tag, false);
        // Removing the openings section unchecks every opening, so adding it back starts empty.
        // Other sections keep their control values, but OnSave ignores hidden sections anyway.
        if (tag == "Ouvertures")
        {
            foreach (var o in _openings) o.IsChecked = false;
            RefreshOpeningCount();
        }
        RebuildAddCriterionMenu();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();

    /// <summary>Seules les sections affichées comptent ; une section masquée ne pose aucun critère.</summary>
    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var name = (N<TextBox>("NameBox").Text ?? string.Empty).Trim();
        // A blank name silently aborts the save, and no event is raised.
        if (name.Length == 0) return;
        var c = new SmartFolderCriteria();
        bool Shown(string tag) => SectionOf(tag).IsVisible;
        if (Shown("Ouvertures"))
            foreach (var o in _openings.Where(o => o.IsChecked && o.HasEco)) c.EcoCodes.Add(o.Eco);
        if (Shown("Periode"))
        {
            c.OpponentContains = Blank(N<TextBox>("OpponentBox").Text);
            // A date is kept only when its checkbox is ticked. .Date drops the time of day, and an
            // unticked box leaves the bound null even if a date was picked.
            if (N<CheckBox>("UseDateFrom").IsChecked == true) c.DateFrom = N<DatePicker>("DateFromPicker").SelectedDate?.Date;
            if (N<CheckBox>("UseDateTo").IsChecked == true) c.DateTo = N<DatePicker>("DateToPicker").SelectedDate?.Date;
            c.AnalyzedOnly = N<CheckBox>("AnalyzedOnly").IsChecked == true;
        }
        if (Shown("Joueur"))
        {
            c.SearchText = Blank(N<TextBox>("SearchBox").Text);
            c.PlayerName = Blank(N<TextBox>("PlayerNameBox").Text);
            // A colour is stored only alongside a player name. Without a name, PlayerColor stays
            // null.
            if (c.PlayerName != null)
                c.PlayerColor = N<ComboBox>("PlayerColorBox").SelectedIndex switch { 1 => "white", 2 => "black", _ => null };
        }
        // Tout coché revient à ne rien filtrer.
        if (Shown("Resultats"))
        {
            var picked = ResultBoxes.Where(x => N<CheckBox>(x.Box).IsChecked == true).Select(x => x.Value).ToList();
            // Checking win and loss (2 of 3) stores {win, loss}. Checking all three stores
            // nothing, which means no filter. Checking none also stores nothing, so it has the
            // same effect.
            if (picked.Count < ResultBoxes.Length) foreach (var v in picked) c.Results.Add(v);
        }
        if (Shown("Cadences"))
        {
            var picked = TimeBoxes.Where(x => N<CheckBox>(x.Box).IsChecked == true).Select(x => x.Value).ToList();
            if (picked.Count < TimeBoxes.Length) foreach (var v in picked) c.TimeClasses.Add(v);
        }
        // Required tags belong to no section, so they are always read.
        foreach (var t in _tags.Where(t => t.IsRequired)) c.RequiredTagIds.Add(t.Id);
        Confirmed?.Invoke(name, c);
    }

    /// <summary>
    /// Returns null for null or whitespace-only text, and trimmed text otherwise.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Mirrors the name check in OnSave, so the button is enabled exactly when a save would
    /// proceed.
    /// </summary>
    private void OnNameChanged(object? sender, TextChangedEventArgs e) =>
        N<Button>("SaveButton").IsEnabled = (N<TextBox>("NameBox").Text ?? string.Empty).Trim().Length > 0;

    private void OnOpeningSearchChanged(object? sender, TextChangedEventArgs e) => ApplyOpeningFilter();

    private void ApplyOpeningFilter()
    {
        var q = (N<TextBox>("OpeningSearchBox").Text ?? string.Empty).Trim();
        // Names are matched case-insensitively using the current culture, and ECO codes
        // case-insensitively by ordinal comparison. For example, the query "b2" matches code
        // "B20". An empty query shows every opening.
        var shown = _openings.Where(o => q.Length == 0
            || o.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || o.Eco.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Every shown row gets a divider except the last one in the filtered list.
        for (int i = 0; i < shown.Count; i++) shown[i].ShowSeparator = i < shown.Count - 1;
        N<ItemsControl>("Openings").ItemsSource = shown;
    }

    private void RefreshOpeningCount()
    {
        // Counts all checked openings, including those the search currently hides.
        int n = _openings.Count(o => o.IsChecked);
        var count = N<TextBlock>("OpeningCountText");
        count.IsVisible = n > 0;
        count.Text = n.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    private void OnUseDateFromChanged(object? sender, RoutedEventArgs e) =>
        N<DockPanel>("DateFromRow").IsVisible = N<CheckBox>("UseDateFrom").IsChecked == true;

    private void OnUseDateToChanged(object? sender, RoutedEventArgs e) =>
        N<DockPanel>("DateToRow").IsVisible = N<CheckBox>("UseDateTo").IsChecked == true;

    private void OnPlayerNameChanged(object? sender, TextChangedEventArgs e) =>
        N<ComboBox>("PlayerColorBox").IsEnabled = !string.IsNullOrWhiteSpace(N<TextBox>("PlayerNameBox").Text);

    /// <summary>Gabarits des listes de l'éditeur.</summary>
    private static class XamlClosure_34
    {
        /// <summary>Ligne d'ouverture : case, puce ECO, nom et nombre de parties.</summary>
        public static object Build_2(IServiceProvider services)
        {
            var row = new Button { Classes = { "openingRow" } };
            row.Bind(IsEnabledProperty, new Binding(nameof(OpeningItem.IsSelectable)));
            row.Bind(OpacityProperty, new Binding(nameof(OpeningItem.RowOpacity)));
            // The row toggles its own item, then walks up the visual tree to the editor to refresh
            // the count. If no editor ancestor is found, the count is left as it was.
            row.Click += (s, _) =>
            {
                if (s is Control { DataContext: OpeningItem o } c)
                {
                    o.IsChecked = !o.IsChecked;
                    c.FindAncestorOfType<SmartFolderEditor>()?.RefreshOpeningCount();
                }
            };
            var box = new Border { Width = 13, Height = 13, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            box.Bind(Border.BorderBrushProperty, new Binding(nameof(OpeningItem.CheckBrush)));
            box.Bind(Border.BackgroundProperty, new Binding(nameof(OpeningItem.CheckFill)));
            var eco = new TextBlock { Margin = new Thickness(0, 0, 8, 0), FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            eco.Bind(TextBlock.TextProperty, new Binding(nameof(OpeningItem.Eco)));
            var name = new TextBlock { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(OpeningItem.DisplayName)));
            var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            count.Bind(TextBlock.TextProperty, new Binding(nameof(OpeningItem.Count)));
            DockPanel.SetDock(box, Dock.Left);
            DockPanel.SetDock(eco, Dock.Left);
            DockPanel.SetDock(count, Dock.Right);
            // In a DockPanel the last child fills the remaining space, so the name takes the width
            // between the ECO code and the count, and it is trimmed with an ellipsis if it is too
            // long.
            row.Content = new DockPanel { Children = { box, eco, count, name } };
            var divider = new Rectangle { Height = 1, Fill = Avalonia.Media.Brushes.Gray, Opacity = 0.2 };
            divider.Bind(IsVisibleProperty, new Binding(nameof(OpeningItem.ShowSeparator)));
            return new StackPanel { Children = { row, divider } };
        }

        /// <summary>Case d'un tag requis.</summary>
        public static object Build_3(IServiceProvider services)
        {
            var box = new CheckBox();
            box.Bind(ContentControl.ContentProperty, new Binding(nameof(SmartFolderTagItem.Name)));
            // The binding is two-way, so ticking the box writes IsRequired back to the item, and
            // OnSave reads that value.
            box.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(SmartFolderTagItem.IsRequired)) { Mode = BindingMode.TwoWay });
            return box;
        }
    }
}

/// <summary>Groupe d'ouvertures repliable d'une recherche ECO enregistrée.</summary>
public sealed partial class EcoSearchOpenGroupEditor : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns this field into an IsExpanded property that raises
    /// change notifications.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isExpanded;
}
