/*
 * Wraps the entry delegate of one compiled script together with the collectible load context that
 * holds its assembly. Calls to Entry go through the runner field. Dispose sets that field to null
 * before unloading the context, so later calls throw ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.Scripting;

namespace ObteVio.ScriptHost.Compile
{
    public sealed class CompiledScript : IDisposable
    {
        private ScriptRunner<object> runner;

        internal CompiledScript(string digest,Func<object[],Task<object>> factory,ScriptLoadContext context)
        {
            PackageDigest=digest;
            // The entry delegate gets a two-slot array with the globals first; globals that are
            // not ToolGlobals and an already cancelled token are rejected before it runs.
            runner=(globals,token)=>{token.ThrowIfCancellationRequested();if(!(globals is ToolGlobals))throw new ArgumentException("Globals must be ToolGlobals.","globals");return factory(new object[]{globals,null});};
            LoadContext=context;
        }

        public string PackageDigest{get;}
        public bool IsDisposed=>Volatile.Read(ref runner)==null;
        public Func<object,CancellationToken,Task<object>> Entry=>Run;
        internal ScriptLoadContext LoadContext{get;private set;}

        private Task<object> Run(object globals,CancellationToken token)
        {
            var current=Volatile.Read(ref runner);
            if(current==null)throw new ObjectDisposedException("CompiledScript");
            return current(globals,token);
        }

        public void Dispose()
        {
            // Exchange lets only the first of several concurrent Dispose calls unload the context.
            if(Interlocked.Exchange(ref runner,null)==null)return;
            var context=LoadContext;LoadContext=null;
            if(context!=null)context.Unload();
        }
    }
}
