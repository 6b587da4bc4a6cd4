using System.Security.Authentication;

namespace Alderel.ProductRuntime;

internal sealed record WireHead(string StartLine, List<KeyValuePair<string, string>> Headers)
{
    /// <summary>
    /// Matches names ignoring case. Returns null when the header is absent and throws when it is
    /// repeated.
    /// </summary>
    public string? Single(string name)
    {
        var values = Headers.Where(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).ToArray();
        return values.Length > 1 ? throw new IOException("Duplicate singleton header") : values.SingleOrDefault();
    }
}
internal sealed class HttpFramingException(int status) : IOException("Invalid HTTP framing") { public int Status { get; } = status; }
