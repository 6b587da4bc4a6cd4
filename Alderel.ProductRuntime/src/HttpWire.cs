/*
 * Reads and writes HTTP/1.1 messages directly on a stream under fixed size bounds. It is used to
 * forward a request upstream and to answer a local client. ReadHeadAsync builds a WireHead from
 * CRLF-terminated lines, which LineAsync pulls one byte at a time through ExactAsync.
 * RequestLength and CopyResponseBodyAsync then pick the body framing from that head.
 * WriteRequestAsync and WriteReplyAsync emit their own Host, Content-Length and Connection: close
 * lines, and skip every caller header named in Hop so that framing stays under their control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alderel.ProductRuntime;

/// <summary>
/// Headers stay an ordered list rather than a dictionary so that repeated names survive for Single
/// to detect.
/// </summary>
internal sealed record WireHead(string StartLine, List<KeyValuePair<string, string>> Headers)
{
    /// <summary>
    /// Matches case-insensitively and returns null when the name is absent. It throws when the name
    /// occurs more than once, so two Content-Length lines are refused rather than one being picked.
    /// </summary>
    public string? Single(string name)
    {
        var values = Headers.Where(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).ToArray();
        return values.Length > 1 ? throw new IOException("Duplicate singleton header") : values.SingleOrDefault();
    }
}
/// <summary>
/// Status carries the code the caller should answer with; RequestLength uses 400 for bad framing
/// and 413 for an oversized body.
/// </summary>
internal sealed class HttpFramingException(int status) : IOException("Invalid HTTP framing") { public int Status { get; } = status; }

internal static class HttpWire
{
    /// <summary>
    /// Besides the hop-by-hop fields, this holds Host, Content-Length and Expect because both
    /// writers produce their own framing lines and must not copy a caller's.
    /// </summary>
    internal static readonly HashSet<string> Hop = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Authenticate", "Proxy-Authorization", "TE", "Trailer", "Transfer-Encoding", "Upgrade", "Host", "Content-Length", "Expect"
    };

    /// <summary>
    /// Caps the summed length of a header block, counting each line's CRLF; the chunked reader
    /// applies the same cap to trailers.
    /// </summary>
    internal const int MaxHead = 32 * 1024;

    public static void ValidateTarget(string path)
    {
        // Accepts only an origin-form path of at most 4096 printable ASCII characters, with no
        // backslash or fragment. A leading "//" is refused because it would read as a network-path
        // reference.
        if (path.Length > 4096 || !path.StartsWith('/') || path.StartsWith("//") || path.Any(c => c < 0x20 || c > 0x7e) || path.Contains('\\') || path.Contains('#'))
        {
            throw new IOException("Invalid request target");
        }
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than asked. A zero-byte read means
    /// the stream ended early and raises EndOfStreamException.
    /// </summary>
    public static async Task<byte[]> ExactAsync(Stream stream, int length, CancellationToken ct)
    {
        var bytes = new byte[length];
        var rest = length;
        while (rest > 0)
        {
            var count = await stream.ReadAsync(bytes.AsMemory(length - rest, rest), ct);
            if (count == 0) throw new EndOfStreamException("Truncated request");
            rest -= count;
        }
        return bytes;
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the CRLF is consumed and the following body
    /// stays on the stream. The loop admits maximum + 1 bytes including CRLF, so content may run to
    /// maximum - 1 characters; with maximum 2, "X\r\n" still returns "X".
    /// </summary>
    public static async Task<string> LineAsync(Stream stream, int maximum, CancellationToken ct)
    {
        using var bytes = new MemoryStream();
        var last = -1;
        while (bytes.Length <= maximum)
        {
            var current = (await ExactAsync(stream, 1, ct))[0];
            bytes.WriteByte(current);
            // Drops the trailing CRLF and decodes the rest as ASCII straight from the
            // MemoryStream's buffer.
            if (last == '\r' && current == '\n') return Encoding.ASCII.GetString(bytes.GetBuffer(), 0, checked((int)bytes.Length - 2));
            // A bare LF without a preceding CR is rejected rather than treated as a line end.
            if (current == '\n') throw new IOException("Invalid HTTP newline");
            last = current;
        }
        throw new IOException("HTTP line exceeds bound");
    }

    public static async Task<WireHead> ReadHeadAsync(Stream stream, CancellationToken ct)
    {
        var start = await LineAsync(stream, 8192, ct);
        var headers = new List<KeyValuePair<string, string>>();
        // The start line counts without its CRLF, while every header line below adds two bytes for
        // it.
        var size = start.Length;
        while (true)
        {
            var line = await LineAsync(stream, 8192, ct);
            size += line.Length + 2;
            // This check runs before the blank-line break, so the terminating line counts too. A
            // head with 100 fields passes (100 is not > 100), while a 101st field makes the next
            // line throw.
            if (size > MaxHead || headers.Count > 100) throw new IOException("HTTP headers exceed bound");
            if (line.Length == 0) break;
            var colon = line.IndexOf(':');
            // The name must be a non-empty token. The value may contain tab but no other control
            // character or DEL, and it is stored with surrounding whitespace trimmed.
            if (colon <= 0 || !Regex.IsMatch(line[..colon], @"\A[!#$%&'*+.^_`|~0-9A-Za-z-]+\z") || line[(colon + 1)..].Any(c => c < 0x20 && c != '\t' || c == 0x7f))
                throw new IOException("Invalid HTTP header");
            headers.Add(new(line[..colon], line[(colon + 1)..].Trim()));
        }
        return new(start, headers);
    }

    /// <summary>
    /// Any Transfer-Encoding is refused with 400. A missing Content-Length yields 0 unless required
    /// is set. The digits-only check rejects signs and spaces, and a value over limit gives 413;
    /// for example, "5000" with limit 4096 gives 413.
    /// </summary>
    public static int RequestLength(WireHead head, int limit, bool required = false)
    {
        if (head.Single("Transfer-Encoding") is not null) throw new HttpFramingException(400);
        var text = head.Single("Content-Length");
        if (text is null)
        {
            if (required) throw new HttpFramingException(400);
            return 0;
        }
        long length;
        if (!Regex.IsMatch(text, @"\A[0-9]+\z") || !long.TryParse(text, out length)) throw new HttpFramingException(400);
        if (length > limit) throw new HttpFramingException(413);
        // Cannot overflow, because length has already been checked to be at most the int limit.
        return checked((int)length);
    }

    public static async Task WriteRequestAsync(Stream stream, string method, string path, Uri origin, Dictionary<string, string> headers, byte[] body, CancellationToken ct)
    {
        ValidateTarget(path);
        if (!Regex.IsMatch(method, @"\A[A-Z]+\z")) throw new IOException("Invalid method");
        // Names listed in the caller's Connection value are also dropped. For example, "close,
        // X-Trace" removes an X-Trace header; Connection itself is already in Hop.
        var nominated = (headers.GetValueOrDefault("Connection") ?? "").Split(',').Select(x => x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var head = new StringBuilder($"{method} {path} HTTP/1.1\r\nHost: {origin.Authority}\r\nConnection: close\r\nContent-Length: {body.Length}\r\n");
        foreach (var (k, v) in headers)
        {
            if (Hop.Contains(k) || nominated.Contains(k)) continue;
            // This is stricter than ReadHeadAsync, since tab is refused here too. It throws while
            // the head is still being built, before any byte reaches the stream.
            if (!Regex.IsMatch(k, @"\A[!#$%&'*+.^_`|~0-9A-Za-z-]+\z") || v.Any(c => c < 0x20 || c == 0x7f)) throw new IOException("Unsafe forwarding header");
            head.Append(k).Append(": ").Append(v).Append("\r\n");
        }
        head.Append("\r\n");
        // Encoding.ASCII replaces non-ASCII characters with '?'.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Buffers the whole decoded body in memory, up to limit bytes.
    /// </summary>
    public static async Task<byte[]> ReadResponseBodyAsync(Stream stream, WireHead head, int limit, CancellationToken ct)
    {
        using var output = new MemoryStream();
        await CopyResponseBodyAsync(stream, head, output, limit, ct);
        return output.ToArray();
    }

    /// <summary>
    /// Chooses chunked, Content-Length, or read-to-close framing from the head. total is shared by
    /// the local copier and the chunk loop, so limit bounds the whole body rather than each chunk.
    /// </summary>
    public static async Task CopyResponseBodyAsync(Stream stream, WireHead head, Stream output, long limit, CancellationToken ct)
    {
        long total = 0;
        async Task CopyExactAsync(long count)
        {
            var buffer = new byte[65536];
            while (count > 0)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 120-second timer is renewed for every read, so it limits idle gaps and not
                // total time. It still cancels with ct.
                idle.CancelAfter(TimeSpan.FromSeconds(120));
                // Min keeps the read from consuming bytes past the current chunk or declared
                // length.
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), idle.Token);
                if (read == 0) throw new EndOfStreamException("Truncated upstream response");
                total += read;
                if (total > limit) throw new IOException("Upstream response exceeds bound");
                await output.WriteAsync(buffer.AsMemory(0, read), idle.Token);
                await output.FlushAsync(idle.Token);
                count -= read;
            }
        }
        var transfer = head.Single("Transfer-Encoding");
        var length = head.Single("Content-Length");
        // A head carrying both framing headers is refused rather than resolved.
        if (transfer is not null && length is not null) throw new IOException("Ambiguous upstream framing");
        if (transfer is not null)
        {
            if (!transfer.Equals("chunked", StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsupported upstream transfer coding");
            while (true)
            {
                // A chunk-size line may hold at most 127 characters, and any ";extension" is
                // dropped; for example, "1a;x" gives size "1a", which is 26 bytes.
                var size = (await LineAsync(stream, 128, ct)).Split(';')[0];
                // AllowHexSpecifier reads a 16-digit value with its top bit set as negative, which
                // count < 0 refuses. The limit - total test rejects an oversized chunk before any
                // of it is read.
                if (!long.TryParse(size, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var count) || count < 0 || count > limit - total) throw new IOException("Invalid chunk length");
                if (count == 0)
                {
                    // Trailer lines are read and discarded, bounded by MaxHead.
                    var trailers = 0;
                    while (true)
                    {
                        var line = await LineAsync(stream, 8192, ct);
                        trailers += line.Length + 2;
                        if (trailers > MaxHead) throw new IOException("Trailers exceed bound");
                        if (line.Length == 0) break;
                    }
                    break;
                }
                await CopyExactAsync(count);
                // Each chunk's data must be followed directly by an empty CRLF line.
                if (await LineAsync(stream, 2, ct) != "") throw new IOException("Invalid chunk boundary");
            }
        }
        else if (length is not null)
        {
            // This uses the same digits-only rule as requests, but an oversized value raises
            // IOException instead of a status.
            if (!Regex.IsMatch(length, @"\A[0-9]+\z") || !long.TryParse(length, out var bytes) || bytes > limit) throw new IOException("Invalid upstream length");
            await CopyExactAsync(bytes);
        }
        else
        {
            // Without either header, the body runs until the upstream closes the connection, under
            // the same limit and idle timer.
            var buffer = new byte[65536];
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(TimeSpan.FromSeconds(120));
                var read = await stream.ReadAsync(buffer, idle.Token);
                if (read == 0) break;
                total += read;
                if (total > limit) throw new IOException("Upstream response exceeds bound");
                await output.WriteAsync(buffer.AsMemory(0, read), idle.Token);
                await output.FlushAsync(idle.Token);
            }
        }
    }

    public static async Task WriteReplyAsync(Stream stream, HttpReply response, CancellationToken ct)
    {
        // The reason phrase is always "Response". Content-Type comes from ContentType, so a
        // Content-Type in Headers is skipped below to avoid a second one.
        var head = new StringBuilder($"HTTP/1.1 {response.Status} Response\r\nContent-Type: {response.ContentType}\r\nContent-Length: {response.Body.Length}\r\nConnection: close\r\n");
        foreach (var pair in response.Headers ?? [])
        {
            if (Hop.Contains(pair.Key) || pair.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
            head.Append(pair.Key).Append(": ").Append(pair.Value).Append("\r\n");
        }
        head.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), ct);
        await stream.WriteAsync(response.Body, ct);
    }
}
