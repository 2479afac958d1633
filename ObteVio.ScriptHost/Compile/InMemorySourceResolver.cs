/*
 * Serves package sources from memory to the compiler's #load handling without touching the file
 * system. Paths are normalized relative to the loading file. Only existing .csx files under lib/
 * resolve, and OpenRead returns a read-only stream over the UTF-8 bytes stored at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.CodeAnalysis;

namespace ObteVio.ScriptHost.Compile
{
    public sealed class InMemorySourceResolver : SourceReferenceResolver
    {
        private readonly Dictionary<string,byte[]> sources=new Dictionary<string,byte[]>(StringComparer.Ordinal);
        public InMemorySourceResolver(IReadOnlyDictionary<string,string> sources)
        {
            if(sources==null)throw new ArgumentNullException("sources");
            foreach(var pair in sources)this.sources.Add(pair.Key,Encoding.UTF8.GetBytes(pair.Value));
        }

        public override string NormalizePath(string path,string baseFilePath)
        {
            // Backslashes, colons and leading slashes are refused at once, so only relative
            // forward-slash paths are considered.
            if(String.IsNullOrEmpty(path)||path.Contains("\\")||path.Contains(":")||path.StartsWith("/",StringComparison.Ordinal))return null;
            string basePath="";int last=(baseFilePath??"").LastIndexOf('/');
            if(last>=0)basePath=baseFilePath.Substring(0,last+1);
            var stack=new List<string>();
            foreach(var part in (basePath+path).Split('/'))
            {
                if(part==""||part==".")continue;
                // A ".." with nothing left to pop would leave the package root, so it yields null.
                // Base "main.csx" with "../x.csx" fails, while base "lib/a.csx" with
                // "../lib/b.csx" gives "lib/b.csx".
                if(part==".."){if(stack.Count==0)return null;stack.RemoveAt(stack.Count-1);}
                else stack.Add(part);
            }
            return String.Join("/",stack);
        }
        public override string ResolveReference(string path,string baseFilePath)
        {
            var normal=NormalizePath(path,baseFilePath);
            return normal!=null&&normal.StartsWith("lib/",StringComparison.Ordinal)&&
                normal.EndsWith(".csx",StringComparison.Ordinal)&&sources.ContainsKey(normal)?normal:null;
        }
        public override Stream OpenRead(string resolvedPath)
        {
            byte[] bytes;
            if(!sources.TryGetValue(resolvedPath,out bytes))throw new FileNotFoundException("Package source is missing.",resolvedPath);
            return new MemoryStream(bytes,false);
        }
        /// <summary>
        /// Equality is by identity, so two resolvers with the same sources never compare equal.
        /// </summary>
        public override bool Equals(object other){return ReferenceEquals(this,other);}
        public override int GetHashCode(){return RuntimeHelpers.GetHashCode(this);}
    }
}
