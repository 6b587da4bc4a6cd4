using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
namespace Alderel.ProductRuntime;
/// <summary>
/// Path checks made before a file or folder is read or created: the path is fully qualified, and
/// no existing part of it is a link or reparse point that could redirect the access.
/// </summary>
public static class SafePaths
{
    public static string Regular(string path) { var full = Checked(path); if (System.IO.Directory.Exists(full)) throw new InvalidDataException("Regular file required"); return full; }
    public static string Directory(string path) { var full = Checked(path); if (File.Exists(full)) throw new InvalidDataException("Directory required"); return full; }
    static string Checked(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path)) throw new InvalidDataException("Fully qualified path required");
        var full = Path.GetFullPath(path);
        // Walks from the path up to its root; parts that do not exist yet are passed over.
        for (var part = Path.TrimEndingDirectorySeparator(full); !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
        {
            var info = new FileInfo(part);
            if (info.LinkTarget is not null || Path.Exists(part) && info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked path refused");
        }
        return full;
    }
    /// <summary>
    /// Creates the state folder if absent and leaves it to the current user alone: mode 0700 on
    /// Unix, a protected ACL with one full-control rule for the user on Windows.
    /// </summary>
    public static void PrivateState(string dir)
    {
        dir = Directory(dir); System.IO.Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); return; }
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(dir).SetAccessControl(security);
    }
    /// <summary>
    /// Resolves path against root (an absolute path stays as it is) and returns it only when it
    /// lies below root.
    /// </summary>
    public static string RequireContained(string root, string path)
    {
        var top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path, top);
        if (!full.StartsWith(top, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("Path escapes its root");
        return full;
    }
    public static string Sha256(string path) { using var stream = File.OpenRead(Regular(path)); return Convert.ToHexStringLower(SHA256.HashData(stream)); }
    public static string Sha256(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
