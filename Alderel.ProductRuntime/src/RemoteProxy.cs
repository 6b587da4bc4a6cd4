/*
 * Runs a loopback HTTP/1.1 proxy that forwards a fixed set of shop routes to a certificate-pinned
 * HTTPS backend and always presents the selected profile as the PHPSESSID cookie. AcceptAsync
 * takes connections, allows at most 16 at a time, and records each ServeAsync task so StopAsync
 * can wait for them. ServeAsync reads and validates one request, then either hands it to
 * TunnelWebSocketAsync or replays it over a pinned TLS connection. It relays the reply with
 * hop-by-hop headers removed and redirects confined to the backend origin. Cookies the backend
 * sets are kept in a shared dictionary, and only browser cookies whose values match them are
 * passed upstream.
 */
using System.Buffers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
namespace Alderel.ProductRuntime;
public sealed class RemoteProxy : IAsyncDisposable
{
    /// <summary>
    /// A path matches when it equals a prefix or continues it with a slash, so "/shop/a" passes and
    /// "/shopx" does not.
    /// </summary>
    internal static readonly string[] ShopPrefixes = ["/shop","/_blazor","/_framework","/_content","/SPTarkov.Server.Web","/files","/v2/shop","/notifierServer/getwebsocket"];
    private readonly IBackend backend;
    private readonly string profile;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which Port reports once StartAsync has
    /// started the listener.
    /// </summary>
    private readonly TcpListener listener = new(System.Net.IPAddress.Loopback, 0);
    /// <summary>
    /// Keyed by the connection serial so StopAsync can await in-flight connections; each entry is
    /// removed when its task finishes.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, Task> tasks = [];
    /// <summary>
    /// Caps concurrent connections at 16.
    /// </summary>
    private readonly SemaphoreSlim slots = new(16);
    /// <summary>
    /// Holds the latest value of each cookie the backend set, except PHPSESSID. It is locked
    /// because connections run concurrently and StopAsync clears it.
    /// </summary>
    private readonly Dictionary<string,string> cookies = new(StringComparer.Ordinal);
    private Task? loop;
    private int serial;
    public int Port => ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    /// <summary>
    /// False before StartAsync and after the accept loop ends.
    /// </summary>
    public bool Alive => loop is { IsCompleted:false };
    public RemoteProxy(IBackend backend, string profileId)
    {
        this.backend=backend; profile=profileId;
        // \A and \z anchor the whole string, so a trailing newline cannot slip past as it could
        // with $.
        if (!Regex.IsMatch(profile,"\\A[a-fA-F0-9]{24}\\z")) throw new ArgumentException("Selected profile required");
    }
    public Task StartAsync(CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested(); listener.Start(); loop=AcceptAsync(); return Task.CompletedTask;
    }
    async Task AcceptAsync()
    {
        try
        {
            while(!stop.IsCancellationRequested)
            {
                var c = await listener.AcceptTcpClientAsync(stop.Token);
                // Wait(0) never blocks: when all 16 slots are taken, the client is closed without
                // any reply.
                if(!slots.Wait(0)) { c.Dispose(); continue; }
                var id=Interlocked.Increment(ref serial);
                var task=ServeAsync(c); tasks[id]=task;
                // The continuation runs whether ServeAsync completes or faults, so the slot is
                // always returned.
                task.ContinueWith(_ => { tasks.TryRemove(id,out _); slots.Release(); }, TaskScheduler.Default);
            }
        }
        catch(OperationCanceledException) { }
        catch(SocketException) when (stop.IsCancellationRequested) { }
    }
    public static void ValidateShopPath(string target)
    {
        HttpWire.ValidateTarget(target);
        var path=target.Split('?',2)[0];
        // Three rounds of unescaping expose layered encodings, e.g. "%252e%252e" becomes "%2e%2e"
        // and then "..". A '%' still present afterwards is rejected below.
        for(int i=0;i<3;i++) path=Uri.UnescapeDataString(path);
        if(path.Contains('%')||path.Contains('\\')||path.Any(c=>c<' ')||path.Split('/').Any(p=>p=="."||p=="..")||!ShopPrefixes.Any(p=>path==p||path.StartsWith(p+"/",StringComparison.Ordinal))) throw new IOException("Unsupported shop route");
    }
    string SessionCookie(WireHead head)
    {
        // Splits the Cookie header into name=value pairs; entries without '=' are dropped.
        var incoming=(head.Single("Cookie")??"").Split(';',StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Trim().Split('=',2)).Where(p=>p.Length==2).ToArray();
        // A browser cookie is forwarded only when its value equals what the backend last set for
        // that name. For example, "a=1; PHPSESSID=x" with a=1 stored becomes "a=1;
        // PHPSESSID=<profile>".
        lock(cookies) return string.Join("; ",incoming.Where(p=>p[0]!="PHPSESSID"&&cookies.GetValueOrDefault(p[0])==p[1]).Select(p=>p[0]+"="+p[1]).Append("PHPSESSID="+profile));
    }
    void Remember(IEnumerable<KeyValuePair<string,string>> headers)
    {
        lock(cookies)
        foreach(var sc in headers.Where(x=>x.Key.Equals("Set-Cookie",StringComparison.OrdinalIgnoreCase)))
        {
            // Keeps only the name=value part before the first ';', so attributes such as Path are
            // ignored.
            var kv=sc.Value.Split(';')[0].Split('=',2);
            if(kv.Length==2&&kv[0]!="PHPSESSID") cookies[kv[0]]=kv[1];
        }
    }
    async Task ServeAsync(TcpClient socket)
    {
        using(socket) using(var stream=socket.GetStream())
        {
            // Once the response head is written, a 502 can no longer be sent on this stream.
            bool started=false;
            try
            {
                using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // The 30-second deadline covers reading the request and the upstream reply head.
                // The body copy uses only stop.Token, so long or streaming bodies are not cut off.
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                var head=await HttpWire.ReadHeadAsync(stream,deadline.Token); var first=head.StartLine.Split(' ');
                if(first.Length!=3||first[2]!="HTTP/1.1")throw new IOException("Invalid HTTP request");
                string method=first[0], target=first[1]; ValidateShopPath(target); if(!(new[]{"GET","POST","PUT","DELETE","PATCH","HEAD","OPTIONS"}).Contains(method))throw new IOException("Invalid shop method");
                string cookie=SessionCookie(head);
                // Upgrades go to the tunnel with the stop token. The tunnel applies its own
                // 30-second limit only to the upstream connect.
                if(head.Single("Upgrade")?.Equals("websocket",StringComparison.OrdinalIgnoreCase)==true) { await TunnelWebSocketAsync(stream,head,backend,profile,shop:true,ct:stop.Token,cookie:cookie); return; }
                // The request body is bounded by 4194304 bytes (4 MiB).
                int len=HttpWire.RequestLength(head,4194304);
                var body=await HttpWire.ExactAsync(stream,len,deadline.Token);
                // Header names compare case-insensitively, so "Host" and "host" count as a
                // duplicate. The browser's Cookie is replaced by the filtered value.
                var headers=UniqueHeaders(head); headers["Cookie"]=cookie;
                // The backend is checked before connecting and again after the body has been
                // relayed.
                await backend.VerifyAsync(deadline.Token);
                using var upstream=await ConnectPinnedAsync(backend,deadline.Token);
                await HttpWire.WriteRequestAsync(upstream,method,target,backend.Origin,headers,body,deadline.Token);
                // A non-numeric status throws FormatException, which the catch below turns into a
                // 502 if nothing has been written yet.
                var reply=await HttpWire.ReadHeadAsync(upstream,deadline.Token); int status=int.Parse(reply.StartLine.Split(' ')[1]); Remember(reply.Headers);
                // Headers named in the reply's Connection header apply only to that hop and are
                // dropped along with HttpWire.Hop.
                var forwarded=new List<KeyValuePair<string,string>>(); var exposed=(reply.Single("Connection")??"").Split(',').Select(x=>x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach(var h in reply.Headers) if(!HttpWire.Hop.Contains(h.Key)&&!exposed.Contains(h.Key))
                {
                    // Absolute redirects must stay on the pinned https origin and are cut to path
                    // and query, so the browser keeps talking to this proxy. A rooted path is
                    // relative already, though Unix would read it as an absolute file URI.
                    string v=h.Value; if(h.Key.Equals("Location",StringComparison.OrdinalIgnoreCase)) { if(!v.StartsWith('/')&&Uri.TryCreate(v,UriKind.Absolute,out var u)){ if(u.Scheme!="https"||u.Host!=backend.Origin.Host||u.Port!=backend.Origin.Port)throw new IOException("Foreign redirect refused"); v=u.PathAndQuery;} ValidateShopPath(v); }
                    forwarded.Add(new(h.Key,v));
                }
                // The reason phrase is always "Response", and Connection: close limits each
                // downstream connection to one request.
                var sb=new StringBuilder($"HTTP/1.1 {status} Response\r\nConnection: close\r\n"); foreach(var h in forwarded)sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n"); sb.Append("\r\n");
                await stream.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()),deadline.Token); started=true;
                var sse=(reply.Single("Content-Type")??"").StartsWith("text/event-stream",StringComparison.OrdinalIgnoreCase);
                // Bodies are capped at 256 MiB unless the reply is an event stream;
                // HEAD replies carry no body.
                if(method!="HEAD") await HttpWire.CopyResponseBodyAsync(upstream,reply,stream,sse?long.MaxValue:RemoteBackend.ResponseLimit,stop.Token);
                await backend.VerifyAsync(stop.Token);
            }
            catch(Exception e) when (e is IOException or OperationCanceledException or SocketException or AuthenticationException or FormatException or WebSocketException)
            {
                // A 502 is sent only if no reply head went out and the proxy is not stopping; a
                // failure while writing it is ignored.
                if(!started&&!stop.IsCancellationRequested)
                {
                    try{await HttpWire.WriteReplyAsync(stream,new HttpReply(502,"{\"err\":502}"u8.ToArray(),"application/json"),stop.Token);}catch(IOException){}
                }
            }
        }
    }
    internal static Dictionary<string,string> UniqueHeaders(WireHead head)
    {
        var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var header in head.Headers)if(!headers.TryAdd(header.Key,header.Value))throw new IOException("Duplicate request header");
        return headers;
    }
    internal static async Task<SslStream> ConnectPinnedAsync(IBackend backend, CancellationToken ct)
    {
        await backend.VerifyAsync(ct);
        var expected=backend.TlsSha256;
        // The pin must be 64 lowercase hex characters, compared by exact string equality with
        // RemoteBackend.Digest of the presented certificate.
        if(expected==null||!Regex.IsMatch(expected,"\\A[a-f0-9]{64}\\z"))throw new IOException("Pinned upstream certificate required");
        var tcp=new TcpClient();
        // On any failure the TCP client is disposed. On success the SslStream owns the network
        // stream because leaveInnerStreamOpen is false.
        try{
        await tcp.ConnectAsync(backend.Origin.IdnHost,backend.Origin.Port,ct);
        var ssl=new SslStream(tcp.GetStream(),false,(_,cert,_,_)=>cert!=null&&RemoteBackend.Digest(cert)==expected);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost=backend.Origin.IdnHost,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13},ct);
        return ssl;}
        catch{tcp.Dispose();throw;}
    }
    internal static async Task TunnelWebSocketAsync(Stream downstream, WireHead head, IBackend backend, string profile, bool shop, Func<byte[],byte[]>? rewrite=null,CancellationToken ct=default,string? cookie=null)
    {
        var target=head.StartLine.Split(' ')[1];
        if(head.StartLine.Split(' ')[0]!="GET")throw new IOException("Websocket GET required");
        // Non-shop tunnels accept only "/ws/session/" followed by this profile.
        if(shop) ValidateShopPath(target); else if(target!="/ws/session/"+profile)throw new IOException("Unsupported websocket route");
        if(head.Single("Sec-WebSocket-Version")!="13"||!(head.Single("Connection")??"").Split(',').Any(x=>x.Trim().Equals("upgrade",StringComparison.OrdinalIgnoreCase)))throw new IOException("Invalid websocket upgrade");
        // Under RFC 6455 the key must be base64 that decodes to exactly 16 bytes; malformed base64
        // is reported as an IOException.
        var key=head.Single("Sec-WebSocket-Key")??""; try{if(Convert.FromBase64String(key).Length!=16)throw new IOException("Invalid websocket key");}catch(FormatException){throw new IOException("Invalid websocket key");}
        await backend.VerifyAsync(ct); var pin=backend.TlsSha256??throw new IOException("Missing websocket pin");
        using var upstream=new ClientWebSocket();
        upstream.Options.RemoteCertificateValidationCallback=(_,cert,_,_)=>cert is not null && RemoteBackend.Digest(cert)==pin;
        // Without a caller-supplied cookie, only the profile session is sent.
        upstream.Options.SetRequestHeader("Cookie",cookie??"PHPSESSID="+profile);
        foreach(var p in (head.Single("Sec-WebSocket-Protocol")??"").Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))upstream.Options.AddSubProtocol(p);
        if(!shop&&head.Single("Sec-WebSocket-Extensions")!=null)throw new IOException("Native websocket compression refused");
        // Copies the request path and query onto the backend origin under the wss scheme.
        Uri upstreamUri=new UriBuilder(backend.Origin){Scheme="wss",Path=target.Split('?',2)[0],Query=target.Contains('?')?target[(target.IndexOf('?')+1)..]:""}.Uri;
        using(CancellationTokenSource connect=CancellationTokenSource.CreateLinkedTokenSource(ct)){connect.CancelAfter(TimeSpan.FromSeconds(30));await upstream.ConnectAsync(upstreamUri,connect.Token);}
        // Sec-WebSocket-Accept is the base64 SHA-1 of the client key joined with the fixed RFC
        // 6455 GUID.
        var accept=Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var response="HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "+accept+"\r\n"+(upstream.SubProtocol==null?"":"Sec-WebSocket-Protocol: "+upstream.SubProtocol+"\r\n")+"\r\n";
        await downstream.WriteAsync(Encoding.ASCII.GetBytes(response),ct);
        // The browser side is wrapped as the server end and echoes the subprotocol the backend
        // chose, with a 30-second keep-alive.
        using var local=WebSocket.CreateFromStream(downstream,true,upstream.SubProtocol,TimeSpan.FromSeconds(30));
        using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task upload=Pump(local,upstream,false),download=Pump(upstream,local,rewrite!=null);
        // When either direction finishes, cancelling linked stops the other. Both sockets are
        // aborted even if a pump throws.
        try{await Task.WhenAny(upload,download);linked.Cancel();await Task.WhenAll(upload,download);}catch(OperationCanceledException) when(linked.IsCancellationRequested){}finally{local.Abort();upstream.Abort();}
        await backend.VerifyAsync(ct);
        async Task Pump(WebSocket from,WebSocket to,bool transform)
        {
            // Frames are forwarded as they arrive. When transforming, text messages are buffered
            // to at most 8 MiB, passed whole to rewrite, and sent as one frame.
            var block=new byte[65536];
            using var message=new MemoryStream();
            while(!linked.IsCancellationRequested)
            {
                var result=await from.ReceiveAsync(block.AsMemory(),linked.Token);
                // A close from one side becomes a close on the other, but only if that side is
                // still open.
                if(result.MessageType==WebSocketMessageType.Close){if(to.State==WebSocketState.Open)await to.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,"",linked.Token);return;}
                if(transform&&result.MessageType==WebSocketMessageType.Text)
                {
                    if(message.Length+result.Count>8*1024*1024)throw new IOException("Websocket text exceeds bound");
                    message.Write(block,0,result.Count);
                    if(result.EndOfMessage)
                    {
                        var text=rewrite!(message.ToArray());
                        if(text.Length>8*1024*1024)throw new IOException("Rewritten websocket text exceeds bound");
                        await to.SendAsync(text.AsMemory(),WebSocketMessageType.Text,true,linked.Token);
                        message.SetLength(0);
                    }
                }
                else await to.SendAsync(block.AsMemory(0,result.Count),result.MessageType,result.EndOfMessage,linked.Token);
            }
        }
    }
    public async Task StopAsync()
    {
        // The 35-second wait outlasts the 30-second request deadline. WaitAsync throws
        // TimeoutException if connections are still running after that, and the cookies are then
        // not cleared.
        stop.Cancel(); listener.Stop(); if(loop is not null) await loop; await Task.WhenAll(tasks.Values).WaitAsync(TimeSpan.FromSeconds(35)); lock(cookies)cookies.Clear();
    }
    /// <summary>
    /// The token source and semaphore are disposed only after StopAsync returns.
    /// </summary>
    public async ValueTask DisposeAsync(){await StopAsync();stop.Dispose();slots.Dispose();}
}
