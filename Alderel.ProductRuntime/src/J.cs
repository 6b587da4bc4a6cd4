using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>
/// Typed reads of JSON fields. A present value of another kind throws InvalidDataException, so a
/// malformed request or record is refused instead of read as its default.
/// </summary>
public static class J
{
    public static string String(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var text) ? text : throw new InvalidDataException("Text field required: " + key);
    /// <summary>An absent key or JSON null gives the fallback.</summary>
    public static string? String(JsonObject o, string key, string? fallback) => o[key] is null ? fallback : String(o, key);
    public static bool Bool(JsonObject o, string key, bool fallback = false) => o[key] is null ? fallback : o[key] is JsonValue v && v.TryGetValue<bool>(out var flag) ? flag : throw new InvalidDataException("Boolean field required: " + key);
    public static JsonObject Clone(JsonObject o) => (JsonObject)o.DeepClone();
    /// <summary>Each source key is set on the target as a deep copy, so the two never share nodes.</summary>
    public static void Merge(JsonObject target, JsonObject source) { foreach (var (key, value) in source.ToArray()) target[key] = value?.DeepClone(); }
}
