/*
 * Swaps named files in the game's root folder for pinned replacement bytes and later puts the
 * originals back. A JSON journal in the state directory keeps each original and replacement as
 * Base64 with its hash, plus a phase that moves from staging to installed to restoring to
 * restored. GameJournal reads a separate newline-delimited log that the running game appends to.
 * Baseline snapshots that log's length, hash and file identity before launch, and Records returns
 * only the complete lines added after that point. The readiness checks then scan those rows for
 * one process, matched by pid, creation time and a nonce.
 */
using System.Linq;
using System.Text.Json.Nodes;
namespace Alderel.ProductRuntime;
public sealed class GameFiles {
/// <summary>
/// game is an absolute path with no trailing separator, so Target can compare parent folders
/// exactly and Restore can match the journal's gameDirectory.
/// </summary>
private readonly string game, journalPath;
private const string OriginalIni = "8972f0e529b648c953cb08598bfc53d523ab0c104de585ab9bb62c97a77156c5";
/// <summary>
/// Creates the state directory; ReadOnly skips that, so Check or Restore can run without creating
/// anything.
/// </summary>
public GameFiles(string gameDirectory, string stateDirectory) : this(gameDirectory, stateDirectory, true) { }
private GameFiles(string gameDirectory, string stateDirectory, bool createState) {
game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory));
// A probe path inside the state directory goes through SafePaths.Regular before the directory is
// created or used.
SafePaths.Regular(Path.Combine(Path.GetFullPath(stateDirectory), ".directory-check"));
if (createState) Directory.CreateDirectory(stateDirectory);
journalPath = Path.Combine(stateDirectory, "files.json");
}
public static GameFiles ReadOnly(string gameDirectory, string stateDirectory) => new(gameDirectory, stateDirectory, false);
/// <summary>
/// Accepts only a bare file name: "doorstop_config.ini" passes, while "sub\\x.dll", "C:x" or ".."
/// throw; the parent comparison below is a second guard on the combined path.
/// </summary>
private string Target(string relative) {
if (string.IsNullOrEmpty(relative) || relative.Contains('/') || relative.Contains('\\') || relative.Contains(':') || relative == "." || relative == "..") throw new InvalidOperationException("Bootstrap changes are restricted to game root files");
string result = GameFileSafety.Regular(Path.Combine(game, relative));
if (!string.Equals(Path.GetDirectoryName(result), game, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Game path escapes root");
return result;
}
/// <summary>
/// An absent file gives null, which differs from an empty file that still hashes to a value.
/// </summary>
private static byte[]? Actual(string path) => File.Exists(path) ? File.ReadAllBytes(GameFileSafety.Regular(path)) : null;
private static string? Hash(byte[]? bytes) => bytes is null ? null : GameFileSafety.Hash(bytes);
private JsonArray Prepare(JsonArray entries) {
// A journal in any phase other than restored means an earlier change is still in place, so no new
// one may be planned.
if (File.Exists(journalPath) && GameFileSafety.Read(journalPath)["phase"]?.GetValue<string>() != "restored") throw new InvalidOperationException("Previous game file changes require restoration");
var result = new JsonArray();
HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
foreach (JsonNode? node in entries) {
var entry = node as JsonObject ?? throw new InvalidOperationException("Bootstrap entry required");
// The entry must have exactly these four keys; one extra or missing key throws.
if (!entry.Select(x => x.Key).ToHashSet().SetEquals(["source", "sha256", "target", "allowedBeforeSha256"])) throw new InvalidOperationException("Bootstrap fields differ");
byte[] source = File.ReadAllBytes(GameFileSafety.Regular(entry["source"]!.GetValue<string>()));
string sourceHash = GameFileSafety.Hash(source);
if (sourceHash != entry["sha256"]!.GetValue<string>()) throw new InvalidOperationException("Bootstrap source changed");
string relative = entry["target"]!.GetValue<string>(), path = Target(relative);
// Duplicates are case-insensitive, so "a.dll" and "A.DLL" count as one target.
if (!seen.Add(relative)) throw new InvalidOperationException("Duplicate bootstrap target");
byte[]? before = Actual(path);
// An absent target leaves beforeHash null, and only a JSON null among the pins matches it.
string beforeHash = Hash(before)!;
// && binds tighter than ||, so the original is accepted if any pin matches, or if the target is
// doorstop_config.ini and its hash equals the fixed constant.
if (!((entry["allowedBeforeSha256"] as JsonArray ?? throw new InvalidOperationException("Bootstrap before pins required")).Any(x => x?.GetValue<string>() == beforeHash) || relative == "doorstop_config.ini" && beforeHash == OriginalIni)) throw new InvalidOperationException("Unknown game bootstrap original");
// A null "before" records that the file did not exist, which Restore turns into a delete.
result.Add(new JsonObject { ["target"] = relative, ["beforeSha256"] = beforeHash, ["before"] = before is null ? null : Convert.ToBase64String(before), ["afterSha256"] = sourceHash, ["after"] = Convert.ToBase64String(source) });
}
return result;
}
/// <summary>
/// Runs every validation and discards the plan, writing nothing.
/// </summary>
public void Check(JsonArray entries) => Prepare(entries);
public void Stage(JsonArray entries) {
JsonArray files = Prepare(entries);
var journal = new JsonObject { ["schemaVersion"] = 1, ["gameDirectory"] = game, ["phase"] = "staging", ["files"] = files };
// The journal is saved as staging before any game file changes, so a crash partway still leaves a
// record that blocks Prepare and lets Restore run.
GameFileSafety.Save(journalPath, journal);
foreach (JsonNode? item in files) {
JsonObject o = item!.AsObject();
string path = Target(o["target"]!.GetValue<string>());
// Rechecks each file against the hash seen in Prepare to catch edits made between planning and
// publishing.
if (Hash(Actual(path)) != o["beforeSha256"]?.GetValue<string>()) throw new InvalidOperationException("Game bootstrap changed during staging");
GameFileSafety.Publish(path, Convert.FromBase64String(o["after"]!.GetValue<string>()));
}
// Marked installed only after every file has been published.
journal["phase"] = "installed";
GameFileSafety.Save(journalPath, journal);
}
public void Restore(bool gameExited) {
// The caller must confirm the game has exited; the flag is the only check made here.
if (!gameExited) throw new InvalidOperationException("Verify exact game exit before restoring bootstrap");
if (!File.Exists(journalPath)) return;
JsonObject journal = GameFileSafety.Read(journalPath);
// Refuses a journal written for a different game folder or schema.
if (journal["schemaVersion"]?.GetValue<int>() != 1 || journal["gameDirectory"]?.GetValue<string>() != game) throw new InvalidOperationException("Game journal identity differs");
if (journal["phase"]?.GetValue<string>() == "restored") return;
JsonArray files = journal["files"]!.AsArray();
HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
// The first pass checks every entry and backup before any file changes, so a bad entry aborts with
// the game untouched.
foreach (JsonNode? node in files) {
JsonObject item = node!.AsObject();
string relative = item["target"]!.GetValue<string>();
if (!seen.Add(relative)) throw new InvalidOperationException("Duplicate journal target");
// Known also accepts the original hash, so after an interrupted Stage the files that were never
// published still pass.
Known(item, Target(relative));
string? before = item["before"]?.GetValue<string>();
byte[]? beforeBytes = before is null ? null : Convert.FromBase64String(before);
byte[] afterBytes = Convert.FromBase64String(item["after"]!.GetValue<string>());
if (Hash(beforeBytes) != item["beforeSha256"]?.GetValue<string>() || Hash(afterBytes) != item["afterSha256"]?.GetValue<string>()) throw new InvalidOperationException("Bootstrap backup hash differs");
}
// Once restoring is saved, a crash leaves a journal that is not restored; a rerun repeats the
// work, and files already put back pass Known through their original hash.
journal["phase"] = "restoring";
GameFileSafety.Save(journalPath, journal);
foreach (JsonNode? node in files) {
JsonObject item = node!.AsObject();
string path = Target(item["target"]!.GetValue<string>());
Known(item, path);
// A file that did not exist before staging is deleted rather than rewritten.
if (item["before"] is null) File.Delete(path);
else GameFileSafety.Publish(path, Convert.FromBase64String(item["before"]!.GetValue<string>()));
}
journal["phase"] = "restored";
GameFileSafety.Save(journalPath, journal);
}
/// <summary>
/// Throws unless the file on disk matches either the recorded original or the replacement; two
/// absent-file nulls compare equal.
/// </summary>
private static void Known(JsonObject item, string target) {
string? actual = Hash(Actual(target));
if (actual != item["beforeSha256"]?.GetValue<string>() && actual != item["afterSha256"]?.GetValue<string>()) throw new InvalidOperationException("Unknown bootstrap changes block restoration");
}
}
public static class GameJournal {
/// <summary>
/// Ordinal, so a reasonKey must match one of these entries exactly, including case.
/// </summary>
public static readonly HashSet<string> FailureReasons = new(StringComparer.Ordinal) { "framework.host-location", "framework.host-identity", "framework.guard", "injection.preflight", "class-get-type.guard", "resolver.guard", "type-bridge.guard", "native-observer.guard", "return-scope.guard", "field-offset.guard", "injection.generic-refused", "managed.guard.failure" };
[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInfo info);
/// <summary>
/// Field order and sizes follow the Win32 BY_HANDLE_FILE_INFORMATION layout that the call fills.
/// </summary>
private struct FileInfo { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
private static string FileId(FileStream stream) {
if (!GetFileInformationByHandle(stream.SafeFileHandle, out FileInfo info)) throw new System.ComponentModel.Win32Exception();
// Volume serial and 64-bit file index as hex, for example "00001a2b:000000000000f00d", so a
// replaced file with the same path gets a different id.
return $"{info.Volume:x8}:{info.IndexHigh:x8}{info.IndexLow:x8}";
}
public static JsonObject Baseline(string path) {
path = SafePaths.Regular(path);
byte[] bytes = [];
string? fileId = null;
if (File.Exists(path)) {
using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
// Logs over 64 MiB are refused before they are read into memory.
if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("Native journal baseline exceeds bound");
fileId = FileId(stream);
using var memory = new MemoryStream();
stream.CopyTo(memory);
bytes = memory.ToArray();
}
// A non-empty log must end with a newline, so the offset always falls on a record boundary.
if (bytes.Length is not 0 && bytes[^1] != (byte)'\n') throw new InvalidDataException("Native journal baseline is incomplete");
// An absent log gives offset 0, the hash of zero bytes and a null fileId, so Records later skips
// the identity check and accepts any new file.
return new JsonObject { ["path"] = path, ["offset"] = bytes.Length, ["sha256"] = SafePaths.Sha256(bytes), ["fileId"] = fileId };
}
public static IReadOnlyList<JsonObject> Records(JsonObject baseline) {
string path = SafePaths.Regular(J.String(baseline,"path"));
if (!File.Exists(path)) return [];
int offset = baseline["offset"]!.GetValue<int>();
if (offset is < 0 or > 64 * 1024 * 1024) throw new InvalidDataException("Invalid journal baseline offset");
using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
// The log may only have grown, by at most 16 MiB: with offset 1000, a length from 1000 up to 1000
// + 16 MiB is accepted.
if (file.Length > offset + 16 * 1024 * 1024 || file.Length < offset) throw new InvalidDataException("Native journal launch bound differs");
if (baseline["fileId"] is not null && FileId(file) != J.String(baseline,"fileId")) throw new InvalidDataException("Native journal replaced");
using var copy = new MemoryStream();
file.CopyTo(copy);
byte[] bytes = copy.ToArray();
// The bytes up to offset must hash as they did at baseline, so earlier content cannot be
// rewritten.
if (bytes.Length < offset || SafePaths.Sha256(bytes.AsSpan(0, offset)) != J.String(baseline,"sha256")) throw new InvalidDataException("Native journal prefix changed");
List<JsonObject> result = [];
int start = offset;
// Each newline ends one JSON object; trailing bytes without a newline are a record still being
// written and are left out.
for (int i = offset; i < bytes.Length; i++) {
if (bytes[i] != (byte)'\n') continue;
if (i - start > 1024 * 1024) throw new InvalidDataException("Native journal record exceeds bound");
var node = JsonNode.Parse(bytes.AsSpan(start, i - start)) as JsonObject ?? throw new InvalidDataException("Native journal object required");
result.Add(node);
start = i + 1;
}
if (bytes.Length - start > 1024 * 1024) throw new InvalidDataException("Native journal partial record exceeds bound");
return result;
}
/// <summary>
/// These helpers return false or null when the key is missing or has a different JSON type, never
/// throwing.
/// </summary>
private static bool Int(JsonObject row, string key, int expected) => row[key] is JsonValue value && value.TryGetValue(out int actual) && actual == expected;
private static bool Flag(JsonObject row, string key, bool expected) => row[key] is JsonValue value && value.TryGetValue(out bool actual) && actual == expected;
private static string? String(JsonObject row, string key) => row[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
/// <summary>
/// The field must be a decimal string of 1 to 20 digits with no leading zero that equals
/// identity.CreatedTicks; "0123" or "12a" throw.
/// </summary>
private static void Birth(JsonObject row, string field, ProcessIdentity identity) { string? value = String(row, field); if (value is null || value.Length is < 1 or > 20 || value.Any(c => c is < '0' or > '9') || value.Length > 1 && value[0] == '0' || !ulong.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong time) || time != identity.CreatedTicks) throw new InvalidDataException("Readiness process creation differs"); }
/// <summary>
/// Returns null when no row matches the filter; otherwise exactly one conforming row is allowed.
/// </summary>
public static JsonObject? RuntimeFailure(IEnumerable<JsonObject> rows, ProcessIdentity identity, string nonce) {
JsonObject? result = null;
foreach (JsonObject row in rows) {
if (String(row,"source") is not "Il2CppInterop.Runtime" || String(row,"phase") is not "core-failed" || String(row,"operation") is not "injection-abort" || String(row,"nonce") != nonce) continue;
if (!Int(row,"pid",identity.Pid)) throw new InvalidDataException("Runtime failure process differs");
Birth(row, "processBirthFileTime", identity);
string? reason = String(row,"reasonKey");
// Setting result on the first match makes a second matching row fail here.
if (!Int(row,"schemaVersion",1) || !Flag(row,"success",false) || !Flag(row,"ready",false) || !Int(row,"ownedProcessExitCode",86) || !Flag(row,"partialHookSetMustNotContinue",true) || reason is null || !FailureReasons.Contains(reason) || result is not null) throw new InvalidDataException("Runtime failure contract differs");
// Built from identity and constants, not copied from the row, so only checked fields are returned.
result = new() { ["source"] = "Il2CppInterop.Runtime", ["phase"] = "core-failed", ["operation"] = "injection-abort", ["reasonKey"] = reason, ["pid"] = identity.Pid, ["processBirthFileTime"] = identity.CreatedTicks.ToString(System.Globalization.CultureInfo.InvariantCulture), ["nonce"] = nonce, ["ownedProcessExitCode"] = 86, ["ready"] = false, ["success"] = false };
}
return result;
}
/// <summary>
/// The specification names the source, the nonce, pid and birth fields and the success phase to
/// look for.
/// </summary>
public static bool CoreReady(IEnumerable<JsonObject> rows, ProcessIdentity identity, string nonce, JsonObject specification) {
bool result = false;
foreach (JsonObject row in rows) {
if (String(row,"source") != J.String(specification,"source") || String(row,J.String(specification,"nonceField")) != nonce) continue;
if (!Int(row, J.String(specification,"pidField"), identity.Pid)) throw new InvalidDataException("Core readiness process differs");
Birth(row, J.String(specification,"birthField"), identity);
// Checked on every matching row, so a failure logged after the success phase still throws.
if (Flag(row, "success", false) || String(row,"phase") is "fatal" or "failed" or "core.failed") throw new InvalidDataException("Mod host core failed");
if (String(row, "phase") == J.String(specification,"phase")) {
if (!Flag(row,"success",true)) throw new InvalidDataException("Mod host initialization failed");
result = true;
}
}
return result;
}
/// <summary>
/// True only when a valid ready record and at least one verified task return are both present.
/// </summary>
public static bool NativeReady(IEnumerable<JsonObject> rows, ProcessIdentity identity, string nonce, bool managed) {
bool installed = false, invoked = false, readyRecord = false;
HashSet<int> invocations = [];
foreach (JsonObject row in rows) {
// Rows from other processes are skipped; only the ready event also needs the nonce.
if (!Int(row, "pid", identity.Pid)) continue;
string? type = String(row, "event");
if (type is "bepinxspt.native.ready") {
if (String(row, "nonce") != nonce) continue;
Birth(row, "processBirthFileTime", identity);
// The mode string and the Mods flag must both agree with the managed argument.
if (!Int(row, "schema", 1) || String(row, "mode") != (managed ? "managed" : "serviceOnly") || !Flag(row, "Mods", managed) || !Flag(row, "nativeStartupCompleted", true) || !Flag(row, "cachedCompletedTaskVerified", true) || !Flag(row, "managedReady", false)) throw new InvalidDataException("Native readiness contract differs");
readyRecord = true;
} else if (type is "install") {
if (!Int(row, "state", 2) || !Int(row, "error", 0) || new[] { "diskHashVerified", "mappedPeVerified", "entryVerified", "getterVerified" }.Any(k => !Int(row, k, 1))) throw new InvalidDataException("Native service installation failed");
installed = true;
} else if (type == "candidate-invoked" && installed) {
if (row["hit"] is not JsonValue value || !value.TryGetValue(out int hit) || hit <= 0) throw new InvalidDataException("Native Task invocation identity invalid");
invocations.Add(hit);
} else if (type == "task-return" && installed && row["hit"] is JsonValue returnHitValue && returnHitValue.TryGetValue(out int returnHit) && invocations.Contains(returnHit)) {
string? task = String(row, "task"), className = String(row, "class");
if (!Pointer(task) || !Pointer(className) || !Flag(row, "fixture", false) || new[] { "nonNull", "sameCachedIl2CppTask", "completedSuccessfully" }.Any(k => !Flag(row, k, true)) || task != String(row,"cachedTask")) throw new InvalidDataException("Native service Task failed");
invoked = true;
}
}
return invoked && readyRecord;
}
/// <summary>
/// Requires "0x" followed by 1 to 16 hex digits with a non-zero value; "0x0" and "0x" fail.
/// </summary>
private static bool Pointer(string? value) => value is { Length: > 2 and <= 18 } && value.StartsWith("0x", StringComparison.Ordinal) && ulong.TryParse(value.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out ulong bits) && bits != 0;
}
