using System.Buffers;


using System.Diagnostics.CodeAnalysis;

using System.IO.MemoryMappedFiles;

using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;




using System.Collections.Concurrent;

namespace DirectoryDelta;

/// <summary>
/// Immutable progress snapshot; each update needs a new instance.
/// </summary>
public sealed record PatchProgress(string Stage,int Completed,int Total,string Path);

/// <summary>
/// Records compare by value, so two results with identical fields are equal.
/// </summary>
public sealed record PatchResult(string Phase,int Files,long Bytes,string ManifestSha256,bool AllTargetHashesMatch,bool SourceModified);
