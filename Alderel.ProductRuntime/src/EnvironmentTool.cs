using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alderel.ProductRuntime;

// Runs only pinned DLLs through the pinned .NET host.
internal sealed class EnvironmentTool : IEnvironmentAuthority
{
    private readonly string directory, dotnet;

    public EnvironmentTool(JsonObject spec, string install)
    {
        // Exactly these two keys are allowed; any extra or missing key is rejected.
        if (!spec.Select(x => x.Key).ToHashSet().SetEquals(["toolDirectory","toolManifestSha256"])) throw new InvalidDataException("Pinned environment helper required");
        directory = SafePaths.RequireContained(install, J.String(spec, "toolDirectory"));
        string manifest = Path.Combine(directory, "manifest.json");
        // The manifest hash is checked before parsing, so the host path and file list come from
        // pinned content.
        if (SafePaths.Sha256(manifest) != J.String(spec, "toolManifestSha256")) throw new InvalidDataException("Environment tool manifest changed");
        JsonObject contents = DurableJson.Read(manifest);
        JsonObject runtime = contents["dotnet"]!.AsObject(); dotnet = J.String(runtime, "path");
        if (SafePaths.Sha256(dotnet) != J.String(runtime, "sha256")) throw new InvalidDataException("Pinned .NET host changed");
        JsonObject files = contents["files"]!.AsObject();
        // Each key must be a bare file name inside the tool directory, and that file must match
        // its recorded hash.
        foreach (var file in files)
            if (Path.GetFileName(file.Key) != file.Key || file.Key.Contains(':') || file.Key.Contains('\\')
                || SafePaths.Sha256(Path.Combine(directory, file.Key)) != file.Value!.GetValue<string>())
                throw new InvalidDataException("Environment helper artifact changed");
        // These files must be listed, so their hashes were checked above.
        if (new[] { "EnvironmentTool.dll", "EnvironmentTool.runtimeconfig.json", "EnvironmentTool.deps.json", "System.IO.Hashing.dll" }.Any(n => !files.ContainsKey(n)))
            throw new InvalidDataException("Environment helper closure incomplete");
    }

    public JsonObject Call(string operation, string? value = null, byte[]? input = null)
    {
        var start = new ProcessStartInfo(dotnet) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(directory, "EnvironmentTool.dll")); start.ArgumentList.Add(operation); if (value != null) start.ArgumentList.Add(value);
        using Process process = Process.Start(start) ?? throw new IOException("Environment helper failed to start");
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(15));
        // Both output pipes start draining before any input is written, so a helper that fills a
        // pipe before reading its input cannot stall.
        var stdout = ReadBound(process.StandardOutput.BaseStream, deadline.Token);
        var stderr = ReadBound(process.StandardError.BaseStream, deadline.Token);
        try
        {
            // One 15-second deadline covers the write, both reads and the exit; expiry throws and
            // the finally block kills the process.
            Task.WhenAll(WriteInput(process.StandardInput.BaseStream, input, deadline.Token), stdout, stderr, process.WaitForExitAsync(deadline.Token)).GetAwaiter().GetResult();
            // Any stderr output counts as failure, even with exit code 0.
            if (process.ExitCode != 0 || stderr.Result.Length != 0) throw new IOException("Environment helper failed");
            return JsonNode.Parse(stdout.Result) as JsonObject ?? throw new IOException("Environment helper response invalid");
        }
        finally { if (!process.HasExited) { process.Kill(); if (!process.WaitForExit(1000)) throw new IOException("Environment helper exit uncertain"); } }
    }

    private static async Task WriteInput(Stream stream, byte[]? input, CancellationToken ct)
    {
        // The stream is closed even when there is no input, so the helper always sees end of
        // input.
        try { if (input != null) await stream.WriteAsync(input, ct); }
        finally { stream.Dispose(); }
    }

    /// <summary>
    /// Output over 16 KiB in total throws rather than being truncated.
    /// </summary>
    private static async Task<byte[]> ReadBound(Stream stream, CancellationToken ct)
    {
        using MemoryStream output = new(); byte[] buffer = new byte[1024]; while (await stream.ReadAsync(buffer, ct) is var read and > 0)
        { if (output.Length + read > 16 * 1024) throw new IOException("Environment helper response oversized"); output.Write(buffer, 0, read); }
        return output.ToArray();
    }

    public string Checksum(byte[] bytes)
    {
        // Exactly 16 uppercase hex digits; \z, unlike $, also rejects a trailing newline.
        string value = J.String(Call("hash", null, bytes), "value"); if (!Regex.IsMatch(value, "\\A[0-9A-F]{16}\\z")) throw new IOException("Environment checksum invalid"); return value;
    }
}
