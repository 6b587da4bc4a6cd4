using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace Alderel.ProductRuntime;
/// <summary>
/// An open handle to one exact process (Windows only). While the handle is held the pid cannot be
/// given to another process, so a check made through it stays true of that process.
/// </summary>
internal sealed class RetainedProcess : IDisposable
{
    const uint TerminateAccess = 0x0001, CloseMessage = 0x0010, QueryLimited = 0x1000, Synchronize = 0x00100000, InvalidParameter = 87, WaitObject0 = 0;
    public SafeProcessHandle Handle { get; }
    public ProcessIdentity Identity { get; }
    RetainedProcess(SafeProcessHandle handle, ProcessIdentity identity) { Handle = handle; Identity = identity; }
    /// <summary>
    /// Opens pid only if it is still the expected process and has not exited; with requireListener
    /// it must also own a loopback or wildcard listener on port.
    /// </summary>
    public static RetainedProcess Open(int pid, ProcessIdentity expected, bool requireListener, int port)
    {
        var handle = Native.OpenProcess(TerminateAccess | QueryLimited | Synchronize, false, (uint)pid);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError(); handle.Dispose();
            // No such pid is gone; any other refusal (access denied) proves nothing either way.
            throw error == InvalidParameter ? new ProcessGoneException() : new Win32Exception(error);
        }
        try
        {
            if (Native.WaitForSingleObject(handle, 0) == WaitObject0 || !ProcessIdentity.Read(handle, pid).Same(expected)) throw new ProcessGoneException();
            if (requireListener && !WindowsProcesses.Listeners(port).Any(l => l.Pid == pid)) throw new IOException("Backend listener bind or process identity differs.");
            return new(handle, expected);
        }
        catch { handle.Dispose(); throw; }
    }
    public bool Exited => Native.WaitForSingleObject(Handle, 0) == WaitObject0;
    /// <summary>Waits up to the timeout for the process to exit.</summary>
    public bool WaitExit(TimeSpan timeout) => Native.WaitForSingleObject(Handle, (uint)timeout.TotalMilliseconds) == WaitObject0;
    /// <summary>Posts WM_CLOSE to every top-level window of the process, the way a user closes it.</summary>
    public void CloseWindows()
    {
        var pid = (uint)Identity.Pid;
        Native.EnumWindows((window, _) => { if (Native.GetWindowThreadProcessId(window, out var owner) != 0 && owner == pid) Native.PostMessageW(window, CloseMessage, 0, 0); return true; }, 0);
    }
    public void Terminate() { if (!Native.TerminateProcess(Handle, 1) && !Exited) throw new Win32Exception(); }
    public void Dispose() => Handle.Dispose();
}
