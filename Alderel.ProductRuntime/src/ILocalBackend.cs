using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Alderel.ProductRuntime;
/// <summary>Owner-managed ALDEREL Server capability.</summary>
public interface ILocalBackend : IBackend { string Ownership { get; } ProcessIdentity? Identity { get; } string? Directory { get; } bool Alive { get; } JsonObject? Status { get; } Task EnsureAsync(bool allowStart, CancellationToken cancellationToken = default); Task ReleaseAsync(CancellationToken cancellationToken = default); Task WaitReadyAsync(CancellationToken cancellationToken = default); Task StopAsync(bool allowForce = false, CancellationToken cancellationToken = default); Task EnsureAsync(bool allowStart, bool allowAttach, CancellationToken cancellationToken = default); }
