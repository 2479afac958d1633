// Stand-in for .NET Core's System.Runtime.Loader.AssemblyLoadContext (not in .NET Framework 4.8),
// with only the members the script host calls. On net48 an assembly cannot be unloaded: a context
// loads images with Assembly.Load(byte[]), answers its own assemblies' dependency requests through
// AppDomain.AssemblyResolve (its Load override first, then the default context's Resolving handlers,
// as .NET Core falls back to the default context), and Unload only lets go of the context.
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.Runtime.Loader
{
    public class AssemblyLoadContext
    {
        private static readonly object Sync = new object();
        private static readonly List<AssemblyLoadContext> Contexts = new List<AssemblyLoadContext>();
        private static AssemblyLoadContext defaultContext;
        private static bool hooked;
        private readonly List<Assembly> assemblies = new List<Assembly>();
        private Func<AssemblyLoadContext, AssemblyName, Assembly> resolving;
        private bool unloaded;

        public AssemblyLoadContext(string name, bool isCollectible = false)
        {
            Name = name;
            IsCollectible = isCollectible;
            lock (Sync)
            {
                if (!hooked) AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                hooked = true;
                Contexts.Add(this);
            }
        }

        private AssemblyLoadContext() : this("Default", false) { }

        public static AssemblyLoadContext Default
        {
            get { lock (Sync) return defaultContext ?? (defaultContext = new AssemblyLoadContext()); }
        }

        public string Name { get; }
        public bool IsCollectible { get; }

        public IEnumerable<Assembly> Assemblies
        {
            get
            {
                if (ReferenceEquals(this, Default)) return AppDomain.CurrentDomain.GetAssemblies();
                lock (Sync) return assemblies.ToArray();
            }
        }

        /// <summary>Raised when an assembly cannot be found by the normal binding rules.</summary>
        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving
        {
            add { lock (Sync) resolving += value; }
            remove { lock (Sync) resolving -= value; }
        }

        /// <summary>A custom context's own binding step; null lets the default context answer.</summary>
        protected virtual Assembly Load(AssemblyName assemblyName) => null;

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            if (assemblyPath == null) throw new ArgumentNullException(nameof(assemblyPath));
            if (!Path.IsPathRooted(assemblyPath)) throw new ArgumentException("The path must be absolute.", nameof(assemblyPath));
            if (ReferenceEquals(this, Default)) return Assembly.LoadFrom(assemblyPath);
            return Add(Assembly.Load(File.ReadAllBytes(assemblyPath)));
        }

        public Assembly LoadFromStream(Stream assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            using (var copy = new MemoryStream())
            {
                assembly.CopyTo(copy);
                return Add(Assembly.Load(copy.ToArray()));
            }
        }

        public void Unload()
        {
            if (!IsCollectible) throw new InvalidOperationException("Cannot unload a non-collectible AssemblyLoadContext.");
            lock (Sync)
            {
                unloaded = true;
                assemblies.Clear();
                Contexts.Remove(this);
            }
        }

        private Assembly Add(Assembly assembly)
        {
            lock (Sync)
            {
                if (unloaded) throw new InvalidOperationException("The AssemblyLoadContext is unloading.");
                assemblies.Add(assembly);
            }
            return assembly;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            AssemblyLoadContext owner = null;
            Func<AssemblyLoadContext, AssemblyName, Assembly> handlers;
            lock (Sync)
            {
                if (args.RequestingAssembly != null)
                    owner = Contexts.Find(c => c.assemblies.Contains(args.RequestingAssembly));
                handlers = Default.resolving;
            }
            var found = owner?.Load(name);
            if (found != null) return found;
            if (handlers == null) return null;
            foreach (Func<AssemblyLoadContext, AssemblyName, Assembly> handler in handlers.GetInvocationList())
            {
                found = handler(Default, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
