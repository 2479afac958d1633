/*
 * Defines the input and output of a script compile. CompileRequest checks every argument and keeps
 * its own copies of the file bytes and capability list, so later changes by the caller do not
 * reach the compiler. CompileResult freezes its diagnostics and carries a script only when the
 * decision is Accept.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObteVio.ScriptHost.Compile
{
    public sealed class CompileRequest
    {
        private readonly Dictionary<string,byte[]> files;
        public CompileRequest(string packageDigest,IReadOnlyDictionary<string,byte[]> files,IReadOnlyList<string> capabilities,ReferenceSet references)
        {
            // Only lowercase hex passes: a 64-character digest containing 'A' or 'g' throws, and
            // so does one of 63 characters.
            if(packageDigest==null||packageDigest.Length!=64||packageDigest.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))
                throw new ArgumentException("Digest must be 64 lowercase hexadecimal characters.","packageDigest");
            if(files==null)throw new ArgumentNullException("files");
            if(capabilities==null)throw new ArgumentNullException("capabilities");
            References=references??throw new ArgumentNullException("references");
            PackageDigest=packageDigest;this.files=new Dictionary<string,byte[]>(StringComparer.Ordinal);
            foreach(var pair in files)
            {
                if(String.IsNullOrEmpty(pair.Key)||pair.Value==null)throw new ArgumentException("File names and bytes are required.","files");
                // Keys are compared ordinally and each byte array is cloned, so "Main.csx" and
                // "main.csx" are distinct files.
                this.files.Add(pair.Key,(byte[])pair.Value.Clone());
            }
            if(capabilities.Any(c=>c==null))throw new ArgumentException("Null capability.","capabilities");
            Capabilities=Array.AsReadOnly(capabilities.ToArray());
        }

        public string PackageDigest{get;}
        /// <summary>
        /// Every read builds a fresh dictionary of cloned arrays, so callers cannot alter the
        /// request, but each read copies the whole package.
        /// </summary>
        public IReadOnlyDictionary<string,byte[]> Files=>CopyFiles(files);
        public IReadOnlyList<string> Capabilities{get;}
        public ReferenceSet References{get;}

        private static IReadOnlyDictionary<string,byte[]> CopyFiles(Dictionary<string,byte[]> source)
            =>new ReadOnlyDictionary<string,byte[]>(source.ToDictionary(p=>p.Key,p=>(byte[])p.Value.Clone(),StringComparer.Ordinal));
    }

    public sealed class CompileResult
    {
        internal CompileResult(ToolDecision decision,IEnumerable<string> diagnostics,CompiledScript script=null,bool generationCapReached=false)
        {
            Decision=decision;Diagnostics=Array.AsReadOnly(diagnostics.ToArray());
            // A script passed with a non-Accept decision is dropped, so Script is null on every
            // failure.
            Script=decision==ToolDecision.Accept?script:null;GenerationCapReached=generationCapReached;
        }

        public ToolDecision Decision{get;}
        public IReadOnlyList<string> Diagnostics{get;}
        public CompiledScript Script{get;}
        public bool GenerationCapReached{get;}
    }
}
