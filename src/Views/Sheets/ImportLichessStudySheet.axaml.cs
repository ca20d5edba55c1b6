using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Feuille d'import d'étude Lichess : coller une URL d'étude (ou un ID) → résumé
/// (nom + chapitres) → l'utilisateur choisit les chapitres à importer.
///
/// Deux usages, même UI :
///  - URL/ID saisi à la main : 5 phases (Input → Loading → Preview → Importing → Done).
///  - Fichier PGN importé : on arrive directement en Preview via
///    <see cref="SetFileImportPreview"/>.
/// L'appelant pilote les transitions et branche les événements ; cette feuille ne sait
/// rien de l'API Lichess ni du parsing PGN.
/// </summary>
public partial class ImportLichessStudySheet : UserControl
{
    public enum Phase { Input, Loading, Preview, Importing, Done }

    /// <summary>
    /// A study ID is exactly 8 ASCII letters or digits; a bare ID and the segment after "study" in
    /// a URL must both match this in full.
    /// </summary>
    static readonly Regex IdPattern = new("^[A-Za-z0-9]{8}$", RegexOptions.Compiled);

    readonly ObservableCollection<StudyChapterItem> _chapters = new();
    Phase _phase = Phase.Input;
    string _studyName = string.Empty;

    /// <summary>Import d'un fichier PGN plutôt que d'une URL Lichess saisie.</summary>
    bool _isFileImport;

    public ImportLichessStudySheet()
    {
        InitializeComponent();
        Chapters.ItemsSource = _chapters;
        ApplyPhase();
    }

    public event Action<string>? LoadRequested;
    public event Action<IReadOnlyList<StudyChapterItem>>? ImportRequested;
    public event Action? BackRequested;
    public event Action? Closed;
    /// <summary>Demande depuis le bouton « Coller » (presse-papiers système).</summary>
    public event Action? PasteRequested;

    /// <summary>Saisie courante (URL ou ID), à lire par l'appelant sur
    /// <see cref="Closed"/> ou juste avant une transition positive.</summary>
    public string Input => InputBox.Text ?? string.Empty;

    /// <summary>Phase courante — permet à l'appelant de distinguer Input (annuler =
    /// vraiment fermer) de Preview (annuler = revenir à la saisie).</summary>
    public Phase CurrentPhase => _phase;

    /// <summary>Nom de l'étude (fourni par l'appelant via SetPreview).</summary>
    public string StudyName => _studyName;

    /// <summary>Donne le focus au champ de saisie.</summary>
    public void FocusField() =>
        Dispatcher.UIThread.Post(() =>
        {
            InputBox.Focus();
        }, DispatcherPriority.Input);

    /// <summary>Pré-remplit le champ de saisie puis déclenche le chargement, comme si
    /// l'utilisateur avait cliqué « Charger l'étude ».</summary>
    public void SetInput(string text)
    {
        InputBox.Text = (text ?? string.Empty).Trim();
        InputBox.Focus();
        InputBox.CaretIndex = InputBox.Text.Length;
        RequestLoad();
    }

    /// <summary>Préremplit directement en Preview avec les chapitres déjà extraits d'un
    /// fichier PGN (aucun appel réseau).</summary>
    public void SetFileImportPreview(string studyName, IReadOnlyList<StudyChapterItem> chapters)
    {
        _isFileImport = true;
        HeaderTitle.Text = Loc.T("Feuilles.ImporterEtudesPgn");
        SetPreview(studyName, chapters);
    }

    public void SetLoading()
    {
        _phase = Phase.Loading;
        ApplyPhase();
    }

    public void SetPreview(string studyName, IReadOnlyList<StudyChapterItem> chapters)
    {
        _studyName = studyName;
        // The collection is cleared without unsubscribing, so calling SetPreview again with the
        // same items adds a second handler to each.
        _chapters.Clear();
        foreach (var c in chapters)
        {
            // Each chapter is subscribed so ticking a checkbox refreshes the import button label
            // and the select-all label. OnBack unsubscribes these before clearing; keep the two in
            // step or stale items keep calling back into this sheet.
            c.PropertyChanged += OnChapterChanged;
            _chapters.Add(c);
        }
        StudyNameText.Text = studyName;
        var n = _chapters.Count;
        ChapterCountText.Text = Loc.T("Feuilles.NChapitres", n, n > 1 ? "s" : "");
        FolderNoticeText.Text = Loc.T("Feuilles.UnDossierSeraCree", studyName);
        // The folder notice and select-all button only appear with 2 or more chapters; a single
        // chapter is imported without that bar.
        FolderNoticeBar.IsVisible = n >= 2;
        _phase = Phase.Preview;
        ApplyPhase();
    }

    /// <summary>Retour à la phase de saisie avec un message d'erreur (URL mal
    /// formée, étude introuvable, réseau…) sous le champ.</summary>
    public void SetError(string message)
    {
        InputErrorText.Text = message;
        _phase = Phase.Input;
        ApplyPhase();
    }

    public void SetImporting()
    {
        _phase = Phase.Importing;
        ApplyPhase();
    }

    public void SetDone(int count)
    {
        var s = count > 1 ? "s" : "";
        DoneCountText.Text = $"{count} étude{s} importée{s}";
        _phase = Phase.Done;
        ApplyPhase();
    }

    /// <summary>Extrait l'ID d'étude (8 caractères) d'une URL lichess.org/study/XXXX[/chapID]
    /// ou d'un ID brut ; null si rien d'exploitable.</summary>
    public static string? ParseStudyId(string input)
    {
        var t = (input ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        // A bare ID is checked before URI parsing, so "abc12345" is accepted as is.
        if (IdPattern.IsMatch(t)) return t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)) return null;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var idx = Array.IndexOf(segments, "study");
        // "study" as the last segment, or no "study" segment at all, gives null.
        if (idx < 0 || idx + 1 >= segments.Length) return null;
        var candidate = segments[idx + 1];
        return IdPattern.IsMatch(candidate) ? candidate : null;
    }

    void ApplyPhase()
    {
        InputContent.IsVisible = _phase == Phase.Input;
        LoadingContent.IsVisible = _phase == Phase.Loading;
        PreviewContent.IsVisible = _phase == Phase.Preview;
        ImportingContent.IsVisible = _phase == Phase.Importing;
        DoneContent.IsVisible = _phase == Phase.Done;

        FooterInput.IsVisible = _phase == Phase.Input;
        FooterBusy.IsVisible = _phase == Phase.Loading || _phase == Phase.Importing;
        FooterPreview.IsVisible = _phase == Phase.Preview;
        FooterDone.IsVisible = _phase == Phase.Done;

        // Must run on every phase change because _isFileImport is set by SetFileImportPreview
        // before SetPreview calls ApplyPhase.
        BackButton.Content = _isFileImport ? "Annuler" : "Retour";
        // Both refreshes run after every transition so button states match the phase shown, e.g.
        // an empty selection keeps Import disabled on entering Preview.
        UpdateInputState();
        UpdateSelectionState();
    }

    void UpdateInputState()
    {
        var text = InputBox.Text ?? string.Empty;
        LoadButton.IsEnabled = text.Trim().Length > 0;
        // An error takes priority over the detected-ID line: while InputErrorText is non-empty,
        // ParseStudyId is skipped and the detected line stays hidden.
        var hasError = !string.IsNullOrEmpty(InputErrorText.Text);
        InputErrorLine.IsVisible = hasError;
        // Ne pas afficher la ligne « étude détectée » si une erreur s'affiche en
        // même temps — un message d'état succès sur une saisie qui vient d'échouer
        // au chargement semble contradictoire et prête à confusion.
        var id = hasError ? null : ParseStudyId(text);
        InputDetectedLine.IsVisible = !string.IsNullOrEmpty(id);
        if (!string.IsNullOrEmpty(id))
            InputDetectedText.Text = Loc.T("Feuilles.EtudeLichessDetectee", id);
    }

    void UpdateSelectionState()
    {
        var n = _chapters.Count(c => c.IsSelected);
        ImportButton.Content = ImportButtonLabel(n);
        ImportButton.IsEnabled = n > 0;
        // With zero chapters the label reads "select all", because the all-selected test also
        // requires a non-empty list.
        SelectAllButton.Content = n == _chapters.Count && _chapters.Count > 0
            ? Loc.T("Feuilles.ToutDeselectionner") : Loc.T("Feuilles.ToutSelectionner");
    }

    static string ImportButtonLabel(int n) => n switch
    {
        0 => "Importer",
        1 => Loc.T("Feuilles.Importer1Chapitre"),
        _ => $"Importer {n} chapitres",
    };

    void OnChapterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(StudyChapterItem.IsSelected))
            UpdateSelectionState();
    }

    void OnInputChanged(object? sender, TextChangedEventArgs e)
    {
        // Any edit clears the previous load error, which lets the detected-ID line show again for
        // the new text.
        if (!string.IsNullOrEmpty(InputErrorText.Text))
            InputErrorText.Text = string.Empty;
        UpdateInputState();
    }

    void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter does not also reach other handlers further up.
            e.Handled = true;
            RaiseLoad();
        }
    }

    void OnLoad(object? sender, RoutedEventArgs e) => RaiseLoad();

    /// <summary>Point d'entrée explicite réutilisant le même chemin que le
    /// bouton « Charger l'étude » / Entrée dans le champ de saisie.</summary>
    internal void RequestLoad() => RaiseLoad();

    /// <summary>Déclenche le même chemin que le bouton « Importer X
    /// chapitre(s) ».</summary>
    internal void RequestImport() => OnImport(this, new RoutedEventArgs());

    /// <summary>Ferme sans action (équivalent du bouton ✕/Annuler).</summary>
    internal void RequestClose() => Closed?.Invoke();

    void RaiseLoad()
    {
        var input = (InputBox.Text ?? string.Empty).Trim();
        // Blank or whitespace-only input never raises LoadRequested; the same trimmed text is what
        // the caller receives.
        if (input.Length == 0) return;
        LoadRequested?.Invoke(input);
    }

    void OnToggleSelectAll(object? sender, RoutedEventArgs e)
    {
        // The toggle follows the items themselves: if every chapter is selected, all are
        // deselected, otherwise all are selected.
        var allSelected = _chapters.Count > 0 && _chapters.All(c => c.IsSelected);
        foreach (var c in _chapters)
            c.IsSelected = !allSelected;
        UpdateSelectionState();
    }

    void OnImport(object? sender, RoutedEventArgs e)
    {
        var selection = _chapters.Where(c => c.IsSelected).ToList();
        // No event is raised for an empty selection, even through RequestImport.
        if (selection.Count == 0) return;
        ImportRequested?.Invoke(selection);
    }

    void OnBack(object? sender, RoutedEventArgs e)
    {
        // En import de fichier (pas de retour possible à la saisie d'URL), le bouton
        // de retour devient simplement la fermeture de la feuille ; pour un import
        // d'URL Lichess : retour à la saisie.
        if (_isFileImport)
        {
            Closed?.Invoke();
            return;
        }

        foreach (var c in _chapters)
            c.PropertyChanged -= OnChapterChanged;
        _chapters.Clear();
        _studyName = string.Empty;
        _phase = Phase.Input;
        ApplyPhase();
        // The state is reset to Input before BackRequested fires, so the caller sees CurrentPhase
        // == Input and an empty StudyName.
        BackRequested?.Invoke();
    }

    void OnPaste(object? sender, RoutedEventArgs e) => PasteRequested?.Invoke();

    void OnClose(object? sender, RoutedEventArgs e) => Closed?.Invoke();
}
