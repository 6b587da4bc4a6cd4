namespace Alderel.ProductRuntime;
/// <summary>A game server reached over pinned HTTPS, local or external.</summary>
public interface IBackend { Uri Origin { get; } string? TlsSha256 { get; } bool External { get; } Task VerifyAsync(CancellationToken cancellationToken); Task<HttpReply> SendAsync(string method, string path, Dictionary<string, string> headers, byte[] body, CancellationToken cancellationToken); }
