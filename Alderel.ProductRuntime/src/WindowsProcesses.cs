using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
namespace Alderel.ProductRuntime;
/// <summary>The machine's listener table (Windows only) and the processes of one image.</summary>
internal static class WindowsProcesses
{
    const int InetFamily = 2, OwnerPidListener = 3, RowBytes = 24, ListenState = 2, MaxRows = 65536;
    const uint InsufficientBuffer = 122;
    /// <summary>The IPv4 listeners on port bound to loopback or to every address, with their owning pid.</summary>
    public static IReadOnlyList<TcpListenerIdentity> Listeners(int port)
    {
        // The table can grow between the size query and the read; a few retries cover that.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            uint size = 0;
            var status = Native.GetExtendedTcpTable(0, ref size, false, InetFamily, OwnerPidListener, 0);
            if (status != InsufficientBuffer && status != 0) throw new Win32Exception((int)status);
            if (size > 4 + MaxRows * RowBytes) throw new IOException("TCP owner table exceeds bound.");
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)Math.Max(size, 4));
            try
            {
                status = Native.GetExtendedTcpTable(buffer, ref size, false, InetFamily, OwnerPidListener, 0);
                if (status == InsufficientBuffer) continue;
                if (status != 0) throw new Win32Exception((int)status);
                var bytes = new byte[size]; System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, (int)size);
                return ParseTable(bytes, port);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        throw new IOException("TCP owner table kept changing.");
    }
    /// <summary>
    /// Reads a MIB_TCPTABLE_OWNER_PID: a row count, then rows of state, local address, local port
    /// (network order in the low word), remote address, remote port and owning pid.
    /// </summary>
    internal static IReadOnlyList<TcpListenerIdentity> ParseTable(ReadOnlySpan<byte> table, int port)
    {
        if (table.Length < 4) throw new IOException("Malformed TCP owner table.");
        var count = BinaryPrimitives.ReadUInt32LittleEndian(table);
        if (count > MaxRows) throw new IOException("TCP owner table exceeds bound.");
        if (table.Length < 4 + count * RowBytes) throw new IOException("Malformed TCP owner table.");
        var result = new List<TcpListenerIdentity>();
        for (var i = 0; i < count; i++)
        {
            var row = table.Slice(4 + i * RowBytes, RowBytes);
            var address = new IPAddress(row.Slice(4, 4)); var local = BinaryPrimitives.ReadUInt16BigEndian(row.Slice(8, 2));
            if (BinaryPrimitives.ReadUInt32LittleEndian(row) == ListenState && local == port && (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any)))
                result.Add(new(address, local, BinaryPrimitives.ReadInt32LittleEndian(row.Slice(20, 4))));
        }
        return result;
    }
    /// <summary>
    /// The live processes whose image is exePath, compared as full paths ignoring case. The
    /// creation time is the process's start as a FILETIME, the value GetProcessTimes gives.
    /// </summary>
    public static IReadOnlyList<ProcessIdentity> GameProcesses(string exePath)
    {
        var wanted = Path.GetFullPath(exePath); var result = new List<ProcessIdentity>();
        foreach (var process in Process.GetProcesses())
            using (process)
                // Processes this user may not inspect, or that exit meanwhile, cannot be the game it started.
                try { if (process.MainModule?.FileName is { } image && image.Equals(wanted, StringComparison.OrdinalIgnoreCase)) result.Add(new(process.Id, (ulong)process.StartTime.ToFileTimeUtc(), image)); }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { }
        return result;
    }
}
