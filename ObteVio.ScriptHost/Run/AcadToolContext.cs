/*
 * Gives tool code its document, database, editor, arguments, log, cancellation token and
 * registered services. Every document, database, editor or service access goes through a HostGate
 * first, so it throws CapabilityViolationException once the run is closed or when called off the
 * gate's thread. Args, Log and Cancel are not gated.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>Gated drawing capabilities for the current run.</summary>
    public sealed class AcadToolContext : IToolContext
    {
        private readonly IReadOnlyDictionary<Type, object> services;
        private readonly Document doc;
        private readonly HostGate gate;

        public AcadToolContext(Document doc, JObject args, IToolLog log, System.Threading.CancellationToken cancel,
            IReadOnlyDictionary<Type, object> services, HostGate gate = null)
        {
            this.doc = doc ?? throw new ArgumentNullException(nameof(doc));
            // The thread-static current gate takes precedence over the argument, so the passed
            // gate is used only when the constructing thread has no HostGate.Current.
            this.gate = HostGate.Current ?? gate ?? new HostGate();
            Args = args ?? throw new ArgumentNullException(nameof(args));
            Log = log ?? throw new ArgumentNullException(nameof(log));
            Cancel = cancel;
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public Document Doc
        {
            get
            {
                gate.Enter("Doc");
                return doc;
            }
        }

        public Database Db
        {
            get
            {
                gate.Enter("Db");
                return doc.Database;
            }
        }

        public Editor Ed
        {
            get
            {
                gate.Enter("Ed");
                return doc.Editor;
            }
        }

        public JObject Args { get; }
        public IToolLog Log { get; }
        public System.Threading.CancellationToken Cancel { get; }

        public T Service<T>()
        {
            gate.Enter("Service<" + typeof(T).Name + ">");
            // A registered entry of the wrong type is treated like a missing one: the message is
            // latched on the gate and the call throws.
            if (services.TryGetValue(typeof(T), out object service) && service is T typed)
                return typed;
            string message = "service " + typeof(T).Name + " is not available: capability not declared";
            gate.Latch(message);
            throw new CapabilityViolationException(message);
        }
    }
}
