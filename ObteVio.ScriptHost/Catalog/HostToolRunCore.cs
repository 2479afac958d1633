/*
 * Serves tool listing and tool runs for the host bridge. HostToolRunCore checks a run request and
 * finds the exact runnable entry by name, version and digest. For tools that declare drawing.write
 * it asks the prompt per document, then shapes and caps the reply. InstalledHostToolCatalog looks
 * the entry up again, raises a per-name generation, compiles the package and runs it with a
 * drawing session and capability services built for the document. Exceptions inside a run come
 * back as a Malformed result rather than escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost.Compile;
using ObteVio.ScriptHost.Run;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>
    /// The list_tools and run_tool bridge verbs over an installed catalog. Responses have the bridge's
    /// tool shape: decision, reason, result, resultTruncated, generation, durationMs. A tool that asks
    /// for drawing.write runs only after the prompt allowed it; the answer holds for that tool and
    /// version in that document for the session.
    /// </summary>
    public sealed class HostToolRunCore
    {
        /// <summary>
        /// A result whose compact JSON exceeds 65,536 UTF-8 bytes is replaced by null, with
        /// resultTruncated set.
        /// </summary>
        private const int MaxResultBytes = 64 * 1024;
        private readonly IHostToolCatalog catalog;
        private readonly IConfirmationPrompt prompt;
        /// <summary>
        /// Answers are kept per document object, and the table holds that object weakly, so its
        /// answers go when the document is collected; inner keys are the name and version.
        /// </summary>
        private readonly ConditionalWeakTable<object, Dictionary<string, bool>> answers = new ConditionalWeakTable<object, Dictionary<string, bool>>();

        public HostToolRunCore(IHostToolCatalog catalog, IConfirmationPrompt prompt)
        {
            this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            this.prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        }

        public IReadOnlyList<StudioToolRow> Rows() => StudioToolsView.Rows(catalog.Refresh());

        public JObject ListTools()
        {
            // Null entries are skipped and at most 200 tools are listed. Manifest parts are
            // deep-cloned so the reply shares no tokens with the catalog, and missing ones become
            // an empty array or object.
            var tools = new JArray(catalog.Refresh().Where(e => e != null).Take(200).Select(e => new JObject
            {
                ["name"] = e.Name, ["version"] = e.Version, ["packageDigest"] = e.PackageDigest,
                ["source"] = e.Source.ToString().ToLowerInvariant(), ["decision"] = ToolDecisions.Code(e.Decision),
                ["reason"] = e.Reason, ["runnable"] = e.Runnable,
                ["capabilities"] = e.Manifest?["capabilities"]?.DeepClone() ?? new JArray(),
                ["params"] = e.Manifest?["params"]?.DeepClone() ?? new JObject()
            }));
            return new JObject { ["decision"] = "accept", ["reason"] = null, ["hostApi"] = HostApi.Version, ["tools"] = tools };
        }

        public JObject RunTool(object document, JObject payload)
        {
            // Without a document there is nothing to run against, so the request is refused before
            // the payload is examined.
            if (document == null) return Refused("run_tool_unavailable");
            if (!ValidPayload(payload)) return Refused("invalid_payload");
            string name = (string)payload["name"], version = (string)payload["version"], digest = (string)payload["packageDigest"];
            // The digest must match too, so a request built from an older listing is refused once
            // the package has changed.
            var entry = catalog.Refresh().FirstOrDefault(e => e != null && e.Runnable && e.Name == name && e.Version == version && e.PackageDigest == digest);
            if (entry == null) return Refused("tool_not_available");
            // A manifest with no capabilities array counts as asking for none.
            var capabilities = (entry.Manifest?["capabilities"] as JArray)?.Values<string>().ToArray() ?? Array.Empty<string>();
            if (capabilities.Contains("drawing.write", StringComparer.Ordinal) && !Allowed(document, entry, capabilities)) return Refused("permission_denied");
            var result = catalog.Run(entry, (JObject)payload["args"], document);
            var value = result.Result;
            // For example, a result whose compact text is 70,000 bytes is returned as null with
            // resultTruncated true, while the decision and generation still come from the run.
            bool truncated = value != null && Encoding.UTF8.GetByteCount(value.ToString(Formatting.None)) > MaxResultBytes;
            // The reason is null on success; otherwise it is the run's error text, or the decision
            // code when no text came back.
            return new JObject
            {
                ["decision"] = ToolDecisions.Code(result.Decision), ["reason"] = result.Ok ? null : result.Error ?? ToolDecisions.Code(result.Decision),
                ["result"] = truncated || value == null ? JValue.CreateNull() : value, ["resultTruncated"] = truncated,
                ["generation"] = result.Generation, ["durationMs"] = result.TimingMs
            };
        }

        private bool Allowed(object document, CatalogEntry entry, IReadOnlyList<string> capabilities)
        {
            // The per-document dictionary is created on first use and is locked only while it is
            // read or written, not while the prompt is shown.
            var known = answers.GetOrCreateValue(document);
            string key = entry.Name + "\n" + entry.Version;
            lock (known) if (known.TryGetValue(key, out var answer)) return answer;
            // A refusal is stored as well, so later runs of that tool and version in the same
            // document are refused without asking again.
            bool allowed = prompt.Confirm(document, entry.Name, entry.Version, capabilities);
            lock (known) known[key] = allowed;
            return allowed;
        }

        /// <summary>Exactly name, version, packageDigest (64 lower-case hex) and an args object.</summary>
        private static bool ValidPayload(JObject payload) =>
            payload != null && payload.Count == 4 && payload["args"] is JObject
            && new[] { "name", "version", "packageDigest" }.All(n => payload[n]?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)payload[n]))
            && ((string)payload["packageDigest"]).Length == 64 && ((string)payload["packageDigest"]).All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        /// <summary>
        /// Refusals report generation 0 and duration 0, since nothing was compiled or run.
        /// </summary>
        private static JObject Refused(string reason) => new JObject
        {
            ["decision"] = "refused", ["reason"] = reason, ["result"] = JValue.CreateNull(), ["resultTruncated"] = false, ["generation"] = 0, ["durationMs"] = 0
        };
    }

    /// <summary>
    /// The installed catalog as the host bridge runs it: each run re-verifies the chosen entry (same
    /// name and package digest still runnable), compiles it, and runs it in a drawing session of the
    /// given document with the capability services its manifest declares.
    /// </summary>
    public sealed class InstalledHostToolCatalog : IHostToolCatalog
    {
        private readonly ToolCatalog catalog;
        private readonly ScriptCompiler compiler;
        private readonly IQuarantineStore quarantine;
        private readonly Func<object, HostGate, IDrawingSession> session;
        private readonly Func<object, JObject, CancellationToken, HostGate, IReadOnlyDictionary<Type, object>, ToolGlobals> globals;
        private readonly Func<object, string> drawingFolder;
        /// <summary>
        /// Counts runs per tool name for the life of this catalog; the count rises before
        /// compiling, so a run that fails to compile still uses a generation.
        /// </summary>
        private readonly Dictionary<string, int> generations = new Dictionary<string, int>(StringComparer.Ordinal);

        public InstalledHostToolCatalog(ToolCatalog catalog, ScriptCompiler compiler, IQuarantineStore quarantine,
            Func<object, HostGate, IDrawingSession> session,
            Func<object, JObject, CancellationToken, HostGate, IReadOnlyDictionary<Type, object>, ToolGlobals> globals,
            Func<object, string> drawingFolder)
        {
            this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            this.compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
            this.quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.globals = globals ?? throw new ArgumentNullException(nameof(globals));
            this.drawingFolder = drawingFolder ?? throw new ArgumentNullException(nameof(drawingFolder));
        }

        public IReadOnlyList<CatalogEntry> Refresh() => catalog.Refresh();

        public ToolResult Run(CatalogEntry entry, JObject args, object document)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            // Stays 1 until the counter is read, so a failure before that, including the tool
            // being gone, reports generation 1.
            int gen = 1;
            ToolServices services = null;
            try
            {
                // Matches on name and digest but not version, and takes the first runnable hit
                // from a fresh refresh.
                var fresh = catalog.Refresh().FirstOrDefault(e => e.Runnable && e.Name == entry.Name && e.PackageDigest == entry.PackageDigest);
                if (fresh == null) return new ToolResult(entry.Name, entry.Version, entry.PackageDigest, 1, ToolDecision.Malformed, false, null, "tool not available", 0);
                var manifest = fresh.Manifest;
                // If the manifest has no capabilities member this line throws, and the catch
                // returns a Malformed host error.
                string[] capabilities = manifest["capabilities"].Values<string>().ToArray();
                // The checked increment throws past int.MaxValue, and the catch reports that,
                // instead of wrapping to a negative generation.
                lock (generations) { generations.TryGetValue(fresh.Name, out var g); gen = checked(g + 1); generations[fresh.Name] = gen; }
                var compiled = compiler.Compile(new CompileRequest(fresh.PackageDigest, fresh.Package.Files, capabilities, ReferenceSet.ForCurrentProcess()));
                // A refused compile returns its own decision with the first diagnostic, or null if
                // there is none.
                if (compiled.Decision != ToolDecision.Accept)
                    return new ToolResult(fresh.Name, fresh.Version, fresh.PackageDigest, gen, compiled.Decision, false, null, compiled.Diagnostics.FirstOrDefault(), 0L);
                // The session is created inside the runner with that run's gate, not here.
                var deferred = new ToolArgsParser.DeferredSession(gate => session(document, gate));
                var result = new ScriptRunner().Run(new RunRequest(fresh.Name, fresh.Version, fresh.PackageDigest, gen, capabilities,
                    (JObject)manifest["params"], args, (int)manifest["timeout_ms"], compiled.Script.Entry, deferred, quarantine,
                    (bound, cancel, gate) =>
                    {
                        // The services are kept in the outer variable so the finally block
                        // disposes them however the run ends.
                        services = ToolServices.Create(drawingFolder(document), capabilities, gate);
                        return globals(document, bound, cancel, gate, services.Map);
                    }));
                // An error raised while the session was built is thrown here, so the catch turns
                // it into a host error in place of the runner's result.
                if (deferred.ConstructionError != null) throw deferred.ConstructionError;
                return result;
            }
            catch (Exception e)
            {
                // Reading Message is guarded because a message getter can itself throw.
                string text; try { text = e.Message; } catch { text = "message unavailable"; }
                // Reports the entry as it was requested rather than the refreshed one, with the
                // generation reached so far.
                return new ToolResult(entry.Name, entry.Version, entry.PackageDigest, gen, ToolDecision.Malformed, false, null, "host error: " + e.GetType().Name + ": " + text, 0L);
            }
            finally { services?.Dispose(); }
        }
    }
}
