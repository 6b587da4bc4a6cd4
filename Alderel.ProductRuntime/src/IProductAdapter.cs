using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>What ProductOwner drives: one command, an observation, or a poll on the owner's tick.</summary>
public interface IProductAdapter : IAsyncDisposable { Task<JsonObject> CommandAsync(JsonObject request, CancellationToken ct = default); Task<JsonObject> ObserveAsync(CancellationToken ct = default); Task<JsonObject> PollAsync(CancellationToken ct = default); }
