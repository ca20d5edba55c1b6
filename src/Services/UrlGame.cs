namespace Dallenex.Windows.Services;

/// <summary>
/// Une ligne de parties_selectionnees_url (parties sélectionnées via URL chess.com/lichess)
/// </summary>
public sealed record UrlGame(string Pgn, string White, string Black, string Result,
    string Url, string Platform, string EcoCode, string EcoName, string Date);
