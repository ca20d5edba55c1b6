using Avalonia.Platform;
using QuestPDF.Infrastructure;

namespace Dallenex.Windows.Services.PdfReport;

/// <summary>
/// Chargeur des images de pièces pour le PDF, mises en cache par style et par pièce. Si aucune
/// ressource ne charge, aucune image n'est produite.
/// </summary>
internal static class PieceSprites
{
    /// <summary>
    /// A null value is cached too, so a piece that failed to load is not retried for that style.
    /// </summary>
    private static readonly Dictionary<string, Image?> Cache = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    /// <summary>Image du style demandé (repli cburnett puis dossier racine), null si introuvable ; résultat mis en cache.</summary>
    public static Image? Shared(string styleId, char fen)
    {
        // Characters other than the twelve FEN piece letters have no image and are not cached.
        var code = CodeFor(fen);
        if (code is null) return null;
        var key = styleId + "/" + code;
        // The lock covers the lookup, the load and the store, so concurrent renders decode each
        // style and piece only once.
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
            Image? image = null;
            var bytes = Load(styleId, code);
            if (bytes is not null)
            {
                // A decode failure is cached as null in the same way as a missing resource.
                try { image = Image.FromBinaryData(bytes); }
                catch (Exception) { image = null; }  // PNG inattendu : pas d'image.
            }
            Cache[key] = image;
            return image;
        }
    }

    private static string? CodeFor(char fen) => fen switch
    {
        'K' => "wK", 'Q' => "wQ", 'R' => "wR", 'B' => "wB", 'N' => "wN", 'P' => "wP",
        'k' => "bK", 'q' => "bQ", 'r' => "bR", 'b' => "bB", 'n' => "bN", 'p' => "bP",
        _ => null,
    };

    /// <summary>Charge les octets d'une pièce : style choisi → cburnett → dossier racine des pièces.</summary>
    private static byte[]? Load(string styleId, string code) =>
        ReadBytes($"avares://Dallenex/Assets/Pieces/{styleId}/{code}.png")
        ?? ReadBytes($"avares://Dallenex/Assets/Pieces/cburnett/{code}.png")
        ?? ReadBytes("avares://Dallenex/Assets/Pieces/" + code + ".png");

    private static byte[]? ReadBytes(string uri)
    {
        try
        {
            // The stream is copied in full because the image is built from a byte array and the
            // stream is disposed on return.
            using var stream = AssetLoader.Open(new Uri(uri));
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (Exception)
        {
            return null;   // Avalonia absent ou ressource absente.
        }
    }

    /// <summary>Le logo Dallenex embarqué, octets bruts — même approche que les pièces.</summary>
    public static byte[]? Logo() => ReadBytes("avares://Dallenex/Assets/DallenexLogo.png");
}
