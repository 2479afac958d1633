/*
 * Validates and holds the inputs of one tool run, so a missing or out-of-range value fails at
 * construction rather than during the run. The first constructor takes a globals factory that also
 * wants a HostGate and adapts it to the two-argument form used by the second. Capabilities are
 * copied into a read-only list, so later changes to the caller's list do not reach the request.
 * Args is the only reference input allowed to be null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>Immutable public request for one isolated tool run.</summary>
    public sealed class RunRequest
    {
        public RunRequest(string tool, string version, string packageDigest, int generation,
            IReadOnlyList<string> capabilities, JObject paramsSchema, JObject args, int timeoutMs,
            Func<object, CancellationToken, Task<object>> entry,
            IDrawingSession session, IQuarantineStore quarantine,
            Func<JObject, CancellationToken, HostGate, ToolGlobals> gatedGlobalsFactory)
            : this(tool, version, packageDigest, generation, capabilities, paramsSchema, args, timeoutMs,
                entry, Adapt(gatedGlobalsFactory), session, quarantine)
        {
        }

        private static Func<JObject, CancellationToken, ToolGlobals> Adapt(Func<JObject, CancellationToken, HostGate, ToolGlobals> factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            // HostGate.Current is read when the factory is invoked, not when the request is built;
            // on a thread with no current gate the factory receives null.
            return (args, token) => factory(args, token, HostGate.Current);
        }

        public RunRequest(string tool, string version, string packageDigest, int generation,
            IReadOnlyList<string> capabilities, JObject paramsSchema, JObject args, int timeoutMs,
            Func<object, CancellationToken, Task<object>> entry,
            Func<JObject, CancellationToken, ToolGlobals> globalsFactory,
            IDrawingSession session, IQuarantineStore quarantine)
        {
            Tool = tool ?? throw new ArgumentNullException(nameof(tool));
            Version = version ?? throw new ArgumentNullException(nameof(version));
            // Throws ArgumentException unless the digest is 64 lowercase hex characters, the same
            // rule the quarantine store uses for its file names.
            FileQuarantineStore.ValidateDigest(packageDigest);
            PackageDigest = packageDigest;
            if (generation < 1) throw new ArgumentOutOfRangeException(nameof(generation));
            Generation = generation;
            if (capabilities == null) throw new ArgumentNullException(nameof(capabilities));
            Capabilities = new List<string>(capabilities).AsReadOnly();
            ParamsSchema = paramsSchema ?? throw new ArgumentNullException(nameof(paramsSchema));
            Args = args;
            // The timeout must be between 1 and 600000 ms inclusive, that is, at most ten minutes.
            if (timeoutMs < 1 || timeoutMs > 600000) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
            TimeoutMs = timeoutMs;
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            GlobalsFactory = globalsFactory ?? throw new ArgumentNullException(nameof(globalsFactory));
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
        }

        public string Tool { get; }
        public string Version { get; }
        public string PackageDigest { get; }
        public int Generation { get; }
        public IReadOnlyList<string> Capabilities { get; }
        public JObject ParamsSchema { get; }
        public JObject Args { get; }
        public int TimeoutMs { get; }
        public Func<object, CancellationToken, Task<object>> Entry { get; }
        public Func<JObject, CancellationToken, ToolGlobals> GlobalsFactory { get; }
        public IDrawingSession Session { get; }
        public IQuarantineStore Quarantine { get; }
    }
}
