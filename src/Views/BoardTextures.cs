using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Dallenex.Windows.Views;

/// <summary>
/// The bundled board textures, loaded once per decode width and offered at the
/// size a board actually lands on. They ship as 1600 px assets and are decoded
/// further down a ladder of widths on demand.
/// </summary>
public static class BoardTextures
{
    /// <summary>Every texture's width and height.</summary>
    public const int NativeSize = 1600;

    /// <summary>The widths a texture decodes at; a request rounds up to the next one.</summary>
    private static readonly int[] Buckets = [ 320, 512, 768, 1024, 1280, NativeSize ];

    /// <summary>
    /// Decoded on demand; <c>null</c> marks an asset that proved missing, so it is
    /// not retried. Keys carry the decode width, and <see cref="For"/> rounds a
    /// request up to its <see cref="Buckets"/> rung.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The asset name for a theme id, or <c>null</c> for one drawn in code.</summary>
    public static string? ImageName(string themeId) => themeId switch
    {
        "walnut" => "board-walnut",
        "oak" => "board-oak",
        "marble" => "board-marble",
        "slate" => "board-slate",
        _ => null,
    };

    /// <summary>Whether a theme ships as an image rather than flat colors drawn live.</summary>
    public static bool IsTextured(string themeId) => ImageName(themeId) is not null;

    /// <summary>
    /// The decode width a request lands on: the smallest rung at or above it, so
    /// the cache serves every size in the same rung from one decode. A request
    /// above every rung gets the source's own 1600 px.
    /// </summary>
    internal static int Bucket(double pixels)
    {
        // Buckets run ascending, so the first rung at or above the request is the smallest fitting
        // one: 700 px lands on 768, 1300 on 1600.
        foreach (var ceiling in Buckets)
            if (ceiling >= pixels) return ceiling;
        // Anything over 1600 px decodes at the native size and is scaled up at draw time instead.
        return NativeSize;
    }

    /// <summary>
    /// The texture at the decode width a board lands on, or <c>null</c> for a
    /// theme with no image.
    /// </summary>
    public static Bitmap? For(
        string themeId, double pixelWidth)
    {
        var name = ImageName(themeId);
        return name is null ? null : Load(name, Bucket(pixelWidth));
    }

    /// <summary>The texture at a menu thumbnail's size rather than the full 1600 px.</summary>
    public static Bitmap? Thumbnail(string themeId, int width = 512)
    {
        var name = ImageName(themeId);
        return name is null ? null : Load(name, Bucket(width));
    }

    /// <summary>
    /// The top-left crop the menu cards show: <paramref name="cols"/> by
    /// <paramref name="rows"/> squares of an eighth of the thumbnail's width each.
    /// </summary>
    public static IImage? Crop(string themeId, int cols, int rows)
    {
        var bitmap = Thumbnail(themeId);
        if (bitmap is null) return null;
        // The crop assumes the texture holds eight squares across, so a 512 px thumbnail gives 64
        // px cells and a 3 by 2 crop is 192 by 128 px.
        var cell = bitmap.PixelSize.Width / 8;
        // A bitmap narrower than eight pixels would give zero-sized cells and an empty crop
        // rectangle.
        if (cell < 1) return null;
        return new CroppedBitmap(
            bitmap, new Avalonia.PixelRect(0, 0, cell * cols, cell * rows));
    }

    private static Bitmap? Load(string name, int size)
    {
        // One asset decoded at two widths needs two entries, so the width is part of the key.
        var key = $"{name}@{size}";
        lock (Cache)
        {
            // A cached null is returned as well, so a missing asset is probed once per width and
            // not on every draw.
            if (Cache.TryGetValue(key, out var cached)) return cached;
            Bitmap? bitmap;
            try
            {
                using var stream = Avalonia.Platform.AssetLoader.Open(new System.Uri($"avares://Dallenex/Assets/Boards/{name}.jpg"));
                // The full-size asset needs no scaling.
                bitmap = size >= NativeSize
                    ? new Bitmap(stream)
                    : Bitmap.DecodeToWidth(stream, size, BitmapInterpolationMode.HighQuality);
            }
            catch (System.Exception)
            {
                // Any load or decode failure is remembered as null, so the theme draws without its
                // image instead of throwing during layout.
                bitmap = null;
            }
            Cache[key] = bitmap;
            return bitmap;
        }
    }
}
