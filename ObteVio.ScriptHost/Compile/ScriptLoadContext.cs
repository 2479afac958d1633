/*
 * A uniquely named collectible load context whose Load returns null, leaving every dependency to
 * the default context.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;

namespace ObteVio.ScriptHost.Compile
{
    internal sealed class ScriptLoadContext : AssemblyLoadContext
    {
        internal ScriptLoadContext():base("tool-"+Guid.NewGuid().ToString("N"),true){}
        protected override Assembly Load(AssemblyName assemblyName){return null;}
    }
}
