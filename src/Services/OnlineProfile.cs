namespace Dallenex.Windows.Services;

/// <summary>
/// One row of profiles_en_ligne : pseudo + a-t-il deja joue une partie Dallenex ?
/// </summary>
public sealed record OnlineProfile(string Username, bool Exists, int? GamesCount);
