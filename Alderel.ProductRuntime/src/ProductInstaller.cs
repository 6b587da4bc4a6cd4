using System.Text.Json.Nodes;
using Alderel.ProductRuntime;
using DirectoryDelta;
namespace AlderelReleaseSupport;
public static class ProductInstaller
{
    /// <summary>
    /// Copies the payload directory into an absent or empty root through the Patcher. A payload
    /// that changed while copying, or a copy whose hash differs, throws and leaves the partly
    /// written root for inspection.
    /// </summary>
    public static JsonObject Install(string root, string payload)
    {
        root = SafePaths.Directory(root); payload = SafePaths.Directory(payload);
        if (!Directory.Exists(payload)) throw new DirectoryNotFoundException("Payload directory required");
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new InvalidDataException("Install root must be absent or empty");
        Directory.CreateDirectory(root);
        var result = Patcher.Apply(payload, root);
        if (result.SourceModified) throw new IOException("Payload changed while installing");
        if (!result.AllTargetHashesMatch) throw new IOException("Installed file hash differs from the payload");
        return new JsonObject { ["phase"] = result.Phase, ["files"] = result.Files, ["bytes"] = result.Bytes, ["manifestSha256"] = result.ManifestSha256,
            ["allTargetHashesMatch"] = result.AllTargetHashesMatch, ["sourceModified"] = result.SourceModified };
    }
}
