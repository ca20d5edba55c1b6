using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>Une ouverture — ligne cochable dans la feuille.</summary>
public sealed class OpeningItem : INotifyPropertyChanged
{
    bool _isChecked;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Code ECO principal — vide pour les parties sans code (affichées, non sélectionnables).</summary>
    public required string Eco {get;init;}

    /// <summary>Nom affiché de l'ouverture.</summary>
    public required string Name {get;init;}

    /// <summary>Effectif de cette ouverture.</summary>
    public required int Count {get;init;}

    /// <summary>Case cochée — anneau Accent et léger fond teinté, comme Mes dossiers.</summary>
    public bool IsChecked
    {
        get =>_isChecked;
        set
        {
            // Returning early when the value is unchanged avoids raising change events that would
            // repaint the row for nothing.
            if(_isChecked==value)return;_isChecked=value;
            // CheckBrush and CheckFill are computed from IsChecked, so the view only refreshes
            // them if their names are raised here too. Any new property derived from IsChecked
            // must be added to this list.
            Raise();Raise(nameof(CheckBrush));Raise(nameof(CheckFill));
        }
    }

    /// <summary>Une ouverture catalogue peut être désignée par son code ECO.</summary>
    public bool HasEco =>Eco.Length>0;

    /// <summary>Vrai pour la ligne « Inconnue » (parties sans ouverture reconnue).</summary>
    public bool EstInconnu {get;init;}

    /// <summary>Vrai seulement si la ligne peut être cochée et contribuer au critère.</summary>
    public bool IsSelectable =>HasEco;

    /// <summary>Opacité des lignes non sélectionnables — affichées mais sans effet sur le critère.</summary>
    public double RowOpacity =>HasEco?1:.55;

    /// <summary>Libellé affiché — « Inconnue » si le nom est vide.</summary>
    public string DisplayName =>Name.Length==0?"Inconnue":Name;

    /// <summary>Couleur de la coche : Accent lorsque cochée, gris discret lorsque décochée.</summary>
    public IBrush CheckBrush
        => Application.Current?.TryFindResource(IsChecked?"Accent":"TextMuted",out var r) is true
            ? (IBrush)r!
            : Brushes.Gray;

    /// <summary>Fond de la coche : couleur de coche quand cochée, transparent sinon — cohérent avec Mes dossiers.</summary>
    public IBrush CheckFill => IsChecked ? CheckBrush : Brushes.Transparent;

    /// <summary>Indique si une ligne séparatrice est affichée sous la rangée.</summary>
    public bool ShowSeparator {get;internal set;}

    /// <summary>
    /// With no argument, CallerMemberName supplies the calling member's name, so the bare Raise()
    /// in the IsChecked setter reports "IsChecked".
    /// </summary>
    void Raise([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}

/// <summary>Un tag pour la feuille de dossier intelligent — case cochée = tag requis.</summary>
public sealed class SmartFolderTagItem
{
    public required Guid Id {get;init;}
    public required string Name {get;init;}
    /// <summary>
    /// This class does not implement INotifyPropertyChanged. A change made in code will not refresh
    /// a bound checkbox. Only edits made through the binding are picked up.
    /// </summary>
    public bool IsRequired {get;set;}
}

/// <summary>Critères d'un dossier intelligent.</summary>
public sealed class SmartFolderCriteria:ICriteresLisibles
{
    public DateTime?DateFrom {get;set;}
    public DateTime?DateTo {get;set;}
    public string?OpponentContains {get;set;}
    public bool AnalyzedOnly {get;set;}
    public string?SearchText {get;set;}

    /// <summary>Joueur ciblé — vide = pas de contrainte.</summary>
    public string?PlayerName {get;set;}
    /// <summary>Couleur du joueur ciblé — vide = peu importe.</summary>
    public string?PlayerColor {get;set;}

    /// <summary>Codes ECO sélectionnés (ex. B90, B91…).</summary>
    public HashSet<string> EcoCodes {get;init;}=new();

    /// <summary>Résultats acceptés.</summary>
    public HashSet<string> Results {get;init;}=new();

    /// <summary>Classes de cadence acceptées.</summary>
    public HashSet<string> TimeClasses {get;init;}=new();

    /// <summary>Tags requis (ET) — toutes les cochées doivent être portées par la partie.</summary>
    public HashSet<Guid> RequiredTagIds {get;init;}=new();

    /// <summary>
    /// The summary reports sizes of the selections, not their contents. For example, codes B90 and
    /// B91 give 2.
    /// </summary>
    int ICriteresLisibles.NombreOuvertures=>EcoCodes.Count;
    /// <summary>
    /// These string members pass the nullable values through as they are. The null-forgiving
    /// operator only silences the compiler warning and adds no runtime check.
    /// </summary>
    string ICriteresLisibles.Joueur=>PlayerName!;
    string ICriteresLisibles.Adversaire=>OpponentContains!;
    int ICriteresLisibles.NombreResultats=>Results.Count;
    int ICriteresLisibles.NombreCadences=>TimeClasses.Count;
    bool ICriteresLisibles.APeriode=>DateFrom!=null||DateTo!=null;
    int ICriteresLisibles.NombreTags=>RequiredTagIds.Count;
    /// <summary>
    /// The flag is exposed unchanged, so the summary always matches the filter state.
    /// </summary>
    bool ICriteresLisibles.AnalyseesSeulement=>AnalyzedOnly;
    string ICriteresLisibles.Recherche=>SearchText!;
}
