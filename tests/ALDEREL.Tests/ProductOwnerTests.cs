/*
 * Exercises ProductOwner's request journal and session rules against a fake adapter that records
 * the operations it receives. RecordingAdapter holds one state object: ensureBackend and release
 * replace it, and every other call reports it unchanged. The single test runs one ordered
 * scenario, where each step relies on what the owner kept from the steps before: connect, repeat
 * the same request, reuse its id with different content, use an unknown session, release, try to
 * work on the released session, then reconnect.
 */
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime.Tests;
public class ProductOwnerTests
{
    /// <summary>Records each operation it is asked to run and answers with the state it would reach.</summary>
    sealed class RecordingAdapter : IProductAdapter
    {
        public List<string> Operations { get; } = [];
        /// <summary>
        /// Starting state before any connect; ensureBackend and release are the only operations
        /// that replace it.
        /// </summary>
        JsonObject state = JsonNode.Parse("{\"state\":\"waiting\",\"cleanupVerified\":false,\"gameCleanupVerified\":true}")!.AsObject();
        public Task<JsonObject> CommandAsync(JsonObject request, CancellationToken ct = default)
        {
            var operation = J.String(request, "operation"); Operations.Add(operation);
            if (operation == "ensureBackend") state = JsonNode.Parse("{\"state\":\"backendReady\",\"backendUrl\":\"https://example.com:6969\",\"cleanupVerified\":false,\"gameCleanupVerified\":true}")!.AsObject();
            if (operation == "release") state = JsonNode.Parse("{\"state\":\"cleaned\",\"cleanupVerified\":true,\"gameCleanupVerified\":true}")!.AsObject();
            return Task.FromResult(J.Clone(state));
        }
        public Task<JsonObject> ObserveAsync(CancellationToken ct = default) => Task.FromResult(J.Clone(state));
        public Task<JsonObject> PollAsync(CancellationToken ct = default) => ObserveAsync(ct);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
    /// <summary>
    /// Builds the request as JSON text; sessionId is left out when session is null, and extra is
    /// raw JSON appended before the closing brace, so it must begin with a comma.
    /// </summary>
    static JsonObject Request(string id, string operation, string? session, string extra = "") =>
        JsonNode.Parse($"{{\"protocol\":1,\"requestId\":\"{id}\",\"operation\":\"{operation}\"" + (session is null ? "" : $",\"sessionId\":\"{session}\"") + extra + "}")!.AsObject();

    [Fact]
    public async Task JournalReplaysRefusesAndReconnects()
    {
        using var temp = new TempDirectory(); var adapter = new RecordingAdapter();
        // The factory ignores its arguments and returns the one adapter, so every command the
        // owner sends is recorded in adapter.Operations.
        await using var owner = new ProductOwner(new JsonObject { ["stateDirectory"] = temp.Path }, (_, _) => adapter);
        // No session yet; connecting is how a session is obtained.
        var connect = Request("a0000000000000000000000000000000", "ensureBackend", null);
        Assert.Equal("backendReady", J.String(await owner.SubmitAsync(connect), "state"));
        // Read after the first connect and reused by the release and preflight requests below.
        var session = owner.SessionId;
        // The same request again is answered from the journal by observing, not connecting again.
        Assert.Equal("backendReady", J.String(await owner.SubmitAsync(J.Clone(connect)), "state"));
        // The repeat reaches the adapter as an observe command, because ObserveAsync does not
        // record anything.
        Assert.Equal(["ensureBackend", "observe"], adapter.Operations);
        // Same requestId as the first connect but one extra field, so the journalled request does
        // not match.
        var differing = await owner.SubmitAsync(Request("a0000000000000000000000000000000", "ensureBackend", null, ",\"allowServerStart\":false"));
        Assert.Equal("Request content or session differs", J.String(differing, "error"));
        // A new request id, but a session this owner never issued.
        var foreign = await owner.SubmitAsync(Request("b0000000000000000000000000000000", "observe", "ffffffffffffffffffffffffffffffff"));
        Assert.Equal("Foreign session refused", J.String(foreign, "error"));
        Assert.Equal("cleaned", J.String(await owner.SubmitAsync(Request("c0000000000000000000000000000000", "release", session)), "state"));
        // The session id that release just ended is no longer accepted for work.
        var refused = await owner.SubmitAsync(Request("d0000000000000000000000000000000", "preflight", session, ",\"gameDirectory\":\"/games/eft\""));
        Assert.Equal("Session released; reconnect first", J.String(refused, "error"));
        var reconnected = await owner.SubmitAsync(Request("e0000000000000000000000000000000", "ensureBackend", null));
        Assert.Equal("backendReady", J.String(reconnected, "state"));
        Assert.NotEqual(session, J.String(reconnected, "sessionId"));
    }
}
