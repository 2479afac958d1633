/*
 * Connects one AutoCAD document to a web bridge. It applies mutation plans to model space, keeps a
 * sync cursor in an Xrecord under the named objects dictionary, and builds change tokens from a
 * per-database count of entity edits. It also exports the drawing as DXF with its SHA-256, and
 * sets or zooms to a selection. A static map shares one change counter between all instances for
 * the same database, and the map entry is dropped when that document is destroyed. The class's own
 * writes run inside suppression scopes so they do not advance the token. ApplyPlan checks the
 * cursor and token before editing and writes the updated cursor in the same transaction as the
 * edits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.WebBridge;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace ObteVio.AutoCadWebBridge
{
    public sealed class AutoCadHostCommandTarget
        : IHostCommandTarget, IHostPlanTarget, IHostSyncTarget, IHostToolTarget
    {
        public JObject RunTool(JObject payload)
        {
            // Delegates to whatever tool bridge is currently registered. When none is registered,
            // it returns a refusal object instead of throwing.
            return HostToolBridge.Current?.RunTool(_document, payload)
                ?? HostToolBridge.Refused("run_tool_unavailable");
        }

        public JObject ListTools()
        {
            // Uses the same fallback as RunTool: without a registered bridge the caller gets the
            // run_tool_unavailable refusal.
            return HostToolBridge.Current?.ListTools()
                ?? HostToolBridge.Refused("run_tool_unavailable");
        }
        /// <summary>
        /// Key under the named objects dictionary where the six-field sync cursor Xrecord lives.
        /// ReadCursor and WriteCursor must agree on it.
        /// </summary>
        private const string CursorRecordName = "LEAF_PLATFORM_SYNC_V1";
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes, the upper bound ExportDxf accepts for the written
        /// DXF file.
        /// </summary>
        private const int MaximumExportBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Guarded by the ChangeCounters lock, so the DocumentToBeDestroyed handler is attached
        /// once per process however many targets are built.
        /// </summary>
        private static bool _documentDestructionSubscribed;
        /// <summary>
        /// Keyed by the database's unmanaged pointer, so every target created for the same open
        /// database shares one counter and one epoch.
        /// </summary>
        private static readonly
            Dictionary<IntPtr, ChangeCounter> ChangeCounters =
                new Dictionary<IntPtr, ChangeCounter>();

        /// <summary>
        /// Counts entity edits in one database by listening to its append, modify and erase events.
        /// Edits made while a suppression scope is open are not counted.
        /// </summary>
        private sealed class ChangeCounter
        {
            /// <summary>
            /// Read and incremented only through Interlocked, because database events and
            /// ChangeToken may run on different threads.
            /// </summary>
            public long Value;
            /// <summary>
            /// Number of open suppression scopes. Counting resumes only when it drops back to zero,
            /// so scopes may nest.
            /// </summary>
            private int _applyingDepth;
            /// <summary>
            /// Random per counter, so a counter rebuilt after its document was destroyed yields
            /// tokens that cannot equal earlier ones even when Value restarts at zero.
            /// </summary>
            public readonly string Epoch = Guid.NewGuid().ToString("N");
            private readonly Database _database;
            private readonly ObjectId _nodId;

            public System.IDisposable Suppress()
            {
                // Callers wrap their own writes in this with a using block, so that their edits
                // never show up as external changes in ChangeToken.
                return new SuppressionScope(this);
            }

            public ChangeCounter(Database database)
            {
                _database = database;
                _nodId = database.NamedObjectsDictionaryId;
                // The handlers stay attached until Unsubscribe, which OnDocumentToBeDestroyed
                // calls when the document goes away.
                database.ObjectAppended += OnChanged;
                database.ObjectModified += OnChanged;
                database.ObjectErased += OnErased;
            }

            public void Unsubscribe()
            {
                _database.ObjectAppended -= OnChanged;
                _database.ObjectModified -= OnChanged;
                _database.ObjectErased -= OnErased;
            }

            private void OnChanged(object sender, ObjectEventArgs args)
            {
                Track(args.DBObject);
            }

            private void OnErased(object sender, ObjectErasedEventArgs args)
            {
                Track(args.DBObject);
            }

            private void Track(DBObject obj)
            {
                // Only Entity objects count; cursor Xrecords and other non-entity objects never
                // move the token. Anything that is the named objects dictionary or is owned
                // directly by it is skipped too.
                if (obj is Entity &&
                    Volatile.Read(ref _applyingDepth) == 0 &&
                    obj.ObjectId != _nodId &&
                    obj.OwnerId != _nodId)
                {
                    Interlocked.Increment(ref Value);
                }
            }

            private sealed class SuppressionScope : System.IDisposable
            {
                private ChangeCounter _counter;

                public SuppressionScope(ChangeCounter counter)
                {
                    _counter = counter;
                    // Incrementing in the constructor means suppression starts as soon as the
                    // scope exists, before the caller's first edit.
                    Interlocked.Increment(ref counter._applyingDepth);
                }

                public void Dispose()
                {
                    // Swapping the field to null makes a second Dispose a no-op, so the depth
                    // cannot be decremented twice and go negative.
                    var counter = Interlocked.Exchange(ref _counter, null);
                    if (counter != null)
                    {
                        Interlocked.Decrement(ref counter._applyingDepth);
                    }
                }
            }
        }

        private readonly Document _document;
        private readonly ChangeCounter _changeCounter;

        public AutoCadHostCommandTarget(Document document)
        {
            // Every later operation reads the database through this document, so a null is
            // rejected at construction.
            _document = document ?? throw new ArgumentNullException("document");
            lock (ChangeCounters)
            {
                if (!_documentDestructionSubscribed)
                {
                    AcApp.DocumentManager.DocumentToBeDestroyed +=
                        OnDocumentToBeDestroyed;
                    _documentDestructionSubscribed = true;
                }
                var database = document.Database;
                var key = database.UnmanagedObject;
                ChangeCounter counter;
                // Reuses an existing counter for this database. Otherwise it creates one, which
                // starts at zero with a fresh epoch.
                if (!ChangeCounters.TryGetValue(key, out counter))
                {
                    counter = new ChangeCounter(database);
                    ChangeCounters.Add(key, counter);
                }
                _changeCounter = counter;
            }
        }

        private static void OnDocumentToBeDestroyed(
            object sender, DocumentCollectionEventArgs args)
        {
            lock (ChangeCounters)
            {
                // Looks up by the same unmanaged-pointer key the constructor used, so the counter
                // built for this database is the one removed.
                var key = args.Document.Database.UnmanagedObject;
                ChangeCounter counter;
                if (ChangeCounters.TryGetValue(key, out counter))
                {
                    ChangeCounters.Remove(key);
                    // Detaches the event handlers so the removed counter no longer receives events
                    // from the closing database.
                    counter.Unsubscribe();
                }
            }
        }

        public HostPlanApplyResult ApplyPlan(
            LeafMutationPlan plan, HostPlanPayload payload)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }
            var database = _document.Database;
            var handles = new List<string>();
            // Suppression covers the whole transaction, so appends and erasures made by the plan
            // do not bump the counter. The token therefore reflects only edits made elsewhere.
            using (_changeCounter.Suppress())
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // The cursor is read inside the same transaction that will later rewrite it, so
                // check and update see one consistent state.
                var cursor = ReadCursor(database, transaction);
                // A non-null result is a refusal reason, for example a stale base hash or a token
                // that moved since export. Throwing here disposes the uncommitted transaction, so
                // nothing from the plan is kept.
                string failure = HostSyncRules.CheckApply(
                    cursor, payload, plan.BaseSha256, ChangeToken());
                if (failure != null)
                {
                    throw new InvalidOperationException(failure);
                }
                var blockTable = (BlockTable)transaction.GetObject(
                    database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // Any exception inside this loop aborts the whole plan: the transaction is never
                // committed and every earlier operation in it is discarded.
                foreach (var operation in plan.Ops)
                {
                    string createdHandle;
                    // PlanOpApplier gets the first chance at each operation. A handled operation
                    // contributes its created handle only when one is reported.
                    if (PlanOpApplier.TryApply(
                            operation, database, transaction, modelSpace, out createdHandle))
                    {
                        if (createdHandle != null)
                        {
                            handles.Add(createdHandle);
                        }
                        continue;
                    }
                    if (operation.Kind == LeafPlanOpKind.EntityRemove)
                    {
                        // The handle is parsed as hexadecimal, so "2A" becomes 42. Text that is
                        // not hex throws from long.Parse and rolls back the plan.
                        long raw = long.Parse(
                            operation.Handle,
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture);
                        var objectId = database.GetObjectId(
                            false, new Handle(raw), 0);
                        if (objectId.IsNull || objectId.IsErased)
                        {
                            throw new InvalidOperationException(
                                "plan removal target is unavailable");
                        }
                        var removeTarget = transaction.GetObject(
                            objectId, OpenMode.ForRead, false);
                        var removeType = removeTarget.GetType();
                        // Only exact runtime types map to a name. A subclass of these types, or
                        // any other entity type, gets an empty string, which
                        // LeafPlanRemoveRules.Check then judges.
                        var typeName = removeType == typeof(Polyline)
                            ? "LWPOLYLINE"
                            : removeType == typeof(Line)
                                ? "LINE"
                                : removeType == typeof(Circle)
                                    ? "CIRCLE"
                                    : removeType == typeof(Arc)
                                        ? "ARC"
                                        : string.Empty;
                        // Removal rules depend on whether the target is owned directly by model
                        // space rather than by some other block.
                        bool inModelSpace =
                            removeTarget.OwnerId ==
                                SymbolUtilityServices.GetBlockModelSpaceId(database);
                        var refusal = LeafPlanRemoveRules.Check(
                            typeName, inModelSpace);
                        if (refusal != null)
                        {
                            throw new InvalidOperationException(refusal);
                        }
                        // The object was opened for read to inspect it, and must be upgraded
                        // before Erase.
                        removeTarget.UpgradeOpen();
                        removeTarget.Erase();
                        continue;
                    }
                    // Any operation not handled by PlanOpApplier must be a removal or one of these
                    // three adds; anything else refuses the plan.
                    if (operation.Kind != LeafPlanOpKind.PolygonAdd &&
                        operation.Kind != LeafPlanOpKind.PolylineAdd &&
                        operation.Kind != LeafPlanOpKind.LineAdd)
                    {
                        throw new InvalidOperationException("plan_op_not_supported");
                    }
                    // Creates the layer inside this transaction when missing, so a rolled-back
                    // plan also leaves no new layer.
                    var layer = EnsureLayer(database, transaction, operation.Layer);
                    Entity entity;
                    if (operation.Kind == LeafPlanOpKind.PolygonAdd ||
                        operation.Kind == LeafPlanOpKind.PolylineAdd)
                    {
                        var normal = operation.Normal;
                        var ring = operation.Points;
                        // Vertices are 2D in the polyline's own plane. Its plane comes from the
                        // normal, made unit length, and the elevation along it.
                        var polyline = new Polyline(ring.Count);
                        entity = polyline;
                        try
                        {
                            polyline.Normal = new Vector3d(
                                normal[0], normal[1], normal[2]).GetNormal();
                            polyline.Elevation = operation.Elevation;
                            for (int i = 0; i < ring.Count; i++)
                            {
                                // Zero bulge and zero start and end widths give straight, thin
                                // segments between consecutive points.
                                polyline.AddVertexAt(
                                    i,
                                    new Point2d(ring[i][0], ring[i][1]),
                                    0, 0, 0);
                            }
                            // PolygonAdd closes the ring back to its first vertex; PolylineAdd
                            // leaves it open.
                            polyline.Closed =
                                operation.Kind == LeafPlanOpKind.PolygonAdd;
                        }
                        catch
                        {
                            // Until AppendEntity the polyline belongs to no database, so it is
                            // disposed here if any setup step throws.
                            polyline.Dispose();
                            throw;
                        }
                    }
                    else if (operation.Kind == LeafPlanOpKind.LineAdd)
                    {
                        var start = operation.Start;
                        var end = operation.End;
                        // A line takes full 3D start and end points, with no normal or elevation.
                        entity = new Line(
                            new Point3d(start[0], start[1], start[2]),
                            new Point3d(end[0], end[1], end[2]));
                    }
                    else
                    {
                        throw new InvalidOperationException("plan_op_not_supported");
                    }
                    using (entity)
                    {
                        entity.LayerId = layer;
                        modelSpace.AppendEntity(entity);
                        transaction.AddNewlyCreatedDBObject(entity, true);
                        // Handles are reported as upper-case hex, for example "2A".
                        handles.Add(entity.Handle.ToString().ToUpperInvariant());
                    }
                }

                // Taken after the edits but still under suppression, so it differs from the
                // pre-apply token only if another edit was counted meanwhile.
                string newToken = ChangeToken();
                // The new cursor is written in the same transaction as the entities, so the
                // drawing edits and the cursor commit together or not at all.
                WriteCursor(
                    database,
                    transaction,
                    HostSyncRules.AfterApply(cursor, payload, newToken));
                transaction.Commit();
            }
            return new HostPlanApplyResult(handles);
        }

        internal static ObjectId EnsureLayer(
            Database database, Transaction transaction, string name)
        {
            var layers = (LayerTable)transaction.GetObject(
                database.LayerTableId, OpenMode.ForRead);
            // An existing layer is reused as is; its colour and linetype are not touched.
            if (layers.Has(name))
            {
                return layers[name];
            }
            var linetypes = (LinetypeTable)transaction.GetObject(
                database.LinetypeTableId, OpenMode.ForRead);
            // The layer table is opened for write only when a new layer is actually needed.
            layers.UpgradeOpen();
            // New layers get colour index 7 by ACI and the Continuous linetype.
            using (var layer = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7),
                LinetypeObjectId = linetypes["Continuous"]
            })
            {
                var id = layers.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
                return id;
            }
        }

        public HostSyncCursor ReadCursor()
        {
            // Opens its own transaction and never commits it; the read changes nothing.
            using (var transaction =
                _document.Database.TransactionManager.StartTransaction())
            {
                return ReadCursor(_document.Database, transaction);
            }
        }

        private static HostSyncCursor ReadCursor(
            Database database, Transaction transaction)
        {
            var nod = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId, OpenMode.ForRead);
            // A missing record, a record that is not an Xrecord, the wrong field layout or a
            // failed validation all return null. A damaged cursor therefore reads like no cursor
            // rather than raising an error.
            if (!nod.Contains(CursorRecordName))
            {
                return null;
            }
            var record = transaction.GetObject(
                nod.GetAt(CursorRecordName), OpenMode.ForRead) as Xrecord;
            if (record == null)
            {
                return null;
            }
            using (var data = record.Data)
            {
                var values = data?.AsArray();
                // Expects exactly six values in the order WriteCursor stores them: DXF group 1
                // strings, except the second, which is a group 90 integer version.
                if (values == null || values.Length != 6
                    || values[0].TypeCode != 1 || !(values[0].Value is string)
                    || values[1].TypeCode != 90 || !(values[1].Value is int)
                    || values[2].TypeCode != 1 || !(values[2].Value is string)
                    || values[3].TypeCode != 1 || !(values[3].Value is string)
                    || values[4].TypeCode != 1 || !(values[4].Value is string)
                    || values[5].TypeCode != 1 || !(values[5].Value is string))
                {
                    return null;
                }
                var cursor = new HostSyncCursor(
                    EmptyToNull((string)values[0].Value),
                    (int)values[1].Value,
                    EmptyToNull((string)values[2].Value),
                    EmptyToNull((string)values[3].Value),
                    EmptyToNull((string)values[4].Value),
                    EmptyToNull((string)values[5].Value));
                try
                {
                    // Applies the same rules a write must pass, so a hand-edited record that
                    // breaks them is ignored.
                    ValidateCursor(cursor);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
                return cursor;
            }
        }

        public void WriteCursor(HostSyncCursor cursor)
        {
            // Runs the write in a transaction of its own and commits it at once.
            using (_changeCounter.Suppress())
            using (var transaction =
                _document.Database.TransactionManager.StartTransaction())
            {
                WriteCursor(_document.Database, transaction, cursor);
                transaction.Commit();
            }
        }

        private static void WriteCursor(
            Database database,
            Transaction transaction,
            HostSyncCursor cursor)
        {
            // Validation runs before anything is opened for write, so an invalid cursor throws and
            // leaves the stored record unchanged.
            ValidateCursor(cursor);
            var nod = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId, OpenMode.ForRead);
            Xrecord record;
            if (nod.Contains(CursorRecordName))
            {
                record = (Xrecord)transaction.GetObject(
                    nod.GetAt(CursorRecordName), OpenMode.ForWrite);
            }
            else
            {
                // On first write the dictionary is upgraded and a new Xrecord is added under
                // CursorRecordName.
                nod.UpgradeOpen();
                record = new Xrecord();
                nod.SetAt(CursorRecordName, record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
            // Null fields are stored as empty strings because the record keeps six fixed slots.
            // Changing this order or these group codes requires the same change in ReadCursor.
            using (var data = new ResultBuffer(
                new TypedValue(1, cursor.DrawingStoreId ?? ""),
                new TypedValue(90, cursor.Version),
                new TypedValue(1, cursor.PendingExportSha256 ?? ""),
                new TypedValue(1, cursor.PendingExportChangeToken ?? ""),
                new TypedValue(1, cursor.SyncedChangeToken ?? ""),
                new TypedValue(1, cursor.SyncedContentSha256 ?? "")))
            {
                record.Data = data;
            }
        }

        private static string EmptyToNull(string value)
        {
            // Callers pass only values already type-checked as strings; null input would throw
            // here.
            return value.Length == 0 ? null : value;
        }

        private static void ValidateCursor(HostSyncCursor cursor)
        {
            if (cursor == null)
            {
                throw new ArgumentNullException("cursor");
            }
            var pending = cursor.PendingExportSha256;
            var drawingId = cursor.DrawingStoreId;
            var synced = cursor.SyncedContentSha256;
            // A drawing id is 1 to 63 characters. It starts with a lower-case letter or digit, and
            // may then also use '_' and '-'. "site-a_01" passes; "_a" and "Site" fail.
            bool DrawingIdIsValid()
            {
                if (drawingId == null)
                {
                    return true;
                }
                if (drawingId.Length < 1 || drawingId.Length > 63 ||
                    !IsIdStart(drawingId[0]))
                {
                    return false;
                }
                for (int i = 1; i < drawingId.Length; i++)
                {
                    if (!IsIdStart(drawingId[i]) && drawingId[i] != '_' &&
                        drawingId[i] != '-')
                    {
                        return false;
                    }
                }
                return true;
            }
            // Accepts null, or any string made only of 0-9 and a-f. Upper-case hex such as "AB"
            // fails.
            bool Lower(string value)
            {
                if (value == null)
                {
                    return true;
                }
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    {
                        return false;
                    }
                }
                return true;
            }
            // Rules: version is 0 exactly when there is no drawing id, and at least 1 otherwise.
            // Each hash is null or 64 lower-case hex characters. Pending hash and pending token
            // are both set or both null. Synced hash and synced token need a drawing id. Neither
            // token may be an empty string.
            bool valid =
                DrawingIdIsValid() &&
                (drawingId == null
                    ? cursor.Version == 0
                    : cursor.Version >= 1) &&
                (pending == null || pending.Length == 64) &&
                Lower(pending) &&
                ((pending == null) ==
                    (cursor.PendingExportChangeToken == null)) &&
                (synced == null || synced.Length == 64) &&
                Lower(synced) &&
                (drawingId != null || synced == null) &&
                cursor.PendingExportChangeToken != "" &&
                cursor.SyncedChangeToken != "" &&
                (drawingId != null || cursor.SyncedChangeToken == null);
            if (!valid)
            {
                throw new InvalidOperationException("malformed sync cursor");
            }
        }

        private static bool IsIdStart(char c)
        {
            // Only ASCII lower-case letters and digits qualify; upper-case and non-ASCII letters
            // are rejected.
            return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
        }

        public string ChangeToken()
        {
            // Joins the counter's epoch and current count with a colon, for example "<epoch>:5".
            // Any counted entity edit or a new epoch changes the token.
            return _changeCounter.Epoch + ":" +
                Interlocked
                    .Read(ref _changeCounter.Value)
                    .ToString(CultureInfo.InvariantCulture);
        }

        public HostDxfExport ExportDxf()
        {
            // Every export writes to a uniquely named file in a temp subfolder, so concurrent
            // exports do not collide.
            var directory = Path.Combine(
                Path.GetTempPath(), "ZalleTor", "export");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(
                directory, Guid.NewGuid().ToString("N") + ".dxf");
            // Events raised while the database is written out are not counted as drawing changes.
            using (_changeCounter.Suppress())
            {
                try
                {
                    // Writes DXF with precision 16 in the AC1032 format.
                    _document.Database.DxfOut(
                        path, 16, DwgVersion.AC1032);
                    // The size is checked on disk before the file is read, so an oversized export
                    // is refused without being loaded into memory. The byte count is checked again
                    // after reading.
                    if (new FileInfo(path).Length > MaximumExportBytes)
                    {
                        throw new InvalidOperationException(
                            "DXF export exceeds size limit");
                    }
                    byte[] bytes = File.ReadAllBytes(path);
                    if (bytes.Length > MaximumExportBytes)
                    {
                        throw new InvalidOperationException(
                            "DXF export exceeds size limit");
                    }
                    using (var sha = SHA256.Create())
                    {
                        // The hash comes out as 64 lower-case hex characters, the form
                        // ValidateCursor demands for stored hashes.
                        return new HostDxfExport
                        {
                            Bytes = bytes,
                            Sha256 = BitConverter
                                .ToString(sha.ComputeHash(bytes))
                                .Replace("-", "")
                                .ToLowerInvariant()
                        };
                    }
                }
                finally
                {
                    // The temp file is deleted whether the export succeeds, exceeds the limit or
                    // fails.
                    File.Delete(path);
                }
            }
        }

        public void ApplySelection(JObject payload, bool focus)
        {
            // A payload that cannot be read is refused before anything in the document is touched.
            if (!HostSelectionPayload.TryRead(payload, out var requested))
            {
                throw new System.ArgumentException(
                    "invalid selection payload", nameof(payload));
            }
            string objectId = HostSelectionPayload.ReadObjectId(payload);
            if (objectId != null)
            {
                // When an object id is present, the handles read from the payload are replaced by
                // the ones bound to it. A missing or empty mapping is refused.
                requested = DrawingObjectBindingStore.Resolve(
                    _document.Database, objectId);
                if (requested == null || requested.Length == 0)
                {
                    throw new InvalidOperationException(
                        "selection object mapping is unavailable");
                }
            }
            var ids = new List<ObjectId>(requested.Length);
            Extents3d? extents = null;
            // Used only to open entities for reading; it is never committed.
            using (var transaction =
                _document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var handle in requested)
                {
                    // Every handle is validated before the selection is changed. One bad handle
                    // throws and leaves the current selection as it was.
                    if (!long.TryParse(handle, System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out long raw))
                    {
                        throw new InvalidOperationException(
                            "selection handle is not hexadecimal");
                    }
                    ObjectId id;
                    try
                    {
                        // Handle lookup failures from AutoCAD are rethrown as
                        // InvalidOperationException, matching the other selection errors.
                        id = _document.Database.GetObjectId(
                            false, new Handle(raw), 0);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        throw new InvalidOperationException(
                            "selection handle is unavailable");
                    }
                    if (id.IsNull || id.IsErased)
                    {
                        throw new InvalidOperationException(
                            "selection object is unavailable");
                    }
                    // Handles naming non-entities, such as dictionaries or table records, are
                    // refused because they cannot be selected.
                    if (!(transaction.GetObject(id, OpenMode.ForRead, false)
                            is Entity entity))
                    {
                        throw new InvalidOperationException(
                            "selection target is not an entity");
                    }
                    ids.Add(id);
                    // Extents are collected only when focusing, so plain selection never reads
                    // entity geometry.
                    if (focus)
                    {
                        var entityExtents = entity.GeometricExtents;
                        extents = extents.HasValue
                            ? Union(extents.Value, entityExtents)
                            : entityExtents;
                    }
                }
            }
            // Selection is set only after all handles have resolved. An empty handle list clears
            // it.
            _document.Editor.SetImpliedSelection(ids.ToArray());
            if (focus && extents.HasValue)
            {
                Focus(_document.Editor, extents.Value);
            }
        }

        private static Extents3d Union(Extents3d left, Extents3d right)
        {
            // Takes the component-wise min and max of both boxes. For example, (0,0,0)-(2,2,0) and
            // (1,-1,0)-(5,1,0) give (0,-1,0)-(5,2,0).
            return new Extents3d(
                new Point3d(
                    Math.Min(left.MinPoint.X, right.MinPoint.X),
                    Math.Min(left.MinPoint.Y, right.MinPoint.Y),
                    Math.Min(left.MinPoint.Z, right.MinPoint.Z)),
                new Point3d(
                    Math.Max(left.MaxPoint.X, right.MaxPoint.X),
                    Math.Max(left.MaxPoint.Y, right.MaxPoint.Y),
                    Math.Max(left.MaxPoint.Z, right.MaxPoint.Z)));
        }

        private static void Focus(Editor editor, Extents3d extents)
        {
            using (var view = editor.GetCurrentView())
            {
                // Each side is at least 1 unit, so a point or a flat entity still gets a usable
                // view. A 1.2 factor adds margin around the extents.
                double width = Math.Max(
                    extents.MaxPoint.X - extents.MinPoint.X, 1.0) * 1.2;
                double height = Math.Max(
                    extents.MaxPoint.Y - extents.MinPoint.Y, 1.0) * 1.2;
                // The 0.0001 floors avoid division by zero for a degenerate view.
                double viewAspect = view.Width /
                    Math.Max(view.Height, 0.0001);
                // The view is widened along the short axis to match its aspect. Extents of 10 by 2
                // give 12 by 2.4; in an 800 by 600 view, aspect 1.333, 12 / 2.4 = 5 is larger, so
                // the height becomes 12 / 1.333 = 9, giving 12 by 9.
                if (width / height > viewAspect)
                {
                    height = width / Math.Max(viewAspect, 0.0001);
                }
                else
                {
                    width = height * viewAspect;
                }
                // The view is centred on the middle of the XY extents; Z is ignored.
                view.CenterPoint = new Point2d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
                view.Width = width;
                view.Height = height;
                editor.SetCurrentView(view);
            }
        }
    }
}
