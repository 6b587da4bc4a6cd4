/*
 * When `required` is true, takes a machine-wide named mutex, waiting up to 30 seconds. It then
 * checks hash pins on four launcher files and runs the launcher in verification mode to check its
 * JSON receipt. The pins are checked again afterwards. `Verified` becomes true only after every
 * step passes. The mutex stays held until `Dispose`, and any failure in the constructor disposes
 * and rethrows. When protection is not required, no mutex is taken and `Verified` stays false.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Alderel.ProductRuntime;
internal sealed class ProtectionGate:IDisposable
{
    /// <summary>
    /// Mirrors the Win32 `SECURITY_ATTRIBUTES` layout. `Inherit` is marshalled as a 4-byte `BOOL`,
    /// and `Length` must be set to the struct's marshalled size.
    /// </summary>
    private struct SecurityAttributes { public int Length; public nint Descriptor; [MarshalAs(UnmanagedType.Bool)] public bool Inherit; }
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string text,uint revision,out nint descriptor,nint size);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern nint CreateMutexExW(ref SecurityAttributes attributes,string name,uint flags,uint access);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern uint WaitForSingleObject(nint handle,uint milliseconds);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool ReleaseMutex(nint handle);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint handle);
    /// <summary>
    /// `held` records whether this instance owns the mutex, so `Dispose` releases only a mutex it
    /// actually acquired.
    /// </summary>
    private nint handle; private bool held; private readonly string launcher,game; private readonly JsonObject inventory;
    private static readonly string[] Code= ["ALDEREL.Launcher.exe","ALDEREL.Launcher.dll","SPTarkov.Core.dll","ALDEREL.GameConnections.dll"];
    public bool Verified{get;private set;}
    public ProtectionGate(string launcher,string game,JsonObject inventory,bool required)
    {
        this.launcher=launcher; this.game=game; this.inventory=inventory;
        // Without protection the handle stays 0 and `held` false, so `Dispose` does nothing.
        if(!required) return;
        try
        {
            if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Connection protection requires Windows");
            const string sddl="D:P(A;;0x00100001;;;SY)(A;;0x00100001;;;BA)(A;;0x00100001;;;AU)";
            const uint SddlRevision=1;
            const uint WaitTimeout=30000;
            const uint MutexModifyState=0x00000001;const uint Synchronize=0x00100000;
            const uint Wait=0,AbandonedWait=0x00000080;
            if(!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl,SddlRevision,out var descriptor,0))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            // The descriptor allocated by the SDDL conversion is freed in `finally` whether or not
            // the mutex is created. The mutex only needs it during creation.
            try
            {
                var attributes=new SecurityAttributes{Length=Marshal.SizeOf<SecurityAttributes>(),Descriptor=descriptor};
                // The `Global\` prefix shares the mutex across sessions. Requesting only
                // modify-state and synchronize access is enough to wait on and release it.
                handle=CreateMutexExW(ref attributes,"Global\\ALDEREL.GameConnections.LaunchGate",0,MutexModifyState|Synchronize);
                if(handle==0) throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            finally{LocalFree(descriptor);}
            var status=WaitForSingleObject(handle,WaitTimeout);
            // An abandoned wait still grants ownership, so `held` is set first and the `Dispose`
            // in the catch releases the mutex before the exception escapes.
            held=status is Wait or AbandonedWait;
            if(status==AbandonedWait) throw new InvalidOperationException("Abandoned connection protection gate; recover protection before Play");
            if(status!=Wait) throw new InvalidOperationException("Connection protection is busy or unavailable");
            // Pins run before `Verify` so a changed launcher is never executed.
            Pins(); Verify();
        }
        catch{Dispose();throw;}
    }
    /// <summary>
    /// The inventory must list exactly the four Code names. A null hash for ALDEREL.GameConnections.dll
    /// means that file must be absent; every other entry needs a 64-character lowercase hex SHA-256
    /// that matches the file.
    /// </summary>
    private void Pins()
    {
        // Called for their path checks; the returned values are not used.
        SafePaths.Regular(game); SafePaths.Regular(launcher);
        // Set equality ignores order. Because `JsonObject` keys are unique, the inventory must
        // hold exactly the four names.
        if(!File.Exists(game) || !Path.GetFileName(launcher).Equals("ALDEREL.Launcher.exe",StringComparison.OrdinalIgnoreCase)
            || !inventory.Select(x=>x.Key).ToHashSet().SetEquals(Code)) throw new InvalidDataException("Connection protection code inventory differs");
        var folder=Path.GetDirectoryName(launcher)!;
        foreach(var name in Code)
        {
            var path=Path.Combine(folder,name);
            var expected=inventory[name]?.GetValue<string>();
            if(expected==null && name=="ALDEREL.GameConnections.dll")
            {
                if(File.Exists(path)) throw new InvalidDataException("Unexpected connection protection assembly");
                continue;
            }
            // `Uri.IsHexDigit` accepts both cases and `char.IsUpper` then rejects A–F. For
            // example, a pin containing "AB" fails even when it names the right hash.
            if(expected==null || expected.Length!=64 || expected.Any(c=>!Uri.IsHexDigit(c)||char.IsUpper(c)) || SafePaths.Sha256(path)!=expected)
                throw new InvalidDataException("Connection protection binary changed");
        }
    }
    /// <summary>
    /// Reads 512-byte chunks and throws as soon as the total would pass 8192 bytes. Exactly 8192 is
    /// accepted, while 8000 plus a full 512-byte chunk (8512) throws.
    /// </summary>
    private static async Task<byte[]> Bounded(Stream stream,CancellationToken ct)
    {
        using var result=new MemoryStream();var buffer=new byte[512];int n;
        while((n=await stream.ReadAsync(buffer,ct))!=0){if(result.Length+n>8192)throw new InvalidDataException("Connection verifier output exceeds bound");result.Write(buffer,0,n);}return result.ToArray();
    }
    private void Verify()
    {
        // A fresh id per run ties the receipt to this invocation, so an earlier receipt cannot be
        // reused.
        var request=Guid.NewGuid().ToString("N");
        var start=new ProcessStartInfo(launcher){WorkingDirectory=Path.GetDirectoryName(launcher),UseShellExecute=false,
            CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true};
        foreach(var argument in new[]{"--verify-game-connections","--game-path",game,"--request-id",request})start.ArgumentList.Add(argument);
        using var process=Process.Start(start)??throw new InvalidOperationException("Connection verifier did not start");
        try
        {
            // Closing stdin gives the verifier end-of-input at once. The single 20-second token
            // bounds both stream reads and the wait for exit.
            process.StandardInput.Close();using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Both streams are drained concurrently so a child that fills one pipe cannot block
            // while the other is being read.
            var output=Bounded(process.StandardOutput.BaseStream,deadline.Token);
            var error=Bounded(process.StandardError.BaseStream,deadline.Token);
            Task.WhenAll(output,error,process.WaitForExitAsync(deadline.Token)).GetAwaiter().GetResult();
            // Any stderr output fails verification, even when the exit code is 0.
            if(process.ExitCode!=0 || error.Result.Length!=0) throw new InvalidDataException("Connection protection verification failed");
            // A leading UTF-8 byte-order mark is skipped before parsing.
            var bytes=output.Result;int offset=bytes.AsSpan().StartsWith(new byte[]{0xef,0xbb,0xbf})?3:0;
            var receipt=JsonNode.Parse(bytes.AsSpan(offset)) as JsonObject??throw new InvalidDataException("Connection verifier receipt malformed");
            if(receipt["protocol"]?.GetValue<int>()!=1 || J.String(receipt,"requestId")!=request || !J.Bool(receipt,"enabled")
                || receipt["ownedFilterCount"]?.GetValue<int>()!=4 || J.String(receipt,"policyRevision")!="alderel-host-tcp-v2"
                || !Path.GetFullPath(J.String(receipt,"gameExecutable")).Equals(Path.GetFullPath(game),StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Connection protection receipt differs");
            // The pins are checked again so files swapped while the verifier ran are caught before
            // `Verified` is set.
            Pins(); Verified=true;
        }
        finally
        {
            if(!process.HasExited)
            {
                // If the killed verifier has not exited within one second, this exception replaces
                // any exception already propagating from the try block.
                process.Kill();if(!process.WaitForExit(1000)) throw new InvalidOperationException("Connection verifier cleanup remains uncertain");
            }
        }
    }
    public void Dispose()
    {
        // A failed release throws, but the `finally` still clears `held` and closes the handle, so
        // the instance never keeps a handle after `Dispose`.
        try { if(held && !ReleaseMutex(handle)) throw new Win32Exception(Marshal.GetLastPInvokeError());}
        finally
        {
            held=false; if(handle!=0){CloseHandle(handle);handle=0;}
        }
    }
}
