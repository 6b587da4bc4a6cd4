using System.IO;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>Durable main controller used by the single-owner native host.</summary>
public sealed class ProductAdapter : IProductAdapter, IAsyncDisposable
{
    /// <summary>
    /// The constructor accepts config only when productRelease is true. If no listener table is
    /// passed, localListeners reads the listeners on port 6969.
    /// </summary>
    private readonly JsonObject config; private readonly string root,path; private readonly Func<IReadOnlyList<TcpListenerIdentity>> localListeners;
    /// <summary>
    /// data mirrors lifecycle.json in memory. saved holds the last text written, so Save can skip
    /// identical writes. backend, game and environment are created lazily and reset together.
    /// </summary>
    private JsonObject data; private IBackend? backend; private GameSession? game; private EnvironmentSettings? environment; private string? saved;
    /// <summary>
    /// A new record starts as waiting with gameCleanupVerified true, because no game has been
    /// started yet, so nothing is left to clean up.
    /// </summary>
    public ProductAdapter(JsonObject config,string stateDirectory,Func<IReadOnlyList<TcpListenerIdentity>>? listenerTable=null){if(!J.Bool(config,"productRelease",false))throw new InvalidDataException("A product release configuration is required");this.config=config;localListeners=listenerTable??(()=>WindowsProcesses.Listeners(6969));root=SafePaths.Directory(stateDirectory);Directory.CreateDirectory(root);path=Path.Combine(root,"lifecycle.json");data=File.Exists(path)?DurableJson.Read(path):new JsonObject{["state"]="waiting",["cleanupVerified"]=false,["gameCleanupVerified"]=true};
        // After a restart, a recorded backendUrl rebuilds the backend unless the record is
        // cleaned. The transport is local unless the record says external.
        if(data["backendUrl"]!=null&&J.String(data,"state")!="cleaned"){var backendUrl=J.String(data,"backendUrl");var external=J.String(data,"backendTransport","")=="external";
        // A local record that was never admitted and never spawned a game can have its transport
        // chosen again. This happens only when the binding is missing, stopped or detached: the
        // receipt must pass the terminal check, and then BackendSelection's result against the
        // listener table decides whether to go external.
        if(!external&&backendUrl=="https://127.0.0.1:6969"&&J.String(data,"state")=="waiting"&&!J.Bool(data,"backendAdmitted",false)&&!J.Bool(data,"gameSpawnIntent",false)){var binding=Path.Combine(root,"backend","product-backend.json");var prior=File.Exists(binding)?DurableJson.Read(binding):null;var unbounded=prior==null||J.String(prior,"state") is "stopped" or "detached";if(unbounded){if(prior!=null)RequireTerminalLocalReceipt(prior);external=BackendSelection.UseExternalLocalConnection(
            true,true,localListeners);}}
        // The recorded trusted pin is reused. Because saved starts null, this Save always writes,
        // even when the record was just loaded.
        backend=MakeBackend(backendUrl!,J.String(data,"backendTrustedTlsSha256",""),external);}Save();}
    /// <summary>
    /// Comparing serialized text avoids rewriting the file when a step leaves the record unchanged.
    /// </summary>
    private void Save(){var next=data.ToJsonString();if(next==saved)return;DurableJson.Write(path,data);saved=next;}
    /// <summary>
    /// An external flag or any origin other than the local one gives a RemoteBackend; an empty pin
    /// becomes null. A local backend may recover from disk only if game cleanup is verified, there
    /// is no spawn intent, and no game process is running from the configured game directory.
    /// </summary>
    private IBackend MakeBackend(string url,string? pin,bool external=false){if(external||url!="https://127.0.0.1:6969")return new RemoteBackend(url,string.IsNullOrEmpty(pin)?null:pin);var b=new LocalBackend(config,Path.Combine(root,"backend"));if(!string.IsNullOrEmpty(pin))b.TrustCertificate(pin);b.AllowDiskRecovery=J.Bool(data,"gameCleanupVerified",false)&&!J.Bool(data,"gameSpawnIntent",false)&&WindowsProcesses.GameProcesses(Path.Combine(J.String(config,"gameDirectory")!,"EscapeFromTarkov.exe")).Count==0;return b;}
    /// <summary>
    /// The session captures the current backend, so every path that replaces backend also disposes
    /// game.
    /// </summary>
    private GameSession Game()=>game??=new GameSession(config,Path.Combine(root,"game"),backend??throw new InvalidOperationException("Connect first"));
    private void RequireGameIdle(){if(!J.Bool(data,"gameCleanupVerified",false)||J.Bool(data,"gameSpawnIntent",false))throw new InvalidOperationException("Finish the game and verify cleanup first");}
    /// <summary>
    /// A journal whose phase is anything other than complete or rolledBack blocks commands, and so
    /// does a journal with no phase.
    /// </summary>
    private void RequireEnvironmentSettled(){var journal=Path.Combine(root,"environment","environment-transaction.json");if(File.Exists(journal)&&J.String(DurableJson.Read(journal),"phase") is not ("complete"or"rolledBack"))throw new InvalidOperationException("Reload server settings to reconcile the interrupted change");}
    /// <summary>
    /// After the idle checks, readiness depends on the backend type. Local always waits, remote
    /// waits only when not ready, and any other type is verified.
    /// </summary>
    private async Task RequireIdle(CancellationToken ct){RequireGameIdle();RequireEnvironmentSettled();if(J.String(data,"state")!="backendReady"||backend is null)throw new InvalidOperationException("Connect to the server first");
        if(backend is LocalBackend local)await local.WaitReadyAsync(ct);else if(backend is RemoteBackend remote&&!remote.Ready)await remote.WaitReadyAsync(ct);else await backend.VerifyAsync(ct);}
    /// <summary>
    /// The copy omits the preflight snapshot and the trusted pin. backendUrl comes from the live
    /// backend's canonical origin, and managedHostCapability appears only in backendReady.
    /// </summary>
    public JsonObject Result(){var r=J.Clone(data);r.Remove("preflight");r.Remove("backendTrustedTlsSha256");r["backendUrl"]=J.String(data,"state")=="cleaned"||backend is null?null:RemoteBackend.CanonicalText(backend.Origin);r["environmentAvailable"]=backend is LocalBackend;r["gameConnectionsV1"]=true;r["raidDurationV1"]=true;if(J.String(data,"state")=="backendReady"&&config["managedHostCapability"] is JsonNode capability)r["managedHostCapability"]=capability.DeepClone();return r;}
    /// <summary>
    /// The URL defaults to the local origin. It must already equal its own canonical text; it is
    /// rejected, not normalized. Changing origin needs a release first.
    /// </summary>
    private async Task<JsonObject> Ensure(JsonObject request,CancellationToken ct){RequireGameIdle();RequireEnvironmentSettled();var url=J.String(request,"backendUrl","https://127.0.0.1:6969")!;if(RemoteBackend.CanonicalText(RemoteBackend.CanonicalOrigin(url))!=url)throw new InvalidDataException("Canonical server origin required");if(backend is not null&&RemoteBackend.CanonicalText(backend.Origin)!=url)throw new InvalidOperationException("Disconnect before changing servers");
        var admitted=J.Bool(data,"backendAdmitted",false)&&J.String(data,"state")!="cleaned";
        // An unadmitted local backend whose binding is absent, stopped or detached is dropped,
        // along with game and settings, so selection runs again. A live binding keeps it.
        if(!admitted&&backend is LocalBackend unadmitted){var binding=Path.Combine(root,"backend","product-backend.json");var prior=File.Exists(binding)?DurableJson.Read(binding):null;if(prior==null||J.String(prior,"state") is "stopped" or "detached"){if(prior!=null)RequireTerminalLocalReceipt(prior);unadmitted.Dispose();backend=null;if(game!=null){await game.DisposeAsync();game=null;}environment=null;}}
        // An unadmitted remote backend is always dropped so the transport is chosen again.
        if(!admitted&&backend is RemoteBackend){if(game!=null){await game.DisposeAsync();game=null;}environment=null;backend=null;}
        // While admitted, the default is the stored pin and a different non-empty pin is refused.
        // Otherwise the request pin is used, or an empty string.
        var priorPin=admitted?J.String(data,"backendTrustedTlsSha256",""):"";var pin=J.String(request,"backendTlsSha256",priorPin);if(admitted&&!string.IsNullOrEmpty(pin)&&pin!=priorPin)throw new InvalidOperationException("Disconnect before changing certificate trust");
        if(backend is null)
        {
            var selectedBindingPath=Path.Combine(root,"backend","product-backend.json");var selectedBinding=File.Exists(selectedBindingPath)?DurableJson.Read(selectedBindingPath):null;var unbounded=selectedBinding==null||J.String(selectedBinding,"state") is "stopped" or "detached";
            // Only the local origin with no live binding asks BackendSelection, passing
            // allowServerStart, which defaults to true.
            var external=url!="https://127.0.0.1:6969";if(!external&unbounded)external=BackendSelection.UseExternalLocalConnection(J.Bool(request,"allowServerStart",true),true,localListeners);
            // Going external while a binding file exists requires that receipt to be terminal.
            if(external&&selectedBinding!=null)RequireTerminalLocalReceipt(selectedBinding);
            backend=MakeBackend(url,pin,external);
        }
        if(backend is LocalBackend trusted&&!string.IsNullOrEmpty(pin))trusted.TrustCertificate(pin);
        // A remote backend is rebuilt when a non-empty requested pin differs from its current one.
        if(backend is RemoteBackend pinned&&pinned.TlsSha256!=pin&&!string.IsNullOrEmpty(pin))backend=new RemoteBackend(url,pin);
        // The record is reset to waiting and unadmitted before any network wait. An interrupted
        // connect therefore reloads as waiting and must be completed by ensureBackend.
        data["state"]="waiting";data["backendUrl"]=url;data["backendTransport"]=backend.External?"external":"local";data["cleanupVerified"]=false;data["error"]=null;Save();
        if(backend is LocalBackend local)
        {
            // EnsureAsync may start a server when allowed, and ownership is recorded only after
            // readiness.
            try
            {await local.EnsureAsync(J.Bool(request,"allowServerStart",true),ct);await local.WaitReadyAsync(ct);data["backendOwnership"]=local.Ownership;}
            catch(LocalBackendOwnershipMismatchException priorConflict)
            {
                var bindingPath=Path.Combine(root,"backend","product-backend.json");
                // Falling back to external is allowed only if the binding file still hashes to the
                // proof's priorReceiptSha256. A missing file and a missing proof hash also match,
                // since both are null.
                var expectedSha=priorConflict.Proof["priorReceiptSha256"]?.GetValue<string>();
                var actualSha=File.Exists(bindingPath)?SafePaths.Sha256(bindingPath):null;
                if(expectedSha!=actualSha)throw new InvalidOperationException("Local ownership changed before external connection");
                // If a binding file is present, the same terminal-receipt rule as the other
                // external paths applies.
                if(actualSha!=null)RequireTerminalLocalReceipt(DurableJson.Read(bindingPath));
                local.Dispose();
                if(game!=null){await game.DisposeAsync();game=null;}
                environment=null;
                backend=new RemoteBackend(url,string.IsNullOrEmpty(pin)?null:pin);
                // The external transport is saved before waiting, so a crash during the wait
                // reloads as external.
                data["backendTransport"]="external";data["backendOwnership"]="external";Save();
                await ((RemoteBackend)backend).WaitReadyAsync(ct);
            }
        }
        else{await ((RemoteBackend)backend).WaitReadyAsync(ct);data["backendOwnership"]="external";}
        // Admission happens only after readiness. The observed certificate hash becomes both the
        // reported pin and the trusted pin for later connects and restarts.
        data["backendTlsSha256"]=backend.TlsSha256;data["backendTrustedTlsSha256"]=backend.TlsSha256;data["backendAdmitted"]=true;data["state"]="backendReady";data["certificateTrustRequired"]=false;Save();return Result();
    }
    /// <summary>
    /// Throws unless the receipt has schemaVersion 1, port 6969, and the configured executable and
    /// working directory, compared case-insensitively on full paths. The working directory defaults
    /// to the executable's folder.
    /// </summary>
    private void RequireTerminalLocalReceipt(JsonObject prior,bool allowUnconfirmedShutdown=false)
    {
        // Only callers passing allowUnconfirmedShutdown accept stopped-save-failed, and only with
        // created ownership. The other accepted pairs are stopped/created and detached/attached.
        var state=J.String(prior,"state");var ownership=J.String(prior,"ownership");var unconfirmed=allowUnconfirmedShutdown&&state=="stopped-save-failed"&&ownership=="created";
        if(prior["schemaVersion"]?.GetValue<int>()!=1||!(
            state=="stopped"&&ownership=="created"||state=="detached"&&ownership=="attached"||unconfirmed)||
            prior["port"]?.GetValue<int>()!=6969||
            !Path.GetFullPath(J.String(prior,"executable")!).Equals(Path.GetFullPath(J.String(config,"serverExecutable")!),StringComparison.OrdinalIgnoreCase)||
            !Path.GetFullPath(J.String(prior,"workingDirectory")!).Equals(Path.GetFullPath(J.String(config,"serverWorkingDirectory",Path.GetDirectoryName(J.String(config,"serverExecutable")!))!),StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Local server ownership requires verified release before external connection");
        if(unconfirmed)
        {
            // The identity comes from process, or from priorProcess when process is absent.
            var proc=ProcessIdentity.FromJson((prior["process"]??prior["priorProcess"]) as JsonObject??throw new InvalidDataException("Unconfirmed shutdown prior process is missing"));
            if(proc.Pid<=0||proc.CreatedTicks==0)throw new InvalidDataException("Unconfirmed shutdown prior process identity is invalid");
            if(!Path.GetFullPath(proc.Path).Equals(Path.GetFullPath(J.String(config,"serverExecutable")!),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unconfirmed shutdown prior executable differs");
            // A successful open means the exact server is still alive. The
            // InvalidOperationException is not caught here, so it escapes after the handle is
            // disposed; only ProcessGoneException counts as proof of shutdown.
            try{using var exact=RetainedProcess.Open(proc.Pid,proc,false,0);throw new InvalidOperationException("Prior exact server remains alive");}
            catch(ProcessGoneException){}
        }
    }
    private async Task<JsonObject> Preflight(JsonObject request,CancellationToken ct)
    {
        // Preflight needs an idle, ready connection and the configured game directory.
        await RequireIdle(ct);if(!Path.GetFullPath(J.String(request,"gameDirectory")!).Equals(Path.GetFullPath(J.String(config,"gameDirectory")!),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Select the configured supported game directory");
        // Every supported original file must match its recorded SHA-256.
        foreach(var original in GameSession.SupportedOriginals)if(SafePaths.Sha256(Path.Combine(J.String(config,"gameDirectory")!,original.Key))!=original.Value)throw new InvalidDataException("Unsupported original game file: "+original.Key);
        // An optional mod recipe must match both the id and the manifestSha256 of this release's
        // capability.
        var selection=request["managedHostRecipe"] as JsonObject;if(selection!=null){var expected=config["managedHostCapability"] as JsonObject??throw new InvalidDataException("Mod support is unavailable");if(J.String(selection,"id")!=J.String(expected,"id")||J.String(selection,"manifestSha256")!=J.String(expected,"manifestSha256"))throw new InvalidDataException("Selected mod support differs from this release");}
        // The stored snapshot is exactly what Launch rebuilds and compares before Play.
        await Game().PreflightAsync(selection,ct);data["preflight"]=new JsonObject{["gameDirectory"]=J.String(config,"gameDirectory"),["managedHostRecipe"]=selection?.DeepClone()};data["managedHostRecipe"]=selection?.DeepClone();Save();return Result();
    }
    /// <summary>
    /// The snapshot must deep-equal the request's recipe, and Preflight then runs again so file
    /// hashes are rechecked at launch. The profile id must be exactly 24 hexadecimal characters.
    /// </summary>
    private async Task<JsonObject> Launch(JsonObject request,CancellationToken ct)
    {await RequireIdle(ct);var preflight=new JsonObject{["gameDirectory"]=J.String(config,"gameDirectory"),["managedHostRecipe"]=request["managedHostRecipe"]?.DeepClone()};if(!JsonNode.DeepEquals(data["preflight"],preflight))throw new InvalidOperationException("Check this game and mod selection before Play");await Preflight(request,ct);var profile=J.String(request,"profileId")!;if(!System.Text.RegularExpressions.Regex.IsMatch(profile,"\\A[0-9a-fA-F]{24}\\z"))throw new InvalidDataException("Select an existing profile");
        // For a local server, the lowercased profile file must exist inside user/profiles and
        // parse.
        if(backend is LocalBackend local){var file=SafePaths.RequireContained(Path.Combine(local.Directory,"user","profiles"),Path.Combine(local.Directory,"user","profiles",profile.ToLowerInvariant()+".json"));DurableJson.Read(file);}
        var profileConfig=await backend!.SendAsync("POST","/client/game/config",new Dictionary<string,string>{["Content-Type"]="application/json",["requestcompressed"]="0",["responsecompressed"]="0",["Cookie"]="PHPSESSID="+profile},"{}"u8.ToArray(),ct);
        // Any status other than 200, or a body whose err is missing or non-zero, rejects the
        // profile.
        if(profileConfig.Status!=200||JsonNode.Parse(profileConfig.Body)?["err"]?.GetValue<int>()!=0)throw new InvalidDataException("Server rejected the selected profile");
        // Spawn intent is saved before StartAsync, so a crash mid-start leaves a record that
        // ObserveAsync reconciles.
        data["state"]="starting";data["gameSpawnIntent"]=true;data["gameCleanupVerified"]=false;data["cleanupVerified"]=false;data["error"]=null;Save();
        await Game().StartAsync(profile,request["managedHostRecipe"] as JsonObject,J.Bool(request,"requireGameConnections",false),ct,RaidDuration.Read(request));
        return await ObserveAsync(ct);
    }
    /// <summary>Observes without requesting another launch.</summary>
    public async Task<JsonObject> PollAsync(CancellationToken ct=default)
    {ct.ThrowIfCancellationRequested();if(J.String(data,"state")=="running"&&game!=null&&game.RunningAlive)return Result();if(!J.Bool(data,"gameSpawnIntent",false)&&J.String(data,"state")is "waiting" or "cleaned")return Result();if(!J.Bool(data,"gameSpawnIntent",false)&&J.String(data,"state")=="backendReady"&&backend is LocalBackend local&&local.Alive)return Result();return await ObserveAsync(ct);}
    /// <summary>Reconciles every durable receipt without offering another launch while a game owns the session.</summary>
    public async Task<JsonObject> ObserveAsync(CancellationToken ct=default)
    {
        // A cleaned record is accepted only if all cleanup flags are set and no spawn intent
        // remains.
        if(J.String(data,"state")=="cleaned"){if(!J.Bool(data,"cleanupVerified",false)||!J.Bool(data,"gameCleanupVerified",false)||J.Bool(data,"gameSpawnIntent",false))throw new InvalidDataException("Terminal cleanup record is incomplete");
            // A local release is re-verified against its receipt, allowing an unconfirmed
            // shutdown. An external one only revalidates the stored origin.
            if(J.String(data,"backendOwnership","") is "created" or "attached")RequireTerminalLocalReceipt(DurableJson.Read(Path.Combine(root,"backend","product-backend.json")),allowUnconfirmedShutdown:true);
            else if(J.String(data,"backendOwnership","")=="external")RemoteBackend.CanonicalOrigin(J.String(data,"backendUrl")!);
            return Result();}
        // During a game on an admitted remote server, a pinned connection that is not ready is
        // waited on first, so the game can be observed.
        if(J.Bool(data,"gameSpawnIntent",false)&&J.Bool(data,"backendAdmitted",false)&&backend is RemoteBackend remoteRecovery&&!remoteRecovery.Ready&&!string.IsNullOrEmpty(J.String(data,"backendTrustedTlsSha256","")))await remoteRecovery.WaitReadyAsync(ct);
        // The game result is merged into the record. When its cleanup is verified, the spawn
        // fields are cleared and the state returns to backendReady.
        if(J.Bool(data,"gameSpawnIntent",false))
        {var result=await Game().ObserveAsync(ct);J.Merge(data,result);if(J.Bool(data,"gameCleanupVerified",false)){data["gameSpawnIntent"]=false;data["gamePid"]=null;data["gameCreatedUtc"]=null;data["state"]="backendReady";}Save();}
        else if(J.String(data,"state")=="backendReady")
        {
            if(backend is LocalBackend local)await local.WaitReadyAsync(ct);
        }
        return Result();
    }
    public async Task<JsonObject> CommandAsync(JsonObject request,CancellationToken ct=default)
    {
        // Unknown operations reach the default case and throw.
        switch(J.String(request,"operation"))
        {
            case "ensureBackend":return await Ensure(request,ct);
            case "preflight":return await Preflight(request,ct);
            case "launch":return await Launch(request,ct);
            case "observe":return await ObserveAsync(ct);
            // Stop acts only when a game was spawned, then reports through ObserveAsync.
            case "stop":if(J.Bool(data,"gameSpawnIntent",false))await Game().StopAsync(ct);return await ObserveAsync(ct);
            case "release":
                // An unsettled settings change blocks release. An already cleaned record is just
                // reported. A pending game is observed once, and release still requires it to be
                // idle.
                RequireEnvironmentSettled();if(J.String(data,"state")=="cleaned")return await ObserveAsync(ct);if(J.Bool(data,"gameSpawnIntent",false))await ObserveAsync(ct);RequireGameIdle();
                if(backend is LocalBackend releasing)await releasing.ReleaseAsync(ct);else if(backend is RemoteBackend detaching)detaching.Detach();else throw new InvalidOperationException("No server connection selected");
                // The cleaned state is saved before objects are disposed, and clearing
                // backendAdmitted forces the next connect to choose its transport again.
                data["state"]="cleaned";data["cleanupVerified"]=true;data["gameCleanupVerified"]=true;data["backendAdmitted"]=false;data["error"]=null;Save();
                if(game!=null){await game.DisposeAsync();game=null;}environment=null;if(backend is IDisposable released)released.Dispose();backend=null;return Result();
            // The settings object receives RequireGameIdle so it can check that no game starts
            // during the change. Only an admitted connection returns to backendReady; an
            // interrupted connect stays waiting until ensureBackend completes it.
            case "readEnvironment":case "applyEnvironment":RequireGameIdle();if(backend is not LocalBackend local)throw new InvalidOperationException("Settings are available only for the local server");environment??=new EnvironmentSettings(config,local,Path.Combine(root,"environment"),RequireGameIdle);var environmentResult=J.String(request,"operation")=="readEnvironment"?await environment.ReadAsync(ct):await environment.ApplyAsync(request["settings"]!.AsObject(),J.String(request,"expectedRevision"),J.String(request,"requestId"),ct);if(J.Bool(data,"backendAdmitted",false))data["state"]="backendReady";Save();var responseWithEnvironment=Result();responseWithEnvironment["settings"]=environmentResult;return responseWithEnvironment;
            // Operation names are case-sensitive, so any other value is refused.
            default:throw new InvalidDataException("Unsupported runtime operation");
        }
    }
    /// <summary>
    /// Disposing only releases in-memory objects. It neither saves the record nor releases the
    /// server.
    /// </summary>
    public async ValueTask DisposeAsync(){if(game!=null)await game.DisposeAsync();if(backend is IDisposable disposable)disposable.Dispose();}
}
