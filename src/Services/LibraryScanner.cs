namespace Dallenex.Windows.Services;

/// <summary>Cherche sur le disque (par défaut le Bureau) les fichiers PGN à proposer à l'import.</summary>
public static class LibraryScanner
{
    public sealed record ScannedGame(string FilePath);

    /// <summary>Les fichiers .pgn du dossier (sans ses sous-dossiers) ; vide s'il est illisible.</summary>
    public static IReadOnlyList<ScannedGame> Scan(string? folder = null)
    {
        var dossier = folder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        try
        {
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return Array.Empty<ScannedGame>();
            return Directory.EnumerateFiles(dossier, "*.pgn")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new ScannedGame(f))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<ScannedGame>();
        }
    }
}
