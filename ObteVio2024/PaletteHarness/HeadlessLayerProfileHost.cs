/*
 * Keeps a layer-name prefix for each asynchronous flow and, once installed, answers the
 * LayerProfileHook callbacks from it. Names get the prefix plus an underscore, and a layer belongs
 * to the profile when it carries that prefix. WithPrefix sets the prefix for a scope, and
 * disposing the returned object restores the earlier value, so nested scopes must be disposed
 * innermost first.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.PaletteHarness
{
    public static class HeadlessLayerProfileHost
    {
        /// <summary>
        /// Because this is AsyncLocal, a value set inside an awaited method does not flow back to
        /// its caller, and parallel flows see separate prefixes.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string> _activePrefix = new System.Threading.AsyncLocal<string>();
        private static int _installed;
        public static string ActivePrefix => _activePrefix.Value;
        /// <summary>
        /// For example, with prefix P1, WIRES becomes P1_WIRES and P1_WIRES is returned unchanged.
        /// With no prefix or an empty name, the name passes through.
        /// </summary>
        public static string Resolve(string name)
        {
            var prefix = _activePrefix.Value;
            if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(name))
                return name;
            if (name.StartsWith(prefix + "_", System.StringComparison.Ordinal))
                return name;
            return prefix + "_" + name;
        }
        public static bool IsInProfile(string layer)
        {
            var prefix = _activePrefix.Value;
            // With no prefix set, every layer counts as in the profile.
            if (string.IsNullOrEmpty(prefix))
                return true;
            if (string.IsNullOrEmpty(layer))
                return false;
            return layer.StartsWith(prefix + "_", System.StringComparison.Ordinal);
        }
        public static bool HasPrefix() => !string.IsNullOrEmpty(_activePrefix.Value);
        public static void SetActivePrefix(string prefix) => _activePrefix.Value = prefix;
        public static void Clear() => _activePrefix.Value = null;
        public static System.IDisposable WithPrefix(string prefix)
        {
            var prev = _activePrefix.Value;
            _activePrefix.Value = prefix;
            return new PrefixScope(prev);
        }
        public static void Install()
        {
            // Interlocked.Exchange lets only the first caller wire the hooks, even among
            // concurrent callers, and later calls return at once.
            if (System.Threading.Interlocked.Exchange(ref _installed, 1) == 1) return;
            HookInstaller.Wire();
        }
        private static class HookInstaller
        {
            internal static void Wire()
            {
                // The hooks ignore the Database argument and answer only from the current flow's
                // prefix.
                LayerProfileHook.ResolveLayerName = (Database db, string name) => Resolve(name);
                LayerProfileHook.HasActiveProfile = (Database db) => HasPrefix();
                LayerProfileHook.IsLayerInActiveProfile = (Database db, string layer) => IsInProfile(layer);
            }
        }
        private sealed class PrefixScope : System.IDisposable
        {
            private readonly string _previous;
            private bool _disposed;
            internal PrefixScope(string previous) { _previous = previous; }
            public void Dispose()
            {
                // A repeat disposal does nothing, so the earlier prefix is restored only once.
                if (_disposed) return;
                _disposed = true;
                _activePrefix.Value = _previous;
            }
        }
    }
}
