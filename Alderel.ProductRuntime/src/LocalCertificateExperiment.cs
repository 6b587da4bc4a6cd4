/*
 * Validates an optional local certificate experiment block in the config and, when enabled,
 * returns the DLL path with the expected SHA-256, otherwise null; it throws InvalidDataException
 * on malformed settings or a non-loopback backend.
 */
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
public static class LocalCertificateExperiment{public const string Digest="9d6171cc34ae9d76d67408b4b151502f053a72a0685a2d761c79569dd24f4c26";public static JsonObject? Admit(JsonObject config,bool ownedLocal,Uri origin,bool protection){if(config["localCertificateExperiment"]==null)return null;if(config["localCertificateExperiment"] is not JsonObject experiment)throw new InvalidDataException("Invalid local certificate experiment configuration");if(!J.Bool(experiment,"enabled",false))return null;if(!ownedLocal||!protection||origin.Scheme!="https"||origin.Host!="127.0.0.1"||origin.Port!=6969||origin.AbsolutePath!="/"||origin.Query.Length!=0||origin.Fragment.Length!=0||origin.UserInfo.Length!=0)throw new InvalidDataException("Certificate experiment requires the protected owned loopback backend");string path=SafePaths.Regular(SafePaths.RequireContained(J.String(config,"installRoot")!,J.String(experiment,"dllPath")!));if(J.String(experiment,"dllSha256")!=Digest||SafePaths.Sha256(path)!=Digest)throw new InvalidDataException("Certificate experiment DLL identity differs");return new JsonObject{["dllPath"]=path,["dllSha256"]=Digest};}}
