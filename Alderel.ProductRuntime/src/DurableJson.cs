using System.Text.Json;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>
/// JSON records that survive a crash: a write goes to a temporary file in the same folder, is
/// flushed to disk and then moved over the target, so a reader sees the old or the new record.
/// Records nest up to 128 deep, the depth ProductProtocol.Read allows a request.
/// </summary>
public static class DurableJson
{
    public static readonly JsonSerializerOptions Options = new() { WriteIndented = true, MaxDepth = 128 };
    public static JsonObject Read(string path) => JsonNode.Parse(File.ReadAllBytes(SafePaths.Regular(path)), documentOptions: new JsonDocumentOptions { MaxDepth = 128 }) as JsonObject ?? throw new InvalidDataException("JSON object required");
    public static void Write(string path, JsonNode value) => GameFileSafety.Publish(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));
}
