using System.Net;
namespace Alderel.ProductRuntime;
/// <summary>A TCP socket listening on a local address and port, and the pid that owns it.</summary>
public sealed record TcpListenerIdentity(IPAddress Address, int Port, int Pid);
