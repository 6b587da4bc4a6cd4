using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
namespace Alderel.ProductRuntime.Tests;
/// <summary>The solution's build outputs: the runtime's apphost and the stand-ins, in the configuration the tests were built in.</summary>
public static class Built
{
    static readonly string Base = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    static readonly string Framework = Path.GetFileName(Base), Configuration = Path.GetFileName(Path.GetDirectoryName(Base)!);
    public static readonly string Root = Path.GetFullPath(Path.Combine(Base, "..", "..", "..", "..", ".."));
    public static string Output(string project) => Path.Combine(Root, project, "bin", Configuration, Framework);
    public static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    /// <summary>Runs a process to its end and returns its exit code and standard error.</summary>
    public static async Task<(int Code, string Error)> RunAsync(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync(); await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(150));
        return (process.ExitCode, await error);
    }
}

/// <summary>The game server stand-in, started on a free port in a working directory of its own.</summary>
public sealed class StandInServer : IDisposable
{
    readonly Process process;
    public int Port { get; } = Built.FreePort();
    public string Sha256 { get; }
    public string Origin => "https://127.0.0.1:" + Port;
    public StandInServer(string directory)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Built.Output("stubs/AlderelServer"), "AlderelServer.dll")); start.ArgumentList.Add(Port.ToString());
        process = Process.Start(start)!;
        // The stand-in prints one line with its certificate digest once it listens.
        var line = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult() ?? throw new IOException("Stand-in server did not start");
        Sha256 = line.Split(' ')[^1];
    }
    public void Dispose() { process.Kill(true); process.WaitForExit(); process.Dispose(); }
}
