using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
public sealed class EnvironmentSettings
{
    public EnvironmentSettings(JsonObject config, LocalBackend local, string directory, Action requireGameIdle) { throw new NotImplementedException(); }
    public Task<JsonObject> ReadAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task<JsonObject> ApplyAsync(JsonObject settings, string expectedRevision, string requestId, CancellationToken ct) => throw new NotImplementedException();
}
