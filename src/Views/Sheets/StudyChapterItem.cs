/*
 * Holds one chapter row of the study import sheet for data binding: whether it is selected, and
 * which side applies, either the detected side (auto mode) or an explicit White or Black pick. The
 * IsWhite, IsBlack and IsAuto flags all write through Choisir, which stores the pick and raises
 * change notifications for every flag and for Color, so bound controls stay consistent with each
 * other.
 */
using System;
using System.ComponentModel;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Une ligne de chapitre de la feuille d'import d'étude : cochée ou non, et le côté
/// choisi (Blancs, Noirs, ou Auto = le côté détecté dans le PGN).
/// </summary>
public sealed class StudyChapterItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isSelected = true;
    private StudyChapterColor? _choix;
    /// <summary>
    /// Starts in auto mode, so Color follows DetectedColor until a side is picked; _choix is not
    /// read while this is true.
    /// </summary>
    private bool _auto = true;

    public Guid Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public StudyChapterColor? DetectedColor { get; init; }

    public string Name => Title;
    /// <summary>
    /// Built from Id, so rows with different Ids get different group names, for example
    /// "orientation-" followed by the Guid text.
    /// </summary>
    public string OrientationGroup => "orientation-" + Id;
    public string Subtitle => DetectedColor switch
    {
        StudyChapterColor.White => Loc.T("Feuilles.Blancs"),
        StudyChapterColor.Black => Loc.T("Feuilles.Noirs"),
        _ => string.Empty,
    };

    /// <summary>Le côté retenu : le choix explicite, sinon le côté détecté.</summary>
    public StudyChapterColor? Color => _auto ? DetectedColor : _choix;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            Notify(nameof(IsSelected));
            // RowOpacity is derived from _isSelected and has no setter of its own, so it needs
            // this separate notification or bound opacity would go stale.
            Notify(nameof(RowOpacity));
        }
    }

    public double RowOpacity => _isSelected ? 1.0 : 0.5;

    /// <summary>
    /// Setting false does nothing; an option is cleared only when another one is set true through
    /// Choisir.
    /// </summary>
    public bool IsWhite { get => !_auto && _choix == StudyChapterColor.White; set { if (value) Choisir(StudyChapterColor.White, false); } }
    public bool IsBlack { get => !_auto && _choix == StudyChapterColor.Black; set { if (value) Choisir(StudyChapterColor.Black, false); } }
    public bool IsAuto { get => _auto; set { if (value) Choisir(null, true); } }

    private void Choisir(StudyChapterColor? couleur, bool auto)
    {
        _choix = couleur;
        _auto = auto;
        // All three flags are raised because any new choice can turn the other two off.
        Notify(nameof(IsWhite));
        Notify(nameof(IsBlack));
        Notify(nameof(IsAuto));
        Notify(nameof(Color));
    }

    private void Notify(string nom) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
}
