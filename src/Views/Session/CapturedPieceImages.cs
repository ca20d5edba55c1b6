using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Dallenex.Windows.Views.Session;

/// <summary>
/// Piece images for captured pieces, loaded once per piece and cached.
/// </summary>
internal static class CapturedPieceImages
{
    private static readonly Dictionary<char, Bitmap?> Cache = new();

    /// <summary>fenChar: upper = White's, lower = Black's.</summary>
    public static Bitmap? Get(char fenChar)
    {
        // Holds the lock across loading so two callers never load and cache the same piece twice.
        lock (Cache)
        {
            if (Cache.TryGetValue(fenChar, out var cached))
                return cached;
            var loaded = Load(fenChar);
            // Failures and unknown characters are cached as null too, so a missing asset is not
            // retried on every call.
            Cache[fenChar] = loaded;
            return loaded;
        }
    }

    private static Bitmap? Load(char fenChar)
    {
        var upper = char.ToUpperInvariant(fenChar);
        if (upper is not ('B' or 'K' or 'N' or 'P' or 'Q' or 'R'))
            return null;
        var lower = char.IsLower(fenChar);
        // Forms asset names like "wQ" for 'Q' and "bN" for 'n'.
        var name = (lower ? "b" : "w") + upper;
        try
        {
            // Black pieces are loaded from the matching "b" asset, which is already dark.
            return new Bitmap(AssetLoader.Open(
                new Uri($"avares://Dallenex/Assets/Pieces/{name}.png")));
        }
        catch
        {
            return null;
        }
    }
}
