using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Holds a single <see cref="Transaction"/> for a whole stringing session and resolves
    /// shared resources once instead of once per string:
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///       The app's regapp entry.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       The "Standard" text-style record lookup.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       Layer lookups/creations, cached by name.
    ///     </description>
    ///   </item>
    /// </list>
    /// The session is committed with <see cref="Commit"/>; disposing it without committing
    /// discards everything written into the transaction.
    /// </summary>
    public class BatchStringingSession : IDisposable
    {
        private Database mDb;
        private bool mCommitted;
        private bool mDisposed;
        /// <summary>
        /// Layer names are cached case-insensitively, so "PV" and "pv" share one entry and one
        /// ObjectId.
        /// </summary>
        private readonly Dictionary<string, ObjectId> mLayerCache = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The single transaction that owns all in-flight entities for the session.</summary>
        public Transaction Trans { get; private set; }

        /// <summary>ModelSpace block table record, opened for write.</summary>
        public BlockTableRecord ModelSpace { get; private set; }

        /// <summary>The "Standard" text-style <see cref="ObjectId"/>.</summary>
        public ObjectId StandardTextStyleId { get; private set; }

        /// <summary>Start block of the string currently being drawn.</summary>
        public ObjectId StartBlockId { get; set; } = ObjectId.Null;

        /// <summary>End block of the string currently being drawn.</summary>
        public ObjectId EndBlockId { get; set; } = ObjectId.Null;

        private BatchStringingSession() { }

        /// <summary>
        /// Starts a session on <paramref name="db"/>: opens the database's transaction,
        /// obtains the ModelSpace block table record, registers the app once,
        /// and resolves the "Standard" text style once. Throws on any of those failing,
        /// after disposing the transaction.
        /// </summary>
        public static BatchStringingSession Begin(Database db)
        {
            if (db == null) throw new ArgumentNullException("db");

            // The private constructor leaves creation to Begin, so every session comes with a
            // started transaction.
            var session = new BatchStringingSession { mDb = db };

            session.Trans = db.TransactionManager.StartTransaction();
            try
            {
                var bt = session.Trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // ModelSpace stays open for write for the whole session, so entities can be
                // appended through the shared transaction without reopening it.
                session.ModelSpace = session.Trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                AcadCommandBase.RegisterApp(db);
                session.StandardTextStyleId = AcadCommandBase.GetTextStyle(db, "Standard");
                return session;
            }
            catch
            {
                // The session object is never handed back on failure, so the transaction is
                // disposed here; otherwise nothing would ever dispose it.
                session.Trans?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Resolves (or, if absent, creates) the layer named <paramref name="layerName"/>
        /// once for the whole session. Subsequent calls for the same name return the
        /// cached <see cref="ObjectId"/> without hitting the layer table again.
        /// </summary>
        public ObjectId GetOrAddLayer(string layerName, int colorIndex)
        {
            // A cached id is returned even if the layer's color differs from colorIndex; only the
            // first call's color is used.
            if (mLayerCache.TryGetValue(layerName, out ObjectId cached)) return cached;
            // The cast to short assumes colorIndex fits in the range of an ACI color index.
            ObjectId id = AcadCommandBase.GetLayer(mDb, layerName, (short)colorIndex);
            mLayerCache[layerName] = id;
            return id;
        }

        /// <summary>
        /// Commits everything the session wrote into the transaction.
        /// Later calls are no-ops; calling it after <see cref="Dispose"/> throws.
        /// </summary>
        public void Commit()
        {
            if (mDisposed) throw new ObjectDisposedException("BatchStringingSession");
            // Checking this guard lets callers call Commit defensively without committing twice.
            if (mCommitted) return;
            Trans.Commit();
            // The flag is set only after Commit returns, so a Commit that throws leaves the
            // session uncommitted and Dispose still discards the work.
            mCommitted = true;
        }

        public void Dispose()
        {
            if (mDisposed) return;
            mDisposed = true;
            // Disposing an uncommitted transaction rolls it back; after a commit it only releases
            // the transaction.
            Trans?.Dispose();
            Trans = null;
        }
    }
}
