/*
 * Builds the list of assembly file paths that script compilation references. ForCurrentProcess
 * starts from PlatformPaths, which filters the runtime's trusted platform assembly list by file
 * name. It then appends the assemblies defining JObject, ToolGlobals, Database and Editor, and
 * passes everything through FromPaths. The private constructor normalizes the paths and removes
 * duplicates, so every ReferenceSet holds absolute, unique paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Compile
{
    public sealed class ReferenceSet
    {
        private ReferenceSet(IEnumerable<string> paths)
        {
            // A null sequence throws here, and a blank entry throws while ToArray runs the Select,
            // so one bad path rejects the whole set.
            if(paths==null)throw new ArgumentNullException("paths");
            // Paths are made absolute and deduplicated case-insensitively, matching Windows file
            // system behaviour.
            Paths=Array.AsReadOnly(paths.Select(p=>{if(String.IsNullOrWhiteSpace(p))throw new ArgumentException("Reference path is empty.","paths");return Path.GetFullPath(p);}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }
        public IReadOnlyList<string> Paths{get;}
        public static ReferenceSet FromPaths(IEnumerable<string> paths){return new ReferenceSet(paths);}

        public static IReadOnlyList<string> PlatformPaths()
        {
            var result=new List<string>();
            // Allow-list of framework assemblies scripts may compile against; anything else in the
            // runtime is left unreferenced.
            var names=new HashSet<string>(new[]{"System.Runtime","System.Private.CoreLib","netstandard","mscorlib","System.Linq","System.Collections","System.Collections.Concurrent","System.Text.RegularExpressions","System.Runtime.Extensions","System.ComponentModel.Primitives","System.Threading","System.Threading.Tasks","System.Memory","System.Private.Uri","System.Core","System"},StringComparer.OrdinalIgnoreCase);
            // Without this runtime data, the empty fallback splits into a single empty entry that
            // matches no allowed name, giving an empty list.
            var platform=(string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")??"";
            // Matching ignores directory and extension, so any path ending in System.Linq.dll is
            // kept.
            result.AddRange(platform.Split(Path.PathSeparator).Where(p=>names.Contains(Path.GetFileNameWithoutExtension(p))));
            return Array.AsReadOnly(result.ToArray());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ReferenceSet ForCurrentProcess()
        {
            var result=new List<string>(PlatformPaths());
            result.Add(typeof(JObject).Assembly.Location);result.Add(typeof(ToolGlobals).Assembly.Location);
            // dbPath is kept in a variable because the optional acmgd.dll is looked up in its
            // directory.
            var dbPath=typeof(Database).Assembly.Location;result.Add(dbPath);result.Add(typeof(Editor).Assembly.Location);
            // acmgd.dll is optional: it is only added when it sits beside the Database assembly.
            var acmgd=Path.Combine(Path.GetDirectoryName(dbPath),"acmgd.dll");if(File.Exists(acmgd))result.Add(acmgd);
            // If any of these assemblies share a location, FromPaths keeps that path only once.
            return FromPaths(result);
        }
    }
}
