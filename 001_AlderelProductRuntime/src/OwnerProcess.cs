using System.Diagnostics;
namespace Alderel.ProductRuntime;
internal static class OwnerProcess
{
    /// <summary>
    /// Starts "executable --serve --config configPath" without a window and without waiting. Its
    /// standard streams are new pipes whose client ends are closed at once, so the owner holds none
    /// of the client's streams and keeps running after the client exits.
    /// </summary>
    public static void Start(string executable, string configPath)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable),
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--serve", "--config", configPath }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Owner process did not start");
        process.StandardInput.Close(); process.StandardOutput.Close(); process.StandardError.Close();
    }
}
