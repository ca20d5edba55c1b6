/*
 * Shows a game's metadata as label/value rows in an inspector panel, or an empty message when
 * there is no game. SetGame rebuilds the row collection bound to the list and switches which of
 * the two panels is visible. Optional fields are skipped when empty or holding PGN unknown
 * markers.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.InspectorPanels;

public partial class InfoPanel : UserControl
{
    /// <summary>
    /// Bound once as the list's source, so SetGame mutates this collection in place instead of
    /// replacing it.
    /// </summary>
    private readonly ObservableCollection<InfoRow> _rows = new();

    public InfoPanel()
    {
        InitializeComponent();
        GameRows.ItemsSource = _rows;
        // Starts the panel in the empty state.
        SetGame(null);
    }

    public void SetGame(GameInfo? info)
    {
        // Clearing first means no rows from a previous game remain, including when info is null.
        _rows.Clear();
        EmptyText.IsVisible = info is null;
        ContentPanel.IsVisible = info is not null;
        if (info is null) return;

        _rows.Add(new InfoRow { Label = "Blancs", Value = PlayerLine(info.White, info.WhiteElo) });
        _rows.Add(new InfoRow { Label = "Noirs", Value = PlayerLine(info.Black, info.BlackElo) });
        _rows.Add(new InfoRow { Label = Loc.T("Inspecteur.Resultat"), Value = info.Result });

        string? cadence = FormatTimeControl(info.TimeControl);
        if (cadence != null)
            _rows.Add(new InfoRow { Label = "Cadence", Value = cadence });
        // "?" and "????.??.??" are PGN unknown markers, so such values are hidden.
        if (!string.IsNullOrEmpty(info.Event) && info.Event != "?")
            _rows.Add(new InfoRow { Label = Loc.T("Inspecteur.Evenement"), Value = info.Event });
        if (!string.IsNullOrEmpty(info.Date) && info.Date != "????.??.??")
            _rows.Add(new InfoRow { Label = "Date", Value = info.Date });
        if (!string.IsNullOrEmpty(info.Eco))
            _rows.Add(new InfoRow { Label = "ECO", Value = info.Eco });
        if (!string.IsNullOrEmpty(info.Opening))
            _rows.Add(new InfoRow { Label = "Ouverture", Value = info.Opening });
    }

    /// <summary>
    /// Elo is appended only when present, e.g. "Alekhine" and "2700" give "Alekhine (2700)".
    /// </summary>
    private static string PlayerLine(string name, string elo)
        => string.IsNullOrEmpty(elo) ? name : $"{name} ({elo})";

    /// <summary>
    /// Contrôle de temps PGN (base) → format affichage (minutes ou secondes, et incrément).
    /// "600+5" → "10+5" ; "90" → "90s+0" ; "-" → null.
    /// </summary>
    private static string? FormatTimeControl(string raw)
    {
        if (string.IsNullOrEmpty(raw) || raw == "-") return null;
        var parts = raw.Split('+');
        // An unparseable base is returned unchanged, so unusual formats still display.
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int baseSec))
            return raw;
        int incr = 0;
        // A missing or unparseable increment leaves incr at 0, so "300" becomes "5+0".
        if (parts.Length > 1) int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out incr);
        // Whole minutes are shown without a unit, and other values in seconds with "s": 600 gives
        // "10", 45 gives "45s".
        string baseText = baseSec % 60 == 0 ? (baseSec / 60).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : baseSec.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s";
        return $"{baseText}+{incr}";
    }
}
