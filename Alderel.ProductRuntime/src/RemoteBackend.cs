/*
 * Connects to an HTTPS server origin over TLS 1.2 or 1.3 and sends one request per connection
 * through HttpWire. Trust rests on the SHA-256 of the server certificate. With no pin, the chain
 * must validate normally and the first successful connection records its digest in TlsSha256; with
 * a pin, only that certificate is accepted. A refused certificate surfaces as
 * CertificateTrustRequiredException carrying its digest. Ready is set only by WaitReadyAsync, and
 * VerifyAsync requires both a pin and Ready.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alderel.ProductRuntime;

public sealed class CertificateTrustRequiredException(Uri origin, string digest) : IOException("Server certificate requires explicit trust before connecting")
{
    public Uri Origin { get; } = origin;
    public string BackendUrl => RemoteBackend.CanonicalText(Origin);
    public string CertificateSha256 { get; } = digest;
}

public sealed class RemoteBackend : IBackend
{
    /// <summary>
    /// Caps an upstream response body at 256 MiB.
    /// </summary>
    public const int ResponseLimit = 256 * 1024 * 1024;
    public Uri Origin { get; }
    public string? TlsSha256 { get; private set; }
    public bool External => true;
    public bool Ready { get; private set; }
    private readonly object trustLock = new();

    public RemoteBackend(string origin, string? tlsSha256 = null)
    {
        Origin = CanonicalOrigin(origin);
        // A pin must be exactly 64 lowercase hex characters.
        if (tlsSha256 is not null && !Regex.IsMatch(tlsSha256, "\\A[a-f0-9]{64}\\z")) throw new ArgumentException("Invalid trusted certificate SHA256");
        TlsSha256 = tlsSha256;
    }
    public static string CanonicalText(Uri origin) => "https://" +
        (origin.HostNameType == UriHostNameType.IPv6 ? "[" + origin.IdnHost.Trim('[', ']') + "]" : origin.IdnHost.ToLowerInvariant()) +
        ":" + origin.Port;

    public static Uri CanonicalOrigin(string value)
    {
        if (value.Length > 512 || value.Any(c => c <= ' ') || value.Contains('\\')
            || value.Contains('%') || !value.StartsWith("https://", StringComparison.Ordinal)) throw new ArgumentException("HTTPS server origin is required");
        var suffix = value[8..];
        if (suffix.IndexOfAny(['/', '?', '#', '@']) >= 0 || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || uri.Port < 1 || uri.Port > 65535) throw new ArgumentException("Server address must be an HTTPS origin");
        if (!Regex.IsMatch(suffix, "(?:\\]:|^[^:]+:)[0-9]+$")) throw new ArgumentException("Explicit server port is required");
        if (uri.HostNameType == UriHostNameType.Unknown || uri.Host.Length > 253)
            throw new ArgumentException("Invalid server hostname");
        var host = uri.IdnHost.ToLowerInvariant();
        if (uri.HostNameType == UriHostNameType.Dns && host.Split('.').Any(p => !Regex.IsMatch(p, "\\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\z")))
            throw new ArgumentException("Invalid server hostname");
        return new UriBuilder("https", host, uri.Port).Uri;
    }
    internal static string Digest(X509Certificate certificate) => Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData()));
    /// <summary>
    /// With a pin set, chain errors are ignored and only the digests are compared, in fixed time.
    /// observed is filled even on rejection so ConnectAsync can report the digest.
    /// </summary>
    internal bool ValidateCertificate(X509Certificate? certificate, SslPolicyErrors errors, out string? observed)
    {
        observed = certificate is null ? null : Digest(certificate);
        return observed is not null && (TlsSha256 is null ? errors == SslPolicyErrors.None
            : CryptographicOperations.FixedTimeEquals(Convert.FromHexString(TlsSha256), Convert.FromHexString(observed)));
    }

    public async Task<SslStream> ConnectAsync(CancellationToken cancellationToken)
    {
        // The socket is disposed on any failure. On success, the returned SslStream was created
        // with leaveInnerStreamOpen false, so disposing it also disposes the network stream.
        var tcp = new TcpClient();
        string? observed = null;
        try
        {
            await tcp.ConnectAsync(Origin.IdnHost, Origin.Port, cancellationToken);
            // The callback writes the seen digest into observed through the closure.
            var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, errors) => ValidateCertificate(cert, errors, out observed));
            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = Origin.IdnHost, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                }, cancellationToken);
            }
            catch (AuthenticationException) when (observed is not null)
            {
                // The handshake failed after a certificate was seen, so the caller gets that
                // digest to decide on trust.
                ssl.Dispose(); throw new CertificateTrustRequiredException(Origin, observed);
            }
            // The lock makes concurrent first connections agree. The first one records the pin,
            // and a later one with a different certificate is refused.
            lock (trustLock)
            {
                if (observed is null) throw new IOException("Missing server certificate");
                if (TlsSha256 is not null && TlsSha256 != observed) { ssl.Dispose(); throw new CertificateTrustRequiredException(Origin, observed); }
                TlsSha256 = observed;
            }
            return ssl;
        }
        catch { tcp.Dispose(); throw; }
    }

    public async Task VerifyAsync(CancellationToken cancellationToken)
    {
        // Fails until a pin exists and WaitReadyAsync has succeeded since the last Detach.
        if (TlsSha256 is null || !Ready) throw new IOException("External connection is not verified");
        await Task.CompletedTask; cancellationToken.ThrowIfCancellationRequested();
    }

    public async Task<HttpReply> SendAsync(string method, string path, Dictionary<string, string> headers,
        byte[] body, CancellationToken cancellationToken)
    {
        // phase names the step in progress and is stored in exception.Data["RuntimeUpstreamPhase"]
        // when anything throws.
        var phase = "target";
        try
        {
            HttpWire.ValidateTarget(path);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This 30-second deadline covers the whole exchange, body included, because HttpWire's
            // idle timers are linked to it.
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            phase = "connect";
            await using var stream = await ConnectAsync(deadline.Token);
            phase = "request-write";
            await HttpWire.WriteRequestAsync(stream, method, path, Origin, headers, body, deadline.Token);
            phase = "response-head";
            var response = await HttpWire.ReadHeadAsync(stream, deadline.Token);
            phase = "response-status";
            // The status is the second space-separated token; for example, "HTTP/1.1 204 No
            // Content" gives 204.
            if (!int.TryParse(response.StartLine.Split(' ').ElementAtOrDefault(1), out var status)) throw new IOException("Invalid upstream status");
            phase = "response-body";
            // HEAD replies and statuses 204 and 304 carry no body, so none is read.
            var responseBody = method == "HEAD" || status is 204 or 304 ? [] : await HttpWire.ReadResponseBodyAsync(stream, response, ResponseLimit, deadline.Token);
            phase = "response-content-type";
            return new HttpReply(status, responseBody, response.Single("Content-Type") ?? "application/octet-stream")
                { Headers = response.Headers };
        }
        catch (Exception exception) { exception.Data["RuntimeUpstreamPhase"] = phase; throw; }
    }

    /// <summary>
    /// Posts "{}" to the ping route with compression off. It requires exactly one top-level
    /// "response" property, matched case-insensitively, whose string value is "Pong!".
    /// </summary>
    public async Task WaitReadyAsync(CancellationToken cancellationToken)
    {
        var reply = await SendAsync("POST", "/launcher/v2/ping", new()
        {
            ["Content-Type"] = "application/json",
            ["requestcompressed"] = "0", ["responsecompressed"] = "0"
        }, "{}"u8.ToArray(), cancellationToken);
        if (reply.Status != 200) throw new IOException("Server launcher readiness status is invalid");
        using var json = JsonDocument.Parse(reply.Body);
        var response = json.RootElement.EnumerateObject().Where(
            property => property.Name.Equals("response", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (response.Length != 1 || response[0].Value.ValueKind != JsonValueKind.String
            || response[0].Value.GetString() != "Pong!") throw new IOException("Server launcher protocol readiness check failed");
        Ready = true;
    }

    /// <summary>
    /// Clears Ready but keeps TlsSha256, so a later WaitReadyAsync reuses the pin.
    /// </summary>
    public void Detach() => Ready = false;
}
