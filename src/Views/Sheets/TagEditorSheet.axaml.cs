/*
 * Edits the name and colour of a library tag, in either create or rename mode. The constructor
 * fills the swatch list from TagColorPalette.All and then calls ConfigureCreate. ConfigureCreate
 * and ConfigureRename set the title, subtitle, save label, help panels, name and colour. Typing,
 * the clear button, suggestion chips and swatch clicks all go through SetName or SetColor, which
 * keep the buttons and swatch selection in step. Enter or the save button calls Commit, which
 * raises Confirmed only when the trimmed name is non-empty; cancel raises Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.Library;

namespace Dallenex.Windows.Views.Sheets
{
    /// <summary>
    /// Éditeur d'étiquette de la bibliothèque de parties : création ou
    /// renommage d'un tag, avec choix de la teinte.
    /// </summary>
    public partial class TagEditorSheet : UserControl
    {
        public enum EditorMode { Create, Rename }

        private EditorMode _mode = EditorMode.Create;

        /// <summary>
        /// One entry per palette colour, filled once in the constructor; SetColor toggles
        /// IsSelected on these entries rather than rebuilding the list.
        /// </summary>
        private readonly ObservableCollection<TagSwatch> _swatches = new();

        /// <summary>
        /// Fixed chip labels, shown only in create mode; picking one replaces the whole current
        /// name.
        /// </summary>
        public static readonly IReadOnlyList<string> Suggestions = new[]
        {
            "À revoir", "Blunder", "Brillant", "Ouverture", "Endgame",
            "Tactique", "Stratégie", "Sicilienne", "Caro-Kann", "Tournoi",
        };

        /// <summary>Teinte choisie.</summary>
        public TagColorKind SelectedColor { get; private set; }

        /// <summary>Nom saisi, sans espaces en trop.</summary>
        public string TrimmedName => (NameBox.Text ?? string.Empty).Trim();

        /// <summary>
        /// Raised with the trimmed, non-empty name and SelectedColor; the sheet does not clear
        /// itself afterwards.
        /// </summary>
        public event Action<string, TagColorKind>? Confirmed;
        public event Action? Cancelled;

        public TagEditorSheet()
        {
            InitializeComponent();

            foreach (var kind in TagColorPalette.All)
                _swatches.Add(new TagSwatch { Color = kind });
            Swatches.ItemsSource = _swatches;
            SuggestionChips.ItemsSource = Suggestions;

            // Mode création par défaut.
            ConfigureCreate();
        }

        /// <summary>Ouvre l'éditeur en mode création.</summary>
        public void ConfigureCreate()
        {
            _mode = EditorMode.Create;
            TitleText.Text = Loc.T("Feuilles.NouveauTag");
            SubtitleText.Text = Loc.T("Feuilles.OrganisezPartiesThemeContexte");
            SaveButton.Content = Loc.T("Feuilles.CreerTag");

            // Panneaux d'aide visibles uniquement en création.
            IntroBlock.IsVisible = true;
            SuggestionsBlock.IsVisible = true;
            UsageBlock.IsVisible = true;

            // Resetting here means calling ConfigureCreate again wipes earlier input; with an
            // empty name the save button starts disabled.
            SetName(string.Empty);
            SetColor(TagColorKind.Gray);
        }

        /// <summary>Ouvre l'éditeur en mode renommage.</summary>
        public void ConfigureRename(string currentName, TagColorKind color)
        {
            _mode = EditorMode.Rename;
            TitleText.Text = Loc.T("Feuilles.RenommerTag");
            SubtitleText.Text = Loc.T("Feuilles.NouveauNomSeraApplique");
            SaveButton.Content = Loc.T("Feuilles.RenommerBouton");

            IntroBlock.IsVisible = false;
            SuggestionsBlock.IsVisible = false;
            UsageBlock.IsVisible = false;

            SetName(currentName);
            SetColor(color);
        }

        public EditorMode Mode => _mode;

        /// <summary>Met le focus clavier sur le champ nom.</summary>
        public void FocusName() => NameBox.Focus();

        private void SetName(string name)
        {
            NameBox.Text = name ?? string.Empty;
            // Puts the caret after a prefilled or suggested name so typing continues at its end.
            NameBox.CaretIndex = NameBox.Text.Length;
            // Called explicitly so button states follow the new text without relying on
            // OnNameChanged firing.
            UpdateNameState();
        }

        private void SetColor(TagColorKind color)
        {
            SelectedColor = color;
            // Exactly one swatch ends up selected when the colour is in the palette, none
            // otherwise.
            foreach (var swatch in _swatches)
                swatch.IsSelected = swatch.Color == color;
        }

        private void UpdateNameState()
        {
            var text = NameBox.Text ?? string.Empty;
            // Shown for any text, even spaces only: "  " shows the clear button while the next
            // line keeps save disabled.
            ClearNameButton.IsVisible = text.Length > 0;
            SaveButton.IsEnabled = text.Trim().Length > 0;
        }

        private void OnNameChanged(object? sender, TextChangedEventArgs e) => UpdateNameState();

        private void OnNameKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marks the key as consumed so Enter is not processed further after committing.
                e.Handled = true;
                // Commit re-checks the name, so Enter on a blank name does nothing even though
                // save is disabled.
                Commit();
            }
        }

        private void OnClearName(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            SetName(string.Empty);
            NameBox.Focus();
        }

        private void OnPickColor(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The swatch comes from the clicked control's DataContext; any other sender is
            // ignored.
            if (sender is Control { DataContext: TagSwatch swatch })
                SetColor(swatch.Color);
        }

        private void OnPickSuggestion(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Chips are bound to the Suggestions strings, so the DataContext is the label itself.
            if (sender is Control { DataContext: string suggestion })
            {
                SetName(suggestion);
                NameBox.Focus();
            }
        }

        private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Commit();

        private void Commit()
        {
            var name = TrimmedName;
            // Guards blank input regardless of which path called Commit.
            if (name.Length == 0) return;
            Confirmed?.Invoke(name, SelectedColor);
        }

        private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Cancelled?.Invoke();
    }
}
