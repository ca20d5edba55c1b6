/*
 * View models for a pack composer. Each tab keeps its rows and groups them into places: "All"
 * comes first, then each distinct place, then a bucket for rows without a known place. The tab
 * filters the rows of the chosen place by a folded search key and keeps a selection count. Row
 * checkboxes and the tri-state place checkboxes both end in Recompter. Recompter rebuilds the
 * selected id set, refreshes every place state and raises SelectionChanged. Charger must run
 * before anything else. Filtrer expects text already folded with Replier so that it can match
 * SearchKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallenex.Windows.Views.Packs;

/// <summary>Identifiants retenus pour le pack, par famille.</summary>
/// <param name="StudyIds">Études retenues.</param>
/// <param name="ExerciseIds">Exercices retenus.</param>
/// <param name="GameIds">Parties retenues.</param>
public sealed record PackComposerSelection(IReadOnlyList<string> StudyIds, IReadOnlyList<string> ExerciseIds, IReadOnlyList<string> GameIds);

/// <summary>Fonctions d'affichage.</summary>
internal static class PackComposerText
{
    /// <summary>Joint les morceaux non vides par une espace, puis replie le tout pour la recherche.</summary>
    internal static string Cle(params string[] morceaux)
    {
        // Empty and null pieces are skipped, so no double spaces appear. For example, Cle("Élan",
        // "", "B") builds "Élan B" and returns "elan b".
        StringBuilder tampon = new StringBuilder();
        foreach (string morceau in morceaux)
        {
            if (string.IsNullOrEmpty(morceau))
            {
                continue;
            }

            if (tampon.Length > 0)
            {
                tampon.Append(' ');
            }

            tampon.Append(morceau);
        }

        return Replier(tampon.ToString());
    }

    /// <summary>Met en minuscules, décompose, écarte les diacritiques puis recompose.</summary>
    internal static string Replier(string texte)
    {
        if (texte.Length == 0)
        {
            return texte;
        }

        // FormD splits "é" into "e" followed by a combining accent. That accent is a
        // NonSpacingMark and is dropped. FormC then recomposes whatever remains.
        string decomposee = texte.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder tampon = new StringBuilder(decomposee.Length);

        foreach (char caractere in decomposee)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
            {
                tampon.Append(caractere);
            }
        }

        return tampon.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Zero takes the plural, so 0 gives "0 parties" and 1 gives "1 partie". The invariant culture
    /// keeps the digits the same on every machine.
    /// </summary>
    internal static string Accorde(int nombre, string singulier, string pluriel)
        => nombre.ToString(CultureInfo.InvariantCulture) + " " + (nombre == 1 ? singulier : pluriel);

    /// <summary>Joint par « · », dans l'ordre donné, en écartant les morceaux blancs.</summary>
    internal static string Coudre(params string[] morceaux)
    {
        StringBuilder ligne = new StringBuilder();
        foreach (string morceau in morceaux)
        {
            // Whitespace-only pieces are dropped and kept pieces are trimmed. For example, (" a ",
            // " ", "b") gives "a · b".
            if (string.IsNullOrWhiteSpace(morceau))
            {
                continue;
            }

            if (ligne.Length > 0)
            {
                ligne.Append(" · ");
            }

            ligne.Append(morceau.Trim());
        }

        return ligne.ToString();
    }

    /// <summary><c>null</c> si la couleur est absente ou illisible.</summary>
    internal static IBrush? Teinte(string hexadecimal)
    {
        if (string.IsNullOrWhiteSpace(hexadecimal))
        {
            return null;
        }

        // Avalonia parses strings such as "#RRGGBB". Each call builds a new brush.
        return Color.TryParse(hexadecimal, out Color color) ? new SolidColorBrush(color) : null;
    }
}

/// <summary>Une rangée commune aux trois familles</summary>
public abstract partial class PackComposerRow : ObservableObject
{
    /// <summary>
    /// The tab keys its selected set on this id with ordinal comparison, so rows that share an id
    /// count once in SelectedCount.
    /// </summary>
    public required string ItemId { get; init; }

    /// <summary>
    /// The generated setter raises PropertyChanged named "IsSelected" only when the value changes.
    /// PackComposerTab listens for that name.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Lieu de l'item, vide s'il n'en a pas.</summary>
    public required string PlaceId { get; init; }

    /// <summary>Clé de recherche, déjà repliée.</summary>
    internal string SearchKey { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so HasTags is false when the creator sets no tags.
    /// </summary>
    public IReadOnlyList<PackComposerTagRow> Tags { get; init; } = Array.Empty<PackComposerTagRow>();

    public bool HasTags => Tags.Count > 0;
}

/// <summary>Un tag de l'item</summary>
public sealed class PackComposerTagRow
{
    public required string Name { get; init; }

    /// <summary>
    /// Usually comes from Teinte, which gives null for a missing or unreadable color.
    /// </summary>
    public IBrush? Dot { get; init; }

    public bool HasDot => Dot is not null;
}

/// <summary>Une étude ou un exercice</summary>
public sealed class PackComposerItemRow : PackComposerRow
{
    public required string Title { get; init; }

    public string PlaceLabel { get; init; } = string.Empty;

    public bool HasPlaceLabel => PlaceLabel.Length > 0;

    public string SideLabel { get; init; } = string.Empty;

    /// <summary>
    /// HasSide and SideIsWhite are set separately by the creator. Nothing here derives one from the
    /// other or from SideLabel.
    /// </summary>
    public bool HasSide { get; init; }

    public bool SideIsWhite { get; init; }
}

/// <summary>Une partie</summary>
public sealed class PackComposerGameRow : PackComposerRow
{
    public required string White { get; init; }

    public required string Black { get; init; }

    public string WhiteElo { get; init; } = string.Empty;

    /// <summary>
    /// The Has* flags derive from string length so the view can hide empty fields.
    /// </summary>
    public bool HasWhiteElo => WhiteElo.Length > 0;

    public string BlackElo { get; init; } = string.Empty;

    public bool HasBlackElo => BlackElo.Length > 0;

    public string Result { get; init; } = string.Empty;

    public bool HasResult => Result.Length > 0;

    public string Meta { get; init; } = string.Empty;

    public bool HasMeta => Meta.Length > 0;
}

/// <summary>Un lieu et ses rangées</summary>
public sealed partial class PackComposerPlaceRow : ObservableObject
{
    /// <summary>
    /// Raises no change notification. It is only set by Remplir and Ajouter while Charger builds
    /// the place, before Places is published.
    /// </summary>
    public string CountText { get; private set; } = "0";

    /// <summary>Nul pour le lieu « Tout ».</summary>
    public string? PlaceId { get; init; }

    /// <summary>
    /// The no-place bucket built by Charger uses an empty PlaceId, which sets it apart from "All"
    /// (null).
    /// </summary>
    public required string Label { get; init; }

    public string Glyph { get; init; } = string.Empty;

    public bool HasGlyph => Glyph.Length > 0;

    /// <summary>
    /// Null means some rows, but not all, are selected. Refleter writes it, and a change from the
    /// view turns into BulkRequested.
    /// </summary>
    [ObservableProperty]
    private bool? _selectionState = false;

    /// <summary>
    /// Its own list. For "All", Remplir copies the references from the tab's store.
    /// </summary>
    internal List<PackComposerRow> Contenu { get; } = new List<PackComposerRow>();

    /// <summary>
    /// The bool is the value the tab must apply to every row of this place.
    /// </summary>
    internal event Action<PackComposerPlaceRow, bool>? BulkRequested;

    internal void Remplir(IReadOnlyList<PackComposerRow> rangees)
    {
        // Neither Remplir nor Ajouter refreshes SelectionState, so Refleter must follow.
        Contenu.Clear();
        Contenu.AddRange(rangees);
        CountText = Contenu.Count.ToString(CultureInfo.InvariantCulture);
    }

    internal void Ajouter(PackComposerRow rangee)
    {
        Contenu.Add(rangee);
        CountText = Contenu.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Vrai, faux, ou indéterminé selon les rangées retenues.</summary>
    internal void Refleter()
    {
        int gardes = 0;
        foreach (PackComposerRow rangee in Contenu)
        {
            if (rangee.IsSelected)
            {
                gardes++;
            }
        }

        // With 3 rows: none selected gives false, all 3 give true, and 1 gives null. An empty
        // place gives false.
        bool? etat = gardes == 0
            ? false
            : gardes == Contenu.Count
                ? true
                : default(bool?);

        // The flag makes OnSelectionStateChanged ignore this write. Without it, every recount
        // would trigger a bulk toggle.
        _reflet = true;
        SelectionState = etat;
        _reflet = false;
        _dernierReflet = etat;
    }

    partial void OnSelectionStateChanged(bool? value)
    {
        if (_reflet)
        {
            return;
        }

        // The value the user set is ignored. A place last reflected as true asks to clear all; one
        // reflected as false or null asks to select all. The Recompter that follows overwrites
        // SelectionState with the real state.
        BulkRequested?.Invoke(this, !_dernierReflet.GetValueOrDefault());
    }

    private bool _reflet;

    private bool? _dernierReflet;

}

/// <summary>Un onglet : recherche, lieux, compteur.</summary>
public sealed partial class PackComposerTab : ObservableObject
{
    /// <summary>
    /// Every row in load order. Retenus follows this order.
    /// </summary>
    private readonly List<PackComposerRow> _magasin = new List<PackComposerRow>();

    /// <summary>
    /// "All" is first, then places in input order, then the no-place bucket if any.
    /// </summary>
    private readonly List<PackComposerPlaceRow> _lieux = new List<PackComposerPlaceRow>();

    private readonly HashSet<string> _retenus = new HashSet<string>(StringComparer.Ordinal);

    private string _filtre = string.Empty;

    private readonly string _singulier;

    private readonly string _pluriel;

    private readonly string _libelleTout;

    private readonly string _libelleSansLieu;

    private readonly string _messageVide;

    private readonly string _icoLieu;

    /// <summary>
    /// Set during Basculer so row changes do not each trigger a recount; one Recompter runs at the
    /// end.
    /// </summary>
    private bool _lot;

    /// <summary>
    /// Stops OnSelectedPlaceChanged while Charger sets SelectedPlace, because Charger calls
    /// Appliquer itself afterwards.
    /// </summary>
    private bool _chargement;

    public PackComposerTab(
        string title,
        string icon,
        string singulier,
        string pluriel,
        string libelleTout,
        string libelleSansLieu,
        string enTeteLieux,
        string icoLieu,
        string messageVide)
    {
        Title = title;
        Icon = icon;
        PlacesHeader = enTeteLieux;
        _singulier = singulier;
        _pluriel = pluriel;
        _libelleTout = libelleTout;
        _libelleSansLieu = libelleSansLieu;
        _icoLieu = icoLieu;
        _messageVide = messageVide;
    }

    public string Title { get; }

    public string Icon { get; }

    public string PlacesHeader { get; }

    public string Badge => SelectedCount.ToString(CultureInfo.InvariantCulture);

    public bool HasBadge => SelectedCount > 0;

    public bool IsEmpty => Total == 0;

    internal event Action<PackComposerTab>? Activated;

    [RelayCommand] private void Activate() => Activated?.Invoke(this);

    public bool HasVisibleRows => VisibleRows.Count > 0;

    /// <summary>
    /// Checked in order: an empty store gives the tab's own message, an active filter gives the
    /// no-match text, and otherwise the place is empty.
    /// </summary>
    public string EmptyText => Total == 0 ? _messageVide : _filtre.Length > 0 ? "Rien ne correspond à cette recherche." : "Ce lieu ne contient rien.";

    public int Total => _magasin.Count;

    /// <summary>
    /// Singular or plural follows Total, not the selection. With singulier "étude", 2 of 5 reads "2
    /// / 5 études".
    /// </summary>
    public string CountText => $"{SelectedCount.ToString(CultureInfo.InvariantCulture)} / {Total.ToString(CultureInfo.InvariantCulture)} {(Total == 1 ? _singulier : _pluriel)}";

    internal string? Phrase()
        => SelectedCount == 0 ? null : PackComposerText.Accorde(SelectedCount, _singulier, _pluriel);

    /// <summary>Dans l'ordre d'affichage.</summary>
    internal IReadOnlyList<string> Retenus()
    {
        // Ids come out in store order, not in the order they were picked.
        List<string> ids = new List<string>(_retenus.Count);
        foreach (PackComposerRow rangee in _magasin)
        {
            if (_retenus.Contains(rangee.ItemId))
            {
                ids.Add(rangee.ItemId);
            }
        }

        return ids;
    }

    internal event System.Action? SelectionChanged;

    /// <summary>
    /// Only the rows shown under the current place and filter change; hidden rows keep their state.
    /// </summary>
    [RelayCommand] private void SelectVisible() => Basculer(VisibleRows, true);

    [RelayCommand] private void ClearVisible() => Basculer(VisibleRows, false);

    private void Basculer(IReadOnlyList<PackComposerRow> cibles, bool valeur)
    {
        _lot = true;
        foreach (PackComposerRow rangee in cibles)
        {
            // Setting a row to the value it already has raises nothing. Recompter still runs once.
            rangee.IsSelected = valeur;
        }
        _lot = false;

        Recompter();
    }

    internal void Charger(IReadOnlyList<PackComposerPlace> lieux, IReadOnlyList<PackComposerRow> rangees)
    {
        _chargement = true;

        // Handlers are removed from the old rows and places so they no longer call into this tab.
        foreach (PackComposerRow ancien in _magasin)
        {
            ancien.PropertyChanged -= SurChangementDeRangee;
        }
        foreach (PackComposerPlaceRow ancien in _lieux)
        {
            ancien.BulkRequested -= SurDemandeDeLieu;
        }

        _magasin.Clear();
        _lieux.Clear();
        // Only the id set is cleared. The new rows keep their IsSelected values, and Recompter
        // counts them.
        _retenus.Clear();

        foreach (PackComposerRow rangee in rangees)
        {
            rangee.PropertyChanged += SurChangementDeRangee;
            _magasin.Add(rangee);
        }

        // Le lieu « Tout » vient en premier, sans PlaceId.
        PackComposerPlaceRow toutes = new PackComposerPlaceRow
        {
            PlaceId = null,
            Label = _libelleTout,
            Glyph = Icon,
        };
        toutes.Remplir(_magasin);
        _lieux.Add(toutes);

        Dictionary<string, PackComposerPlaceRow> parId = new Dictionary<string, PackComposerPlaceRow>(StringComparer.Ordinal);
        foreach (PackComposerPlace lieu in lieux)
        {
            // Places with an empty id are skipped, and for a repeated id the first one wins.
            if (lieu.PlaceId.Length == 0 || parId.ContainsKey(lieu.PlaceId))
            {
                continue;
            }

            PackComposerPlaceRow cime = new PackComposerPlaceRow
            {
                PlaceId = lieu.PlaceId,
                Label = lieu.Label,
                Glyph = string.IsNullOrEmpty(lieu.Glyph) ? _icoLieu : lieu.Glyph,
            };
            parId[lieu.PlaceId] = cime;
            _lieux.Add(cime);
        }

        List<PackComposerRow> orphelines = new List<PackComposerRow>();
        foreach (PackComposerRow rangee in _magasin)
        {
            // Rows with an empty PlaceId or one not in the list go to the no-place bucket.
            if (rangee.PlaceId.Length > 0 && parId.TryGetValue(rangee.PlaceId, out PackComposerPlaceRow? cime))
            {
                cime.Ajouter(rangee);
            }
            else
            {
                orphelines.Add(rangee);
            }
        }

        // The bucket exists only if at least one row needs it.
        if (orphelines.Count > 0)
        {
            PackComposerPlaceRow sans = new PackComposerPlaceRow
            {
                PlaceId = string.Empty,
                Label = _libelleSansLieu,
                Glyph = _icoLieu,
            };
            sans.Remplir(orphelines);
            _lieux.Add(sans);
        }

        foreach (PackComposerPlaceRow cime in _lieux)
        {
            cime.BulkRequested += SurDemandeDeLieu;
        }

        // _filtre is not reset, so the current search also applies to the reloaded rows.
        Places = _lieux.ToArray();
        SelectedPlace = toutes;
        _chargement = false;

        Appliquer();
        Recompter();

        // These values derive from _magasin and have no generated notification.
        OnPropertyChanged("Total");
        OnPropertyChanged("IsEmpty");
        OnPropertyChanged("CountText");
    }

    [ObservableProperty]
    private IReadOnlyList<PackComposerPlaceRow> _places = Array.Empty<PackComposerPlaceRow>();

    [ObservableProperty]
    private IReadOnlyList<PackComposerRow> _visibleRows = Array.Empty<PackComposerRow>();

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private PackComposerPlaceRow? _selectedPlace;

    [ObservableProperty]
    private int _selectedCount;

    /// <summary>Reçoit un filtre déjà replié.</summary>
    internal void Filtrer(string filtreReplie)
    {
        // The text must already be folded with Replier. For example, "Élan" would not match the
        // key "elan b".
        _filtre = filtreReplie;
        Appliquer();
    }

    private void Appliquer()
    {
        // Falls back to the whole store when no place is selected.
        List<PackComposerRow> source = SelectedPlace is { } lieu ? lieu.Contenu : _magasin;

        if (_filtre.Length == 0)
        {
            // ToArray always builds a new array, so VisibleRows raises a change even when the
            // contents are the same.
            VisibleRows = source.ToArray();
        }
        else
        {
            List<PackComposerRow> retrouvees = new List<PackComposerRow>();
            foreach (PackComposerRow rangee in source)
            {
                // An ordinal substring test. A row with an empty SearchKey never matches a
                // non-empty filter.
                if (rangee.SearchKey.Contains(_filtre, StringComparison.Ordinal))
                {
                    retrouvees.Add(rangee);
                }
            }

            VisibleRows = retrouvees.ToArray();
        }
        OnPropertyChanged("EmptyText");
    }

    private void SurChangementDeRangee(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_lot)
        {
            return;
        }

        // Tag, label or other property changes do not affect the count.
        if (e.PropertyName != nameof(PackComposerRow.IsSelected))
        {
            return;
        }

        Recompter();
    }

    private void SurDemandeDeLieu(PackComposerPlaceRow lieu, bool valeur)
    {
        // Acts on every row of the place, including rows hidden by the filter.
        Basculer(lieu.Contenu, valeur);
    }

    private void Recompter()
    {
        // The set is rebuilt from scratch. After this, every place rescans its own rows.
        _retenus.Clear();
        foreach (PackComposerRow rangee in _magasin)
        {
            if (rangee.IsSelected)
            {
                _retenus.Add(rangee.ItemId);
            }
        }

        SelectedCount = _retenus.Count;
        foreach (PackComposerPlaceRow cime in _lieux)
        {
            cime.Refleter();
        }
        SelectionChanged?.Invoke();
    }

    partial void OnSelectedPlaceChanged(PackComposerPlaceRow? value)
    {
        if (_chargement)
        {
            return;
        }

        // Le filtre en cours s'applique aussi au nouveau lieu.
        Appliquer();
    }

    partial void OnVisibleRowsChanged(IReadOnlyList<PackComposerRow> value)
    {
        OnPropertyChanged("HasVisibleRows");
        OnPropertyChanged("EmptyText");
    }

    partial void OnSelectedCountChanged(int value)
    {
        OnPropertyChanged("CountText");
        OnPropertyChanged("Badge");
        OnPropertyChanged("HasBadge");
    }
}
