using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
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

    /// <summary>
    /// Per-channel inverted against the alpha, with the alpha kept.
    /// Falls back to the source image if anything fails.
    /// </summary>
    private static Bitmap Invert(Bitmap source)
    {
        try
        {
            var size = source.PixelSize;
            // Four bytes per pixel, so the offsets below assume a 32-bit BGRA layout with alpha in
            // the fourth byte.
            var stride = size.Width * 4;
            var length = stride * size.Height;
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                source.CopyPixels(new PixelRect(0, 0, size.Width, size.Height), buffer, length, stride);
                var pixels = new byte[length];
                Marshal.Copy(buffer, pixels, 0, length);
                for (var i = 0; i < length; i += 4)
                {
                    var a = pixels[i + 3];
                    // Premultiplied channels never exceed alpha, so alpha minus channel inverts
                    // within the visible range and leaves transparent pixels at zero; e.g. alpha
                    // 200, channel 50 gives 150.
                    pixels[i] = (byte)Math.Max(0, a - pixels[i]);
                    pixels[i + 1] = (byte)Math.Max(0, a - pixels[i + 1]);
                    pixels[i + 2] = (byte)Math.Max(0, a - pixels[i + 2]);
                }
                var inverted = new WriteableBitmap(
                    size, source.Dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
                using (var locked = inverted.Lock())
                {
                    // Copies row by row because the locked buffer's RowBytes can be wider than
                    // Width * 4.
                    for (var row = 0; row < size.Height; row++)
                        Marshal.Copy(pixels, row * stride,
                            locked.Address + row * locked.RowBytes, stride);
                }
                return inverted;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            // Shows the uninverted image rather than none when pixel access fails.
            return source;
        }
    }
}
