/*
 * Runs one of four modes chosen by the arguments: install, TLS setup for a state directory, a
 * long-running owner (`--serve`), or a one-shot client (`--request`). The client drops its request
 * into the state directory's inbox under a random 32-hex name and starts an owner process. It then
 * polls the responses directory for a file of that same name. The owner holds a byte lock so only
 * one copy serves at a time. It passes each inbox file to `ProductOwner`, writes the reply, then
 * deletes the request, and calls `TickAsync` about once a second until cleanup finishes. Failures
 * go to stderr and, once the state directory is known, to JSON error files there.
 */
using System.Text.Json.Nodes;
using AlderelReleaseSupport;

namespace Alderel.ProductRuntime;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Stays null until the state directory has passed `SafePaths.PrivateState`, so earlier
        // startup failures are reported only on stderr.
        string? diagnosticsRoot = null;
        var installation = args.FirstOrDefault() is "install";
        try
        {
            if (installation)
            {
                if (args.Length != 5 || args[1] is not "--root" || args[3] is not "--payload")
                    throw new InvalidDataException("Usage: ProductInstall.exe install --root ABS_ROOT --payload ABS_PAYLOAD");
                Console.WriteLine(ProductInstaller.Install(args[2], args[4]).ToJsonString(DurableJson.Options));
                return 0;
            }
            if (args.Length == 2 && args[0] is "--initialize-tls")
            {
                ProductTlsGuard.RequireOwnedState(args[1]);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(BridgeTlsAssets.Ensure(args[1]),
                    new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }));
                return 0;
            }
            string configPath = Path.Combine(AppContext.BaseDirectory, "runtime-config.json");
            // Usage is checked before the config is read, so a malformed command line fails
            // without touching any configuration file.
            if (args.Length == 3 && args[0] == "--serve" && args[1] == "--config") configPath = SafePaths.Regular(args[2]);
            else
            {
                if (args.Length != 4 || args[0] != "--request" || args[2] != "--response")
                    throw new InvalidDataException("Usage: eft-runtime.exe --request ABS_JSON --response ABS_JSON");
            }
            var config = DurableJson.Read(configPath);
            if (!J.Bool(config, "productRelease", false)) throw new InvalidDataException("Product release configuration required");
            var stateDirectory = SafePaths.Directory(J.String(config, "stateDirectory"));
            // `diagnosticsRoot` is set only after the private-state check succeeds, so the error
            // file is never written into an unchecked directory.
            SafePaths.PrivateState(stateDirectory); diagnosticsRoot = stateDirectory;
            if (args.Length == 3 && args[0] == "--serve" && args[1] == "--config") return await ServeAsync(config);
            if (args.Length != 4 || args[0] != "--request" || args[2] != "--response")
                throw new InvalidDataException("Usage: eft-runtime.exe --request ABS_JSON --response ABS_JSON");
            await ClientAsync(config, configPath, SafePaths.Regular(args[1]), SafePaths.Regular(args[3])); return 0;
        }
        catch (Exception e)
        {
            var message = ProductProtocol.SafeError(e);
            // Only serve mode records a startup error file. A failure while writing it is
            // swallowed so the original message still reaches stderr.
            if (diagnosticsRoot is not null && args.FirstOrDefault() == "--serve")
                try { DurableJson.Write(Path.Combine(diagnosticsRoot, "owner-startup-error.json"), new JsonObject { ["utc"] = DateTimeOffset.UtcNow.ToString("O"), ["error"] = message }); } catch { }
            Console.Error.WriteLine(message + (installation ? "; incomplete destination preserved for inspection" : "; product ownership retained")); return 1;
        }
    }

    /// <summary>
    /// Returns the open stream that holds a one-byte lock, or null when another process already
    /// holds it and `Lock` throws `IOException`. An empty lock file first gets one byte so the
    /// locked region exists. The lock lasts only as long as the caller keeps the stream undisposed.
    /// </summary>
    private static FileStream? TryLock(string root)
    {
        var handle = new FileStream(SafePaths.Regular(Path.Combine(root, "product-daemon.lock")), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { if (handle.Length == 0) { handle.WriteByte(0); handle.Flush(flushToDisk: true); } handle.Lock(0, 1); return handle; }
        catch (IOException) { handle.Dispose(); return null; }
    }

    static async Task<int> ServeAsync(JsonObject config)
    {
        var root = J.String(config, "stateDirectory");
        using var lockHandle = TryLock(root);
        // A second owner exits quietly with 0. The client starts an owner on every request, and
        // the owner that already holds the lock will serve the inbox.
        if (lockHandle == null) return 0;
        ProductTlsGuard.RequireOwnedState(root);
        var bridgeTls = BridgeTlsAssets.Ensure(root);
        // The TLS asset paths are placed into `config` before `ProductOwner` is constructed from
        // it.
        config["bridgeTls"] = new JsonObject { ["certificatePath"] = bridgeTls.CertificatePath,
            ["privateKeyPath"] = bridgeTls.PrivateKeyPath };
        string inbox=SafePaths.Directory(Path.Combine(root,"inbox")), responses=SafePaths.Directory(Path.Combine(root,"responses"));
        Directory.CreateDirectory(inbox); Directory.CreateDirectory(responses);
        await using var owner=new ProductOwner(config,null);
        string? lastOwnerError=null; var cleanupComplete=false;
        while (true)
        {
            // Requests are handled in ordinal name order. Names are random GUIDs, so this order is
            // deterministic but unrelated to when requests arrived.
            foreach (var file in Directory.EnumerateFiles(inbox,"*.json").Order(StringComparer.Ordinal))
            {
                try
                {
                    var name=Path.GetFileName(file);
                    // Accepts exactly the client's transport names: 32 lowercase hex characters
                    // plus `.json`, the `Guid` "N" format.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(name,@"\A[a-f0-9]{32}\.json\z"))
                        throw new InvalidDataException("Invalid IPC transport identity");
                    var request=ProductProtocol.Read(file);
                    var reply=await owner.SubmitAsync(request);
                    // The reply is written before the request is deleted. A crash between the two
                    // leaves the request in the inbox to be read again on the next pass.
                    DurableJson.Write(Path.Combine(responses,name),reply);
                    File.Delete(file);
                    // `break` leaves only the `foreach`; the flag makes the outer loop stop at the
                    // next check.
                    if (owner.Complete && J.String(reply,"state")=="cleaned") { cleanupComplete=true; break; }
                }
                catch (Exception failure)
                {
                    var error=Path.Combine(root,"ipc-error.json");
                    DurableJson.Write(error,new JsonObject {["utc"]=DateTimeOffset.UtcNow.ToString("O"),
                        ["error"]=ProductProtocol.SafeError(failure)});
                    // Renaming to `.rejected` keeps the file out of the `*.json` enumeration on
                    // later passes.
                    if (File.Exists(file)) File.Move(file,file+".rejected",overwrite:false);
                }
            }
            if (cleanupComplete) break;
            // Clearing the last error lets a message that recurs after a successful tick be logged
            // again.
            try { await owner.TickAsync(); lastOwnerError = null;
                if (owner.DeferredComplete) break; }
            catch (Exception failure)
            {
                var message=ProductProtocol.SafeError(failure);
                // Only a change of message is written, so a tick failing the same way every second
                // does not rewrite the file.
                if (message != lastOwnerError) { DurableJson.Write(Path.Combine(root,"owner-error.json"),
                    new JsonObject {["utc"]=DateTimeOffset.UtcNow.ToString("O"),["error"]=message}); lastOwnerError=message; }
            }
            await Task.Delay(1000);
        }
        return 0;
    }

    static async Task ClientAsync(JsonObject config,string configPath,string requestPath,string responsePath)
    {
        // The request is validated before anything is queued, so an invalid request never reaches
        // the owner.
        var request=ProductProtocol.Read(requestPath); ProductProtocol.Validate(request);
        var root=J.String(config,"stateDirectory"); var inbox=SafePaths.Directory(Path.Combine(root,"inbox"));
        var responses=SafePaths.Directory(Path.Combine(root,"responses"));
        Directory.CreateDirectory(inbox); Directory.CreateDirectory(responses);
        var transport=Guid.NewGuid().ToString("N")+".json"; DurableJson.Write(Path.Combine(inbox,transport),request);
        OwnerProcess.Start(Environment.ProcessPath ?? throw new InvalidOperationException("Runtime executable path missing"),configPath);
        var started=Environment.TickCount64;
        // Environment reads and applies get 240 seconds and other operations 115. `TickCount64` is
        // monotonic, so clock changes do not shift the deadline.
        var waitForStopCleanup=J.String(request,"operation") is "readEnvironment" or "applyEnvironment";
        var deadline=started+(waitForStopCleanup ? 240_000 : 115_000);
        while (Environment.TickCount64<deadline)
        {
            var reply=Path.Combine(responses,transport);
            if (File.Exists(reply))
            {
                var value=ProductProtocol.Read(reply);
                // The reply must carry protocol 1 and the same `requestId`, which guards against a
                // stale or foreign file under this transport name.
                if (value["protocol"]?.GetValue<int>()!=1 || J.String(value,"requestId")!=J.String(request,"requestId"))
                    throw new InvalidDataException("IPC reply correlation failed");
                DurableJson.Write(responsePath,value); return;
            }
            await Task.Delay(100);
        }
        // On timeout the request file is left in the inbox for the owner to process later.
        throw new TimeoutException("IPC timed out; ownership is retained. Observe or stop to reconcile");
    }
}
