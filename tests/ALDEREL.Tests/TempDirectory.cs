namespace Alderel.ProductRuntime.Tests;
/// <summary>A fresh folder under the system temp path, private to the user, removed afterwards.</summary>
public sealed class TempDirectory : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alderel-" + Guid.NewGuid().ToString("N"));
    public TempDirectory() { SafePaths.PrivateState(Path); }
    public string Sub(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
