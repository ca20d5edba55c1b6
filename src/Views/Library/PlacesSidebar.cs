using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Library;

// Sidebar « Places » : modèle présentatif pur (aucun IO, aucune persistance).

/// <summary>Entrée de la sidebar (ligne cliquable). L&apos;invocation (navigation,
/// renommage…) reste côté consommateur via <see cref="PlacesSidebarViewModel.PlaceChosen"/>
/// et les commandes injectées — visuel seul ici.</summary>
public sealed partial class PlaceItem : ObservableObject
{
    /// <summary>Destination persistée portée par l&apos;entrée.</summary>
    public required BrowserPlace Place { get; init; }

    /// <summary>Libellé affiché.</summary>
    public required string Label { get; init; }

    /// <summary>Glyphe d&apos;icône (Segoe Fluent), affiché seulement en l&apos;absence de <see cref="DotColor"/>.</summary>
    public string Glyph { get; init; } = string.Empty;

    /// <summary>Couleur de la pastille (modes Tags) ; prime sur <see cref="Glyph"/>.</summary>
    public TagColorKind? DotColor { get; init; }

    /// <summary>Vrai ⇒ le glyphe est affiché (pas de pastille et glyphe non vide).</summary>
    public bool HasGlyph => !DotColor.HasValue && Glyph.Length > 0;

    /// <summary>Pinceau de la pastille.</summary>
    public IBrush DotBrush => TagColorPalette.Brush(DotColor.GetValueOrDefault());

    /// <summary>Compteur de parties (masqué s&apos;il est <see langword="null"/>).</summary>
    public int? Count { get; init; }

    /// <summary>Compteur textuel prêt à afficher (vide ⇒ rien).</summary>
    public string CountText => Count is int count
        ? count.ToString(CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>Infobulle (chemin complet d&apos;un dossier…), vide ⇒ pas d&apos;infobulle.</summary>
    public string? Tooltip { get; init; }

    /// <summary>Vrai s&apos;il y a une infobulle à afficher.</summary>
    public bool HasTooltip => !string.IsNullOrEmpty(Tooltip);

    /// <summary>Lance le train d&apos;ouvertures associé ; <see langword="null"/> ⇒ pas d&apos;entrée.</summary>
    public ICommand? TrainOpeningCommand { get; init; }

    /// <summary>Vrai ⇒ l&apos;entrée « Train opening » du menu contextuel apparaît.</summary>
    public bool CanTrainOpening => TrainOpeningCommand is not null;

    /// <summary>Libellé de l&apos;entrée de menu de train ; vide ⇒ pas d&apos;entrée.</summary>
    public string? TrainShownLabel { get; init; }

    /// <summary>Commande du train affiché dans le menu contextuel ; <see langword="null"/> ⇒ pas d&apos;entrée.</summary>
    public ICommand? TrainShownCommand { get; init; }

    /// <summary>Vrai ⇒ l&apos;entrée de train affichée apparaît.</summary>
    public bool CanTrainShown => TrainShownCommand is not null && !string.IsNullOrEmpty(TrainShownLabel);

    /// <summary>Commande d&apos;édition des critères du dossier ; <see langword="null"/> ⇒ pas d&apos;entrée.</summary>
    public ICommand? EditCriteriaCommand { get; init; }

    /// <summary>Vrai ⇒ l&apos;entrée « Edit criteria… » du menu contextuel apparaît.</summary>
    public bool CanEditCriteria => EditCriteriaCommand is not null;

    /// <summary>Commande d&apos;édition en ligne du libellé ; <see langword="null"/> ⇒ pas d&apos;entrée.</summary>
    public ICommand? RenameCommand { get; init; }

    /// <summary>Vrai ⇒ l&apos;entrée « Rename » du menu contextuel apparaît.</summary>
    public bool CanRename => RenameCommand is not null;

    /// <summary>Commande de suppression ; <see langword="null"/> ⇒ pas d&apos;entrée.</summary>
    public ICommand? DeleteCommand { get; init; }

    /// <summary>Vrai ⇒ l&apos;entrée de suppression du menu contextuel apparaît.</summary>
    public bool CanDelete => DeleteCommand is not null;

    /// <summary>Vrai ⇒ l&apos;élément est une collection (un tag) qui reçoit le glisser-déposer.</summary>
    public bool AcceptsGameDrop => Place.AcceptsGameDrop;

    /// <summary><see langword="true"/> ⇒ cette collection est visée par le glisser-déposer en cours.</summary>
    [ObservableProperty] public partial bool IsDropTarget { get; set; }
}

/// <summary>Une section de la sidebar : en-tête optionnel (texte + bouton Nouveau
/// éventuel) suivi de ses entrées, sélection exclusive intra-section.</summary>
public sealed partial class PlaceSection : ObservableObject
{
    /// <summary>En-tête (vide ⇒ pas d&apos;en-tête).</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Commande du bouton « Nouveau » de l&apos;en-tête ; <see langword="null"/> ⇒ pas de bouton.</summary>
    public ICommand? CreateCommand { get; init; }

    /// <summary>Infobulle du bouton « Nouveau »…</summary>
    public string CreateTooltip { get; init; } = string.Empty;

    /// <summary>Vrai ⇒ l&apos;en-tête (titre + bouton « Nouveau ») apparaît — faux ⇒ pas de ligne fantôme, la section commence directement par ses entrées.</summary>
    public bool ShowHeader => Title.Length > 0;

    /// <summary>Vrai s&apos;il y a un bouton « Nouveau » à afficher.</summary>
    public bool CanCreate => CreateCommand is not null;

    /// <summary>Vrai ⇒ l&apos;en-tête reçoit un glisser-déposer.</summary>
    public bool HeaderAcceptsDrop { get; init; }

    /// <summary>Entrées de la section, dans l&apos;ordre d&apos;affichage.</summary>
    public ObservableCollection<PlaceItem> Items { get; } = [];

    /// <summary>Entrée actuellement « en cours » dans cette section (mise en avant mono-sélection).</summary>
    [ObservableProperty]
    public partial PlaceItem? SelectedItem { get; set; }

    /// <summary><see langword="true"/> ⇒ l&apos;en-tête de cette section est visé par le glisser — le « surlignage d&apos;en-tête ».</summary>
    [ObservableProperty] public partial bool IsHeaderDropTarget { get; set; }

    /// <summary>Section d&apos;appartenance (assignée par le modèle lors de <see cref="PlacesSidebarViewModel.SetSections"/>) — permet aux entrées de signaler un changement de leur propre <see cref="SelectedItem"/> sans connaître le parent.</summary>
    internal PlacesSidebarViewModel? Owner { get; set; }

    /// <summary>
    /// Raised on every change of SelectedItem, including the ones Highlight makes; the owner
    /// ignores those while it is arbitrating, so only a user pick reaches PlaceChosen. With no
    /// owner the change stays local to the section.
    /// </summary>
    partial void OnSelectedItemChanged(PlaceItem? value) => Owner?.SectionSelectionChanged(value);
}

/// <summary>
///     Sidebar « Places », modèle pur : une seule mono-sélection TRANSVERSALE entre
///     ses sections (une entrée s&apos;allume — et la seule allumée est l&apos;entrée
///     courante). Sélectionner une entrée de SECTION déclenche
///     <see cref="PlaceChosen"/> (navigation, au clavier ou à la souris).
/// </summary>
public sealed partial class PlacesSidebarViewModel : ObservableObject
{
    /// <summary>
    /// True while this model writes SelectedItem itself; SectionSelectionChanged returns early
    /// during that window, which keeps Highlight from re-entering and keeps PlaceChosen from firing
    /// for selections that are set from code.
    /// </summary>
    private bool _arbitrating;

    /// <summary>Levé quand l&apos;utilisateur choisit une entrée d&apos;une section.</summary>
    public event Action<BrowserPlace>? PlaceChosen;

    /// <summary>Sections de la sidebar, dans l&apos;ordre d&apos;affichage.</summary>
    public ObservableCollection<PlaceSection> Sections { get; } = [];

    /// <summary>Destination de l&apos;entrée allumée (<see cref="BrowserPlace.All"/> par défaut).</summary>
    public BrowserPlace CurrentPlace { get; private set; } = BrowserPlace.All;

    /// <summary>Remplace l&apos;ensemble des sections puis rapproche de <paramref name="current"/> (jamais d&apos;évènement).</summary>
    public void SetSections(IReadOnlyList<PlaceSection> sections, BrowserPlace current)
    {
        // Set before the sections are swapped, because adding sections whose SelectedItem is
        // already set, or highlighting them, would otherwise call back as if the user had chosen
        // an entry.
        _arbitrating = true;
        try
        {
            // Detaching the old sections first means a stale section that is still bound in the
            // view can no longer drive the current place.
            foreach (var previous in Sections)
                previous.Owner = null;
            Sections.Clear();
            foreach (var section in sections)
            {
                section.Owner = this;
                Sections.Add(section);
            }

            // CurrentPlace is assigned even when no section holds an entry for it; every section
            // then ends with a null SelectedItem and nothing is lit.
            CurrentPlace = current;
            Highlight(current);
        }
        finally
        {
            _arbitrating = false;
        }
    }

    /// <summary>Réapplique la sélection pilotée de l&apos;extérieur. Sans effet si déjà courant.</summary>
    public void SelectPlace(BrowserPlace place)
    {
        // Skipping an unchanged place avoids reassigning SelectedItem in every section, so an
        // entry the user has just picked is not reset.
        if (place == CurrentPlace)
            return;
        _arbitrating = true;
        try
        {
            CurrentPlace = place;
            Highlight(place);
        }
        finally
        {
            _arbitrating = false;
        }
    }

    /// <summary>Une entrée de section devenue sélectionnée le signale ici ; hors arbitrage en cours, elle devient courante et <see cref="PlaceChosen"/> est levé.</summary>
    internal void SectionSelectionChanged(PlaceItem? item)
    {
        // A null item means a section lost its selection, for example through Highlight clearing
        // it; that never counts as a choice.
        if (_arbitrating || item is null)
            return;
        // Picking the entry that is already current raises no PlaceChosen, so navigation does not
        // run twice.
        if (item.Place == CurrentPlace)
            return;
        _arbitrating = true;
        try
        {
            CurrentPlace = item.Place;
            Highlight(item.Place); // l&apos;entrée de section allume ; les autres s&apos;éteignent (set explicite, pas d&apos;événement rebondissant)
        }
        finally
        {
            _arbitrating = false;
        }

        // Raised only after the flag is cleared, so a handler that calls SelectPlace or
        // SetSections runs as a normal outside update and not inside the arbitration.
        PlaceChosen?.Invoke(item.Place);
    }

    /// <summary>Met en avant dans chaque section la première entrée de <paramref name="place"/> (aucune si la section ne la contient pas).</summary>
    private void Highlight(BrowserPlace place)
    {
        // Only the first matching entry is lit per section; when two sections hold the same place,
        // both light up, one entry in each.
        foreach (var section in Sections)
            section.SelectedItem = section.Items.FirstOrDefault(i => i.Place == place);
    }

    /// <summary>Marque l&apos;entrée <paramref name="item"/> et l&apos;en-tête de <paramref name="header"/> comme cibles du glisser-déposer ; <see langword="null"/> ⇒ aucune cible.</summary>
    public void SetDropTarget(PlaceItem? item, PlaceSection? header)
    {
        // Every section and entry is rewritten, so at most one entry and one header are marked;
        // passing null for both clears every mark.
        foreach (var section in Sections)
        {
            // Compared by reference, so an equal but separate section or entry never counts as the
            // target.
            section.IsHeaderDropTarget = ReferenceEquals(section, header);
            foreach (var entry in section.Items)
                entry.IsDropTarget = ReferenceEquals(entry, item);
        }
    }

    /// <summary>Toutes les entrées, toutes sections confondues.</summary>
    public IEnumerable<PlaceItem> AllItems => Sections.SelectMany(s => s.Items);
}
