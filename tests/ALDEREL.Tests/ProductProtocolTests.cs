/*
 * Checks ProductProtocol.Validate on request objects built by Make, which always uses the same
 * request id and, unless told otherwise, the same session id. Only the operation and a raw JSON
 * fragment change from case to case. The theory pairs each broken rule with part of its expected
 * message; the other tests cover malformed identities, a missing session, and one accepted request
 * for each of four operations with its own fields.
 */
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime.Tests;
public class ProductProtocolTests
{
    const string Request = "0123456789abcdef0123456789abcdef", Session = "fedcba9876543210fedcba9876543210";
    static JsonObject Make(string operation, string extra = "", bool session = true) =>
        JsonNode.Parse($"{{\"protocol\":1,\"requestId\":\"{Request}\",\"operation\":\"{operation}\"" + (session ? $",\"sessionId\":\"{Session}\"" : "") + extra + "}")!.AsObject();

    /// <summary>
    /// Each row gives an operation, a fragment beginning with a comma, and a substring that must
    /// appear in the exception message.
    /// </summary>
    [Theory]
    [InlineData("observe", ",\"raidDurationMultiplier\":1.5", "Raid duration is a launch option")]
    [InlineData("launch", ",\"raidDurationMultiplier\":5", "Raid duration must be between")]
    [InlineData("observe", ",\"color\":1", "Protocol 1 and supported fields required")]
    [InlineData("dance", "", "Unsupported runtime operation")]
    [InlineData("observe", ",\"allowServerStart\":true", "Invalid allowServerStart")]
    [InlineData("observe", ",\"backendUrl\":\"https://example.com:443\"", "Server endpoint is supported only while connecting")]
    [InlineData("ensureBackend", ",\"backendUrl\":\"https://Example.com:443\"", "Canonical server origin required")]
    [InlineData("ensureBackend", ",\"backendTlsSha256\":\"ABCDEF\"", "Invalid server certificate digest")]
    [InlineData("preflight", ",\"gameDirectory\":\"games/eft\"", "Absolute game directory required")]
    [InlineData("launch", ",\"gameDirectory\":\"/games/eft\",\"profileId\":\"me\"", "Select an existing profile")]
    [InlineData("preflight", ",\"gameDirectory\":\"/games/eft\",\"managedHostRecipe\":{\"id\":\"host\",\"manifestSha256\":\"" + Hex64 + "\",\"extra\":1}", "Invalid advertised managed host selection")]
    [InlineData("releaseWhenIdle", ",\"profileId\":\"0123456789abcdef01234567\"", "Operation fields differ")]
    [InlineData("applyEnvironment", ",\"settings\":{}", "Operation fields differ")]
    [InlineData("applyEnvironment", ",\"settings\":{},\"expectedRevision\":\"abc\"", "Settings and exact revision required")]
    [InlineData("observe", ",\"settings\":{}", "Settings fields supported only for environment operations")]
    public void ValidateRefusesEachBrokenRule(string operation, string extra, string message)
    {
        // ThrowsAny accepts any exception type, and Contains matches a substring, so messages may
        // carry more text.
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => ProductProtocol.Validate(Make(operation, extra))).Message);
    }
    /// <summary>
    /// 64 lowercase hex characters, used as the manifest digest, certificate digest and revision; a
    /// const can be referenced in the attributes above its declaration.
    /// </summary>
    const string Hex64 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void ValidateRefusesBadIdentitiesAndAMissingSession()
    {
        // Also overwrites one field of the built object in place, so only the identity differs
        // from an otherwise valid request.
        Assert.Contains("Invalid request identity", Assert.Throws<InvalidDataException>(() => ProductProtocol.Validate(Make("observe", "").Also(r => r["requestId"] = "xyz"))).Message);
        Assert.Contains("Invalid session identity", Assert.Throws<InvalidDataException>(() => ProductProtocol.Validate(Make("observe", "").Also(r => r["sessionId"] = Session.ToUpperInvariant()))).Message);
        Assert.Contains("Owned session identity required", Assert.Throws<InvalidDataException>(() => ProductProtocol.Validate(Make("observe", "", session: false))).Message);
    }

    [Fact]
    public void ValidateAcceptsEachOperationWithItsOwnFields()
    {
        ProductProtocol.Validate(Make("ensureBackend", ",\"backendUrl\":\"https://example.com:6969\",\"backendTlsSha256\":\"" + Hex64 + "\",\"allowServerStart\":false", session: false));
        // A 24-character hex profileId passes, where "me" fails with "Select an existing profile".
        ProductProtocol.Validate(Make("launch", ",\"gameDirectory\":\"/games/eft\",\"profileId\":\"0123456789abcdef01234567\",\"raidDurationMultiplier\":1.5,\"requireGameConnections\":true,\"managedHostRecipe\":{\"id\":\"host\",\"manifestSha256\":\"" + Hex64 + "\"}"));
        // A 64-hex revision passes, where "abc" fails.
        ProductProtocol.Validate(Make("applyEnvironment", ",\"settings\":{\"a\":1},\"expectedRevision\":\"" + Hex64 + "\""));
        // Bare releaseWhenIdle passes, while adding a profileId fails with "Operation fields
        // differ".
        ProductProtocol.Validate(Make("releaseWhenIdle"));
    }
}
/// <summary>
/// Runs change on the object and returns that same object, so a mutation fits inside a single
/// expression.
/// </summary>
static class JsonTestExtensions { public static JsonObject Also(this JsonObject o, Action<JsonObject> change) { change(o); return o; } }
