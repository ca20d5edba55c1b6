/*
 * Backs a window that builds a pack from studies, exercises and games, each held in its own
 * PackComposerTab. Load turns raw items and games into display rows, with side labels, tag chips
 * and a search key, and hands each list with its places to the matching tab. Each tab raises
 * Activated and SelectionChanged; the view model responds by marking the activated tab current and
 * by recounting the three selections into TotalText and CanContinue. Editing SearchText folds the
 * trimmed text once and filters all three tabs with it. Continue passes every tab's retained items
 * out through ContinueRequested, and Cancel raises CancelRequested.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// État de la fenêtre de composition d'un dossier d'exercices.
///
/// Trois trames presque identiques – Études, Exercices, Parties – sont portées par un
/// <see cref="PackComposerTab"/> chacune. Celle-ci porte ce qu'elles ont en commun :
/// laquelle est au premier plan, la recherche, le ticket et les commandes.
///
/// Une seule recherche sert aux trois rangées, parce qu'une seule fenêtre affiche en même
/// temps ; cliquer l'onglet Exercices filtre donc les exercices déjà.
/// </summary>
public sealed partial class PackComposerViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for Current. The constructor assigns it directly, so the initial tab raises no
    /// change notification.
    /// </summary>
    private PackComposerTab _courant;

    // La recherche n'est que la chaîne ; ce qui la soigne vit dans PackComposerText.
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty] private string _totalText = string.Empty;
    /// <summary>
    /// True only when at least one tab returned a phrase in Recompter. Continue reads it again
    /// before raising its event.
    /// </summary>
    [ObservableProperty] private bool   _canContinue;

    public PackComposerTab Studies { get; }
    public PackComposerTab Exercises { get; }
    public PackComposerTab Games { get; }

    /// <summary>Dans l'ordre dans lequel les onglets s'affichent.</summary>
    public IReadOnlyList<PackComposerTab> Tabs { get; }

    public PackComposerTab Current
    {
        get => _courant;
        // Only Activer changes the current tab after construction.
        private set => SetProperty(ref _courant, value);
    }

    public PackComposerViewModel()
    {
        Studies = new PackComposerTab(
            title: "Études", icon: "IconBooksVerticalFill",
            singulier: "étude", pluriel: "études",
            libelleTout: "Toutes les études", libelleSansLieu: "Sans dossier",
            enTeteLieux: "Dossiers", icoLieu: "IconFolder",
            messageVide: "Aucune étude dans votre bibliothèque.");

        Exercises = new PackComposerTab(
            title: "Exercices", icon: "IconGraduationcapFill",
            singulier: "exercice", pluriel: "exercices",
            libelleTout: "Tous les exercices", libelleSansLieu: "Sans lot",
            enTeteLieux: "Lots", icoLieu: "IconTray",
            messageVide: "Aucun exercice dans votre bibliothèque.");

        Games = new PackComposerTab(
            title: "Parties", icon: "IconSquareGrid3x3Fill",
            singulier: "partie", pluriel: "parties",
            libelleTout: "Toutes les parties", libelleSansLieu: "Sans dossier",
            enTeteLieux: "Dossiers", icoLieu: "IconFolder",
            messageVide: "Aucune partie dans votre bibliothèque.");

        // This order sets the display order, the order Activer and filtering walk the tabs, and
        // the order in which phrases appear in TotalText.
        Tabs = new[] { Studies, Exercises, Games };

        foreach (var tab in Tabs)
        {
            tab.Activated += Activer;
            tab.SelectionChanged += Recompter;
        }

        // Studies starts as the current tab. The recount fills TotalText and CanContinue from the
        // start rather than leaving them empty.
        _courant = Studies;
        Studies.IsCurrent = true;
        Recompter();
    }

    public bool HasSearch => SearchText.Length > 0;

    [RelayCommand] private void ClearSearch() => SearchText = string.Empty;

    public event System.Action<PackComposerSelection>? ContinueRequested;

    public event System.Action? CancelRequested;

    [RelayCommand]
    private void Continue()
    {
        // The command is not tied to CanContinue through CanExecute, so this guard keeps an empty
        // selection from raising ContinueRequested.
        if (!CanContinue)
            return;

        // Takes a snapshot of each tab's retained items, in the order studies, exercises, games.
        ContinueRequested?.Invoke(new PackComposerSelection(
            Studies.Retenus(), Exercises.Retenus(), Games.Retenus()));
    }

    [RelayCommand] private void Cancel() => CancelRequested?.Invoke();

    public void Load(
        IReadOnlyList<PackComposerPlace> lieuxEtudes, IReadOnlyList<PackComposerItem> etudes,
        IReadOnlyList<PackComposerPlace> lieuxExercices, IReadOnlyList<PackComposerItem> exercices,
        IReadOnlyList<PackComposerPlace> lieuxParties, IReadOnlyList<PackComposerGame> parties)
    {
        // Each call replaces that tab's content. Games are given their own row builder because
        // their rows hold players, ratings and a result.
        Studies.Charger(lieuxEtudes, Rangees(etudes));
        Exercises.Charger(lieuxExercices, Rangees(exercices));
        Games.Charger(lieuxParties, RangeesDeParties(parties));
        // If SearchText was not empty, clearing it runs OnSearchTextChanged and refilters the new
        // rows with an empty key. If it was already empty, the setter changes nothing and no
        // filter call happens here.
        SearchText = string.Empty;
        // New rows can change each tab's phrase, so the ticket is recounted.
        Recompter();
    }

    private static IReadOnlyList<PackComposerRow> Rangees(IReadOnlyList<PackComposerItem> elements)
    {
        var lignes = new List<PackComposerRow>(elements.Count);
        foreach (var element in elements)
        {
            // Side is matched without regard to case: "WHITE" gives the label "Blancs". Null or
            // any other value leaves HasSide false and the label empty.
            var white = string.Equals(element.Side, "white", System.StringComparison.OrdinalIgnoreCase);
            var black = string.Equals(element.Side, "black", System.StringComparison.OrdinalIgnoreCase);

            lignes.Add(new PackComposerItemRow
            {
                ItemId = element.ItemId,
                PlaceId = element.PlaceId ?? string.Empty,
                Title = element.Title,
                PlaceLabel = element.PlaceLabel ?? string.Empty,
                HasSide = white || black,
                SideIsWhite = white,
                SideLabel = white ? "Blancs" : black ? "Noirs" : string.Empty,
                Tags = Etiquettes(element.Tags),
                SearchKey = PackComposerText.Cle(element.Title, element.PlaceLabel,
                    NomsDesEtiquettes(element.Tags)),
            });
        }

        return lignes;
    }

    private static IReadOnlyList<PackComposerRow> RangeesDeParties(
        IReadOnlyList<PackComposerGame> parties)
    {
        var lignes = new List<PackComposerRow>(parties.Count);
        foreach (var partie in parties)
        {
            lignes.Add(new PackComposerGameRow
            {
                ItemId = partie.ItemId,
                PlaceId = partie.PlaceId ?? string.Empty,
                White = string.IsNullOrWhiteSpace(partie.White) ? "?" : partie.White,
                Black = string.IsNullOrWhiteSpace(partie.Black) ? "?" : partie.Black,
                WhiteElo = partie.WhiteElo ?? string.Empty,
                BlackElo = partie.BlackElo ?? string.Empty,
                Result = partie.Result ?? string.Empty,
                Meta = PackComposerText.Coudre(partie.Date, partie.Opening, partie.Source, partie.PlaceLabel),
                Tags = Etiquettes(partie.Tags),
                SearchKey = PackComposerText.Cle(partie.White, partie.Black, partie.Opening,
                    partie.Source, partie.Date, partie.PlaceLabel, NomsDesEtiquettes(partie.Tags)),
            });
        }

        return lignes;
    }

    private static IReadOnlyList<PackComposerTagRow> Etiquettes(IReadOnlyList<PackComposerTag>? tags)
    {
        // Rows with no tags share one empty array instead of each getting a new list.
        if (tags == null || tags.Count == 0)
            return System.Array.Empty<PackComposerTagRow>();

        var lignes = new List<PackComposerTagRow>(tags.Count);
        foreach (var tag in tags)
        {
            lignes.Add(new PackComposerTagRow
            {
                Name = tag.Name,
                Dot = PackComposerText.Teinte(tag.ColorHex),
            });
        }

        return lignes;
    }

    private static string NomsDesEtiquettes(IReadOnlyList<PackComposerTag>? tags)
    {
        if (tags == null || tags.Count == 0)
            return string.Empty;

        var builder = new System.Text.StringBuilder();
        foreach (var tag in tags)
        {
            // A space goes only between names, so tags "a" and "b" give "a b" with no trailing
            // space.
            if (builder.Length > 0)
                builder.Append(' ');
            builder.Append(tag.Name);
        }
        return builder.ToString();
    }

    private void Activer(PackComposerTab onglet)
    {
        // Each tab is compared by reference, so the activated tab becomes current and every other
        // tab is cleared before Current changes.
        foreach (var tab in Tabs)
            tab.IsCurrent = ReferenceEquals(tab, onglet);
        Current = onglet;
    }

    /// <summary>Le compteur du ticket, qui groupe les trois sélections telles qu'elles
    /// sont.</summary>
    private void Recompter()
    {
        // A tab whose Phrase returns null adds nothing. If only studies and games return phrases,
        // TotalText is those two joined by ", ".
        var phrases = new List<string>(3);
        var etudes = Studies.Phrase();
        var exercices = Exercises.Phrase();
        var parties = Games.Phrase();

        if (etudes != null) phrases.Add(etudes);
        if (exercices != null) phrases.Add(exercices);
        if (parties != null) phrases.Add(parties);

        CanContinue = phrases.Count > 0;
        TotalText = phrases.Count == 0
            ? "Rien de sélectionné pour l'instant."
            : string.Join(", ", phrases);
    }

    partial void OnSearchTextChanged(string value)
    {
        // HasSearch is computed from SearchText, so the view is told about it by hand.
        OnPropertyChanged(nameof(HasSearch));
        // The key is trimmed and folded once and then applied to every tab. This way a tab opened
        // later already shows filtered rows.
        var key = PackComposerText.Replier(value.Trim());
        foreach (var tab in Tabs)
            tab.Filtrer(key);
    }
}
