/*
 * Verifies a payload generation folder against its JSON manifest and keeps successful results in a
 * small per-user cache. A full check hashes every listed file, runs executables through the
 * caller's trust callback and rejects unlisted files on disk. VerifyCached skips that work when
 * the manifest hash and a size-and-timestamp fingerprint of the tree match a cached entry, but it
 * still rechecks the main DLL. Path helpers refuse reparse points and unsafe relative names, and
 * the public entry points turn failures into invalid results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Holds at most eight entries, each keyed by path and year and bound to the manifest hash and
    /// fingerprint seen when verification passed. Every failure is swallowed, so a broken cache
    /// only costs a full verification.
    /// </summary>
    internal sealed class PayloadVerifyCache
    {
        const int Limit=65536;
        const string Schema="leaf.plugin-payload-cache.v1";
        readonly string root;
        /// <summary>
        /// If the root cannot be normalized it stays null, and later reads and writes fail inside
        /// their own catch blocks.
        /// </summary>
        public PayloadVerifyCache(string userRoot)
        {try{root=Path.GetFullPath(userRoot);}catch{}}
        /// <summary>
        /// Returns entries only if the whole document is well formed; a wrong schema, more than
        /// eight entries or a single bad entry yields an empty list, so callers never see partial
        /// data.
        /// </summary>
        PayloadJsonArray Read()
        {
            try
            {
                var obj=PayloadVerifier.ReadObject(Path.Combine(root,"verify-cache.json"),Limit);
                var entries=obj["entries"] as PayloadJsonArray;
                if(PayloadVerifier.StringValue(obj["schema"])!=Schema||entries==null||entries.Count>8) return new PayloadJsonArray();
                var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(PayloadJsonValue value in entries)
                {
                    string path=PayloadVerifier.StringValue(value["path"]);
                    // An entry needs an absolute, already normalized path, a strict four-part
                    // version, a year from 1 to 9999, a path and year pair not seen before, two
                    // lowercase hex digests and a positive written tick count.
                    if(path==null||!Path.IsPathRooted(path)||Path.GetFullPath(path)!=path||!PayloadVerifier.TryVersion(PayloadVerifier.StringValue(value["version"]),out Version v)||value["year"]==null||!(value["year"].Value is long)||(long)value["year"].Value<1||(long)value["year"].Value>9999||!seen.Add(path+"|"+value["year"])||!IsHash(PayloadVerifier.StringValue(value["manifestSha256"]))||!IsHash(PayloadVerifier.StringValue(value["fingerprint"]))||value["written"]==null||!(value["written"].Value is long)||(long)value["written"].Value<=0||(long)value["written"].Value>DateTime.MaxValue.Ticks) return new PayloadJsonArray();
                }
                return entries;
            }catch{return new PayloadJsonArray();}
        }
        static bool IsHash(string value){return value!=null&&value.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));}
        internal Version Find(string path,int year,string manifestHash,string fingerprint)
        {
            // The path compares case-insensitively, but both digests must match exactly, so a
            // changed manifest or a changed file size or timestamp misses.
            try{foreach(PayloadJsonValue item in Read()) if(string.Equals(PayloadVerifier.StringValue(item["path"]),path,StringComparison.OrdinalIgnoreCase)&&(long)item["year"].Value==year&&PayloadVerifier.StringValue(item["manifestSha256"])==manifestHash&&PayloadVerifier.StringValue(item["fingerprint"])==fingerprint) return new Version(PayloadVerifier.StringValue(item["version"]));}catch{}
            return null;
        }
        internal void Store(string path,int year,string manifestHash,string fingerprint,PayloadVerificationResult result)
        {
            string tempFile=null;
            try
            {
                if(result==null||!result.Valid||result.Version==null)return;
                PayloadVerifier.CreateSafeDirectory(root);
                var entries=new PayloadJsonArray();
                // Drops any entry for the same path and year, then keeps the seven newest by
                // written ticks, so adding the new entry gives at most eight, the count Read
                // accepts.
                foreach(PayloadJsonValue value in Read().Where(e=>!string.Equals(PayloadVerifier.StringValue(e["path"]),path,StringComparison.OrdinalIgnoreCase)||(long)e["year"].Value!=year).OrderByDescending(e=>(long)e["written"].Value).Take(7))entries.Add(value);
                entries.Add(new PayloadJsonObject{["path"]=path,["year"]=(long)year,["manifestSha256"]=manifestHash,["fingerprint"]=fingerprint,["version"]=result.Version.ToString(4),["written"]=DateTime.UtcNow.Ticks});
                var document=new PayloadJsonObject{["schema"]=Schema,["entries"]=entries};
                var bytes=Encoding.UTF8.GetBytes(document.ToString());
                // An oversized document is not written, and the previous cache stays in place.
                if(bytes.Length>Limit)return;
                string destination=Path.Combine(root,"verify-cache.json");
                if(File.Exists(destination))PayloadVerifier.NoReparse(destination);
                tempFile=Path.Combine(root,".verify-cache-"+Guid.NewGuid().ToString("N"));
                // CreateNew on a random name never writes into an existing file, and Flush(true)
                // pushes the bytes to disk before the swap.
                using(var output=new FileStream(tempFile,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
                // Replace swaps an existing cache in one step; Move is used only when there is no
                // cache yet.
                if(File.Exists(destination))File.Replace(tempFile,destination,null);else File.Move(tempFile,destination);
            }catch{}
            finally{try{if(tempFile!=null&&File.Exists(tempFile))File.Delete(tempFile);}catch{}}
        }
    }
    internal static class PayloadVerifier
    {
        internal const int ManifestLimit=2*1024*1024;
        internal const int FileLimit=4000;
        internal const string ManifestName="payload-manifest.json";
        /// <summary>
        /// On a hit, the main DLL under Contents/&lt;year&gt;/ must still pass the trust callback
        /// and report the cached version. The reason "cache hit" is the text the loader plan tests
        /// to count hits.
        /// </summary>
        public static PayloadVerificationResult VerifyCached(string generationDir,int year,Func<string,bool> isTrustedLeafSigned,Func<string,Version> mainFileVersion,PayloadVerifyCache cache)
        {
            if(cache==null)return Verify(generationDir,year,isTrustedLeafSigned,mainFileVersion);
            try
            {
                string directory=Path.GetFullPath(generationDir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
                // A missing manifest throws here and lands in the catch, which runs the full
                // verification to produce the invalid result.
                string manifestHash=ManifestHash(directory),fingerprint=Fingerprint(directory);
                Version cached=cache.Find(directory,year,manifestHash,fingerprint);
                if(cached!=null)
                {
                    string yearText=year.ToString(CultureInfo.InvariantCulture);
                    string dllPath=SafeFile(directory,"Contents/"+yearText+"/ObteVio"+yearText+".dll");
                    if(isTrustedLeafSigned==null||!isTrustedLeafSigned(dllPath))return Invalid("Untrusted Contoso Tools executable: Contents/"+yearText+"/ObteVio"+yearText+".dll");
                    if(mainFileVersion==null)return Invalid("MainDllVersionUnreadable");
                    Version fileVersion=mainFileVersion(dllPath);
                    if(fileVersion==null)return Invalid("MainDllVersionUnreadable");
                    if(!fileVersion.Equals(cached))return Invalid("MainDllVersionMismatch");
                    return new PayloadVerificationResult{Valid=true,Version=cached,Reason="cache hit"};
                }
                var result=Verify(generationDir,year,isTrustedLeafSigned,mainFileVersion);
                // Both digests are recomputed after verifying, so a tree that changed during the
                // check is not cached under stale values.
                if(result.Valid&&manifestHash==ManifestHash(directory)&&fingerprint==Fingerprint(directory))cache.Store(directory,year,manifestHash,fingerprint,result);
                return result;
            }catch{return Verify(generationDir,year,isTrustedLeafSigned,mainFileVersion);}
        }
        static string ManifestHash(string directory){using(var input=new FileStream(SafeFile(directory,ManifestName),FileMode.Open,FileAccess.Read,FileShare.Read)){using(var sha=SHA256.Create()){if(input.Length>ManifestLimit)throw new InvalidDataException("JSON size limit exceeded.");return Hex(sha.ComputeHash(input));}}}
        /// <summary>
        /// Builds a cheap identity of the tree from each file's relative path, length and last
        /// write time, without reading contents. The root manifest is exempt from the file count,
        /// as in VerifyContents.
        /// </summary>
        static string Fingerprint(string directory)
        {
            var lines=new List<string>();var folders=new Stack<string>();folders.Push(directory);int files=0,dirs=0;
            while(folders.Count>0)
            {
                string folder=folders.Pop();NoReparse(folder);
                foreach(string entry in Directory.EnumerateFileSystemEntries(folder))
                {
                    NoReparse(entry);
                    if((File.GetAttributes(entry)&FileAttributes.Directory)!=0){if(++dirs>FileLimit)throw new InvalidDataException("Too many payload directories.");folders.Push(entry);continue;}
                    string rel=entry.Substring(directory.Length+1).Replace('\\','/');
                    if(!rel.Equals(ManifestName,StringComparison.OrdinalIgnoreCase)&&++files>FileLimit)throw new InvalidDataException("Too many payload files.");
                    var info=new FileInfo(entry);lines.Add(rel+"|"+info.Length.ToString(CultureInfo.InvariantCulture)+"|"+info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                }
            }
            // The ordinal sort makes the digest independent of enumeration order.
            lines.Sort(StringComparer.Ordinal);using(var sha=SHA256.Create())return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n",lines))));
        }
        public static PayloadVerificationResult Verify(string generationDir,int year,Func<string,bool> isTrustedLeafSigned)
        {
            try{return VerifyContents(generationDir,year,isTrustedLeafSigned,Path.GetFileName(Path.GetFullPath(generationDir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)));}
            catch(Exception ex){return Invalid(ex.GetType().Name);}
        }
        /// <summary>
        /// Also requires the main DLL's file version, as read by the callback, to equal the
        /// manifest version; a null callback or a null or throwing read counts as unreadable.
        /// </summary>
        public static PayloadVerificationResult Verify(string generationDir,int year,Func<string,bool> isTrustedLeafSigned,Func<string,Version> mainFileVersion)
        {
            var result=Verify(generationDir,year,isTrustedLeafSigned);
            if(!result.Valid)return result;
            try
            {
                if(mainFileVersion==null)return Invalid("MainDllVersionUnreadable");
                string yearText=year.ToString(CultureInfo.InvariantCulture);
                string dllPath=SafeFile(generationDir,"Contents/"+yearText+"/ObteVio"+yearText+".dll");
                Version fileVersion=mainFileVersion(dllPath);
                if(fileVersion==null)return Invalid("MainDllVersionUnreadable");
                return fileVersion.Equals(result.Version)?result:Invalid("MainDllVersionMismatch");
            }
            catch{return Invalid("MainDllVersionUnreadable");}
        }
        /// <summary>
        /// A null year skips the main DLL requirement. A listed file that is missing fails when it
        /// is opened, and the disk walk rejects any unlisted file, so the files on disk must be
        /// exactly the listed ones plus the manifest.
        /// </summary>
        internal static PayloadVerificationResult VerifyContents(string directory,int? year,Func<string,bool> trusted,string expectedVersion)
        {
            try
            {
                NoReparse(directory);var obj=ReadObject(SafeFile(directory,ManifestName),ManifestLimit);
                Version manifestVersion;string requested=StringValue(obj["version"]);
                if(StringValue(obj["schema"])!="leaf.plugin-payload.v1"||!TryVersion(requested,out manifestVersion)||requested!=expectedVersion)return Invalid("Invalid or mismatched manifest version/schema.");
                var files=obj["files"] as PayloadJsonArray;if(files==null||files.Count==0||files.Count>FileLimit)return Invalid("Invalid manifest file count.");
                var listed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string expected=year==null?null:"Contents/"+year.Value.ToString(CultureInfo.InvariantCulture)+"/ObteVio"+year.Value.ToString(CultureInfo.InvariantCulture)+".dll";bool foundYear=year==null;
                foreach(PayloadJsonValue item in files)
                {
                    string rel=StringValue(item["path"]),hash=StringValue(item["sha256"]);PayloadJsonValue sizeValue=item["size"];
                    // A null path is recorded as an empty string and then fails SafeFile. A listed
                    // manifest, a duplicate path ignoring case, a hash that is not 64 lowercase
                    // hex digits or a size that is not a long rejects the manifest.
                    if(!listed.Add(rel??"")||rel==ManifestName||hash==null||hash.Length!=64||hash.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f')))||sizeValue==null||!(sizeValue.Value is long))return Invalid("Invalid manifest file entry.");
                    long expectedSize=(long)sizeValue.Value;string path=SafeFile(directory,rel);
                    // A negative size can never match, and size and hash are both taken from the
                    // same open handle.
                    using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(expectedSize<0||input.Length!=expectedSize)return Invalid("File size mismatch: "+rel);string actual;using(var sha=SHA256.Create())actual=Hex(sha.ComputeHash(input));if(actual!=hash)return Invalid("File hash mismatch: "+rel);}
                    string ext=Path.GetExtension(rel);
                    // Only .dll and .exe files go through the trust callback; a null callback
                    // rejects every executable.
                    if(ext.Equals(".dll",StringComparison.OrdinalIgnoreCase)||ext.Equals(".exe",StringComparison.OrdinalIgnoreCase)){if(trusted==null||!trusted(path))return Invalid("Untrusted Contoso Tools executable: "+rel);}
                    // This comparison is case-sensitive, unlike the listed set.
                    if(rel==expected)foundYear=true;
                }
                if(!foundYear)return Invalid("Requested year's main DLL is not listed.");
                int actualFiles=0,actualDirs=0;string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);var stack=new Stack<string>();stack.Push(root);
                // The root manifest is the only file allowed on disk without a listing; an extra
                // file, even a harmless one, makes the whole generation invalid.
                while(stack.Count>0){string cur=stack.Pop();NoReparse(cur);foreach(string entry in Directory.EnumerateFileSystemEntries(cur)){NoReparse(entry);bool dir=(File.GetAttributes(entry)&FileAttributes.Directory)!=0;if(dir){if(++actualDirs>FileLimit)return Invalid("Too many payload directories.");stack.Push(entry);continue;}string rel=entry.Substring(root.Length+1).Replace('\\','/');if(!rel.Equals(ManifestName,StringComparison.OrdinalIgnoreCase)&&(++actualFiles>FileLimit||!listed.Contains(rel)))return Invalid(actualFiles>FileLimit?"Too many payload files.":"UnlistedFile");}}
                return new PayloadVerificationResult{Valid=true,Version=manifestVersion,Reason="Payload verified."};
            }catch(Exception ex){return Invalid(ex.GetType().Name);}
        }
        internal static PayloadVerificationResult Invalid(string reason){return new PayloadVerificationResult{Valid=false,Reason=reason};}
        internal static bool TryVersion(string text,out Version version)
        {version=null;return text!=null&&text.Split('.').Length==4&&Version.TryParse(text,out version)&&version.Revision>=0&&version.ToString(4)==text;}
        internal static string StringValue(PayloadJsonValue token){return token==null?null:token.Value as string;}
        /// <summary>
        /// Checks the length first, then reads up to limit+1 bytes, so a file that grows after the
        /// check is still caught. Decoding throws on invalid UTF-8.
        /// </summary>
        internal static PayloadJsonObject ReadObject(string path,int limit)
        {
            NoReparse(path);
            using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                if(input.Length>limit)throw new InvalidDataException("JSON size limit exceeded.");
                byte[] bytes=new byte[limit+1];int read=0,r;
                while(read<bytes.Length&&(r=input.Read(bytes,read,bytes.Length-read))!=0)read+=r;
                if(read>limit)throw new InvalidDataException("JSON size limit exceeded.");
                return PayloadJson.Parse((new UTF8Encoding(false,true)).GetString(bytes,0,read));
            }
        }
        /// <summary>
        /// Checks the path and each ancestor up to the volume root. File.GetAttributes throws on a
        /// missing path, so callers pass only paths that exist.
        /// </summary>
        internal static void NoReparse(string path){
            for(var cur=new DirectoryInfo(Path.GetFullPath(path));cur!=null;cur=cur.Parent)
                if((File.GetAttributes(cur.FullName)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Reparse points are not payload paths.");
        }
        /// <summary>
        /// Rejects backslashes, colons, rooted paths, empty segments as in "a//b", "." and "..",
        /// trailing dots or spaces and invalid name characters. The combined path must then exist
        /// without reparse points.
        /// </summary>
        internal static string SafeFile(string root,string relative){
            if(string.IsNullOrEmpty(relative)||relative.Contains("\\")||relative.Contains(":")||Path.IsPathRooted(relative))throw new InvalidDataException("Invalid relative path.");
            var parts=relative.Split('/');
            if(parts.Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith(".",StringComparison.Ordinal)||p.EndsWith(" ",StringComparison.Ordinal)||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw new InvalidDataException("Invalid path component.");
            string path=Path.Combine(root,Path.Combine(parts));NoReparse(path);return path;
        }
        internal static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Checks the nearest existing ancestor before creating and the new folder after, since
        /// NoReparse needs existing paths.
        /// </summary>
        internal static void CreateSafeDirectory(string path)
        {
            DirectoryInfo existing=new DirectoryInfo(path);
            while(existing!=null&&!existing.Exists)existing=existing.Parent;
            if(existing==null)throw new DirectoryNotFoundException();
            NoReparse(existing.FullName);Directory.CreateDirectory(path);NoReparse(path);
        }
        /// <summary>
        /// The returned exclusive stream acts as a lock until the caller disposes it. An
        /// IOException is retried every 50 ms for up to 1,201 attempts, about a minute, before it
        /// escapes.
        /// </summary>
        internal static FileStream Lock(string root,string name)
        {
            string path=Path.Combine(root,name);
            for(int attempt=0;;attempt++)
            {
                if(File.Exists(path))NoReparse(path);
                try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
                catch(IOException){if(attempt>=1200)throw;System.Threading.Thread.Sleep(50);}
            }
        }
    }
}
