/*
 * Parses a tool's JSON argument text and runs a catalog tool, returning one line that starts with
 * "LEAF_TOOL_RESULT " followed by the result JSON. RunCore turns a prompt error, a cancelled
 * prompt, bad arguments or any exception into a Malformed result line. It wraps the globals
 * factory so that per-run ToolServices are built from the tool's capabilities and disposed once
 * the run ends. DeferredSession postpones building the drawing session until a host gate is bound
 * and keeps any construction error so RunCore can report it after catalog.Run returns.
 */
using System;
using System.IO;
using ObteVio.ScriptHost.Package;
using ObteVio.ScriptHost.Run;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Catalog
{
    internal static class ToolArgsParser
    {
        internal static JObject Parse(string text)
        {
            // Blank or whitespace text counts as "no arguments" rather than an error.
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            try
            {
                // StrictJson validates the text first and its result is discarded; dates stay
                // plain strings and duplicate property names are rejected.
                new StrictJson(text).ReadDocument();
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    var value = JToken.ReadFrom(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }) as JObject;
                    // A non-object top level such as an array gives null, and a further token
                    // after the object, as in "{} {}", is rejected.
                    if (value == null || reader.Read()) throw new FormatException();
                    return value;
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException)
            {
                // Both failure kinds collapse into one FormatException message, which RunCore
                // catches.
                throw new FormatException("args must be a JSON object", e);
            }
        }

        internal static string FormatResultLine(ToolResult result)
        {
            return "LEAF_TOOL_RESULT " + result.ToJson().ToString(Formatting.None);
        }

        internal static string RunCore(bool nameOk, string name, bool argsOk, string text,
            ToolCatalog catalog, Func<IDrawingSession> sessionFactory, Func<JObject, System.Threading.CancellationToken, HostGate, ToolGlobals> globals, Exception promptError = null)
        {
            // Adapts a three-argument globals factory by ignoring the services map, with no
            // drawing folder.
            return RunCore(
                nameOk, name, argsOk, text, catalog, sessionFactory,
                globals == null ? (Func<JObject, System.Threading.CancellationToken, HostGate, System.Collections.Generic.IReadOnlyDictionary<Type, object>, ToolGlobals>)null
                                : (bound, cancel, gate, services) => globals(bound, cancel, gate), null, promptError);
        }

        internal static string RunCore(
            bool nameOk, string name, bool argsOk, string text,
            ToolCatalog catalog, Func<IDrawingSession> sessionFactory,
            Func<JObject, System.Threading.CancellationToken, HostGate, System.Collections.Generic.IReadOnlyDictionary<Type, object>, ToolGlobals> globals,
            string drawingFolder, Exception promptError = null)
        {
            var toolName = nameOk ? name : null;
            ToolServices services = null;
            // The lambda stores services in the outer variable so the finally block can dispose
            // them; services stays null if the catalog never calls the factory.
            Func<JObject, System.Threading.CancellationToken, HostGate, System.Collections.Generic.IReadOnlyList<string>, ToolGlobals> toolGlobals =
                globals == null ? (Func<JObject, System.Threading.CancellationToken, HostGate, System.Collections.Generic.IReadOnlyList<string>, ToolGlobals>)null
                                : (bound, cancel, gate, capabilities) =>
                                {
                                    services = ToolServices.Create(drawingFolder, capabilities, gate);
                                    return globals(bound, cancel, gate, services.Map);
                                };
            // Builds a Malformed failure result that carries only the tool name and the error
            // text.
            ToolResult R(string error) => new ToolResult(toolName, null, null, 1,
                ToolDecision.Malformed, false, null, error, 0);
            try
            {
                // Rethrowing routes the prompt error into the catch, where it becomes a "host
                // error" line.
                if (promptError != null) throw promptError;
                // Either flag being false is reported as "cancelled" before any parsing.
                if (!nameOk || !argsOk) return FormatResultLine(R("cancelled"));
                JObject args;
                try { args = Parse(text); }
                catch (FormatException) { return FormatResultLine(R("args must be a JSON object")); }
                var session = sessionFactory();
                var result = catalog.Run(toolName, args, session, toolGlobals);
                // A construction error from the deferred session replaces whatever result
                // catalog.Run returned.
                if (session is DeferredSession deferred && deferred.ConstructionError != null)
                {
                    throw deferred.ConstructionError;
                }
                return FormatResultLine(result);
            }
            catch (Exception e)
            {
                string message;
                // Reading Message can itself throw, so a fixed fallback keeps the line
                // well-formed.
                try { message = e.Message; }
                catch { message = "message unavailable"; }
                return FormatResultLine(R("host error: " + e.GetType().Name + ": " + message));
            }
            finally
            {
                services?.Dispose();
            }
        }

        /// <summary>
        /// Stands in until BindHost: Begin and Commit throw, while Abort and Dispose do nothing so
        /// cleanup on an unbound session succeeds. It reports zero mutations and no intact
        /// transaction.
        /// </summary>
        internal sealed class DeferredSession : IDrawingSession, IHostDrawingSession
        {
            readonly Func<HostGate, IDrawingSession> factory;
            internal DeferredSession(Func<HostGate, IDrawingSession> factory) { this.factory = factory; }
            internal Exception ConstructionError { get; private set; }
            public IDrawingSession BindHost(HostGate gate, bool canWrite)
            {
                // The built session must also implement IHostDrawingSession; any failure is stored
                // for RunCore and then rethrown.
                try { return ((IHostDrawingSession)factory(gate)).BindHost(gate, canWrite); }
                catch (Exception error) { ConstructionError = error; throw; }
            }
            public void Begin() => throw new InvalidOperationException("session must be bound");
            public void Commit() => throw new InvalidOperationException("session must be bound");
            public void Abort() { }
            public void Dispose() { }
            public long MutationCount => 0;
            public long HandleSeed => 0;
            public bool IsHostTransactionIntact => false;
        }
    }
}
