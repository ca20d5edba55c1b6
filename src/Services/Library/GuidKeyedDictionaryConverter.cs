using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Le Mac encode un `[UUID: valeur]` Swift par un tableau plat
/// `["UUID", valeur, "UUID", valeur, ...]` car les clés UUID ne sont
/// pas des chaînes. On reproduit ce format (via ToString("D"),
/// majuscules) pour rester lisible par le Mac et inversement.
/// </summary>
public sealed class GuidKeyedDictionaryConverter<TValue> : JsonConverter<Dictionary<Guid, TValue>>
{
  public override Dictionary<Guid, TValue> Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
  {
    var result = new Dictionary<Guid, TValue>();

    // An object form with string keys is also accepted, so files written as a plain JSON object
    // still load.
    if (reader.TokenType == JsonTokenType.StartObject)
    {
      while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
      {
        var key = reader.GetString()!;
        reader.Read();
        var value = JsonSerializer.Deserialize<TValue>(ref reader, o)!;
        // A key that is not a valid GUID, or a null value, is skipped rather than failing the
        // whole map. A repeated key keeps the last value.
        if (Guid.TryParse(key, out var guid) && value is not null) result[guid] = value;
      }
    }
    else if (reader.TokenType == JsonTokenType.StartArray)
    {
      while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
      {
        var key = reader.GetString()!;
        // With an odd element count, the final key has no value and is dropped.
        if (!reader.Read()) break;
        var value = JsonSerializer.Deserialize<TValue>(ref reader, o)!;
        if (Guid.TryParse(key, out var guid) && value is not null) result[guid] = value;
      }
    }

    return result;
  }

  public override void Write(Utf8JsonWriter writer, Dictionary<Guid, TValue> value, JsonSerializerOptions o)
  {
    writer.WriteStartArray();
    foreach (var (guid, element) in value)
    {
      // The "D" format with uppercase gives, for example, "0F8FAD5B-D9CB-469F-A165-70867728950E".
      writer.WriteStringValue(guid.ToString("D").ToUpperInvariant());
      JsonSerializer.Serialize(writer, element, o);
    }
    writer.WriteEndArray();
  }
}
