using System.Globalization;
using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>Lectures tolérantes du JSON du service : propriété absente, nulle ou d'un autre
/// type = valeur par défaut ; un nombre écrit en texte est accepté.</summary>
public static class JsonLecture
{
    public static int Int(JsonElement e, string nom, int defaut) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nom, out var v) ? v.IntValeur(defaut) : defaut;

    public static long Long(JsonElement e, string nom, long defaut)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nom, out var v)) return defaut;
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetInt64(out var l) ? l : v.TryGetDouble(out var d) ? (long)d : defaut;
        return v.ValueKind == JsonValueKind.String
            && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : defaut;
    }

    public static double Num(JsonElement e, string nom, double defaut)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nom, out var v)) return defaut;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return v.ValueKind == JsonValueKind.String
            && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : defaut;
    }

    /// <summary>La valeur entière de l'élément (un nombre décimal est arrondi).</summary>
    public static int IntValeur(this JsonElement v, int defaut)
    {
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetInt32(out var i) ? i : v.TryGetDouble(out var d) ? (int)System.Math.Round(d) : defaut;
        return v.ValueKind == JsonValueKind.String
            && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : defaut;
    }
}
