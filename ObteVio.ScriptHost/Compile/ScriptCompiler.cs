/*
 * Turns a package's sources into a runnable script and caches it by package digest. Compile holds
 * one lock for the cache check and the whole build, so compiles run one at a time; a cached script
 * that has been disposed is evicted and rebuilt. CompileCore decodes and parses the sources,
 * checks capabilities and errors, and rewrites every tree with BudgetRewriter. It then recompiles
 * the rewritten text, emits it in memory and loads it into a fresh ScriptLoadContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Scripting;

namespace ObteVio.ScriptHost.Compile
{
    public sealed class ScriptCompiler
    {
        private readonly object sync=new object();
        /// <summary>
        /// Keyed ordinally by digest; every caller asking for that digest gets the same
        /// CompiledScript instance.
        /// </summary>
        private readonly Dictionary<string,CompiledScript> cache=new Dictionary<string,CompiledScript>(StringComparer.Ordinal);

        public ScriptCompiler(int net48GenerationCap=32)
        {
            if(net48GenerationCap<1)throw new ArgumentOutOfRangeException("net48GenerationCap");
            RoslynBootstrap.EnsureInstalled();
        }

        public CompileResult Compile(CompileRequest r)
        {
            if(r==null)throw new ArgumentNullException("r");
            lock(sync)
            {
                CompiledScript cached;
                if(cache.TryGetValue(r.PackageDigest,out cached))
                {
                    if(!cached.IsDisposed)return Accept(cached);
                    cache.Remove(r.PackageDigest);
                }
                // CompileCore checks this 60-second token throughout, and a cancellation becomes a
                // CompileFailed result instead of an exception.
                using(var cts=new System.Threading.CancellationTokenSource(new TimeSpan(0,0,60)))
                {
                    try{return CompileCore(r,cts.Token);}
                    catch(OperationCanceledException){return Failed("compile timed out");}
                    catch(Exception e)when(e is System.IO.IOException||e is ArgumentException||e is BadImageFormatException||e is TypeLoadException)
                    {return Failed("main.csx(1,1): compile: "+e.Message);}
                }
            }
        }

        private CompileResult CompileCore(CompileRequest r,System.Threading.CancellationToken token)
        {
            var files=r.Files;
            // The total is summed as long. 4 MiB is 4,194,304 bytes, so a package with 4,194,305
            // bytes is rejected, as is one with 65 files.
            if(files.Count>64||files.Sum(p=>(long)p.Value.Length)>4*1024*1024)return Failed("main.csx(1,1): compile: package exceeds 64 files or 4 MiB");
            var texts=new Dictionary<string,string>(StringComparer.Ordinal);
            // The decoder throws on invalid bytes, so malformed UTF-8 is reported against its file
            // instead of being replaced. Files not ending in .csx are never decoded.
            var decoder=new UTF8Encoding(false,true);
            foreach(var pair in files.Where(p=>p.Key.EndsWith(".csx",StringComparison.Ordinal)))
            {
                token.ThrowIfCancellationRequested();
                try{texts.Add(pair.Key,decoder.GetString(pair.Value));}
                catch(DecoderFallbackException){return Failed(pair.Key+"(1,1): compile: invalid UTF-8");}
            }
            string main;
            if(!texts.TryGetValue("main.csx",out main))return Failed("main.csx(1,1): compile: entry source missing");
            var tree=CSharpSyntaxTree.ParseText(main,new CSharpParseOptions(LanguageVersion.Default,DocumentationMode.Parse,SourceCodeKind.Script),"main.csx",null,token);
            var options=new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,false,null,null,null,new[]{"System","System.Linq"},OptimizationLevel.Debug,false,true,null,null,default(ImmutableArray<byte>),default(bool?),Platform.AnyCpu,ReportDiagnostic.Default,4,null,true,false,null,new InMemorySourceResolver(texts),null,null,null,false,MetadataImportOptions.Public,NullableContextOptions.Disable);
            var compilation=CSharpCompilation.CreateScriptCompilation("Tool_"+Guid.NewGuid().ToString("N"),tree,r.References.Paths.Select(p=>MetadataReference.CreateFromFile(p)),options,null,typeof(object),typeof(ToolGlobals));
            var diagnostics=compilation.GetDiagnostics(token).Where(d=>d.Severity==DiagnosticSeverity.Error).ToArray();
            // Capability violations are checked before compile errors, so a package with both
            // reports only the violations.
            var violations=ApiScanner.Scan(compilation,r.Capabilities,token);
            if(violations.Count>0)return new CompileResult(ToolDecision.CapabilityViolation,violations);
            if(diagnostics.Length>0)return new CompileResult(ToolDecision.CompileFailed,diagnostics.Select(Format));
            foreach(var syntax in compilation.SyntaxTrees)
            {
                token.ThrowIfCancellationRequested();
                // Each tree, including those pulled in by #load, is rewritten, and its text
                // replaces the original source under the tree's file path.
                texts[syntax.FilePath]=new BudgetRewriter(compilation.GetSemanticModel(syntax)).Visit(syntax.GetRoot(token)).ToFullString();
            }
            tree=CSharpSyntaxTree.ParseText(texts["main.csx"],(CSharpParseOptions)tree.Options,"main.csx",null,token);
            // The rebuild needs a resolver over the rewritten texts; with the old one, #load would
            // bring back the library files as they were before rewriting.
            compilation=CSharpCompilation.CreateScriptCompilation("ObteVio.BudgetedTool",tree,compilation.References,options.WithSourceReferenceResolver(new InMemorySourceResolver(texts)),null,typeof(object),typeof(ToolGlobals));
            using(var dll=new MemoryStream())
            {
                EmitResult emit=compilation.Emit(dll,((Stream)null),(Stream)null,null,(IEnumerable<ResourceDescription>)null,(EmitOptions)null,(IMethodSymbol)null,(Stream)null,(IEnumerable<EmbeddedText>)null,(Stream)null,token);
                if(!emit.Success)return new CompileResult(ToolDecision.CompileFailed,emit.Diagnostics.Where(d=>d.Severity==DiagnosticSeverity.Error).Select(Format));
                token.ThrowIfCancellationRequested();
                var entry=compilation.GetEntryPoint(token);var context=new ScriptLoadContext();
                try
                {
                    dll.Position=0;
                    // The emitted script's entry point is bound as a Func over an object array,
                    // which CompiledScript then calls.
                    var delegate_value=context.LoadFromStream(dll).GetType(entry.ContainingType.MetadataName,true).GetMethod(entry.MetadataName,System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).CreateDelegate(typeof(Func<object[],System.Threading.Tasks.Task<object>>));
                    var script=new CompiledScript(r.PackageDigest,(Func<object[],System.Threading.Tasks.Task<object>>)delegate_value,context);
                    // Only a fully loaded script is cached. Any failure in this block unloads the
                    // context and rethrows the exception.
                    cache.Add(r.PackageDigest,script);
                    return Accept(script);
                }
                catch{context.Unload();throw;}
            }
        }

        private static string Format(Diagnostic diagnostic)
        {
            var span=diagnostic.Location.GetLineSpan();return (String.IsNullOrEmpty(span.Path)?"main.csx":span.Path)+"("+(span.StartLinePosition.Line+1)+","+(span.StartLinePosition.Character+1)+"): "+diagnostic.Id+": "+diagnostic.GetMessage();
        }
        private static CompileResult Failed(string message){return new CompileResult(ToolDecision.CompileFailed,new[]{message});}
        private static CompileResult Accept(CompiledScript script){return new CompileResult(ToolDecision.Accept,Array.Empty<string>(),script);}
    }
}
