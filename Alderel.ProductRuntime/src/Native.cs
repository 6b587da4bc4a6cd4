/*
 * Declares the Win32 entry points this runtime calls directly: top-level window enumeration and
 * message posting, process handles with their times, image path, wait, exit code and termination,
 * the extended TCP connection table, and module snapshots of a process. Each import sets
 * SetLastError, so Marshal.GetLastWin32Error reads the failure cause after a false or zero result.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace Alderel.ProductRuntime;
internal static class Native {
 /// <summary>
 /// The callback runs once per top-level window, and returning false from it stops the walk early;
 /// the delegate must stay referenced until the call returns.
 /// </summary>
 [DllImport("user32", EntryPoint="EnumWindows", SetLastError=true)] internal static extern bool EnumWindows(WindowCallback callback, nint parameter);
 [DllImport("user32", EntryPoint="GetWindowThreadProcessId", SetLastError=true)] internal static extern uint GetWindowThreadProcessId(nint window, out uint pid);
 [DllImport("user32", EntryPoint="PostMessageW", SetLastError=true)] internal static extern bool PostMessageW(nint window, uint message, nint wparam, nint lparam);
 [DllImport("kernel32", EntryPoint="OpenProcess", SetLastError=true)] internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
 /// <summary>
 /// Times come back as FILETIME values, counted in 100-nanosecond ticks since 1601 UTC, which
 /// DateTime.FromFileTimeUtc converts.
 /// </summary>
 [DllImport("kernel32", EntryPoint="GetProcessTimes", SetLastError=true)] internal static extern bool GetProcessTimes(SafeProcessHandle handle, out long created, out long exited, out long kernel, out long user);
 /// <summary>
 /// On input the size holds the buffer's capacity in characters; on success it holds the written
 /// length without the terminating null.
 /// </summary>
 [DllImport("kernel32", EntryPoint="QueryFullProcessImageNameW", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern bool QueryFullProcessImageNameW(SafeProcessHandle handle, uint flags, StringBuilder name, ref uint size);
 /// <summary>
 /// A result of 0 means the process has exited; 0x102 means the timeout elapsed first.
 /// </summary>
 [DllImport("kernel32", EntryPoint="WaitForSingleObject", SetLastError=true)] internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
 /// <summary>
 /// While the process is still running, the code returned is 259 (STILL_ACTIVE).
 /// </summary>
 [DllImport("kernel32", EntryPoint="GetExitCodeProcess", SetLastError=true)] internal static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);
 [DllImport("kernel32", EntryPoint="TerminateProcess", SetLastError=true)] internal static extern bool TerminateProcess(SafeProcessHandle handle, uint code);
 [DllImport("kernel32", EntryPoint="CloseHandle", SetLastError=true)] internal static extern bool CloseHandle(nint handle);
 /// <summary>
 /// Calling with a zero table pointer reports the needed byte count in size and returns 122
 /// (ERROR_INSUFFICIENT_BUFFER).
 /// </summary>
 [DllImport("iphlpapi", EntryPoint="GetExtendedTcpTable", SetLastError=true)] internal static extern uint GetExtendedTcpTable(nint table, ref uint size, bool ordered, int family, int tableClass, uint reserved);
 /// <summary>
 /// Returns a raw handle rather than a SafeHandle, so it must be released with CloseHandle; -1
 /// signals failure.
 /// </summary>
 [DllImport("kernel32", EntryPoint="CreateToolhelp32Snapshot", SetLastError=true)] internal static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
 [DllImport("kernel32", EntryPoint="Module32FirstW", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern bool Module32FirstW(nint snapshot, ref ModuleEntry entry);
 [DllImport("kernel32", EntryPoint="Module32NextW", CharSet=CharSet.Unicode, SetLastError=true)] internal static extern bool Module32NextW(nint snapshot, ref ModuleEntry entry);
 /// <summary>
 /// Mirrors MODULEENTRY32W, and Size must be set to Marshal.SizeOf&lt;ModuleEntry&gt;() before
 /// Module32FirstW accepts the struct.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] internal struct ModuleEntry { internal uint Size;internal uint ModuleId;internal uint ProcessId;internal uint GlobalUsage;internal uint ProcessUsage;internal nint BaseAddress;internal uint BaseSize;internal nint Module;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)] internal string ModuleName;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] internal string ExecutablePath; }
 internal delegate bool WindowCallback(nint window, nint parameter);
}
