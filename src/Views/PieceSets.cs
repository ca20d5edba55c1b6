using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Dallenex.Windows.Views;

/// <summary>
/// A piece set: twelve sprites keyed by the FEN letter for the piece, uppercase
/// White, lowercase Black, each a square PNG on a transparent ground. Swapping
/// sets is <see cref="PieceSets.Use"/>, which replaces
/// <see cref="PieceSets.Current"/> and raises an event.
/// </summary>
public sealed class PieceSet
{
    /// <summary>
    /// Holds only the sprites that loaded, so a count under twelve marks the set incomplete.
    /// </summary>
    private readonly Dictionary<char, Bitmap?> _bitmaps = [];
    /// <summary>The drawn-in floor shadows, built once per set on first ask.</summary>
    private readonly Dictionary<char, Bitmap?> _shadows = [];
    /// <summary>The pieces per render width, cached.</summary>
    private readonly Dictionary<(char Code, int Size), Bitmap?> _sized = [];
    /// <summary>
    /// Shadows per render width, kept apart from the full-size ones because a blur built at one
    /// size does not scale cleanly to another.
    /// </summary>
    private readonly Dictionary<(char Code, int Size), Bitmap?> _sizedShadows = [];

    internal PieceSet(string id)
    {
        Id = id;
        foreach (var (code, name) in Codes)
        {
            // LoadFull already tries the fallback set and the shared folder, so a sprite is
            // missing here only when all three sources lack it.
            var bitmap = PieceSets.LoadFull(id, name);
            if (bitmap is not null) _bitmaps[code] = bitmap;
        }
    }

    /// <summary>The set's folder name.</summary>
    public string Id { get; }

    /// <summary>Whether all twelve sprites loaded.</summary>
    public bool IsComplete => _bitmaps.Count == Codes.Length;

    /// <summary>This set's full-size piece for a FEN letter, if it loaded.</summary>
    public bool TryGet(char fen, out Bitmap? bitmap) => _bitmaps.TryGetValue(fen, out bitmap);

    /// <summary>This set's floor shadow for a FEN letter, built on first ask.</summary>
    public bool TryGetShadow(char fen, out Bitmap? shadow)
    {
        if (!_shadowsBuilt) BuildShadows();
        return _shadows.TryGetValue(fen, out shadow);
    }

    /// <summary>Whether the full-size shadows have been built.</summary>
    private bool _shadowsBuilt;

    private void BuildShadows()
    {
        // Set before building, so a sprite that throws is not retried on every later ask; it
        // simply has no shadow.
        _shadowsBuilt = true;
        foreach (var (fen, bitmap) in _bitmaps)
        {
            try { _shadows[fen] = PieceSets.BuildShadow(bitmap); }
            catch (System.Exception) { /* a bad sprite casts no shadow, the square still draws */ }
        }
    }

    public bool TryGetAt(char fen, int tier, out Bitmap? bitmap)
    {
        lock (_sized)
        {
            if (!_sized.TryGetValue((fen, tier), out bitmap))
            {
                // When no sized decode exists, the full-size sprite stands in and is scaled when
                // drawn; a miss on both is cached as null too.
                bitmap = PieceSets.LoadAt(Id, CodeFor(fen), tier) ?? (_bitmaps.TryGetValue(fen, out var full) ? full : null);
                _sized[(fen, tier)] = bitmap;
            }
        }

        return bitmap is not null;
    }

    public bool TryGetShadowAt(char fen, int tier, out Bitmap? shadow)
    {
        lock (_sizedShadows)
        {
            if (!_sizedShadows.TryGetValue((fen, tier), out shadow))
            {
                shadow = null;
                // Built from the sized sprite so the shadow's blur and padding match the size the
                // piece is drawn at.
                if (TryGetAt(fen, tier, out var at) && at is not null)
                    try { shadow = PieceSets.BuildShadow(at); }
                    catch (System.Exception) { /* no shadow beats a broken draw */ }
                // A failed build is cached as null, so the blur is not attempted again for this
                // letter and width.
                _sizedShadows[(fen, tier)] = shadow;
            }
        }

        return shadow is not null;
    }

    private static string CodeFor(char fen)
    {
        foreach (var (code, name) in Codes)
            if (code == fen) return name;
        // An unknown FEN letter maps to an empty code, which LoadAt turns into null without
        // touching the assets.
        return "";
    }

    public static readonly (char Code, string Name)[] Codes =
    [
        ('K', "wK"),
        ('Q', "wQ"),
        ('R', "wR"),
        ('B', "wB"),
        ('N', "wN"),
        ('P', "wP"),
        ('k', "bK"),
        ('q', "bQ"),
        ('r', "bR"),
        ('b', "bB"),
        ('n', "bN"),
        ('p', "bP"),
    ];
}

/// <summary>
/// The set in use, and a cache of every set loaded so far, plus the decoding and
/// shadow-building every set shares.
/// </summary>
public static class PieceSets
{
    /// <summary>The fallback when there is nothing to load or remember.</summary>
    public const string DefaultId = "tatiana";

    /// <summary>The set a missing piece falls back to.</summary>
    public const string FallbackId = "cburnett";

    /// <summary>
    /// Transparent margin around every shadow, as a share of the sprite's larger
    /// side, so the blur is not cut off at the sprite's own bounds.
    /// </summary>
    public const double ShadowPadRatio = 0.1;

    private static readonly Dictionary<string, PieceSet> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Decoded thumbnails per set, code and width.</summary>
    private static readonly Dictionary<string, Bitmap?> Thumbnails =
        new(StringComparer.OrdinalIgnoreCase);

    private static string _currentId = DefaultId;
    private static PieceSet? _current;
    private static bool _bound;

    /// <summary>The render widths a piece decodes at.</summary>
    private static readonly int[] PieceBuckets = [48, 64, 80, 96, 128, 160, 192, 256, 384, 512];

    /// <summary>Raised after <see cref="Use"/> changes the set drawn from then on.</summary>
    public static event System.EventHandler? CurrentChanged;

    /// <summary>The id of the set every piece draws.</summary>
    public static string CurrentId => _currentId;

    /// <summary>
    /// Built lazily, so reading Current before Use or BindToSettings still yields the default set.
    /// </summary>
    public static PieceSet Current => _current ??= Get(_currentId);

    /// <summary>
    /// The set by folder name, cached; a blank id is <see cref="DefaultId"/>, and
    /// a set whose sprites did not load reads as incomplete rather than failing.
    /// </summary>
    public static PieceSet Get(string id)
    {
        // Trimmed and compared without case, so "Tatiana " and "tatiana" share one cached set.
        var key = string.IsNullOrWhiteSpace(id) ? DefaultId : id.Trim();
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var set)) return set;
            set = new PieceSet(key);
            Cache[key] = set;
            return set;
        }
    }

    /// <summary>Makes a set current and raises <see cref="CurrentChanged"/> if it changed.</summary>
    public static void Use(string id)
    {
        var key = string.IsNullOrWhiteSpace(id) ? DefaultId : id.Trim();
        // The null check lets the first Use of the default id still load the set and raise the
        // event.
        if (string.Equals(key, _currentId, System.StringComparison.OrdinalIgnoreCase)
            && _current is not null) return;
        _currentId = key;
        _current = Get(key);
        CurrentChanged?.Invoke(null, System.EventArgs.Empty);
    }

    /// <summary>
    /// Hooks the piece style setting: uses the chosen set now and follows the
    /// setting whenever it changes. Only the first call binds.
    /// </summary>
    public static void BindToSettings()
    {
        if (_bound) return;
        _bound = true;
        var settings = Services.AppSettings.Current;
        Use(settings.PieceStyle);
        settings.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so it is treated like a
            // piece style change.
            if (e.PropertyName is null or nameof(Services.Settings.PieceStyle))
                Use(Services.AppSettings.Current.PieceStyle);
        };
    }

    /// <summary>The full-size PNG, with the fallback set and the shared folder behind it for any piece a set lacks.</summary>
    internal static Bitmap? LoadFull(string id, string code)
        => Open($"avares://Dallenex/Assets/Pieces/{id}/{code}.png")
            ?? Open($"avares://Dallenex/Assets/Pieces/{FallbackId}/{code}.png")
            ?? Open($"avares://Dallenex/Assets/Pieces/{code}.png");

    /// <summary>
    /// The render width a size lands on: the smallest bucket at or above it, or
    /// the largest bucket for anything bigger.
    /// </summary>
    public static int Tier(double pixels)
    {
        foreach (var bucket in PieceBuckets)
            if (bucket >= pixels) return bucket;
        // Larger sizes get the 512 px decode and are scaled up when drawn.
        return PieceBuckets[^1];
    }

    /// <summary>
    /// A piece decoded to the given width, from the set, the fallback set or the
    /// shared folder; <c>null</c> for an empty code or when none of them has it.
    /// </summary>
    internal static Bitmap? LoadAt(string id, string code, int width)
    {
        // An empty code would build a path to a bare ".png", so it is turned away before any asset
        // lookup.
        if (code.Length == 0) return null;
        return DecodeSmall($"avares://Dallenex/Assets/Pieces/{id}/{code}.png", width)
            ?? DecodeSmall($"avares://Dallenex/Assets/Pieces/{FallbackId}/{code}.png", width)
            ?? DecodeSmall($"avares://Dallenex/Assets/Pieces/{code}.png", width);
    }

    private static Bitmap? Open(string uri)
    {
        try
        {
            using var stream = AssetLoader.Open(new System.Uri(uri));
            return new Bitmap(stream);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A piece sprite decoded to the width asked, cached per set, code and width.
    /// Square sprites, so one number pins it.
    /// </summary>
    public static Bitmap? Thumbnail(string id, string code, int width = 96)
    {
        // Not tied to a set instance, so thumbnails for other sets can be shown in a menu without
        // loading all twelve sprites.
        var key = $"{id}/{code}@{width}";
        lock (Thumbnails)
        {
            if (Thumbnails.TryGetValue(key, out var cached)) return cached;
            var bitmap = DecodeSmall($"avares://Dallenex/Assets/Pieces/{id}/{code}.png", width)
                ?? DecodeSmall($"avares://Dallenex/Assets/Pieces/{FallbackId}/{code}.png", width)
                ?? DecodeSmall($"avares://Dallenex/Assets/Pieces/{code}.png", width);
            Thumbnails[key] = bitmap;
            return bitmap;
        }
    }

    private static Bitmap? DecodeSmall(string uri, int width)
    {
        try
        {
            using var stream = AssetLoader.Open(new System.Uri(uri));
            return Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The drawn-in drop shadow: the sprite's silhouette on a padded canvas,
    /// blurred and drawn black at low opacity.
    /// </summary>
    internal static Bitmap BuildShadow(Bitmap source)
    {
        var (w, h) = (source.PixelSize.Width, source.PixelSize.Height);
        // Four bytes per pixel; the alpha read below sits at offset 3 of each pixel.
        var stride = w * 4;
        var pixels = new byte[stride * h];
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);
        try
        {
            source.CopyPixels(new Avalonia.PixelRect(0, 0, w, h), buffer, pixels.Length, stride);
            System.Runtime.InteropServices.Marshal.Copy(buffer, pixels, 0, pixels.Length);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        }

        // At a 64 px sprite the pad is 6 px on each side, giving a 76 by 76 canvas.
        var pad = (int)System.Math.Round(System.Math.Max(w, h) * ShadowPadRatio);
        var (pw, ph) = (w + pad * 2, h + pad * 2);
        var alpha = new float[pw * ph];
        for (var y = 0; y < h; ++y)
            for (var x = 0; x < w; ++x)
                alpha[(y + pad) * pw + (x + pad)] = pixels[y * stride + x * 4 + 3];

        // Three box-blur passes in each direction approximate a gaussian.
        var blurRadius = System.Math.Max(w, h) * 0.033;
        // At 64 px the blur radius is 64 × 0.033 ≈ 2.1, scaled to about 2.0 and rounded to 2; it
        // is never under 1.
        var radius = System.Math.Max(1, (int)System.Math.Round(blurRadius * 0.94));
        var scratch = new float[pw * ph];
        for (var pass = 0; pass < 3; ++pass)
        {
            BoxBlurHorizontal(alpha, scratch, pw, ph, radius);
            // Transposing lets the horizontal blur serve as the vertical one, and swapping width
            // and height matches the transposed layout.
            BoxBlurHorizontal(TransposeInto(scratch, alpha, pw, ph), scratch, ph, pw, radius);
            // Transposes back, so alpha is upright again before the next pass or the write-out.
            TransposeInto(scratch, alpha, ph, pw);
        }

        var shadow = new WriteableBitmap(
            new Avalonia.PixelSize(pw, ph), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var locked = shadow.Lock();
        var row = new byte[pw * 4];
        for (var y = 0; y < ph; ++y)
        {
            for (var x = 0; x < pw; ++x)
            {
                row[x * 4] = 0;
                row[x * 4 + 1] = 0;
                row[x * 4 + 2] = 0;
                // Colour channels stay zero, so in premultiplied form this is black at up to 30 %
                // of the blurred alpha.
                row[x * 4 + 3] = (byte)System.Math.Min(255, alpha[y * pw + x] * 0.30);
            }
            System.Runtime.InteropServices.Marshal.Copy(row, 0, locked.Address + y * locked.RowBytes, row.Length);
        }
        return shadow;
    }

    private static void BoxBlurHorizontal(float[] src, float[] dst, int w, int h, int radius)
    {
        var scale = 1f / (radius * 2 + 1);
        for (var y = 0; y < h; ++y)
        {
            var row = y * w;
            var sum = 0f;
            // The window is seeded with clamped indices, so edge pixels repeat past the row ends
            // rather than reading the neighbouring row.
            for (var dx = -radius; dx <= radius; ++dx) sum += src[row + System.Math.Clamp(dx, 0, w - 1)];
            for (var x = 0; x < w; ++x)
            {
                dst[row + x] = sum * scale;
                // A running sum: add the pixel entering on the right and drop the one leaving on
                // the left, so each row costs O(width) whatever the radius.
                sum += src[row + System.Math.Clamp(x + radius + 1, 0, w - 1)] - src[row + System.Math.Clamp(x - radius, 0, w - 1)];
            }
        }
    }

    private static float[] TransposeInto(float[] src, float[] dst, int w, int h)
    {
        for (var y = 0; y < h; ++y)
            for (var x = 0; x < w; ++x)
                dst[x * h + y] = src[y * w + x];
        return dst;
    }
}
