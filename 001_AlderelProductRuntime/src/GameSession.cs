using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
public sealed class GameSession : IAsyncDisposable
{
    public static IReadOnlyDictionary<string, string> SupportedOriginals { get; } = new Dictionary<string, string> { ["GameAssembly.dll"] = ExfilCompat.GameAssemblySha256 };
    public GameSession(JsonObject config, string directory, IBackend backend) { }
    public bool RunningAlive => throw new NotImplementedException();
    public Task PreflightAsync(JsonObject? selection, CancellationToken ct) => throw new NotImplementedException();
    public Task StartAsync(string profile, JsonObject? selection, bool requireGameConnections, CancellationToken ct, decimal raidDurationMultiplier) => throw new NotImplementedException();
    public Task<JsonObject> ObserveAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task StopAsync(CancellationToken ct) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
