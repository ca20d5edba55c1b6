using System;
using System.Globalization;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Item d'une ligne de la liste des snapshots holistiques.
/// C'est un DTO pur (pas un ViewModel observable) : la liste est
/// rechargée intégralement à chaque changement, pas de propriété à
/// notifier individuellement.
/// </summary>
public sealed class StudySnapshotItem
{
    public required string Id { get; init; }
    /// <summary>
    /// Null or empty falls back to the localized default in DisplayLabel, but a whitespace-only
    /// label is shown as typed.
    /// </summary>
    public string? Label { get; init; }
    /// <summary>
    /// Formatted in the current culture without time zone conversion, so the value is shown as
    /// stored; hours use a 24-hour clock, e.g. 9:05 shows as "09:05".
    /// </summary>
    public required DateTime CreatedAt { get; init; }
    /// <summary>
    /// Printed verbatim in MoveCountText, e.g. 12 gives "12 coups".
    /// </summary>
    public required int MoveCount { get; init; }

    /// <summary>
    /// True si un séparateur de section doit être affiché avec cet item.
    /// </summary>
    public bool ShowSeparator { get; internal set; }

    /// <summary>
    /// Libellé affiché : le label saisi par l'utilisateur, ou un libellé
    /// par défaut « Instantané » s'il n'en a pas donné.
    /// </summary>
    public string DisplayLabel => !string.IsNullOrEmpty(Label)
        ? Label
        : Dallenex.Windows.Localization.Loc.T("Feuilles.Instantane");

    /// <summary>Date + heure absolues de création, affichées sous le libellé.</summary>
    public string CreatedAtText => CreatedAt.ToString("d MMM yyyy · HH:mm",
        CultureInfo.CurrentCulture);

    /// <summary>Libellé lisible du nombre de coups.</summary>
    public string MoveCountText => $"{MoveCount} coups";
}
