using System.Diagnostics;
namespace Alderel.ProductRuntime;
internal static class OwnerProcess
{
    /// <summary>
    /// Starts "executable --serve --config configPath" without a window and without waiting, so
    /// that the owner holds none of the client's streams and keeps running after the client exits.
    /// On Windows a direct start always inherits the client's inheritable handles, so the owner
    /// is started through the shell with a hidden window, which inherits none. Elsewhere its
    /// standard streams are new pipes whose client ends are closed at once.
    /// </summary>
    public static void Start(string executable, string configPath)
    {
        var shell = OperatingSystem.IsWindows();
        var start = new ProcessStartInfo(executable) { UseShellExecute = shell, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = !shell, WorkingDirectory = Path.GetDirectoryName(executable),
            RedirectStandardInput = !shell, RedirectStandardOutput = !shell, RedirectStandardError = !shell };
        foreach (var argument in new[] { "--serve", "--config", configPath }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Owner process did not start");
        if (!shell) { process.StandardInput.Close(); process.StandardOutput.Close(); process.StandardError.Close(); }
    }
}
