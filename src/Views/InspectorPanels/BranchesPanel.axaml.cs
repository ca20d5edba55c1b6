using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// The branches section of the opening inspector: one row per *shown*
/// continuation — SAN · class glyph · NAG · name pill · rename pencil —
/// with the accent marker on the first row and numbered tints on the
/// prospective options. Clicking a row activates that line, hovering it
/// previews it. The collapse chevron in the header folds the body away;
/// the grip resizes it. All UI states in French.
/// </summary>
public partial class BranchesPanel : UserControl
{
    /// <summary>Line-rename dialog copy.</summary>
    public const string RenameDialogTitle = "Nom de la branche";
    public const string RenameDialogMessage = "Un nom court pour retrouver cette ligne (affiché dans les branches, le fil d'Ariane et la barre des lignes).";
    public const string RenameDialogPlaceholder = "ex. Attaque Fegatello";
    public const string RenameDialogCancel = "Annuler";
    public const string RenameDialogConfirm = "Enregistrer";

    // Tints cycled over the prospective options; past the last one, the
    // overflow tint.
    private const string OptionTintOverflow = "#FF2D55";
    private static readonly string[] OptionTints = { "#AF52DE", "#30B0C7", "#FF9500" };

    private readonly ObservableCollection<BranchRow> _rows = new();
    private double _hauteurAvantGlisse;

    /// <summary>Raised with the <see cref="BranchRow.Id"/> of a clicked
    /// branch row — host activates that line.</summary>
    public event Action<string>? BranchActivated;
    public event Action<string>? RenameRequested; // row.Id
    /// <summary>(row id, entered) — the host previews the hovered line on
    /// the board; the preview clears when the pointer leaves.</summary>
    public event Action<string, bool>? HoverChanged;

    public BranchesPanel()
    {
        InitializeComponent();
        // The height at drag start is the base; every Glisse delta is measured from it, not added
        // onto the last step, so repeated moves don't pile up.
        Poignee.GlisseCommence += () => _hauteurAvantGlisse = HauteurDuCorps;
        Poignee.Glisse += delta =>
        {
            // The setter clamps, so the event carries the applied height. A delta of -200 from 160
            // gives 64, not -40.
            HauteurDuCorps = _hauteurAvantGlisse + delta;
            HauteurChangee?.Invoke(HauteurDuCorps);
        };
        BranchItems.ItemsSource = _rows;
    }

    /// <summary>Hauteur du corps (la liste défilable), en pixels logiques
    /// de l'espace du contenu. Défaut 160 px : montre la pile d'origine
    /// d'un coup, défile seulement au-delà.</summary>
    public double HauteurDuCorps
    {
        // An unset Height reads as NaN, so callers get the 160 px default rather than NaN.
        get => double.IsNaN(Body.Height) ? HauteurDefaut : Body.Height;
        // Clamped to 64–400 px; values outside are set to the nearest bound.
        set => Body.Height = Math.Clamp(value, HauteurMin, HauteurMax);
    }

    private const double HauteurMin = 64;
    private const double HauteurMax = 400;
    private const double HauteurDefaut = 160;

    /// <summary>Raised le temps du glissement — le parent la range et
    /// l'enregistre.</summary>
    public event Action<double>? HauteurChangee;

    /// <summary>Vrai quand le panneau et son corps sont visibles.</summary>
    public bool CorpsVisible => Root.IsVisible && Body.IsVisible;

    // === State ================================================================

    /// <summary>Hauteur du panneau hors corps visible (en-tête, séparateur,
    /// poignée).</summary>
    public double HauteurFixe => Math.Max(0, DesiredSize.Height - (CorpsVisible ? Body.DesiredSize.Height : 0));

    /// <summary>Borne la hauteur du corps à l'espace disponible.</summary>
    public void BornerCorps(double disponible) => Body.MaxHeight = Math.Max(0, disponible);

    private bool _collapsed;

    /// <summary>Collapsed ⇒ the header strip stays (click-target to
    /// re-expand) and the body hides.</summary>
    public bool IsCollapsed
    {
        get => _collapsed;
        set { if (_collapsed == value) return; _collapsed = value; ApplyCollapsed(); }
    }

    /// <summary>Raised on user-initiated collapse/expand toggles only —
    /// the host persists the flag.</summary>
    public event Action<bool>? CollapsedChanged;

    private void ApplyCollapsed()
    {
        Body.IsVisible = !_collapsed;
        Poignee.IsVisible = !_collapsed;
        CollapseChevron.Text = _collapsed ? "▼" : "▲";
        ToolTip.SetTip(HeaderBar, _collapsed
            ? Loc.T("Inspecteur.AfficherBranches")
            : Loc.T("Inspecteur.MasquerBranches"));
    }

    private void OnToggleCollapsePressed(object? sender, PointerPressedEventArgs e)
    {
        // Left button only; other buttons reach neither the toggle nor Handled, so they keep
        // bubbling.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The event fires only here; the host setting IsCollapsed directly raises nothing, so
        // restoring a saved flag doesn't write it back.
        IsCollapsed = !IsCollapsed;
        CollapsedChanged?.Invoke(IsCollapsed);
        e.Handled = true;
    }

    /// <summary>Replace the rows with the given snapshots (host picked and
    /// capped them). The panel shows only when there are ≥ 2 continuations
    /// — a 1-move line has nothing to choose between.</summary>
    /// <param name="isProspective">Switches the header icon and title and
    /// gives the non-accent rows their numbered tints.</param>
    public void SetBranches(bool isProspective, IReadOnlyList<BranchInput> branches)
    {
        _rows.Clear();
        // The panel shows only with two or more continuations; an empty or one-item list hides it
        // and leaves no rows behind, since the clear runs first.
        Root.IsVisible = branches.Count > 1;
        if (branches.Count <= 1) return;
        HeaderIcon.Text = isProspective ? "▸" : "⋔";
        HeaderTitle.Text = isProspective
            ? Loc.T("Inspecteur.BranchesDepuisIci")
            : Loc.T("Inspecteur.LignesBifurcation");
        // Invariant culture keeps the count as plain ASCII digits whatever the UI culture; with 12
        // branches the pill reads "12".
        HeaderCount.Text = branches.Count.ToString(CultureInfo.InvariantCulture);
        // Reapplied on every refresh because IsCollapsed's setter returns early when the value is
        // unchanged, so the chevron, tooltip and body visibility might otherwise never be set.
        ApplyCollapsed();
        for (var i = 0; i < branches.Count; i++)
        {
            var b = branches[i];
            var accented = i == 0;
            var labelKey = b.Classification != null ? ClassColor(b.Classification) : null;
            // An unknown classification gives no resource key, so the label falls back to the
            // primary text brush and the glyph brush turns transparent.
            var labelBrush = labelKey != null ? PanelBrushes.Find(this, labelKey, "#e66666") : null;
            _rows.Add(new BranchRow
            {
                Id = b.Id,
                Label = b.Label,
                LabelBrush = labelBrush ?? PanelBrushes.Find(this, "TextPrimary", "#ffffff"),
                ClassSymbol = b.Classification != null ? ClassSymbol(b.Classification) : string.Empty,
                ClassBrush = labelBrush ?? Brushes.Transparent,
                Nag = b.Nag ?? string.Empty,
                Name = b.Name ?? string.Empty,
                Preview = b.Preview,
                Comment = b.Comment ?? string.Empty,
                IsCurrent = !isProspective && b.IsCurrent,
                MarkerIsAccent = accented,
                MarkerHasTint = isProspective && !accented,
                MarkerBrush = isProspective && !accented
                    ? new SolidColorBrush(
                        Color.Parse(i - 1 < OptionTints.Length ? OptionTints[i - 1] : OptionTintOverflow))
                    : Brushes.Transparent,
                RenameTooltip = b.Name is not { Length: > 0 }
                    ? Loc.T("Inspecteur.NommerBranche")
                    : Loc.T("Inspecteur.RenommerBranche"),
            });
        }
    }

    /// <summary>Hide the panel and drop rows — the position has no
    /// bifurcation (or no line is anchored).</summary>
    public void Clear()
    {
        _rows.Clear();
        Root.IsVisible = false;
    }

    // === Row clicks ===========================================================

    private void OnBranchPressed(object? sender, PointerPressedEventArgs e)
    {
        // Tag holds the bound BranchRow; any other sender or tag is ignored.
        if (sender is not Control { Tag: BranchRow row }) return;
        if (!e.GetCurrentPoint((Control)sender).Properties.IsLeftButtonPressed) return;
        BranchActivated?.Invoke(row.Id);
        e.Handled = true;
    }

    private void OnRenamePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { Tag: BranchRow row }) return;
        if (!e.GetCurrentPoint((Control)sender).Properties.IsLeftButtonPressed) return;
        // Marked handled before raising the event so the press doesn't also bubble to the row and
        // activate the line.
        e.Handled = true;
        RenameRequested?.Invoke(row.Id);
    }

    private void OnBranchEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is not Control { Tag: BranchRow row }) return;
        // Clearing every other row as well as setting this one keeps a single hover wash even if a
        // row's exit event was lost.
        foreach (var r in _rows) r.IsHovered = ReferenceEquals(r, row);
        HoverChanged?.Invoke(row.Id, true);
    }

    /// <summary>Exit ⇒ clear the row's hover and tell the host, so only the
    /// row under the pointer ever previews.</summary>
    private void OnBranchExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is not Control { Tag: BranchRow row }) return;
        // The host gets the exit for this row id; a later enter on another row sets its own
        // preview.
        row.IsHovered = false;
        HoverChanged?.Invoke(row.Id, false);
    }
#pragma warning disable CS1591 // class-glyph lookups — names mirror the BranchInput fields they read
    private static string? ClassColor(string? key) =>
        MoveClassificationInfo.Parse(key) is { } mc ? MoveClassificationInfo.ResourceKey(mc) : null;

    private static string ClassSymbol(string? key) =>
        MoveClassificationInfo.Parse(key) is { } mc ? MoveClassificationInfo.Symbol(mc) : "";
#pragma warning restore CS1591
}
