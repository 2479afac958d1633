/*
 * Adds a fallback to the default load context that finds compiler and support assemblies beside
 * this assembly. EnsureInstalled attaches the Resolving handler under a lock, so repeated or
 * concurrent calls subscribe it only once. Resolve answers only for a fixed list of names.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace ObteVio.ScriptHost.Compile
{
    public static class RoslynBootstrap
    {
        private static readonly object Sync=new object();
        private static bool installed;

        public static void EnsureInstalled()
        {
            lock(Sync)
            {
                if(installed)return;
                AssemblyLoadContext.Default.Resolving+=(context,name)=>Resolve(name);
                installed=true;
            }
        }

        private static Assembly Resolve(AssemblyName name)
        {
            try
            {
                var short_name=name.Name;
                // Names holding path separators or a colon are rejected, so the name cannot steer
                // the path built below.
                if(String.IsNullOrEmpty(short_name)||short_name.IndexOfAny(new[]{'/','\\',':'})>=0)return null;
                if(!short_name.StartsWith("Microsoft.CodeAnalysis",StringComparison.Ordinal)&&
                    short_name!="System.Collections.Immutable"&&short_name!="System.Reflection.Metadata"&&
                    short_name!="System.Runtime.CompilerServices.Unsafe"&&short_name!="System.Memory"&&
                    short_name!="System.Buffers"&&short_name!="System.Numerics.Vectors"&&
                    short_name!="System.Text.Encoding.CodePages"&&short_name!="System.Threading.Tasks.Extensions"&&
                    short_name!="Newtonsoft.Json")return null;
                var directory=Path.GetDirectoryName(typeof(RoslynBootstrap).Assembly.Location);
                var path=Path.Combine(directory,short_name+".dll");
                // For "Microsoft.CodeAnalysis.CSharp" this loads Microsoft.CodeAnalysis.CSharp.dll
                // from this assembly's directory. A missing file returns null, as does any
                // exception, and the load then fails normally.
                return File.Exists(path)?AssemblyLoadContext.Default.LoadFromAssemblyPath(path):null;
            }
            catch
            {
                return null;
            }
        }
    }
}
