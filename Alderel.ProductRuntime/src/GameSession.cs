using System.Diagnostics;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>
/// One game run: the native bridge on 127.0.0.1:443 in front of the backend, the managed host's
/// bootstrap files staged and restored through GameFiles, connection protection held while the
/// game runs, and readiness read from the game journal. The record game.json in its directory lets
/// a restarted owner find the game it started. The process parts are Windows only.
/// </summary>
public sealed class GameSession : IAsyncDisposable
{
    public static IReadOnlyDictionary<string, string> SupportedOriginals { get; } = new Dictionary<string, string> { ["GameAssembly.dll"] = ExfilCompat.GameAssemblySha256 };
    const string Executable = "EscapeFromTarkov.exe";
    readonly JsonObject config; readonly IBackend backend; readonly GameFiles files;
    readonly string directory, gameDirectory, recordPath;
    NativeBridge? bridge; ProtectionGate? gate; RetainedProcess? game;
    Thread? gateThread; ManualResetEventSlim? gateRelease;
    public GameSession(JsonObject config, string directory, IBackend backend)
    {
        this.config = config; this.backend = backend; this.directory = SafePaths.Directory(directory);
        gameDirectory = SafePaths.Directory(J.String(config, "gameDirectory"));
        files = new GameFiles(gameDirectory, Path.Combine(directory, "files"));
        recordPath = SafePaths.Regular(Path.Combine(directory, "game.json"));
    }
    public bool RunningAlive => game is { Exited: false };
    /// <summary>
    /// The managed host's manifest (config managedHostManifest, inside installRoot) must be the
    /// selected one by SHA-256 and id; its bootstrap sources are resolved inside installRoot.
    /// </summary>
    (JsonArray Bootstrap, JsonObject CoreReady)? Manifest(JsonObject? selection)
    {
        if (selection is null) return null;
        var installRoot = J.String(config, "installRoot");
        var bytes = File.ReadAllBytes(SafePaths.Regular(SafePaths.RequireContained(installRoot, J.String(config, "managedHostManifest"))));
        var manifest = JsonNode.Parse(bytes) as JsonObject ?? throw new InvalidDataException("Managed host manifest required");
        if (SafePaths.Sha256(bytes) != J.String(selection, "manifestSha256") || J.String(manifest, "id") != J.String(selection, "id")) throw new InvalidDataException("Managed host manifest differs from the selection");
        var bootstrap = new JsonArray();
        foreach (var entry in manifest["bootstrap"]?.AsArray() ?? throw new InvalidDataException("Managed host bootstrap required"))
        {
            var copy = J.Clone(entry!.AsObject()); copy["source"] = SafePaths.RequireContained(installRoot, J.String(copy, "source")); bootstrap.Add(copy);
        }
        return (bootstrap, manifest["coreReady"] as JsonObject ?? throw new InvalidDataException("Managed host readiness specification required"));
    }
    public Task PreflightAsync(JsonObject? selection, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (Manifest(selection) is { } manifest) files.Check(manifest.Bootstrap);
        return Task.CompletedTask;
    }
    public async Task StartAsync(string profile, JsonObject? selection, bool requireGameConnections, CancellationToken ct, decimal raidDurationMultiplier)
    {
        if (File.Exists(recordPath)) throw new InvalidOperationException("A game of this session is still recorded; stop it first");
        var manifest = Manifest(selection);
        try
        {
            var protection = config["gameConnections"] as JsonObject ?? [];
            gate = await HoldGateAsync(() => new ProtectionGate(J.String(protection, "launcher", "")!, Path.Combine(gameDirectory, Executable), protection["inventory"] as JsonObject ?? [], requireGameConnections));
            var addOns = new JsonArray(new[] { IcebreakerProgression.Admit(config), LocalCertificateExperiment.Admit(config, backend is LocalBackend, backend.Origin, requireGameConnections) }.OfType<JsonObject>().ToArray());
            var tls = config["bridgeTls"]!.AsObject();
            bridge = new NativeBridge(backend, profile, J.String(tls, "certificatePath"), J.String(tls, "privateKeyPath"), backend.TlsSha256 ?? throw new InvalidOperationException("Connect to the server first"),
                Path.Combine(directory, "bridge-diagnostics.jsonl"), raidDurationMultiplier: raidDurationMultiplier);
            await bridge.StartAsync(ct);
            var baseline = GameJournal.Baseline(J.String(config, "gameJournal"));
            if (manifest is { } staged) files.Stage(staged.Bootstrap);
            var nonce = Guid.NewGuid().ToString("N");
            // The game takes the bridge as its backend; the nonce and the admitted add-ons reach it in its environment.
            var start = new ProcessStartInfo(Path.Combine(gameDirectory, Executable)) { UseShellExecute = false, WorkingDirectory = gameDirectory };
            start.ArgumentList.Add("-token=" + profile); start.ArgumentList.Add("-config={\"BackendUrl\":\"https://127.0.0.1\",\"Version\":\"live\"}");
            start.Environment["ALDEREL_RUNTIME_NONCE"] = nonce; start.Environment["ALDEREL_RUNTIME_ADDONS"] = addOns.ToJsonString();
            using (var started = Process.Start(start) ?? throw new IOException("Game did not start")) { var identity = ProcessIdentity.Of(started.Id); game = RetainedProcess.Open(identity.Pid, identity, false, 0); }
            var record = new JsonObject { ["process"] = game.Identity.ToJson(), ["managedHostRecipe"] = selection?.DeepClone(), ["nonce"] = nonce, ["baseline"] = baseline,
                ["managedHostReady"] = false, ["gameConnectionsVerified"] = gate.Verified };
            DurableJson.Write(recordPath, record);
            await AwaitReadyAsync(baseline, nonce, manifest?.CoreReady, ct);
            record["managedHostReady"] = manifest is not null; DurableJson.Write(recordPath, record);
        }
        catch when (game is null)
        {
            // Nothing was started, so the game's files can be restored and the bridge let go at once.
            files.Restore(true); await CloseAsync(); throw;
        }
    }
    /// <summary>
    /// Reads the journal rows appended since the baseline until the game reports readiness, for up
    /// to 90 seconds. A runtime failure row, or the game's exit, fails the launch.
    /// </summary>
    async Task AwaitReadyAsync(JsonObject baseline, string nonce, JsonObject? coreReady, CancellationToken ct)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < deadline; await Task.Delay(500, ct))
        {
            var rows = GameJournal.Records(baseline);
            if (GameJournal.RuntimeFailure(rows, game!.Identity, nonce) is { } failure) throw new InvalidOperationException("Game runtime failed: " + J.String(failure, "reasonKey"));
            if (GameJournal.NativeReady(rows, game.Identity, nonce, coreReady is not null) && (coreReady is null || GameJournal.CoreReady(rows, game.Identity, nonce, coreReady))) return;
            if (game.Exited) throw new IOException("Game exited during startup");
        }
        throw new StartupObservationTimeoutException();
    }
    /// <summary>
    /// While the recorded game lives: running, with its identity and readiness. Once its exit is
    /// verified, its files are restored, the bridge and protection let go and the record removed.
    /// </summary>
    public async Task<JsonObject> ObserveAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(recordPath)) return new JsonObject { ["gameCleanupVerified"] = true };
        var record = DurableJson.Read(recordPath); var identity = ProcessIdentity.FromJson(record["process"]!.AsObject());
        try { game ??= RetainedProcess.Open(identity.Pid, identity, false, 0); } catch (ProcessGoneException) { }
        if (RunningAlive)
            return new JsonObject { ["state"] = "running", ["gamePid"] = identity.Pid, ["gameCreatedUtc"] = DateTime.FromFileTimeUtc((long)identity.CreatedTicks).ToString("O"),
                ["managedHostRecipe"] = record["managedHostRecipe"]?.DeepClone(), ["managedHostReady"] = J.Bool(record, "managedHostReady"),
                ["gameConnectionsVerified"] = J.Bool(record, "gameConnectionsVerified"), ["gameCleanupVerified"] = false };
        files.Restore(true); await CloseAsync(); File.Delete(recordPath);
        return new JsonObject { ["gameCleanupVerified"] = true, ["gameConnectionsVerified"] = false, ["managedHostReady"] = false };
    }
    /// <summary>Closes the game's windows, and ends it if it is still running 30 seconds later.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        if (!File.Exists(recordPath)) return;
        var identity = ProcessIdentity.FromJson(DurableJson.Read(recordPath)["process"]!.AsObject());
        try { game ??= RetainedProcess.Open(identity.Pid, identity, false, 0); } catch (ProcessGoneException) { return; }
        game.CloseWindows();
        if (!await Task.Run(() => game.WaitExit(TimeSpan.FromSeconds(30)), ct)) { game.Terminate(); game.WaitExit(TimeSpan.FromSeconds(10)); }
    }
    /// <summary>
    /// The gate's mutex belongs to the thread that waited for it, and requests resume on any pool
    /// thread, so one thread of its own creates the gate, holds it until CloseAsync lets it go and
    /// disposes it.
    /// </summary>
    Task<ProtectionGate> HoldGateAsync(Func<ProtectionGate> create)
    {
        var created = new TaskCompletionSource<ProtectionGate>(TaskCreationOptions.RunContinuationsAsynchronously); var release = gateRelease = new ManualResetEventSlim();
        gateThread = new Thread(() =>
        {
            ProtectionGate held;
            try { held = create(); } catch (Exception error) { created.SetException(error); return; }
            created.SetResult(held); release.Wait(); held.Dispose();
        }) { IsBackground = true };
        gateThread.Start();
        return created.Task;
    }
    async Task CloseAsync()
    {
        if (bridge is not null) { await bridge.DisposeAsync(); bridge = null; }
        gateRelease?.Set(); gateThread?.Join(); gateRelease?.Dispose(); gateRelease = null; gateThread = null; gate = null;
        game?.Dispose(); game = null;
    }
    /// <summary>Lets go of the bridge, protection and handle; a running game is left to the record.</summary>
    public ValueTask DisposeAsync() => new(CloseAsync());
}
