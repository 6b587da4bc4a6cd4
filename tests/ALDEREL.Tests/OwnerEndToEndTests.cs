using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime.Tests;
/// <summary>
/// Shares the collection of the other tests that swap Console.Out and Console.Error, so xUnit does
/// not run them in parallel.
/// </summary>
[Collection("Console")]
public class OwnerEndToEndTests
{
    [Fact]
    public async Task InitializeTlsMakesALoadablePairAndReusesIt()
    {
        using var temp = new TempDirectory();
        var (code, output, _) = await ConsoleCapture.MainAsync("--initialize-tls", temp.Path);
        Assert.Equal(0, code);
        var paths = JsonNode.Parse(output)!.AsObject();
        // The printed paths must load together as a certificate with its private key.
        using (var pair = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(J.String(paths, "certificatePath"), J.String(paths, "privateKeyPath"))) Assert.True(pair.HasPrivateKey);
        var first = File.ReadAllText(J.String(paths, "certificatePath"));
        Assert.Equal(0, (await ConsoleCapture.MainAsync("--initialize-tls", temp.Path)).Code);
        // A second run keeps the existing certificate instead of making a new one.
        Assert.Equal(first, File.ReadAllText(J.String(paths, "certificatePath")));
        // A state directory that others may read is refused.
        File.SetUnixFileMode(temp.Path, File.GetUnixFileMode(temp.Path) | UnixFileMode.OtherRead);
        // An other-read bit on the state directory makes the command exit with 1.
        Assert.Equal(1, (await ConsoleCapture.MainAsync("--initialize-tls", temp.Path)).Code);
    }

    /// <summary>A copy of the built runtime with its runtime-config.json, so each test has its own client and owner.</summary>
    sealed class Client(TempDirectory temp)
    {
        readonly string executable = Path.Combine(temp.Sub("bin"), OperatingSystem.IsWindows() ? "eft-runtime.exe" : "eft-runtime");
        int serial;
        public string State => temp.Sub("state");
        public void Install(JsonObject config)
        {
            Directory.CreateDirectory(temp.Sub("bin"));
            // Each test copies the build output into its own bin, so owners and state of different
            // tests never meet.
            foreach (var file in Directory.EnumerateFiles(Built.Output("Alderel.ProductRuntime"))) File.Copy(file, Path.Combine(temp.Sub("bin"), Path.GetFileName(file)));
            config["productRelease"] = true; config["stateDirectory"] = State;
            File.WriteAllText(temp.Sub("bin", "runtime-config.json"), config.ToJsonString());
        }
        public async Task<JsonObject> SendAsync(string operation, string? session, string extra = "")
        {
            // Request ids are the serial as 32 lowercase hex digits: the first is 31 zeros then 1.
            var id = (++serial).ToString("x32"); var request = temp.Sub("request-" + id + ".json"); var response = temp.Sub("response-" + id + ".json");
            // extra is spliced in before the closing brace, so it must start with a comma.
            File.WriteAllText(request, $"{{\"protocol\":1,\"requestId\":\"{id}\",\"operation\":\"{operation}\"" + (session is null ? "" : $",\"sessionId\":\"{session}\"") + extra + "}");
            var (code, error) = await Built.RunAsync(executable, "--request", request, "--response", response);
            // A nonzero exit fails the test with the executable's standard error as the message.
            Assert.True(code == 0, error);
            return JsonNode.Parse(File.ReadAllText(response))!.AsObject();
        }
        /// <summary>The owner holds byte 0 of the lock file while it runs; taking it proves the owner has exited.</summary>
        public async Task OwnerExitedAsync()
        {
            // Up to 100 tries 100 ms apart, about ten seconds; FileShare.ReadWrite lets the open
            // succeed while the owner has the file open, so only Lock fails while it holds byte 0.
            for (var attempt = 0; attempt < 100; attempt++, await Task.Delay(100))
                using (var lockFile = new FileStream(Path.Combine(State, "product-daemon.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    try { lockFile.Lock(0, 1); return; } catch (IOException) { }
            Assert.Fail("Owner still running");
        }
    }

    [Fact]
    public async Task ClientConnectsObservesAndReleasesThroughTheOwner()
    {
        using var temp = new TempDirectory(); Directory.CreateDirectory(temp.Sub("server"));
        using var server = new StandInServer(temp.Sub("server"));
        var client = new Client(temp); client.Install(new JsonObject { ["gameDirectory"] = temp.Sub("game"), ["installRoot"] = temp.Path });
        var connect = $",\"backendUrl\":\"{server.Origin}\"";
        var untrusted = await client.SendAsync("ensureBackend", null, connect);
        Assert.Equal("failed", J.String(untrusted, "state"));
        Assert.True(J.Bool(untrusted, "certificateTrustRequired"));
        Assert.Equal(server.Sha256, J.String(untrusted, "backendTlsSha256"));
        // Sending that digest back as backendTlsSha256 makes the same request succeed.
        var ready = await client.SendAsync("ensureBackend", null, connect + $",\"backendTlsSha256\":\"{server.Sha256}\"");
        Assert.Equal("backendReady", J.String(ready, "state"));
        var session = J.String(ready, "sessionId");
        Assert.Equal("backendReady", J.String(await client.SendAsync("observe", session), "state"));
        var released = await client.SendAsync("release", session);
        Assert.Equal("cleaned", J.String(released, "state"));
        Assert.True(J.Bool(released, "cleanupVerified"));
        await client.OwnerExitedAsync();
        // A new session released when idle: the owner releases it by itself on its next tick.
        var again = await client.SendAsync("ensureBackend", null, connect + $",\"backendTlsSha256\":\"{server.Sha256}\"");
        Assert.Equal("backendReady", J.String(again, "state"));
        // releaseWhenIdle answers while the session is still ready; the owner then releases it and
        // exits by itself.
        Assert.Equal("backendReady", J.String(await client.SendAsync("releaseWhenIdle", J.String(again, "sessionId")), "state"));
        await client.OwnerExitedAsync();
        var owner = JsonNode.Parse(File.ReadAllText(Path.Combine(client.State, "owner.json")))!.AsObject();
        Assert.True(J.Bool(owner, "cleaned"));
        // owner.json must record the deferred release as complete and the cleanup as done.
        Assert.Equal("complete", J.String(owner, "deferredReleasePhase"));
    }
}
