/*
 * Checks and fingerprints JSON IPC requests, then runs them against a product adapter while
 * keeping a durable record per request so that a retried request is answered again rather than
 * re-executed. ProductProtocol reads, validates, fingerprints and redacts. ProductOwner keeps
 * session state in owner.json and writes one record per requestId under commands. A record is
 * written in the "executing" phase before the adapter is called, and marked "completed" with the
 * reply afterwards. TickAsync polls the adapter and carries out a release that releaseWhenIdle
 * deferred until the game has closed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alderel.ProductRuntime;

public static class ProductProtocol
{
    static readonly HashSet<string> Operations = new(["ensureBackend", "preflight", "launch", "observe", "stop", "release", "releaseWhenIdle", "readEnvironment", "applyEnvironment"]);
    static readonly HashSet<string> Fields = new() { "protocol", "requestId", "operation", "sessionId", "profileId", "gameDirectory", "requireGameConnections", "settings", "expectedRevision", "managedHostRecipe", "allowServerStart", "backendUrl", "backendTlsSha256", "raidDurationMultiplier" };

    public static JsonObject Read(string path)
    {
        // The 64 KiB limit is checked on the file at the path returned by SafePaths.Regular. The
        // duplicate-key check then runs on a separate parse, and the object that is returned comes
        // from a second read through DurableJson.
        if (new FileInfo(SafePaths.Regular(path)).Length > 64 * 1024) throw new InvalidDataException("IPC document exceeds 64 KiB");
        using (var parsed = JsonDocument.Parse(File.ReadAllBytes(path), new JsonDocumentOptions { MaxDepth = 128 }))
            LocalBackend.RequireUniqueKeys(parsed.RootElement);
        return DurableJson.Read(path);
    }

    /// <summary>
    /// Succeeds only for a string value that fully matches the pattern, because \A and \z anchor
    /// both ends. Missing, null, numeric and boolean values all fail.
    /// </summary>
    static bool Matches(JsonObject request, string key, string pattern) => request[key] is JsonValue v && v.TryGetValue<string>(out var value) && Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant);

    /// <summary>
    /// Throws InvalidDataException on the first rule that is broken and returns nothing on success.
    /// SubmitAsync calls it before fingerprinting or touching any state, so a rejected request
    /// leaves no command record.
    /// </summary>
    public static void Validate(JsonObject request)
    {
        // This check runs before the field whitelist, so a raid multiplier on any operation other
        // than launch fails with the raid message first.
        if (request.ContainsKey("raidDurationMultiplier"))
        {
            if (J.String(request, "operation") != "launch") throw new InvalidDataException("Raid duration is a launch option");
            RaidDuration.Read(request);
        }
        // The protocol must be the integer 1, and every key must appear in Fields. A string "1"
        // fails TryGetValue<int>.
        if (request.Any(p => !Fields.Contains(p.Key!)) || request["protocol"] is not JsonValue pv || !pv.TryGetValue<int>(out var protocol) || protocol != 1) throw new InvalidDataException("Protocol 1 and supported fields required");
        var op = J.String(request, "operation");
        if (!Operations.Contains(op)) throw new InvalidDataException("Unsupported runtime operation");
        // requestId accepts either hex case. sessionId is lowercase only, which matches Guid "N"
        // output.
        if (!Matches(request, "requestId", @"\A[0-9a-fA-F]{32}\z")) throw new InvalidDataException("Invalid request identity");
        if (request["sessionId"] is not null && !Matches(request, "sessionId", @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Invalid session identity");
        // ensureBackend is the only operation that may omit sessionId, because that is how a
        // client obtains a new session.
        if (op != "ensureBackend" && request["sessionId"] is null) throw new InvalidDataException("Owned session identity required");
        foreach (var key in new[] { "profileId", "gameDirectory" }) if (request[key] is not null && (request[key] is not JsonValue v || !v.TryGetValue<string>(out _))) throw new InvalidDataException("Invalid " + key);
        // Each flag is valid only on its paired operation and must be a JSON boolean. For example,
        // allowServerStart on a launch request is rejected even when it is false.
        foreach (var (key, operation) in new[] { ("allowServerStart", "ensureBackend"), ("requireGameConnections", "launch") }) if (request.ContainsKey(key) && (op != operation || request[key] is not JsonValue v || !v.TryGetValue<bool>(out _))) throw new InvalidDataException("Invalid " + key);
        if (request.ContainsKey("backendUrl") || request.ContainsKey("backendTlsSha256"))
        {
            if (op != "ensureBackend") throw new InvalidDataException("Server endpoint is supported only while connecting");
            // backendUrl must already be in canonical form: it has to equal the text produced by
            // canonicalising its own origin, so a value that canonicalises differently is refused
            // instead of being rewritten.
            if (request.ContainsKey("backendUrl") && RemoteBackend.CanonicalText(RemoteBackend.CanonicalOrigin(J.String(request, "backendUrl"))) != J.String(request, "backendUrl")) throw new InvalidDataException("Canonical server origin required");
            if (request.ContainsKey("backendTlsSha256") && !Matches(request, "backendTlsSha256", @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("Invalid server certificate digest");
        }
        if (op is "preflight" or "launch")
        {
            if (!Path.IsPathFullyQualified(J.String(request, "gameDirectory"))) throw new InvalidDataException("Absolute game directory required");
            if (op == "launch" && !Matches(request, "profileId", @"\A[0-9a-fA-F]{24}\z")) throw new InvalidDataException("Select an existing profile");
        }
        // Count == 2 together with both pattern matches means the selection holds exactly id and
        // manifestSha256. id is a lowercase name of 1–80 characters, and the digest is 64
        // lowercase hex characters.
        if (request.ContainsKey("managedHostRecipe")) { if (!(op is "preflight" or "launch") || request["managedHostRecipe"] is not JsonObject selected || selected.Count != 2 || !Matches(selected, "id", @"\A[a-z0-9][a-z0-9._-]{0,79}\z") || !Matches(selected, "manifestSha256", @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("Invalid advertised managed host selection"); }
        // These operations take an exact field set. readEnvironment and releaseWhenIdle take only
        // the four envelope fields, and applyEnvironment also needs a settings object and a 64-hex
        // expectedRevision.
        if (op is "readEnvironment" or "applyEnvironment" or "releaseWhenIdle")
        {
            var allowed = new HashSet<string> { "protocol", "requestId", "operation", "sessionId" };
            if (op == "applyEnvironment") { allowed.Add("settings"); allowed.Add("expectedRevision"); }
            if (request.Count != allowed.Count || request.Any(p => !allowed.Contains(p.Key!))) throw new InvalidDataException("Operation fields differ");
            if (op == "applyEnvironment" && (request["settings"] is not JsonObject || !Matches(request, "expectedRevision", @"\A[a-f0-9]{64}\z"))) throw new InvalidDataException("Settings and exact revision required");
        }
        else if (request.ContainsKey("settings") || request.ContainsKey("expectedRevision")) throw new InvalidDataException("Settings fields supported only for environment operations");
    }

    /// <summary>
    /// Builds a new tree with object keys sorted ordinally at every depth while keeping array
    /// order. Leaves are cloned so that no node of the request is moved under a new parent.
    /// </summary>
    static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Sorted(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Sorted).ToArray()),
        _ => node?.DeepClone()
    };

    /// <summary>
    /// Because keys are sorted, {"b":1,"a":2} and {"a":2,"b":1} give the same hash, but reordering
    /// an array changes it. SubmitAsync compares this value to detect a reused requestId with
    /// different content.
    /// </summary>
    public static string Fingerprint(JsonObject request) => SafePaths.Sha256(Encoding.UTF8.GetBytes(Sorted(request)!.ToJsonString()));

    /// <summary>
    /// Keeps only the first line of the message, cut to 500 characters. A value after a sensitive
    /// keyword is masked, so "password=abc" becomes "password=[redacted]". Any standalone 24-hex
    /// token becomes [profile], and the exception type name is prefixed.
    /// </summary>
    public static string SafeError(Exception error)
    {
        var first = error.Message.Split(['\r', '\n'])[0];
        if (first.Length > 500) first = first[..500];
        first = Regex.Replace(first, @"(?i)(token|authorization|cookie|password|profileid)([\s:=]+)[^\s,;]+",
            m => $"{m.Groups[1].Value}{m.Groups[2].Value}[redacted]");
        return error.GetType().Name + ": " + Regex.Replace(first, @"(?i)\b[a-f0-9]{24}\b", "[profile]");
    }
}

public sealed class ProductOwner : IAsyncDisposable
{
    /// <summary>
    /// State directory from config. It holds owner.json, the commands folder and the adapter's own
    /// directory.
    /// </summary>
    readonly string root;
    readonly string path;
    readonly string commands;
    readonly IProductAdapter adapter;
    /// <summary>
    /// Session state persisted in owner.json: sessionId, cleaned, gamePending, and the
    /// deferredRelease flags and their phase and error.
    /// </summary>
    readonly JsonObject meta;
    /// <summary>
    /// JSON text of the last write. It stays null until the first Save, so that first call always
    /// writes.
    /// </summary>
    string? saved;
    public string SessionId => J.String(meta, "sessionId");
    /// <summary>
    /// A session counts as complete only when cleanup was recorded and no launched game is still
    /// awaiting cleanup.
    /// </summary>
    public bool Complete => J.Bool(meta, "cleaned") && !J.Bool(meta, "gamePending");
    public bool DeferredComplete => J.Bool(meta, "deferredRelease") && Complete;

    public ProductOwner(JsonObject config, Func<JsonObject, string, IProductAdapter>? factory = null)
    {
        root = J.String(config, "stateDirectory"); commands = Path.Combine(root, "commands"); Directory.CreateDirectory(commands);
        path = Path.Combine(root, "owner.json");
        // A new session starts with a 32-character lowercase Guid, which passes the sessionId
        // pattern in Validate.
        meta = File.Exists(path) ? ProductProtocol.Read(path) : new JsonObject { ["sessionId"] = Guid.NewGuid().ToString("N"), ["gamePending"] = false, ["cleaned"] = false };
        foreach (var file in Directory.EnumerateFiles(commands, "*.json"))
        {
            var value = ProductProtocol.Read(file);
            // A launch record still in "executing" for this session means a previous process
            // stopped mid-launch, so the game may be running and must be cleaned up before new
            // starts are allowed.
            if (J.String(value, "ownerSessionId") == SessionId && J.String(value, "phase") == "executing" && J.String(value["request"]!.AsObject(), "operation") == "launch")
                meta["gamePending"] = true;
        }
        // Meta is saved before the adapter is built, so a new session id or a recovered
        // gamePending flag is on disk even if adapter construction fails.
        Save();
        adapter = factory?.Invoke(config, Path.Combine(root, "adapter")) ?? new ProductAdapter(config, Path.Combine(root, "adapter"));
    }

    void Save()
    {
        var value = meta.ToJsonString();
        // Skips the disk write when nothing changed, so callers can call Save freely after each
        // step.
        if (value == saved) return;
        DurableJson.Write(path, meta);
        saved = value;
    }

    void Reconcile(JsonObject result)
    {
        var state = J.String(result, "state");
        // Clears gamePending only when a backendReady result also confirms game cleanup. Any other
        // state leaves the flags as they were.
        if (state == "backendReady" && J.Bool(result, "gameCleanupVerified")) meta["gamePending"] = false;
        if (state == "cleaned")
        {
            // The throw comes before any change to meta, so a partial cleanup report is never
            // recorded as cleaned.
            if (!J.Bool(result, "cleanupVerified") || !J.Bool(result, "gameCleanupVerified")) throw new InvalidDataException("Full cleanup requires both verified flags");
            meta["cleaned"] = true;
            meta["gamePending"] = false;
        }
        Save();
    }

    /// <summary>
    /// Checks that the adapter result is consistent with its state before building the client
    /// reply. Any breach throws, and SubmitAsync turns that into a failed reply through
    /// CommandError.
    /// </summary>
    JsonObject Reply(JsonObject request, JsonObject result)
    {
        var state = J.String(result, "state");
        if (state is not ("waiting" or "running" or "cleaned" or "backendReady" or "starting" or "stopping" or "failed")) throw new InvalidDataException("Invalid lifecycle state");
        if (state == "backendReady" && (J.Bool(result, "cleanupVerified") || result["backendUrl"] is null)) throw new InvalidDataException("Backend ownership is not retained");
        if (state == "running" && (result["gamePid"]?.GetValue<int>() is not > 0 || result["gameCreatedUtc"] is null)) throw new InvalidDataException("Game identity is not verified");
        if (state == "cleaned" && (!J.Bool(result, "cleanupVerified") || !J.Bool(result, "gameCleanupVerified"))) throw new InvalidDataException("Cleanup is not verified");
        // For preflight and launch, an accepted or running host must echo the requested
        // managedHostRecipe exactly. Null on both sides counts as equal.
        if (J.String(request, "operation") is "preflight" or "launch" && state is "backendReady" or "starting" or "running" && !JsonNode.DeepEquals(request["managedHostRecipe"], result["managedHostRecipe"])) throw new InvalidDataException("Host selection acknowledgement differs");
        if (state == "running" && result["managedHostRecipe"] is not null && !J.Bool(result, "managedHostReady")) throw new InvalidDataException("Selected host is not ready");
        var reply = new JsonObject { ["protocol"] = 1, ["requestId"] = J.String(request, "requestId"), ["sessionId"] = SessionId, ["state"] = state };
        // Optional fields are copied only when present. The booleans below are always set, and the
        // game fields are false or null unless the state is running.
        foreach (var key in new[] { "backendUrl", "backendTlsSha256", "certificateTrustRequired", "environmentAvailable", "managedHostCapability", "managedHostRecipe", "error", "errorCode", "settings" }) if (result.ContainsKey(key)) reply[key] = result[key]?.DeepClone();
        foreach (var key in new[] { "cleanupVerified", "gameCleanupVerified", "gameConnectionsV1", "raidDurationV1" }) reply[key] = J.Bool(result, key);
        foreach (var key in new[] { "managedHostReady", "managedHostDetached", "gameConnectionsVerified" }) reply[key] = state == "running" && J.Bool(result, key);
        foreach (var key in new[] { "gamePid", "gameCreatedUtc" }) reply[key] = state == "running" ? result[key]?.DeepClone() : null;
        return reply;
    }

    JsonObject Failed(JsonObject request, string message, string? errorCode = null)
    {
        // Goes through Reply so that locally made failures have the same shape as adapter
        // failures.
        var value = new JsonObject { ["state"] = "failed", ["error"] = message };
        if (errorCode is not null) value["errorCode"] = errorCode;
        return Reply(request, value);
    }

    async Task<JsonObject> CommandError(JsonObject request, Exception error)
    {
        // Observes and reconciles on a best-effort basis so meta reflects whatever happened before
        // the error. Any failure of this refresh is ignored so the original error is still
        // reported.
        try { var observed = await adapter.ObserveAsync(); Reconcile(observed); } catch { }
        if (error is StartupObservationTimeoutException) return Failed(request, ProductProtocol.SafeError(error), StartupObservationTimeoutException.ErrorCode);
        if (error is CertificateTrustRequiredException trust)
            return Reply(request, new JsonObject { ["state"] = "failed", ["error"] = ProductProtocol.SafeError(error), ["backendUrl"] = trust.BackendUrl, ["backendTlsSha256"] = trust.CertificateSha256, ["certificateTrustRequired"] = true });
        return Failed(request, ProductProtocol.SafeError(error));
    }

    public async Task<JsonObject> SubmitAsync(JsonObject request)
    {
        ProductProtocol.Validate(request);
        var operation = J.String(request, "operation");
        var fingerprint = ProductProtocol.Fingerprint(request);
        // The file name uses the lowercased requestId, so ids that differ only in hex case share
        // one record and must also share a fingerprint.
        var commandPath = Path.Combine(commands, J.String(request, "requestId").ToLowerInvariant() + ".json");
        if (File.Exists(commandPath))
        {
            var prior = ProductProtocol.Read(commandPath);
            if (J.String(prior, "fingerprint") != fingerprint || J.String(prior, "ownerSessionId") != SessionId) return Failed(request, "Request content or session differs");
            // Cleaned and failed replies are returned as stored. Any other recorded reply is
            // refreshed by observing instead of rerunning the command.
            if (prior["reply"] is JsonObject recovered && J.String(recovered, "state") is "cleaned" or "failed") return J.Clone(recovered);
            JsonObject reply;
            try
            {
                if (operation == "releaseWhenIdle") { meta["deferredRelease"] = true; Save(); }
                // Environment operations refresh through readEnvironment so that settings are
                // returned. Every other operation only observes.
                var observed = await adapter.CommandAsync(new JsonObject { ["operation"] = operation is "readEnvironment" or "applyEnvironment" ? "readEnvironment" : "observe" });
                Reconcile(observed);
                reply = Reply(request, observed);
                // The record is still "executing" here, which means the earlier attempt never
                // finished. A backend that is up without verified game cleanup is then reported as
                // failed so the client runs stop.
                if (J.String(prior, "phase") == "executing" && operation is "launch" or "ensureBackend" && J.String(observed, "state") == "backendReady" && !J.Bool(observed, "gameCleanupVerified"))
                    reply = Failed(request, "Interrupted start requires verified stop recovery");
            }
            catch (Exception error) { reply = await CommandError(request, error); }
            prior["phase"] = "completed"; prior["reply"] = reply.DeepClone(); DurableJson.Write(commandPath, prior);
            return reply;
        }
        if (request["sessionId"] is not null && J.String(request, "sessionId") != SessionId) return Failed(request, "Foreign session refused");
        if (J.Bool(meta, "cleaned"))
        {
            // After cleanup, the only way to start a new session is an ensureBackend without
            // sessionId. It resets every flag under a new id, and Save persists that before
            // anything else runs.
            if (operation == "ensureBackend" && request["sessionId"] is null)
            {
                meta["sessionId"] = Guid.NewGuid().ToString("N");
                meta["cleaned"] = false;
                meta["gamePending"] = false;
                meta["deferredRelease"] = false;
                meta["deferredReleaseError"] = null;
                Save();
            }
            else if (operation is not ("observe" or "release" or "releaseWhenIdle")) return Failed(request, "Session released; reconnect first");
        }
        if (J.Bool(meta, "deferredRelease") && operation is "ensureBackend" or "preflight" or "launch" or "applyEnvironment") return Failed(request, "Launcher exit cleanup pending; wait for the game to close");
        // gamePending blocks release too, so a possibly running game can only be ended through
        // stop.
        if (J.Bool(meta, "gamePending") && operation is "ensureBackend" or "preflight" or "launch" or "release" or "applyEnvironment") return Failed(request, "Game cleanup pending; use stop");
        var intent = new JsonObject { ["request"] = request.DeepClone(), ["fingerprint"] = fingerprint, ["ownerSessionId"] = SessionId, ["phase"] = "executing", ["acceptedUtc"] = DateTimeOffset.UtcNow.ToString("O") };
        // The intent record is durable before gamePending is set and before the adapter runs.
        // After a crash, the constructor and the replay path can therefore see an unfinished
        // launch.
        DurableJson.Write(commandPath, intent);
        if (operation == "launch") meta["gamePending"] = true;
        Save();
        JsonObject response;
        try
        {
            JsonObject result;
            if (operation == "releaseWhenIdle")
            {
                // releaseWhenIdle only records the request and clears any earlier deferred error.
                // The release itself happens later in TickAsync, once the game has closed.
                meta["deferredRelease"] = true; meta["deferredReleaseError"] = null; Save();
                result = await adapter.ObserveAsync();
            }
            else result = await adapter.CommandAsync(request);
            Reconcile(result);
            response = Reply(request, result);
        }
        catch (Exception error) { response = await CommandError(request, error); }
        // The reply is stored even on failure, so a retry with the same requestId gets this result
        // back.
        intent["phase"] = "completed"; intent["reply"] = response.DeepClone(); intent["completedUtc"] = DateTimeOffset.UtcNow.ToString("O"); DurableJson.Write(commandPath, intent);
        return response;
    }

    public async Task TickAsync()
    {
        var observed = await adapter.PollAsync();
        Reconcile(observed);
        // Release only when it was requested, is not already complete, has not failed before, and
        // the backend is up with game cleanup verified and no game pending. Any earlier error
        // stops retries until a new releaseWhenIdle or a new session clears it.
        if (!J.Bool(meta, "deferredRelease") || Complete || meta["deferredReleaseError"] is not null || J.String(observed, "state") != "backendReady" || !J.Bool(observed, "gameCleanupVerified") || J.Bool(meta, "gamePending")) return;
        try
        {
            // The "releasing" phase is saved before the command, so an interrupted release stays
            // visible in owner.json.
            meta["deferredReleasePhase"] = "releasing"; Save();
            var result = await adapter.CommandAsync(new JsonObject { ["operation"] = "release" });
            Reconcile(result);
            if (!Complete) throw new InvalidDataException("Deferred cleanup not verified");
            meta["deferredReleasePhase"] = "complete"; Save();
        }
        catch (Exception error) { meta["deferredReleaseError"] = ProductProtocol.SafeError(error); Save(); throw; }
    }

    /// <summary>
    /// Disposes only the adapter. meta is already on disk after each change.
    /// </summary>
    public ValueTask DisposeAsync() => adapter.DisposeAsync();
}
