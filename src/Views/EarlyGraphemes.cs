namespace Dallenex.Windows.Views;

/// <summary>
/// Les glyphes texte des classifications : des signes anciens d'Unicode, ou le sélecteur
/// de présentation texte (U+FE0E), pour qu'aucune police ne les rende en emoji couleur.
/// </summary>
public static class EarlyGraphemes
{
    public const string Star = "\u2605";
    public const string CheckMark = "\u2713";
    public const string ThumbsUp = "\U0001F44D\uFE0E";
    public const string CircledCross = "\u2297";
}
