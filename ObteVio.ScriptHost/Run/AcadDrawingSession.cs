/*
 * Wraps one AutoCAD transaction for a tool run and watches the document database while it is open.
 * BindHost must come before Begin, and Begin before Commit or Abort. Begin hooks the append,
 * open-for-modify and erase events and starts the transaction. Each event goes through Count,
 * which raises the shared mutation counter and, when writes are not allowed, latches the bound
 * gate. Commit and Abort both unhook the events through End before finishing the transaction.
 */
using System;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>
    /// A tool run's drawing transaction on one document. Once bound to the run's gate it counts every
    /// object appended, opened for change or erased while it is open; without drawing.write the first
    /// such change latches the gate, so the run fails and the transaction is aborted.
    /// </summary>
    public sealed class AcadDrawingSession : IDrawingSession, IHostDrawingSession
    {
        private readonly Document doc;
        private HostGate gate;
        private bool bound, canWrite;
        private Transaction transaction;
        /// <summary>
        /// Raised and read through Interlocked, so MutationCount always reads a whole value.
        /// </summary>
        private long mutations;

        public AcadDrawingSession(Document doc, HostGate gate)
        {
            this.doc = doc ?? throw new ArgumentNullException(nameof(doc));
            this.gate = gate;
        }

        IDrawingSession IHostDrawingSession.BindHost(HostGate gate, bool canWrite)
        {
            if (gate == null) throw new ArgumentNullException(nameof(gate));
            // A session binds once, so the gate and write permission chosen for a run cannot be
            // replaced later.
            if (bound) throw new InvalidOperationException("session is already bound");
            this.gate = gate; this.canWrite = canWrite; bound = true;
            return this;
        }

        public long MutationCount => Interlocked.Read(ref mutations);
        public long HandleSeed => doc.Database.Handseed.Value;
        /// <summary>
        /// False once the tool has ended the transaction or started another one above it.
        /// </summary>
        public bool IsHostTransactionIntact => transaction != null && ReferenceEquals(doc.TransactionManager.TopTransaction, transaction);

        public void Begin()
        {
            if (!bound) throw new InvalidOperationException("session must be bound");
            if (transaction != null) throw new InvalidOperationException("session already begun");
            var db = doc.Database;
            // The handlers are hooked before the transaction starts, so every change made inside
            // it is counted.
            db.ObjectAppended += OnChanged;
            db.ObjectOpenedForModify += OnChanged;
            db.ObjectErased += OnErased;
            transaction = doc.TransactionManager.StartTransaction();
        }

        public void Commit()
        {
            if (!IsHostTransactionIntact) throw new InvalidOperationException("host transaction is not intact");
            var done = transaction;
            // End runs first, so events raised while committing are not counted, and the session
            // counts as ended even if Commit throws.
            End();
            done.Commit();
        }

        public void Abort()
        {
            var done = transaction;
            // After a Commit or an earlier Abort this returns at once, so Dispose after either one
            // does nothing.
            if (done == null) return;
            End();
            done.Abort();
        }

        public void Dispose() => Abort();

        private void End()
        {
            var db = doc.Database;
            db.ObjectAppended -= OnChanged;
            db.ObjectOpenedForModify -= OnChanged;
            db.ObjectErased -= OnErased;
            transaction = null;
        }

        private void OnChanged(object sender, ObjectEventArgs e) => Count();
        private void OnErased(object sender, ObjectErasedEventArgs e) => Count();

        private void Count()
        {
            Interlocked.Increment(ref mutations);
            if (!canWrite) gate?.Latch("drawing changed without drawing.write");
        }
    }
}
