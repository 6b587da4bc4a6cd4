/*
 * Makes the destination mirror the source by copying each source file, in ordinal order of
 * relative path, into a ".partial" file beside its target while hashing the bytes written, then
 * renaming it over the target. Each source and target is hashed again after the rename to detect
 * changes made during the copy. Destination files whose relative path is not among the source
 * files are then deleted. One tab-separated line per file (path, length, hash) builds a manifest
 * whose SHA-256 summarizes the run.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace DirectoryDelta;

public sealed record PatchProgress(string Stage,int Completed,int Total,string Path);

public sealed record PatchResult(string Phase,int Files,long Bytes,string ManifestSha256,bool AllTargetHashesMatch,bool SourceModified);

/// <summary>
/// Makes a destination folder equal a source folder: every source file is copied through a
/// temporary file, checked again on both sides, and destination files the source lacks are removed.
/// </summary>
public static class Patcher
{
    public static PatchResult Apply(string source,string destination,IProgress<PatchProgress>? progress=null)
    {
        source=Path.GetFullPath(source); destination=Path.GetFullPath(destination);
        // Setting AttributesToSkip to 0 includes hidden and system files, which the default
        // options skip.
        var recurse=new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=0};
        // Relative paths use '/' and ordinal order, so the manifest is the same on every platform.
        string Relative(string root,string file)=>Path.GetRelativePath(root,file).Replace('\\','/');
        var files=Directory.EnumerateFiles(source,"*",recurse).Select(f=>Relative(source,f)).Order(StringComparer.Ordinal).ToList();
        var manifest=new StringBuilder(); long bytes=0; bool match=true, modified=false;
        for(var i=0;i<files.Count;i++)
        {
            string from=Path.Combine(source,files[i]), to=Path.Combine(destination,files[i]), partial=to+".partial";
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            string copied; long length;
            using(var input=new FileStream(from,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var output=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None))
            {
                // The hash is taken over the bytes actually written, so it describes the copy.
                using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer=ArrayPool<byte>.Shared.Rent(81920);
                try { int read; while((read=input.Read(buffer,0,buffer.Length))>0){hash.AppendData(buffer,0,read);output.Write(buffer,0,read);} }
                finally { ArrayPool<byte>.Shared.Return(buffer); }
                // Flushing to disk before the rename means the target name only ever points at a
                // fully written copy.
                output.Flush(true); length=output.Length; copied=Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            File.Move(partial,to,true);
            // modified becomes true if any source no longer matches its copied bytes. match stays
            // true only if every target hashes to its copy.
            modified|=Sha256(from)!=copied; match&=Sha256(to)==copied;
            // A five-byte file a/b.txt adds the line "a/b.txt", a tab, 5, a tab, its hash, then a
            // newline.
            bytes+=length; manifest.Append(files[i]).Append('\t').Append(length).Append('\t').Append(copied).Append('\n');
            progress?.Report(new PatchProgress("copy",i+1,files.Count,files[i]));
        }
        var wanted=files.ToHashSet(StringComparer.Ordinal);
        // Runs after copying, so every file just copied is in wanted and kept.
        var extra=Directory.EnumerateFiles(destination,"*",recurse).Where(f=>!wanted.Contains(Relative(destination,f))).ToList();
        for(var i=0;i<extra.Count;i++){File.Delete(extra[i]);progress?.Report(new PatchProgress("remove",i+1,extra.Count,Relative(destination,extra[i])));}
        // A run is complete only when every target matched and no source changed.
        var phase=match&&!modified?"complete":"incomplete";
        return new PatchResult(phase,files.Count,bytes,Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.ToString()))),match,modified);
    }
    static string Sha256(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexStringLower(SHA256.HashData(stream));}
}
