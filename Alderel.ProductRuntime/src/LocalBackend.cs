using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>
/// The ALDEREL Server on https://127.0.0.1:6969 that this owner starts or attaches to. The receipt
/// product-backend.json in its directory records which server it is and whether it still runs, so
/// a restarted owner and ProductAdapter can prove ownership and release. Process and listener
/// checks are Windows only; the wire is RemoteBackend's.
/// </summary>
public sealed class LocalBackend : ILocalBackend, IDisposable
{
    const int Port = 6969;
    readonly string receiptPath, executable, workingDirectory;
    // The receipt as this backend last read or wrote it; an ownership mismatch is proven against it.
    JsonObject? prior; string? priorSha256;
    RemoteBackend remote = new("https://127.0.0.1:" + Port);
    RetainedProcess? retained;
    public LocalBackend(JsonObject config, string directory)
    {
        executable = Path.GetFullPath(J.String(config, "serverExecutable"));
        workingDirectory = Path.GetFullPath(J.String(config, "serverWorkingDirectory", Path.GetDirectoryName(executable))!);
        System.IO.Directory.CreateDirectory(SafePaths.Directory(directory)); receiptPath = SafePaths.Regular(Path.Combine(directory, "product-backend.json"));
        if (File.Exists(receiptPath)) { prior = DurableJson.Read(receiptPath); priorSha256 = SafePaths.Sha256(receiptPath); }
    }
    public Uri Origin => remote.Origin;
    public string? TlsSha256 => remote.TlsSha256;
    public bool External => false;
    public string Ownership { get; private set; } = "none";
    public ProcessIdentity? Identity => retained?.Identity;
    /// <summary>The server's working directory; its profiles are in user/profiles.</summary>
    public string? Directory => workingDirectory;
    public bool Alive => retained is { Exited: false };
    public JsonObject? Status => File.Exists(receiptPath) ? DurableJson.Read(receiptPath) : null;
    /// <summary>Whether a server an earlier owner created, and that still runs per the receipt, may be adopted.</summary>
    public bool AllowDiskRecovery { get; set; }
    /// <summary>Pins the server certificate; a different pin replaces the connection's.</summary>
    public void TrustCertificate(string sha256) { if (remote.TlsSha256 != sha256) remote = new RemoteBackend(RemoteBackend.CanonicalText(Origin), sha256); }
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
    /// <summary>Beyond the pin and readiness, the retained process must still live and own the listener.</summary>
    public async Task VerifyAsync(CancellationToken cancellationToken)
    {
        await remote.VerifyAsync(cancellationToken);
        if (retained is null || retained.Exited) throw new ProcessGoneException();
        if (!WindowsProcesses.Listeners(Port).Any(l => l.Pid == retained.Identity.Pid)) throw new IOException("Backend listener bind or process identity differs.");
    }
    public Task<HttpReply> SendAsync(string method, string path, Dictionary<string, string> headers, byte[] body, CancellationToken cancellationToken) => remote.SendAsync(method, path, headers, body, cancellationToken);
    public Task EnsureAsync(bool allowStart, CancellationToken cancellationToken = default) => EnsureAsync(allowStart, true, cancellationToken);
    /// <summary>
    /// Adopts the server the receipt says still runs, else attaches to the configured server
    /// already listening on 6969, else starts it. A listener of another executable, or one this
    /// owner may not attach to, is a mismatch; no listener and no leave to start is not running.
    /// </summary>
    public async Task EnsureAsync(bool allowStart, bool allowAttach, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Alive) return;
        if (prior is not null && J.String(prior, "state") == "running")
        {
            if (!Configured(J.String(prior, "executable"), J.String(prior, "workingDirectory"))) throw Mismatch(null);
            var ownership = J.String(prior, "ownership");
            if (ownership == "created" && !AllowDiskRecovery) throw new InvalidOperationException("Finish the game before recovering the local server");
            var recorded = ProcessIdentity.FromJson(prior["process"]!.AsObject());
            try { Retain(RetainedProcess.Open(recorded.Pid, recorded, true, Port), ownership); return; }
            catch (ProcessGoneException) { }
        }
        var listener = WindowsProcesses.Listeners(Port).FirstOrDefault();
        if (listener is not null)
        {
            var identity = ProcessIdentity.Of(listener.Pid);
            // The working directory of a server this owner did not start cannot be read; the
            // configured one is taken as its own.
            if (!allowAttach || !Configured(identity.Path, workingDirectory)) throw Mismatch(identity);
            Retain(RetainedProcess.Open(identity.Pid, identity, true, Port), "attached"); return;
        }
        if (!allowStart) throw new LocalServerNotRunningException(new JsonObject { ["port"] = Port, ["executable"] = executable, ["workingDirectory"] = workingDirectory });
        // A shell start gives the server a console window of its own, which StopAsync closes.
        using var started = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = workingDirectory }) ?? throw new IOException("Local server did not start");
        var own = ProcessIdentity.Of(started.Id);
        Retain(RetainedProcess.Open(own.Pid, own, false, Port), "created");
    }
    bool Configured(string image, string directory) => Path.GetFullPath(image).Equals(executable, StringComparison.OrdinalIgnoreCase) && Path.GetFullPath(directory).Equals(workingDirectory, StringComparison.OrdinalIgnoreCase);
    LocalBackendOwnershipMismatchException Mismatch(ProcessIdentity? listener) => new(new JsonObject { ["port"] = Port, ["executable"] = executable, ["workingDirectory"] = workingDirectory,
        ["listener"] = listener?.ToJson() ?? prior?["process"]?.DeepClone(), ["priorReceiptSha256"] = priorSha256 });
    void Retain(RetainedProcess process, string ownership) { retained = process; Ownership = ownership; Save("running"); }
    void Save(string state)
    {
        prior = new JsonObject { ["schemaVersion"] = 1, ["port"] = Port, ["executable"] = executable, ["workingDirectory"] = workingDirectory,
            ["ownership"] = Ownership, ["state"] = state, ["process"] = retained?.Identity.ToJson() };
        DurableJson.Write(receiptPath, prior); priorSha256 = SafePaths.Sha256(receiptPath);
    }
    /// <summary>
    /// Pings until the server answers, for up to 90 seconds; a server not yet retained (after an
    /// owner restart) is adopted or attached first. A server that exits meanwhile fails at once.
    /// </summary>
    public async Task WaitReadyAsync(CancellationToken cancellationToken = default)
    {
        if (retained is null) await EnsureAsync(false, cancellationToken);
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            if (!Alive) throw new IOException("Local server exited");
            try { await remote.WaitReadyAsync(cancellationToken); break; }
            catch (Exception error) when (error is IOException or System.Net.Sockets.SocketException && error is not CertificateTrustRequiredException && DateTime.UtcNow < deadline) { await Task.Delay(500, cancellationToken); }
        }
        await VerifyAsync(cancellationToken);
    }
    /// <summary>
    /// Asks the server to close through its windows and waits for it. Only with allowForce is a
    /// server that stays terminated, and that stop is recorded as stopped-save-failed.
    /// </summary>
    public async Task StopAsync(bool allowForce = false, CancellationToken cancellationToken = default)
    {
        if (retained is null) return;
        retained.CloseWindows();
        var state = "stopped";
        if (!await Task.Run(() => retained.WaitExit(TimeSpan.FromSeconds(30)), cancellationToken))
        {
            if (!allowForce) throw new IOException("Local server did not stop; it keeps running");
            retained.Terminate(); if (!retained.WaitExit(TimeSpan.FromSeconds(10))) throw new IOException("Local server exit uncertain");
            state = "stopped-save-failed";
        }
        Save(state); retained.Dispose(); retained = null; remote.Detach();
    }
    /// <summary>
    /// Stops a server this owner created; one it attached to keeps running and is only detached.
    /// A restarted owner that retains nothing yet acts on the server the receipt says still runs;
    /// one already gone is recorded in the terminal state for its ownership.
    /// </summary>
    public async Task ReleaseAsync(CancellationToken cancellationToken = default)
    {
        if (retained is null && prior is not null && J.String(prior, "state") == "running")
        {
            Ownership = J.String(prior, "ownership"); var recorded = ProcessIdentity.FromJson(prior["process"]!.AsObject());
            try { retained = RetainedProcess.Open(recorded.Pid, recorded, false, Port); }
            catch (ProcessGoneException) { Save(Ownership == "created" ? "stopped" : "detached"); return; }
        }
        if (Ownership == "created") { await StopAsync(true, cancellationToken); return; }
        if (Ownership == "attached") { Save("detached"); retained?.Dispose(); retained = null; remote.Detach(); }
    }
    public void Dispose() { retained?.Dispose(); retained = null; }
}
