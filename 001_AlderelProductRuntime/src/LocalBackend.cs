using System.Text.Json;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
public sealed class LocalBackend : ILocalBackend, IDisposable
{
    public LocalBackend(JsonObject config, string directory) { throw new NotImplementedException(); }
    public Uri Origin => throw new NotImplementedException();
    public string? TlsSha256 => throw new NotImplementedException();
    public bool External => false;
    public string Ownership => throw new NotImplementedException();
    public ProcessIdentity? Identity => throw new NotImplementedException();
    public string? Directory => throw new NotImplementedException();
    public bool Alive => throw new NotImplementedException();
    public JsonObject? Status => throw new NotImplementedException();
    public bool AllowDiskRecovery { get; set; }
    public void TrustCertificate(string sha256) => throw new NotImplementedException();
    /// <summary>
    /// Refuses a repeated property name in any object at any depth: JsonNode would keep only one of
    /// them, so two readers could see different values.
    /// </summary>
    public static void RequireUniqueKeys(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) RequireUniqueKeys(item);
        if (element.ValueKind != JsonValueKind.Object) return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate JSON property"); RequireUniqueKeys(property.Value); }
    }
    public Task VerifyAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<HttpReply> SendAsync(string method, string path, Dictionary<string, string> headers, byte[] body, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task EnsureAsync(bool allowStart, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task EnsureAsync(bool allowStart, bool allowAttach, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task ReleaseAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task WaitReadyAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task StopAsync(bool allowForce = false, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void Dispose() { }
}
