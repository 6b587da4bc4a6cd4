using System.Text.Json;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>
/// Reads and changes the local server's settings file (config serverSettingsFile, inside the
/// server's working directory). A change is journaled in environment-transaction.json with the
/// bytes before and after: prepared, stopped (server down), written, then complete, or rolledBack
/// once the old bytes are back. A journal left in another phase blocks other work until a read
/// reconciles it.
/// </summary>
public sealed class EnvironmentSettings
{
    readonly LocalBackend local; readonly Action requireGameIdle; readonly IEnvironmentAuthority tool;
    readonly string settingsPath, journalPath;
    public EnvironmentSettings(JsonObject config, LocalBackend local, string directory, Action requireGameIdle)
    {
        this.local = local; this.requireGameIdle = requireGameIdle;
        settingsPath = SafePaths.Regular(SafePaths.RequireContained(local.Directory ?? throw new InvalidOperationException("Local server directory unknown"), J.String(config, "serverSettingsFile")));
        tool = new EnvironmentTool(config["environmentTool"] as JsonObject ?? throw new InvalidDataException("Pinned environment helper required"), J.String(config, "installRoot"));
        Directory.CreateDirectory(SafePaths.Directory(directory)); journalPath = SafePaths.Regular(Path.Combine(directory, "environment-transaction.json"));
    }
    /// <summary>The settings, their revision (SHA-256 of the file's bytes) and the helper's checksum of them.</summary>
    public async Task<JsonObject> ReadAsync(CancellationToken ct)
    {
        await ReconcileAsync(ct);
        var bytes = File.ReadAllBytes(settingsPath);
        return new JsonObject { ["settings"] = JsonNode.Parse(bytes) as JsonObject ?? throw new InvalidDataException("Server settings must be a JSON object"),
            ["revision"] = SafePaths.Sha256(bytes), ["checksum"] = tool.Checksum(bytes) };
    }
    public async Task<JsonObject> ApplyAsync(JsonObject settings, string expectedRevision, string requestId, CancellationToken ct)
    {
        if (File.Exists(journalPath) && J.String(DurableJson.Read(journalPath), "phase") is not ("complete" or "rolledBack")) throw new InvalidOperationException("Reload server settings to reconcile the interrupted change");
        requireGameIdle();
        var before = File.ReadAllBytes(settingsPath);
        if (SafePaths.Sha256(before) != expectedRevision) throw new InvalidOperationException("Server settings changed; reload them before applying");
        var after = JsonSerializer.SerializeToUtf8Bytes(settings, DurableJson.Options);
        // The helper must accept the new bytes before the server is stopped for them.
        tool.Checksum(after);
        var journal = new JsonObject { ["schemaVersion"] = 1, ["requestId"] = requestId, ["phase"] = "prepared", ["beforeSha256"] = SafePaths.Sha256(before),
            ["before"] = Convert.ToBase64String(before), ["afterSha256"] = SafePaths.Sha256(after), ["after"] = Convert.ToBase64String(after) };
        DurableJson.Write(journalPath, journal);
        try
        {
            await local.StopAsync(false, ct); Phase(journal, "stopped");
            // The game is checked again right before the write, so none starts while the server is down.
            requireGameIdle(); GameFileSafety.Publish(settingsPath, after); Phase(journal, "written");
            await local.EnsureAsync(true, ct); await local.WaitReadyAsync(ct); Phase(journal, "complete");
        }
        catch
        {
            // Left in its phase when the rollback fails too, so the next read reconciles it.
            try { await RollBackAsync(journal, ct); } catch { }
            throw;
        }
        return await ReadAsync(ct);
    }
    void Phase(JsonObject journal, string phase) { journal["phase"] = phase; DurableJson.Write(journalPath, journal); }
    /// <summary>
    /// A journal that reached written, with the new bytes in place, needs only the server started
    /// to complete; any other interrupted change is rolled back.
    /// </summary>
    async Task ReconcileAsync(CancellationToken ct)
    {
        if (!File.Exists(journalPath)) return;
        var journal = DurableJson.Read(journalPath);
        if (J.String(journal, "phase") is "complete" or "rolledBack") return;
        if (J.String(journal, "phase") == "written" && SafePaths.Sha256(settingsPath) == J.String(journal, "afterSha256")) { await local.EnsureAsync(true, ct); await local.WaitReadyAsync(ct); Phase(journal, "complete"); return; }
        await RollBackAsync(journal, ct);
    }
    /// <summary>Puts the old bytes back and, when this change had stopped the server, starts it again.</summary>
    async Task RollBackAsync(JsonObject journal, CancellationToken ct)
    {
        var before = Convert.FromBase64String(J.String(journal, "before"));
        if (SafePaths.Sha256(before) != J.String(journal, "beforeSha256")) throw new InvalidDataException("Settings backup hash differs");
        if (SafePaths.Sha256(settingsPath) != J.String(journal, "beforeSha256")) GameFileSafety.Publish(settingsPath, before);
        if (J.String(journal, "phase") != "prepared") { await local.EnsureAsync(true, ct); await local.WaitReadyAsync(ct); }
        Phase(journal, "rolledBack");
    }
}
