using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
namespace Alderel.ProductRuntime;
/// <summary>
/// One exact process: its pid, its creation time as a FILETIME (the value GameJournal compares
/// readiness rows against) and its image path. A reused pid has another creation time.
/// </summary>
public sealed record ProcessIdentity(int Pid, ulong CreatedTicks, string Path)
{
    /// <summary>The creation time is kept as decimal text, since a FILETIME exceeds a JSON number's exact range.</summary>
    public static ProcessIdentity FromJson(JsonObject o) => new(o["pid"]?.GetValue<int>() ?? throw new InvalidDataException("Process id required"),
        ulong.Parse(J.String(o, "createdTicks"), NumberStyles.None, CultureInfo.InvariantCulture), J.String(o, "path"));
    public JsonObject ToJson() => new() { ["pid"] = Pid, ["createdTicks"] = CreatedTicks.ToString(CultureInfo.InvariantCulture), ["path"] = Path };
    /// <summary>Same pid and creation time, and the same image path ignoring case.</summary>
    public bool Same(ProcessIdentity other) => Pid == other.Pid && CreatedTicks == other.CreatedTicks && Path.Equals(other.Path, StringComparison.OrdinalIgnoreCase);
    /// <summary>Reads the identity of a live pid (Windows only).</summary>
    public static ProcessIdentity Of(int pid)
    {
        const uint QueryLimited = 0x1000;
        using var handle = Native.OpenProcess(QueryLimited, false, (uint)pid);
        if (handle.IsInvalid) throw new Win32Exception();
        return Read(handle, pid);
    }
    /// <summary>Reads the identity of the process behind an open handle (Windows only).</summary>
    internal static ProcessIdentity Read(SafeProcessHandle handle, int pid)
    {
        if (!Native.GetProcessTimes(handle, out var created, out _, out _, out _)) throw new Win32Exception();
        var name = new StringBuilder(32768); var size = (uint)name.Capacity;
        if (!Native.QueryFullProcessImageNameW(handle, 0, name, ref size)) throw new Win32Exception();
        return new(pid, (ulong)created, name.ToString(0, (int)size));
    }
}
