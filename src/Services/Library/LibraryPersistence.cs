using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Library;

public static class LibraryJson
{
    /// <summary>Options compactes, sans indentation ; <see cref="Pretty"/> indente.</summary>
    public static readonly JsonSerializerOptions Compact = Build(false);
    public static readonly JsonSerializerOptions Pretty = Build(true);

    private static JsonSerializerOptions Build(bool indented) => new()
    {
        WriteIndented = indented,
        // Champs null omis à l'écriture.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
        Converters = { new AppleDateConverter(), new UpperCaseGuidConverter() }
    };

    /// <summary>Écriture atomique : fichier temporaire dans le même dossier puis remplacement d'un coup.</summary>
    public static void WriteAtomic(string path, string contents)
    {
        LibraryPaths.EnsureDirectory(Path.GetDirectoryName(path));
        // The temp file sits next to the target so the move stays on the same volume; the random
        // suffix keeps two concurrent writers apart.
        string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(tmp, contents, new UTF8Encoding(false));
        Remplacer(tmp, path);
    }

    /// <summary>
    /// Remplacement d'un fichier par un autre, réessayant plusieurs fois si le fichier cible est
    /// ouvert par un lecteur simultané.
    /// </summary>
    public static void Remplacer(string source, string cible)
    {
        // At most 20 attempts 50 ms apart, about one second; the 20th failure, or any other
        // exception, goes up to the caller.
        for (int essai = 1; ; essai++)
        {
            // The move overwrites the target; the target is never deleted beforehand, so a reader
            // always finds one whole file or the other.
            try { File.Move(source, cible, true); return; }
            catch (Exception ex) when (essai < 20 && (ex is IOException || ex is UnauthorizedAccessException))
            {
                System.Threading.Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Sérialisation directe dans le flux du fichier, sans chaîne intermédiaire. Écriture sur un temporaire
    /// puis remplacement : un lecteur concurrent voit l'ancien fichier jusqu'au remplacement,
    /// jamais un JSON tronqué.
    /// </summary>
    public static void WriteAtomic<T>(string path, T value, JsonSerializerOptions options = null)
    {
        string temp = WriteTemp(path, value, options);
        try { CommitTemp(temp, path); }
        catch { try { File.Delete(temp); } catch { } throw; }
    }

    /// <summary>
    /// Écrit la sérialisation dans un fichier temporaire du même dossier. Exposé pour les
    /// sauvegardes déportées sur un thread de travail : le temporaire est produit sous le verrou,
    /// sa finalisation (remplacement) ailleurs.
    /// </summary>
    public static string WriteTemp<T>(string path, T value, JsonSerializerOptions options = null)
    {
        LibraryPaths.EnsureDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            using var flux = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
            JsonSerializer.Serialize(flux, value, options ?? Compact);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
        return temp;
    }

    /// <summary>Remplacement d'un temporaire déjà écrit par <see cref="WriteTemp"/>.</summary>
    public static void CommitTemp(string tempPath, string path) => Remplacer(tempPath, path);

    public static T ReadOrDefault<T>(string path, JsonSerializerOptions options = null)
    {
        try
        {
            // A missing, empty, locked or unreadable file gives default, as does invalid JSON: the
            // caller cannot tell these cases apart.
            if (!File.Exists(path)) return default;
            using var flux = OuvrirEnLecture(path);
            if (flux.Length == 0) return default;
            return JsonSerializer.Deserialize<T>(flux, options ?? Compact);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Ouverture en lecture autorisant les écritures et suppressions simultanées, pour lire un fichier
    /// pendant qu'il est remplacé par une sauvegarde.
    /// </summary>
    public static FileStream OuvrirEnLecture(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}

/// <summary>Dates écrites en secondes depuis le 1er janvier 2001 UTC (convention Apple) ; les dates texte sont aussi lues.</summary>
public sealed class AppleDateConverter : JsonConverter<DateTime>
{
    public const double AppleEpochOffsetSeconds = 978_307_200;

    /// <summary>
    /// Example: 0 gives 2001-01-01T00:00:00 UTC, that is 978307200 Unix seconds.
    /// </summary>
    public static DateTime FromAppleSeconds(double seconds) =>
        DateTime.UnixEpoch.AddSeconds(seconds + AppleEpochOffsetSeconds);

    public static double ToAppleSeconds(DateTime value) =>
        (value.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds - AppleEpochOffsetSeconds;

    public override DateTime Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
    {
        if (reader.TokenType == JsonTokenType.Number) return FromAppleSeconds(reader.GetDouble());
        if (reader.TokenType == JsonTokenType.String &&
            DateTime.TryParse(reader.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime parsed))
            return parsed;
        // A token that cannot be read gives the Unix epoch, not an error.
        return DateTime.UnixEpoch;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions o) =>
        writer.WriteNumberValue(ToAppleSeconds(value));
}

/// <summary>Guid écrits en majuscules ; un Guid illisible est lu comme <see cref="Guid.Empty"/>.</summary>
public sealed class UpperCaseGuidConverter : JsonConverter<Guid>
{
    public override Guid Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) =>
        Guid.TryParse(reader.GetString(), out Guid g) ? g : Guid.Empty;

    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions o) =>
        writer.WriteStringValue(value.ToString("D").ToUpperInvariant());
}
