/*
 * Defines two I/O exceptions that carry a JSON proof object about a local server condition, and a
 * check that admits an optional progression component only if its configured hash and the hash
 * computed from its file both equal a fixed digest.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Alderel.ProductRuntime;

public sealed class LocalServerNotRunningException : IOException {
    public LocalServerNotRunningException(JsonObject proof) : base("Local server is not running. Start it separately or enable automatic local server startup.") { Proof = proof; }
    public JsonObject Proof { get; }
}
public sealed class LocalBackendOwnershipMismatchException : IOException {
    readonly JsonObject proof;
    /// <summary>
    /// The proof is deep-cloned when stored and again on each read, so later changes by the thrower
    /// or by a reader never reach the stored copy.
    /// </summary>
    internal LocalBackendOwnershipMismatchException(JsonObject proof) : base("Existing server belongs to a different executable or working directory; connect to it as an external server.") { this.proof=(JsonObject)proof.DeepClone(); }
    public JsonObject Proof => (JsonObject)proof.DeepClone();
}
internal static class IcebreakerProgression {
    internal const string Digest = "a3c4fd78ed8ed588a7cc8ddca32182fa5b68a07aa74759e4cb22c4d41ac35f22";
    internal static JsonObject? Admit(JsonObject config) {
        // A missing or JSON-null key means the component is not configured, so the method returns
        // null instead of failing.
        if (config["icebreakerProgression"] is null) return null;
        var descriptor = config["icebreakerProgression"] as JsonObject ?? throw new InvalidDataException("Invalid raid progression configuration.");
        var path = SafePaths.Regular(SafePaths.RequireContained(J.String(config,"installRoot"), J.String(descriptor,"dllPath")));
        // The declared hash and the hash computed from the file must both match; either mismatch
        // rejects the component.
        if (J.String(descriptor,"dllSha256") != Digest || SafePaths.Sha256(path) != Digest) throw new InvalidDataException("Raid progression component differs.");
        return new JsonObject{["dllPath"]=path,["dllSha256"]=Digest};
    }
}
