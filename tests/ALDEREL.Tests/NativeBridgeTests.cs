using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime.Tests;
public class NativeBridgeTests
{
    const string Profile = "0123456789abcdef01234567", Pin = "0000000000000000000000000000000000000000000000000000000000000000";
    /// <summary>A backend reached only through the bridge or the shop proxy, never through SendAsync.</summary>
    sealed class PinnedBackend(string origin, string pin) : IBackend
    {
        public Uri Origin { get; } = new(origin);
        public string? TlsSha256 => pin;
        public bool External => true;
        public Task VerifyAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Throws so that a request reaching the backend directly fails the test with this message.
        /// </summary>
        public Task<HttpReply> SendAsync(string method, string path, Dictionary<string, string> headers, byte[] body, CancellationToken cancellationToken) => throw new IOException("not reached");
    }

    /// <summary>Sends one raw request to the bridge over TLS and returns the raw reply.</summary>
    internal static async Task<string> ExchangeAsync(int port, string request)
    {
        using var tcp = new TcpClient(); await tcp.ConnectAsync("127.0.0.1", port);
        // Accepts any server certificate, so the exchange does not depend on how the bridge's
        // certificate is trusted.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("127.0.0.1");
        await ssl.WriteAsync(Encoding.ASCII.GetBytes(request));
        // Reads until the bridge closes the connection, so the bridge must close after one reply
        // or this call keeps waiting.
        using var reply = new MemoryStream(); await ssl.CopyToAsync(reply);
        // Latin1 maps each byte to one character, so a compressed body can be turned back into the
        // same bytes.
        return Encoding.Latin1.GetString(reply.ToArray());
    }

    [Fact]
    public async Task FailedExchangeIsRecordedWithItsPathRedacted()
    {
        using var temp = new TempDirectory(); var tls = BridgeTlsAssets.Ensure(temp.Path); var log = temp.Sub("bridge.jsonl");
        await using var bridge = new NativeBridge(new PinnedBackend("https://127.0.0.1:9", Pin), Profile, tls.CertificatePath, tls.PrivateKeyPath, Pin, log, port: 0);
        await bridge.StartAsync();
        // The dot-dot segment after the profile makes the request fail with 400, and the single
        // log line must still carry the path with only the profile masked.
        var reply = await ExchangeAsync(bridge.Port, "GET /client/profile/" + Profile + "/../items HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 400", reply);
        var line = JsonNode.Parse(File.ReadAllLines(log).Single())!.AsObject();
        Assert.Equal("/client/profile/[redacted]/../items", J.String(line, "path"));
        Assert.Equal(400, line["status"]!.GetValue<int>());
        Assert.Equal("io-failure", J.String(line, "failure"));
    }

    [Fact]
    public async Task BridgeScalesAndCompressesARoutedReplyAndRefusesAnUnroutedPath()
    {
        using var temp = new TempDirectory(); Directory.CreateDirectory(temp.Sub("server", "client"));
        File.WriteAllText(temp.Sub("server", "client", "locations.json"), "{\"err\":0,\"data\":{\"locations\":{\"w\":{\"Id\":\"Woods\",\"EscapeTimeLimit\":40}}}}");
        using var server = new StandInServer(temp.Sub("server"));
        var backend = new RemoteBackend(server.Origin, server.Sha256); await backend.WaitReadyAsync(default);
        var tls = BridgeTlsAssets.Ensure(temp.Path);
        await using var bridge = new NativeBridge(backend, Profile, tls.CertificatePath, tls.PrivateKeyPath, server.Sha256, temp.Sub("bridge.jsonl"), port: 0, raidDurationMultiplier: 1.5m);
        await bridge.StartAsync();
        var reply = await ExchangeAsync(bridge.Port, "POST /client/locations HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 2\r\n\r\n{}");
        Assert.StartsWith("HTTP/1.1 200", reply);
        // The body starts after the first blank line; Latin1.GetBytes restores its exact bytes for
        // the zlib stream.
        using var zlib = new System.IO.Compression.ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(reply[(reply.IndexOf("\r\n\r\n") + 4)..])), System.IO.Compression.CompressionMode.Decompress);
        Assert.Equal(60, JsonNode.Parse(zlib)!["data"]!["locations"]!["w"]!["EscapeTimeLimit"]!.GetValue<int>());
        Assert.StartsWith("HTTP/1.1 400", await ExchangeAsync(bridge.Port, "GET /launcher/server/list HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
    }

    [Fact]
    public async Task ShopProxyPassesARootedRedirectOn()
    {
        using var key = RSA.Create(2048);
        using var made = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        var upstream = new TcpListener(IPAddress.Loopback, 0); upstream.Start();
        // One-shot upstream: accepts one TLS connection, reads the request head and answers a 302
        // whose Location is a rooted path.
        var answered = Task.Run(async () =>
        {
            using var client = await upstream.AcceptTcpClientAsync(); await using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(certificate); await HttpWire.ReadHeadAsync(ssl, default);
            await ssl.WriteAsync("HTTP/1.1 302 Found\r\nLocation: /shop/next?a=1\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        });
        var backend = new PinnedBackend("https://127.0.0.1:" + ((IPEndPoint)upstream.LocalEndpoint).Port, RemoteBackend.Digest(certificate));
        await using var proxy = new RemoteProxy(backend, Profile); await proxy.StartAsync();
        // Plain TCP: the test speaks unencrypted HTTP to the proxy, and only the proxy's upstream
        // leg uses TLS.
        using var tcp = new TcpClient(); await tcp.ConnectAsync("127.0.0.1", proxy.Port); var stream = tcp.GetStream();
        await stream.WriteAsync("GET /shop/start HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8.ToArray());
        var reply = await new StreamReader(stream, Encoding.Latin1).ReadToEndAsync();
        // Awaiting the upstream task surfaces any failure on its side before the assertions run.
        await answered; upstream.Stop();
        Assert.StartsWith("HTTP/1.1 302", reply);
        Assert.Contains("Location: /shop/next?a=1\r\n", reply);
    }
}
