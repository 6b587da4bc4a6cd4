using System.Security.AccessControl;
using System.Security.Principal;
namespace Alderel.ProductRuntime;
internal static class ProductTlsGuard
{
    /// <summary>
    /// The bridge key is kept only in a state directory that exists and is private to the current
    /// user, as SafePaths.PrivateState leaves it: no group or other bits on Unix, a protected ACL
    /// naming only the user on Windows.
    /// </summary>
    public static void RequireOwnedState(string root)
    {
        root = SafePaths.Directory(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Owned state directory required");
        if (!OperatingSystem.IsWindows())
        {
            if ((File.GetUnixFileMode(root) & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)) != 0) throw new UnauthorizedAccessException("State directory must be private to the current user");
            return;
        }
        var security = new DirectoryInfo(root).GetAccessControl(); var user = WindowsIdentity.GetCurrent().User;
        if (!security.AreAccessRulesProtected || security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(rule => !rule.IdentityReference.Equals(user)))
            throw new UnauthorizedAccessException("State directory must be private to the current user");
    }
}
