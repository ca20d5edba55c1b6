using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// Panneau de notes pour la position affichée — qu'elle soit la racine
/// ou un nœud de l'arbre de variantes. C'est ici qu'on attache au coup
/// les annotations qui ne sont pas des chiffres d'alerte : plan, idée,
/// portée d'un thème, rappel — bref tout le lien humain avec le coup.
///
/// <para>Vit au bord du tableau, sous la grille d'analyse : chaque
/// annotation doit pouvoir se lire en regardant le tableau, pas dans un
/// panneau latéral lointain.</para>
///
/// <para>L'état de repli est signalé à l'appelant, qui peut le
/// conserver d'une session à l'autre.</para>
/// </summary>
public partial class NotesPanel : UserControl
{
    private string? _trackedNodeId;
    private string? _trackedComment;
    private bool _collapsed;

    public NotesPanel()
    {
        InitializeComponent();
        BrancherPoignee();

        // Échap valide tout de suite : la note se rattache sans avoir à
        // cliquer ailleurs ou à perdre le focus. Notée dans le tunnel pour
        // l'attraper avant le TextBox.
        Editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        ApplyCollapsed();
        UpdatePlaceholder();
    }

    /// <summary>État de repli. Le panneau peut être replié : on garde une
    /// barre fine versus on libère l'espace — utiles selon qu'on est en
    /// train d'écrire une note ou de relire calmement le tableau.</summary>
    public bool IsCollapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            // The note is committed before the body is hidden, while the editor can still hold
            // focus. EndEditing does nothing once the editor is unfocused.
            if (value) EndEditing(); // replier valide la note en cours de frappe
            _collapsed = value;
            ApplyCollapsed();
        }
    }

    /// <summary>Bascule l'état de repli. Émet <see cref="CollapsedChanged"/>
    /// pour que l'appelant puisse persister la préférence.</summary>
    public event Action<bool>? CollapsedChanged;

    /// <summary>Charge la note d'un nœud. Le SAN sert à rappeler à
    /// l'utilisateur sur quoi il annote (ex. « après Nf3 »). La racine
    /// étant journalisée comme un nœud sans SAN, on signale l'origine.</summary>
    public void SetNode(string nodeId, bool isRoot, string? san, string? comment)
    {
        // Valider la note en cours de frappe avant de basculer sur un autre
        // coup — sinon un clic ailleurs perdrait ce qu'on est en train d'écrire.
        if (_trackedNodeId != null && _trackedNodeId != nodeId)
            CommitTracked();

        _trackedNodeId = nodeId;
        _trackedComment = comment;

        // Setting Text raises TextChanged, which refreshes the dot and placeholder. They are
        // refreshed again below.
        Editor.Text = comment ?? string.Empty;
        ContextText.Text = isRoot
            ? Dallenex.Windows.Localization.Loc.T("Inspecteur.PositionDepart")
            : string.IsNullOrEmpty(san) ? string.Empty : "après " + san;

        UpdateHasNoteDot();
        UpdatePlaceholder();
    }

    public event Action<string, string?>? CommitRequested;

    // ── Hauteur du corps (réglable par glissée) ────────────────────────────
    // La poignée de bord confie la hauteur du corps à la main de
    // l'utilisateur ; l'appelant la met en mémoire en fin de glissée.

    /// <summary>Hauteur utile du corps, bornée entre un minimum et un
    /// maximum ; 84 par défaut.</summary>
    private const double HauteurMin = 60.0;   // ~3 lignes utiles
    private const double HauteurMax = 500.0;  // ~25 lignes
    private const double HauteurDefaut = 84.0;

    public double HauteurDuCorps
    {
        // Height is NaN when no explicit height is set. The default is returned in that case
        // instead of NaN.
        get => double.IsNaN(Body.Height) ? HauteurDefaut : Body.Height;
        // Every height lands in the 60 to 500 range, including values restored by the caller.
        set => Body.Height = Math.Clamp(value, HauteurMin, HauteurMax);
    }

    /// <summary>Hauteur du corps changée par la poignée pendant une glissée —
    /// l'appelant ne met en mémoire qu'en fin de glissée.</summary>
    public event Action<double>? HauteurChangee;

    /// <summary>La hauteur est-elle un choix de l'utilisateur (corps visible) ?</summary>
    public bool CorpsVisible => Body.IsVisible;

    /// <summary>Hauteur que la poignée n'augmente pas : barre repliée,
    /// poignée, marges du panneau. Celle du corps est du ressort de
    /// l'appelant, qui la borne à ce qui reste pour les lignes.</summary>
    public double HauteurFixe => Math.Max(0, DesiredSize.Height
        - (CorpsVisible ? Body.DesiredSize.Height : 0));

    /// <summary>Plafonne le corps au-dessus de sa propre hauteur de contenu :
    /// <c>Height</c> ne rétrécit rien si la grille a besoin de l'espace.</summary>
    public void BornerCorps(double disponible) => Body.MaxHeight = Math.Max(0, disponible);

    private double _hauteurAvantGlisse;

    private void BrancherPoignee()
    {
        // The start height is kept because each delta is measured from the drag start, not from
        // the last step. From 84 with delta -40, 44 is clamped up to 60.
        Poignee.GlisseCommence += () => _hauteurAvantGlisse = HauteurDuCorps;
        Poignee.Glisse += delta =>
        {
            // The raised value is read back after clamping, so listeners see 60 rather than 44.
            HauteurDuCorps = _hauteurAvantGlisse + delta;
            HauteurChangee?.Invoke(HauteurDuCorps);
        };
    }

    private void ApplyCollapsed()
    {
        Body.IsVisible = !_collapsed;
        Poignee.IsVisible = !_collapsed;
        CollapseChevron.Text = _collapsed ? "▼" : "▲";
        ToolTip.SetTip(CollapseButton, _collapsed
            ? Dallenex.Windows.Localization.Loc.T("Inspecteur.AfficherNotes")
            : Dallenex.Windows.Localization.Loc.T("Inspecteur.MasquerNotes"));
        UpdateHasNoteDot();
    }

    private void UpdateHasNoteDot()
    {
        // The dot only signals a hidden note. While the body is visible, the text itself shows it.
        HasNoteDot.IsVisible = _collapsed && !string.IsNullOrEmpty(Editor.Text);
    }

    private void UpdatePlaceholder()
    {
        // The placeholder is hidden as soon as the editor takes focus, even while it is still
        // empty.
        Placeholder.IsVisible = string.IsNullOrEmpty(Editor.Text) && !Editor.IsFocused;
    }

    private void OnToggleCollapsePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button toggles. Other buttons leave the event unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        IsCollapsed = !IsCollapsed;
        // The event is raised only on a user click. Setting IsCollapsed from code does not raise
        // it, so restoring a saved state does not cause it to be persisted again.
        CollapsedChanged?.Invoke(IsCollapsed);
        e.Handled = true;
    }

    /// <summary>Échap dans la note : la valide comme un clic ailleurs,
    /// puis rend la main à l'échiquier pour reprendre ses coups
    /// aussitôt.</summary>
    public event Action? ExitRequested;

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        EndEditing();
        e.Handled = true;
    }

    /// <summary>Valide la note en cours et passe le focus à l'échiquier.
    /// On ne capture le focus que si l'éditeur l'avait : sans ça, Échap
    /// demanderait la main alors qu'on ne l'avait pas prise, et volerait
    /// les raccourcis du mode Navigation (flèches, ..).</summary>
    public void EndEditing()
    {
        // Without focus there is no edit in progress, so nothing is committed and ExitRequested is
        // not raised.
        if (!Editor.IsFocused) return;
        CommitTracked();
        ExitRequested?.Invoke();
    }

    /// <summary>Vrai si le clic tombe dans la zone de saisie.</summary>
    public bool ClickLandedInEditor(object? source)
    {
        // Walks up from the clicked visual through its parents. A null source, or one that is not
        // a Visual, yields false.
        for (var current = source as Avalonia.Visual; current != null;
             current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, Editor)) return true;
        }
        return false;
    }

    private void OnEditorGotFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => UpdatePlaceholder();

    private void OnEditorLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Losing focus commits like Escape does, but without raising ExitRequested.
        CommitTracked();
        UpdatePlaceholder();
    }

    private void OnEditorTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        UpdatePlaceholder();
        UpdateHasNoteDot();
    }

    /// <summary>Émet l'update avec la note en cours de frappe. Idempotent —
    /// si le texte n'a pas changé, rien n'est fait.</summary>
    private void CommitTracked()
    {
        // Before any SetNode there is no node to attach a note to, so nothing is emitted.
        if (_trackedNodeId == null) return;

        var current = (Editor.Text ?? string.Empty).Trim();
        var original = (_trackedComment ?? string.Empty).Trim();
        // Both sides are trimmed before comparing, so whitespace-only edits never raise
        // CommitRequested. A note that trims to nothing is sent as null, not as an empty string.
        if (current == original) return;

        // The baseline is updated before the event fires. A second call with the same text then
        // returns early, as when Escape commits and the focus loss that follows commits again.
        _trackedComment = current.Length == 0 ? null : current;
        CommitRequested?.Invoke(_trackedNodeId, current.Length == 0 ? null : current);
    }
}
