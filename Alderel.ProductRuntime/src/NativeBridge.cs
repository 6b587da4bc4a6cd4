/*
 * Runs a loopback TLS server that takes HTTP/1.1 requests from a local client and forwards allowed
 * game-API paths to a backend, whose TLS certificate hash must match a fixed pin before and after
 * every upstream call. An accept loop hands each connection to ServeAsync, with at most 64 running
 * at once. ServeAsync either tunnels a websocket upgrade through RemoteProxy or reads one request
 * and passes it to DispatchAsync. DispatchAsync adjusts successful responses, checks and rewrites
 * advertised URLs on some routes, and may zlib-compress JSON replies. StartAsync must run before
 * serving, and StopAsync cancels the work and waits for it, while every exchange may be logged as
 * a redacted JSON line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alderel.ProductRuntime;

public sealed partial class NativeBridge : IAsyncDisposable {
  /// <summary>
  /// MaxInput (4 MiB) bounds request bodies, both when framing and in DispatchAsync, where a larger
  /// body gets a 413. MaxResponse (256 MiB) bounds upstream bodies after they are received.
  /// </summary>
  private const int MaxInput = 4 * 1024 * 1024, MaxResponse = 256 * 1024 * 1024;
  private readonly IBackend backend;
  private readonly string profile, pin;
  private readonly X509Certificate2 certificate;
  private readonly string diagnostics;
  private readonly TcpListener listener;
  private readonly CancellationTokenSource stop = new();
  /// <summary>
  /// Keyed by a per-connection serial so StopAsync can await in-flight connections; each entry is
  /// removed when its connection ends.
  /// </summary>
  private readonly System.Collections.Concurrent.ConcurrentDictionary<int, Task> tasks = new();
  /// <summary>
  /// Caps concurrent connections at 64; a connection that arrives when no slot is free is closed at
  /// once, not queued.
  /// </summary>
  private readonly SemaphoreSlim slots = new(64);
  private readonly object logLock = new();
  private readonly bool diagnosticSuccess;
  private readonly decimal raidDurationMultiplier;
  private Task? loop;
  private int serial;
  private RemoteProxy? proxy;
  /// <summary>
  /// Routes whose JSON bodies advertise URLs; HTTP replies and websocket RESPONSE messages on these
  /// routes both pass through RewriteUrls.
  /// </summary>
  internal static readonly HashSet<string> UrlRoutes = new() {
    "/client/game/mode", "/client/game/config", "/v2/client/shop/token", "/v2/client/shop/token/generate", "/client/notifier/channel/create"
  };

  public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
  public int? ProxyPort => proxy?.Port;
  /// <summary>
  /// False before StartAsync, and false once either the accept loop or the proxy has stopped.
  /// </summary>
  public bool Alive => loop is { IsCompleted: false } && proxy is { Alive: true };

  public NativeBridge(IBackend backend, string profileId, string certPath, string keyPath,
                      string upstreamPin, string diagnosticPath, int port = 443,
                      bool diagnosticSuccess = false, decimal raidDurationMultiplier = 1m) {
    // The profile id must be exactly 24 hex characters and the pin exactly 64 lowercase hex
    // characters; the pin is later compared to backend.TlsSha256 by plain string equality.
    if (!Regex.IsMatch(profileId, "\\A[a-fA-F0-9]{24}\\z") || !Regex.IsMatch(upstreamPin, "\\A[a-f0-9]{64}\\z"))
      throw new ArgumentException("Selected profile and upstream certificate pin required");
    this.backend = backend; profile = profileId; pin = upstreamPin; diagnostics = diagnosticPath;
    this.diagnosticSuccess = diagnosticSuccess; this.raidDurationMultiplier = RaidDuration.Validate(raidDurationMultiplier);
    SafePaths.Regular(certPath); SafePaths.Regular(keyPath);
    // The PEM pair is exported to PKCS#12 and reloaded as an exportable key before being used as
    // the server certificate; the temporary pair is disposed when the constructor returns.
    using var pair = X509Certificate2.CreateFromPemFile(certPath, keyPath);
    certificate = X509CertificateLoader.LoadPkcs12(pair.Export(X509ContentType.Pfx), null,
      X509KeyStorageFlags.Exportable);
    // Binds to loopback only, but nothing listens until StartAsync calls Start.
    listener = new TcpListener(IPAddress.Loopback, port);
  }

  /// <summary>
  /// Order matters: the backend pin is checked before anything starts, then the proxy, then the
  /// listener. If the proxy or listener fails, the proxy is stopped and the error is rethrown.
  /// </summary>
  public async Task StartAsync(CancellationToken ct = default) {
    await backend.VerifyAsync(ct);
    if (backend.TlsSha256 != pin) throw new IOException("Backend certificate identity changed");
    try {
      proxy = new RemoteProxy(backend, profile);
      await proxy.StartAsync(ct);
      listener.Start();
      // Not awaited here; the task is kept so Alive and StopAsync can observe it.
      loop = AcceptAsync();
    } catch {
      if (proxy != null) await proxy.StopAsync();
      throw;
    }
  }

  /// <summary>
  /// Ends quietly on cancellation, or on a socket error once stop was requested; any other
  /// exception faults the loop task.
  /// </summary>
  private async Task AcceptAsync() {
    try {
      while (!stop.IsCancellationRequested) {
        var socket = await listener.AcceptTcpClientAsync(stop.Token);
        if (!slots.Wait(0)) { socket.Dispose(); continue; }
        int id = Interlocked.Increment(ref serial);
        var task = ServeAsync(socket);
        tasks[id] = task;
        // Runs however ServeAsync ends, so the slot is always released. The entry is stored before
        // the continuation is attached, so even an already finished task is removed.
        _ = task.ContinueWith(_ => {
          tasks.TryRemove(id, out _);
          slots.Release();
        }, TaskScheduler.Default);
      }
    } catch (OperationCanceledException) {
    } catch (SocketException) when (stop.IsCancellationRequested) {
    }
  }

  /// <summary>
  /// Serves exactly one request per connection. stage, status and the byte counts record how far
  /// the exchange got, for the diagnostics line.
  /// </summary>
  private async Task ServeAsync(TcpClient socket) {
    using (socket) {
      var stream = new SslStream(socket.GetStream(), false);
      try {
        string stage = "tls", method = "UNKNOWN", path = "/";
        // Defaults to 502, so a failure that no rule below classifies is reported as a gateway
        // error.
        int status = 502, inputLength = 0;
        int? upstreamStatus = null, upstreamBytes = null;
        int responseBytes = 0;
        bool recorded = false;
        try {
          using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
          // One 30-second budget covers the handshake, request read, upstream call and reply write
          // together; the websocket tunnel uses only stop.Token and is not bound by it.
          deadline.CancelAfter(TimeSpan.FromSeconds(30));
          await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions {
            ServerCertificate = certificate,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
          }, deadline.Token);
          stage = "frame";
          var head = await HttpWire.ReadHeadAsync(stream, deadline.Token);
          var parts = head.StartLine.Split(' ');
          // Exactly three space-separated parts ending in HTTP/1.1 are accepted; "GET /client/x
          // HTTP/1.0" throws while stage is "frame", which maps to 400.
          if (parts.Length != 3 || parts[2] != "HTTP/1.1") throw new IOException("Invalid request line");
          method = parts[0];
          path = parts[1];
          // Upgrades are detected before any path check, and the tunnel runs until stop. Each
          // server message passes through RewriteServerMessage with the current ProxyPort, and 101
          // is logged by the finally block.
          if (head.Single("Upgrade")?.Equals("websocket", StringComparison.OrdinalIgnoreCase) == true) {
            stage = "websocket";
            await RemoteProxy.TunnelWebSocketAsync(stream, head, backend, profile, false,
              payload => RewriteServerMessage(payload, backend.Origin, ProxyPort),
              stop.Token);
            status = 101;
            return;
          }
          path = NormalizeNativeTarget(path);
          if (!NativePath(path) || method is not ("GET" or "POST" or "PUT")) {
            status = 400;
            throw new FrameException(400);
          }
          // Only non-GET methods may carry a body, and a GET that declares a length is rejected
          // with 400.
          var length = HttpWire.RequestLength(head, MaxInput, method != "GET");
          if (method == "GET" && length != 0) throw new FrameException(400);
          var headers = RemoteProxy.UniqueHeaders(head);
          stage = "body-read";
          var body = await HttpWire.ExactAsync(stream, length, deadline.Token);
          inputLength = body.Length;
          // The callbacks let DispatchAsync update stage and upstream figures, so a failure log
          // shows how far the upstream call got.
          var reply = await DispatchAsync(method, path, headers, body, deadline.Token,
            item => stage = item, value => upstreamStatus = value,
            value => upstreamBytes = value);
          status = reply.Status;
          responseBytes = reply.Body.Length;
          stage = "response-write";
          await HttpWire.WriteReplyAsync(stream, reply, deadline.Token);
          // Sends the TLS close after the single reply; the connection is never reused.
          await stream.ShutdownAsync().WaitAsync(deadline.Token);
        } catch (Exception error) when (error is IOException or OperationCanceledException or
                                        SocketException or
                                        System.Security.Authentication.AuthenticationException or
                                        JsonException or InvalidOperationException or ArgumentException or WebSocketException) {
          // FrameException and HttpFramingException keep their own status. EndOfStreamException
          // while reading the body gives 400, and anything else gives 400 in the "frame" stage or
          // 502 otherwise. For example, an IOException in the "upstream" stage yields 502.
          status = error is HttpFramingException framing ? framing.Status
                 : error is FrameException frame ? frame.Status
                 : error is EndOfStreamException && stage == "body-read" ? 400
                 : stage == "frame" ? 400 : 502;
          Record(method, path, status, stage, inputLength, upstreamStatus, ExceptionKind(error),
            responseBytes, upstreamBytes, error);
          recorded = true;
          // An error reply is attempted only while not stopping, with its own 3-second budget;
          // failures to send it are ignored.
          if (!stop.IsCancellationRequested) {
            try {
              using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
              deadline.CancelAfter(TimeSpan.FromSeconds(3));
              await HttpWire.WriteReplyAsync(stream, Error(status), deadline.Token);
              await stream.ShutdownAsync().WaitAsync(deadline.Token);
            } catch (Exception sendError) when (sendError is IOException or OperationCanceledException or
                                                InvalidOperationException) {
            }
          }
        } finally {
          // Logs the exchanges the catch did not log, but only with statuses from 100 to 499. A
          // 5xx reply passed through normally from upstream is therefore never recorded.
          if (!recorded && status is >= 100 and < 500)
            Record(method, path, status, stage, inputLength, upstreamStatus, null,
              responseBytes, upstreamBytes, null);
        }
      } finally {
        await stream.DisposeAsync();
      }
    }
  }

  /// <summary>
  /// For example, status 400 produces the body {"err":400,"data":null}.
  /// </summary>
  private static HttpReply Error(int status) => new(status,
    Encoding.UTF8.GetBytes($"{{\"err\":{status},\"data\":null}}"), "application/json");

  /// <summary>
  /// Path, method and body are checked again here because callers other than ServeAsync can reach
  /// this method directly.
  /// </summary>
  internal async Task<HttpReply> DispatchAsync(string method, string path,
                                               Dictionary<string, string> headers,
                                               byte[] body, CancellationToken ct,
                                               Action<string>? setStage = null,
                                               Action<int>? setUpstream = null,
                                               Action<int>? setUpstreamBytes = null) {
    path = NormalizeNativeTarget(path);
    if (!NativePath(path) || method is not ("GET" or "POST" or "PUT") || method == "GET" && body.Length != 0)
      return Error(400);
    // requestcompressed may only be absent, "0" or "1"; when present it is forwarded unchanged.
    headers.TryGetValue("requestcompressed", out var requestCompressed);
    var contentType = headers.GetValueOrDefault("Content-Type") ?? "application/json";
    if (body.Length > MaxInput) return Error(413);
    if ((requestCompressed is not (null or "0" or "1")) || contentType.Length > 128 ||
        contentType.Any(c => c < 0x20))
      return Error(400);
    // Upstream receives only these headers. The profile id is sent as the session cookie, and
    // responsecompressed is always "0"; any compression is applied locally after the transforms.
    var forwarded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      ["Cookie"] = "PHPSESSID=" + profile,
      ["Content-Type"] = contentType,
      ["responsecompressed"] = "0"
    };
    if (requestCompressed != null) forwarded["requestcompressed"] = requestCompressed;
    // The pin is checked before and after the call, so a certificate change at either point throws
    // and ends as a 502.
    setStage?.Invoke("upstream-identity-before");
    await backend.VerifyAsync(ct);
    if (backend.TlsSha256 != pin) throw new IOException("Backend pin changed");
    setStage?.Invoke("upstream");
    var response = await backend.SendAsync(method, path, forwarded, body, ct);
    setUpstream?.Invoke(response.Status);
    setUpstreamBytes?.Invoke(response.Body.Length);
    setStage?.Invoke("upstream-identity-after");
    await backend.VerifyAsync(ct);
    if (backend.TlsSha256 != pin) throw new IOException("Backend pin changed");
    var bytes = response.Body;
    if (bytes.Length > MaxResponse) throw new IOException("Upstream response exceeds bound");
    // The query is dropped so route matching for the transforms and UrlRoutes sees only the path.
    var route = path.Split('?')[0];
    // Compatibility transforms run only on 200 responses; other statuses pass through untouched.
    if (response.Status == 200) {
      setStage?.Invoke("compatibility");
      bytes = ExfilCompat.Transform(route, bytes);
      bytes = RaidDuration.Transform(route, bytes, raidDurationMultiplier);
      if (route == "/client/achievement/list") bytes = AchievementCompat(bytes);
    }
    // Runs for any status on these routes, so a non-JSON body here throws JsonException and
    // becomes a 502.
    if (UrlRoutes.Contains(route)) {
      setStage?.Invoke("url-validation");
      bytes = RewriteUrls(bytes, backend.Origin, ProxyPort);
    }
    var type = response.ContentType;
    // An overlong content type, or one with control characters, is replaced rather than forwarded.
    if (type.Length > 128 || type.Any(c => c < 0x20)) type = "application/octet-stream";
    var mediaType = type.Split(';')[0].Trim().ToLowerInvariant();
    // Compresses when the media type is JSON (for example "application/json; charset=utf-8" gives
    // "application/json"), the client did not send responsecompressed "0", and the status is not
    // 204 or 304. A missing header counts as asking for compression.
    if ((mediaType is "application/json" or "text/json" || mediaType.EndsWith("+json")) &&
        headers.GetValueOrDefault("responsecompressed") != "0" &&
        response.Status is not (204 or 304)) {
      using var output = new MemoryStream();
      using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
        zlib.Write(bytes);
      bytes = output.ToArray();
    }
    return new HttpReply(response.Status, bytes, type);
  }

  /// <summary>
  /// Collapses leading slashes, for example "//client/x" to "/client/x", but only if the result is
  /// a valid native path; otherwise the target is returned unchanged.
  /// </summary>
  internal static string NormalizeNativeTarget(string target) {
    if (target.Length > 512 || !target.StartsWith("//", StringComparison.Ordinal)) return target;
    var normalized = "/" + target.TrimStart('/');
    return NativePath(normalized) ? normalized : target;
  }

  public static bool NativePath(string target) {
    if (target.Length > 512) return false;
    try { HttpWire.ValidateTarget(target); } catch (IOException) { return false; }
    var path = target.Split('?')[0];
    // Unescapes up to three times so encoded dot segments are caught: "%252e" becomes "%2e" and
    // then ".", which the segment check rejects.
    for (var i = 0; i < 3; i++) path = Uri.UnescapeDataString(path);
    return new[] { "/client/", "/singleplayer/", "/v2/", "/files/" }.Any(p => path.StartsWith(p, StringComparison.Ordinal)) &&
      !path.Contains('\\') && !path.Any(c => c < 0x20) &&
      !path.Split('/').Any(p => p is "." or "..");
  }

  /// <summary>
  /// Matches a prefix exactly or followed by "/", so a prefix P matches "P" and "P/a" but not "Pa".
  /// </summary>
  private static bool Browser(string path) {
    return RemoteProxy.ShopPrefixes.Any(prefix =>
      path == prefix || path.StartsWith(prefix + "/", StringComparison.Ordinal));
  }

  public static byte[] RewriteUrls(byte[] body, Uri approved, int? proxyPort) {
    var root = JsonNode.Parse(body) ?? throw new JsonException("Missing response");
    root = RewriteNode(root, approved, proxyPort)!;
    if (proxyPort is { } port &&
        root is JsonObject response &&
        response["data"] is JsonObject data &&
        data["backend"] is JsonObject backendNode &&
        backendNode["Static"] is JsonValue staticBackend &&
        staticBackend.TryGetValue<string>(out var staticValue) &&
        Uri.TryCreate(staticValue, UriKind.Absolute, out var staticUri) && staticUri.IsLoopback) {
      backendNode["Static"] = $"http://127.0.0.1:{port}";
    }
    return Encoding.UTF8.GetBytes(root.ToJsonString());
  }

  public static byte[] RewriteServerMessage(byte[] payload, Uri origin, int? proxyPort) {
    // The strict decoder throws on invalid UTF-8. The split keeps the JSON body whole as the
    // fourth part, and only messages of the form "RESPONSE x route body" with a listed route are
    // rewritten.
    var parts = new UTF8Encoding(false, true).GetString(payload).Split(' ', 4);
    return parts.Length == 4 && parts[0] == "RESPONSE" && UrlRoutes.Contains(parts[2])
      ? Encoding.UTF8.GetBytes(string.Join(' ', parts.Take(3)) + " " +
        Encoding.UTF8.GetString(RewriteUrls(Encoding.UTF8.GetBytes(parts[3]), origin, proxyPort)))
      : payload;
  }

  /// <summary>
  /// Returns the body unchanged when err is not "0". It walks the elements backwards so RemoveAt
  /// does not skip entries, and drops any achievement whose conditions contain a LeagueRank
  /// condition at any depth. Any schema mismatch throws.
  /// </summary>
  private static byte[] AchievementCompat(byte[] bytes) {
    var envelope = JsonNode.Parse(bytes) as JsonObject ?? throw new JsonException("Achievement envelope required");
    if (!envelope.ContainsKey("err")) throw new JsonException("Achievement envelope required");
    if (envelope["err"]?.ToString() != "0") return bytes;
    var elements = envelope["data"]?["elements"] as JsonArray ??
      throw new JsonException("Achievement elements required");
    for (var i = elements.Count - 1; i >= 0; i--) {
      var item = elements[i] as JsonObject ?? throw new JsonException("Achievement entry required");
      if (item["id"] is not JsonValue v || !v.TryGetValue<string>(out var text) || text.Length > 64 ||
          item["conditions"] is not JsonObject conditions)
        throw new JsonException("Achievement schema differs");
      if (ContainsLeagueRank(conditions)) elements.RemoveAt(i);
    }
    return Encoding.UTF8.GetBytes(envelope.ToJsonString());
  }

  /// <summary>
  /// Recurses through objects and arrays; only strings beginning with http, https, ws or wss
  /// followed by "://" are examined, and all other nodes are returned as they are.
  /// </summary>
  private static JsonNode? RewriteNode(JsonNode? node, Uri approved, int? proxyPort) {
    if (node is JsonObject obj) foreach (var key in obj.Select(p => p.Key).ToArray()) obj[key] = RewriteNode(obj[key], approved, proxyPort);
    else if (node is JsonArray arr) for (var i = 0; i < arr.Count; i++) arr[i] = RewriteNode(arr[i], approved, proxyPort);
    else if (node is JsonValue value && value.TryGetValue<string>(out var text) &&
             Regex.IsMatch(text, "\\A(?:http|ws)s?://", RegexOptions.IgnoreCase)) {
      // URLs with user info or a fragment, or that do not parse, are rejected outright.
      if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || url.UserInfo.Length != 0 || url.Fragment.Length != 0)
        throw new IOException("Unsafe advertised URL");
      // The approved origin requires a secure scheme plus the approved host and port.
      bool approvedOrigin = url.Scheme is "https" or "wss" && url.IdnHost == approved.IdnHost &&
        url.Port == approved.Port;
      bool loopback = url.IsLoopback;
      bool browser = Browser(url.AbsolutePath);
      if (approvedOrigin && url.Scheme == "wss" && !browser &&
          !url.AbsolutePath.StartsWith("/ws/session/", StringComparison.Ordinal))
        throw new IOException("Unsupported websocket advertisement");
      bool local = loopback && url.Port == 6970 && browser;
      if (!approvedOrigin && !local && (!loopback || url.Port is not (80 or 443 or 6969)))
        throw new IOException("Unapproved advertised origin");
      if ((approvedOrigin || local) && proxyPort != null && browser)
        return JsonValue.Create((url.Scheme is "ws" or "wss" ? "ws" : "http") + "://127.0.0.1:" +
          proxyPort + url.PathAndQuery)!;
      if (approvedOrigin || url.Port == 6969) return JsonValue.Create((url.Scheme is "ws" or "wss" ? "wss" : "https") +
        "://127.0.0.1" + url.PathAndQuery)!;
    }
    return node;
  }

  internal static bool ContainsLeagueRank(JsonNode? node) {
    // Searches nested objects and arrays for any object whose conditionType is "LeagueRank".
    return node is JsonObject o && (o["conditionType"]?.ToString() == "LeagueRank" || o.Any(p => ContainsLeagueRank(p.Value))) ||
           node is JsonArray a && a.Any(ContainsLeagueRank);
  }

  /// <summary>
  /// FrameException and other framing errors fall through to "ProtocolError".
  /// </summary>
  private static string ExceptionKind(Exception error) => error switch {
    EndOfStreamException => "TruncatedRequest", OperationCanceledException => "TimeoutError",
    System.Security.Authentication.AuthenticationException => "TlsError",
    JsonException => "JsonError", SocketException => "SocketError", _ => "ProtocolError"
  };

  /// <summary>
  /// Appends one JSON line per exchange to the diagnostics file, with the path redacted. Exchanges
  /// without an error are written only when diagnosticSuccess is set, and a failed write never
  /// fails the exchange.
  /// </summary>
  private void Record(string method, string path, int status, string stage, int inputBytes, int? upstreamStatus,
                      string? kind, int responseBytes, int? upstreamBytes, Exception? error) {
    if (error is null && !diagnosticSuccess) return;
    var line = new JsonObject {
      ["utc"] = DateTimeOffset.UtcNow.ToString("O"), ["method"] = method, ["path"] = SafeDiagnosticPath(path),
      ["status"] = status, ["stage"] = stage, ["inputBytes"] = inputBytes, ["upstreamStatus"] = upstreamStatus,
      ["kind"] = kind, ["responseBytes"] = responseBytes, ["upstreamBytes"] = upstreamBytes
    };
    // The failure code and upstream phase are added only for failed exchanges.
    if (error is not null) { line["failure"] = FailureCode(error); line["upstreamPhase"] = UpstreamPhase(error); }
    // The lock keeps appends from concurrent connections from interleaving.
    try { lock (logLock) File.AppendAllText(diagnostics, line.ToJsonString() + "\n"); }
    catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException) { }
  }

  /// <summary>
  /// Example: "/client/trading/12345?x=1" becomes "/client/trading/[redacted]". Numeric, long hex
  /// and GUID-like segments, segments containing "%", and any segment after session, account, token
  /// or profile are redacted, and the result is cut to 160 characters.
  /// </summary>
  public static string SafeDiagnosticPath(string target) {
    var path = target.Split('?')[0].Split('#')[0];
    if (!new[] { "/client/", "/singleplayer/", "/v2/", "/files/" }.Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal)) ||
        path.Any(c => c is < ' ' or > '~')) return "[invalid-path]";
    var parts = path.Split('/');
    for (var i = 0; i < parts.Length; i++) {
      if (parts[i].Contains('%') || Regex.IsMatch(parts[i], "\\A(?:[0-9]+|[a-fA-F0-9]{24,64}|[a-fA-F0-9-]{36})\\z") ||
          i > 0 && Regex.IsMatch(parts[i - 1], "\\A(?:session|account|token|profile)\\z",
            RegexOptions.IgnoreCase)) parts[i] = "[redacted]";
    }
    var sanitized = string.Join('/', parts);
    return sanitized.Length <= 160 ? sanitized : sanitized[..160];
  }

  internal static string? UpstreamPhase(Exception error) {
    // Only phase names from this fixed list are reported; any other value in the exception's Data
    // gives null.
    return error.Data["RuntimeUpstreamPhase"] is string phase &&
      new[] { "target", "connect", "request-write", "response-head", "response-status",
        "response-body", "response-content-type", "prelistener", "certificate-anchor",
        "transport", "postlistener" }.Contains(phase)
      ? phase : null;
  }

  internal static string FailureCode(Exception error) {
    // Known messages are matched before types, so an EndOfStreamException reading "Truncated
    // request" reports unexpected-end-of-stream, while other IOExceptions report io-failure.
    return error.Message switch {
      "Duplicate singleton header" => "duplicate-singleton-header",
      "Invalid HTTP newline" => "invalid-http-newline",
      "HTTP line exceeds bound" => "http-line-limit",
      "HTTP headers exceed bound" => "http-header-limit",
      "Invalid HTTP header" => "invalid-http-header",
      "Invalid upstream status" => "invalid-upstream-status",
      "Ambiguous upstream framing" => "ambiguous-upstream-framing",
      "Unsupported upstream transfer coding" => "unsupported-transfer-coding",
      "Invalid chunk length" => "invalid-chunk-length",
      "Invalid chunk boundary" => "invalid-chunk-boundary",
      "Trailers exceed bound" => "trailer-limit",
      "Invalid upstream length" => "invalid-upstream-length",
      "Upstream response exceeds bound" => "upstream-body-limit",
      "Truncated upstream response" => "truncated-upstream-body",
      "Truncated request" => "unexpected-end-of-stream",
      "Backend listener bind or process identity differs." => "backend-listener-identity",
      "Retained process identity is no longer live." => "backend-process-identity",
      "TCP owner table kept changing." => "tcp-owner-table-changing",
      "TCP owner table exceeds bound." => "tcp-owner-table-limit",
      "Malformed TCP owner table." => "malformed-tcp-owner-table",
      _ => error is OperationCanceledException ? "cancelled" :
        error is System.Security.Authentication.AuthenticationException ? "tls-failure" :
        error is SocketException ? "socket-failure" : error is IOException ? "io-failure" :
        error is InvalidOperationException ? "invalid-operation" :
        error is ArgumentException ? "invalid-argument" : "other"
    };
  }

  /// <summary>
  /// Cancels first so the accept wait ends, then stops the listener, the loop and the proxy. It
  /// waits up to 35 seconds, longer than the 30-second request deadline, and WaitAsync throws if
  /// connections outlast that.
  /// </summary>
  public async Task StopAsync() {
    stop.Cancel();
    listener.Stop();
    if (loop != null) await loop;
    if (proxy != null) await proxy.StopAsync();
    await Task.WhenAll(tasks.Values).WaitAsync(TimeSpan.FromSeconds(35));
  }

  /// <summary>
  /// Resources are released only after StopAsync has waited for the connections that use them.
  /// </summary>
  public async ValueTask DisposeAsync() {
    await StopAsync();
    certificate.Dispose();
    stop.Dispose();
    slots.Dispose();
  }

  /// <summary>
  /// Carries the HTTP status that ServeAsync reports for a request rejected during framing or path
  /// checks.
  /// </summary>
  internal sealed class FrameException : IOException {
    public FrameException(int status) : base("Invalid request framing") => Status = status;
    public int Status { get; }
  }
}
