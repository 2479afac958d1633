/*
 * Sets up the script host inside AutoCAD. It installs an assembly resolver for a fixed set of
 * compiler and support libraries, then builds the tool catalog that serves the web bridge.
 * Initialize configures commands, refreshes the catalog, starts registry sync outside headless
 * sessions and installs a HostToolRunner as the bridge's current runner. Any failure goes to
 * telemetry and is swallowed, skipping the remaining steps. The NoInlining methods keep catalog
 * types out of Initialize, so a load failure comes up at a call inside a try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using ObteVio;
using ObteVio.ScriptHost;
using ObteVio.ScriptHost.Catalog;
using ObteVio.ScriptHost.Compile;
using ObteVio.ScriptHost.Run;
using Test1.Telemetry;

namespace ObteVio.ScriptHostPlugin
{
    public static class ScriptHostBootstrap
    {
        private static readonly object ResolverLock = new object();
        /// <summary>
        /// Read and written only under ResolverLock, so concurrent calls add the handler at most
        /// once.
        /// </summary>
        private static bool _resolverInstalled;

        /// <summary>
        /// Simple names compared case-insensitively; any other request returns null and is left to
        /// other handlers.
        /// </summary>
        private static readonly HashSet<string> ResolvableNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Microsoft.CodeAnalysis",
                "Microsoft.CodeAnalysis.CSharp",
                "Microsoft.CodeAnalysis.Scripting",
                "Microsoft.CodeAnalysis.CSharp.Scripting",
                "System.Collections.Immutable",
                "System.Reflection.Metadata",
                "System.Memory",
                "System.Buffers",
                "System.Numerics.Vectors",
                "System.Runtime.CompilerServices.Unsafe",
                "System.Threading.Tasks.Extensions",
                "System.Text.Encoding.CodePages",
                "ObteVio.ScriptHost"
            };

        public static void InstallResolver()
        {
            lock (ResolverLock)
            {
                if (_resolverInstalled)
                    return;
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
                _resolverInstalled = true;
            }
        }

        public static void Initialize()
        {
            try
            {
                InitializeCatalog();
            }
            catch (Exception ex)
            {
                // Not rethrown, so AutoCAD keeps loading the plugin without tools.
                Telemetry.TrackExceptionNoThrow(ex, "ScriptHostBootstrap.Initialize");
            }
        }

        /// <summary>
        /// Without inlining, the types these calls reference load when this method is compiled,
        /// which happens at its call inside Initialize's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializeCatalog()
        {
            string pluginPath = typeof(ScriptHostBootstrap).Assembly.Location;
            // The Tools folder is a sibling of the plugin's folder.
            var paths = new CatalogPaths(
                Path.Combine(Path.GetDirectoryName(pluginPath), "..", "Tools"),
                null);
            var quarantine = new FileQuarantineStore(Path.Combine(paths.DownloadRoot, "quarantine"));
            var compiler = new ScriptCompiler(32);
            var catalog = new ToolCatalog(
                paths,
                ProductionKeyring.Load(),
                new PluginSeatProvider(),
                quarantine,
                compiler,
                1,
                ReleaseYear.FromAcadVersion(Autodesk.AutoCAD.ApplicationServices.Core.Application.Version),
                false,
                () => DateTimeOffset.UtcNow,
                ReferenceSet.ForCurrentProcess,
                new PluginTenantProvider());
            ScriptHostCommands.Configure(catalog, pluginPath);
            // The entries from this first refresh seed the sync scheduler.
            var entries = catalog.Refresh();
            if (!App.IsHeadless)
                StartRegistrySync(catalog, paths, entries);
            // Created on the thread running Initialize, which the runner then treats as its UI
            // thread.
            ObteVio.WebBridge.HostToolBridge.Current =
                new HostToolRunner(catalog, compiler, quarantine);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartRegistrySync(
            ToolCatalog catalog,
            CatalogPaths paths,
            IReadOnlyList<CatalogEntry> current)
        {
            // A failure here only loses sync, because Initialize goes on to install the runner.
            try
            {
                Func<DateTimeOffset> now = () => DateTimeOffset.UtcNow;
                Uri baseUri = SyncSchedule.ResolveBaseUri(
                    Environment.GetEnvironmentVariable,
                    ToolSyncScheduler.Log);
                var token = new PluginTokenProvider();
                var client = new RegistryClient(
                    baseUri,
                    token,
                    paths,
                    now,
                    new PluginTenantProvider());
                ToolSyncScheduler.Start(client, catalog, current, null);
            }
            catch (Exception ex)
            {
                Telemetry.TrackExceptionNoThrow(ex, "ScriptHostBootstrap.StartRegistrySync");
            }
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var requested = new AssemblyName(args.Name);
                if (!ResolvableNames.Contains(requested.Name))
                    return null;

                // Reuses a loaded copy that has an equal or higher version, or any version when
                // none is requested. A request for 1.2 takes a loaded 1.3 but passes over 1.1 and
                // goes on to the disk.
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName name = loaded.GetName();
                    if (string.Equals(name.Name, requested.Name, StringComparison.OrdinalIgnoreCase)
                        && (requested.Version == null || name.Version >= requested.Version))
                        return loaded;
                }

                // Falls back to "<Name>.dll" beside the plugin assembly.
                string candidatePath = Path.Combine(
                    Path.GetDirectoryName(typeof(ScriptHostBootstrap).Assembly.Location),
                    requested.Name + ".dll");
                if (!File.Exists(candidatePath))
                    return null;
                // Reads the file's name and version without loading it; a lower version than
                // requested gives null.
                AssemblyName candidate = AssemblyName.GetAssemblyName(candidatePath);
                if (!string.Equals(candidate.Name, requested.Name, StringComparison.OrdinalIgnoreCase)
                    || (requested.Version != null && candidate.Version < requested.Version))
                    return null;
                Assembly loadedAssembly = Assembly.LoadFrom(candidatePath);
                // The loaded assembly's version is checked once more, and null comes back if it is
                // too low.
                return requested.Version == null || loadedAssembly.GetName().Version >= requested.Version
                    ? loadedAssembly : null;
            }
            catch
            {
                // Every exception becomes null, so the resolve event never throws.
                return null;
            }
        }
    }
}
