// Stand-in for the ALDEREL game server, which is outside this repository: a plain HTTPS server on
// 127.0.0.1 that answers the few routes the runtime calls. It is not the game's server.
//   AlderelServer [PORT]   (6969 when none)
// A self-signed certificate is made at every start. POST /launcher/v2/ping answers Pong!;
// POST /client/game/config answers err 0 when the PHPSESSID cookie names a profile file in
// user/profiles under the working directory; any other path is answered from the JSON file of the
// same name under the working directory (/client/locations -> client/locations.json), else 404.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var port = args.Length > 0 ? int.Parse(args[0]) : 6969;
var root = Directory.GetCurrentDirectory();
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); request.CertificateExtensions.Add(names.Build());
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => { listen.Protocols = HttpProtocols.Http1; listen.UseHttps(certificate); }));
var app = builder.Build();
app.MapPost("/launcher/v2/ping", () => Results.Text("{\"response\":\"Pong!\"}", "application/json"));
app.MapPost("/client/game/config", (HttpRequest http) =>
{
    var profile = http.Cookies["PHPSESSID"] ?? "";
    var known = Regex.IsMatch(profile, "\\A[0-9a-fA-F]{24}\\z") && File.Exists(Path.Combine(root, "user", "profiles", profile.ToLowerInvariant() + ".json"));
    return Results.Text(known ? $"{{\"err\":0,\"errmsg\":null,\"data\":{{\"aid\":\"{profile}\"}}}}" : "{\"err\":1,\"errmsg\":\"Unknown profile\",\"data\":null}", "application/json");
});
app.Map("/{**route}", (string route) =>
{
    var file = Path.GetFullPath(Path.Combine(root, route + ".json"));
    return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
        ? Results.Bytes(File.ReadAllBytes(file), "application/json") : Results.Text("{\"err\":404,\"errmsg\":\"Not found\",\"data\":null}", "application/json", statusCode: 404);
});
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"listening on https://127.0.0.1:{port} certificate sha256 {Convert.ToHexStringLower(SHA256.HashData(certificate.RawData))}"));
app.Run();
