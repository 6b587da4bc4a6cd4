using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
/// <summary>The pinned helper that speaks for the server's settings format.</summary>
public interface IEnvironmentAuthority { JsonObject Call(string operation, string? value = null, byte[]? input = null); string Checksum(byte[] bytes); }
