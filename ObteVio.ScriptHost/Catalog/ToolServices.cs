using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using ObteVio.ScriptHost.Run;
using ObteVio.ScriptHost.Services;

namespace ObteVio.ScriptHost.Catalog {
    // Capability-gated typed services for scripts. files.read:<g> or files.write:<g> yields
    // IToolFiles ONLY for an existing current drawing folder; net.http:<group> yields an
    // IToolHttp. A capability the running host cannot serve is simply absent from the services
    // map — the script fails at lookup, never by probing.
    internal sealed class ToolServices : IDisposable {
        private ToolHttp http;
        private ToolServices(IReadOnlyDictionary<Type, object> map, ToolHttp http) { Map = map; this.http = http; }
        internal IReadOnlyDictionary<Type, object> Map { get; }
        internal static ToolServices Create(string drawingFolder, IReadOnlyList<string> capabilities, HostGate gate) {
            return Create(drawingFolder, capabilities, gate, null);
        }
        internal static ToolServices Create(string drawingFolder, IReadOnlyList<string> capabilities, HostGate gate, HttpMessageHandler handler) {
            if (capabilities == null) throw new System.ArgumentNullException(nameof(capabilities));
            var map = new Dictionary<Type, object>();
            ToolHttp http = null;
            // File services need both a files.read: or files.write: capability and an existing
            // drawing folder; otherwise IToolFiles is absent.
            try { if (capabilities.Any(c => c != null && (c.StartsWith("files.read:", StringComparison.Ordinal) ||
                c.StartsWith("files.write:", StringComparison.Ordinal))) && !string.IsNullOrEmpty(drawingFolder) && Directory.Exists(drawingFolder)) map.Add(typeof(IToolFiles), new ToolFiles(drawingFolder, capabilities, gate));
                // A supplied handler replaces the default HTTP stack; null capability entries are
                // skipped.
                if (capabilities.Any(c => c != null && c.StartsWith("net.http:", StringComparison.Ordinal))) { http = handler == null ? new ToolHttp(capabilities, null, gate) : new ToolHttp(handler, capabilities, null, gate); map.Add(typeof(IToolHttp), http); }
                return new ToolServices(new ReadOnlyDictionary<Type, object>(map), http);
            }
            catch { http?.ReleaseByHost(); throw; }
        }
        public void Dispose() {
            // The field is cleared first, so a repeated Dispose releases the HTTP service only
            // once.
            var value = http; http = null; if (value == null) return;
            value.ReleaseByHost();
        }
    }
}
