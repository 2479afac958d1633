/*
 * Bridges a web host to one AutoCAD document. It applies mutation plans to model space, stores a
 * sync cursor in the drawing's named objects dictionary, exports the drawing as DXF with its
 * SHA-256, selects and zooms to entities by handle, and forwards tool calls to HostToolBridge. A
 * ChangeCounter per database counts entity edits so that ChangeToken can show whether the drawing
 * changed outside the bridge. It is shared through a static map keyed by the unmanaged database
 * pointer. Plan application, cursor writes and exports run inside a suppression scope, so the
 * bridge's own edits do not advance that token. The counter is dropped when its document is about
 * to be destroyed.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;
using ObteVio.WebBridge;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.AutoCadWebBridge
{
    public sealed class AutoCadHostCommandTarget : IHostCommandTarget, IHostPlanTarget, IHostSyncTarget, IHostToolTarget
    {
        /// <summary>
        /// Key of the Xrecord that holds the sync cursor in the named objects dictionary;
        /// ReadCursor and WriteCursor must use the same key or a stored cursor is not found.
        /// </summary>
        private const string CursorRecordName = "LEAF_PLATFORM_SYNC_V1";
        /// <summary>
        /// Upper bound on the exported DXF size in bytes: 16 × 1024 × 1024 = 16,777,216.
        /// </summary>
        private const int MaximumExportBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Holds one counter per open database, keyed by its unmanaged pointer, so every target
        /// built for the same document shares one change count. The map is also the lock object
        /// that guards itself and the subscription flag.
        /// </summary>
        private static readonly Dictionary<nint, ChangeCounter> ChangeCounters = new();
        /// <summary>
        /// Set once the static DocumentToBeDestroyed handler is attached, so creating more targets
        /// never adds the handler twice.
        /// </summary>
        private static bool _documentDestructionSubscribed;
        private readonly Document _document;
        private readonly ChangeCounter _changeCounter;

        public JObject RunTool(JObject payload)
        {
            // Falls back to a refusal object with reason run_tool_unavailable when no bridge is
            // registered.
            return HostToolBridge.Current?.RunTool(_document, payload)
                ?? HostToolBridge.Refused("run_tool_unavailable");
        }

        public JObject ListTools()
        {
            return HostToolBridge.Current?.ListTools()
                ?? HostToolBridge.Refused("run_tool_unavailable");
        }

        public AutoCadHostCommandTarget(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // The lock makes the one-time subscription and the lookup-or-create of the counter
            // atomic across threads.
            lock (ChangeCounters)
            {
                if (!_documentDestructionSubscribed)
                {
                    Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
                    _documentDestructionSubscribed = true;
                }

                var database = document.Database;
                var handle = database.UnmanagedObject;
                // Reuses an existing counter, so a second target for the same database sees the
                // count and epoch of the first.
                if (!ChangeCounters.TryGetValue(handle, out var counter))
                {
                    counter = new ChangeCounter(database);
                    ChangeCounters.Add(handle, counter);
                }
                _changeCounter = counter;
            }
        }

        private static void OnDocumentToBeDestroyed(
            object sender,
            DocumentCollectionEventArgs args)
        {
            lock (ChangeCounters)
            {
                // Removes the counter and detaches its database handlers; a target created later
                // gets a new counter and therefore a new epoch in its tokens.
                var handle = args.Document.Database.UnmanagedObject;
                if (ChangeCounters.TryGetValue(handle, out var counter))
                {
                    ChangeCounters.Remove(handle);
                    counter.Unsubscribe();
                }
            }
        }

        public HostPlanApplyResult ApplyPlan(LeafMutationPlan plan, HostPlanPayload payload)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            var database = _document.Database;
            var writtenHandles = new List<string>();
            // Suppression covers the whole transaction, so entities appended or erased here do not
            // advance the change counter. If any op throws, the transaction is disposed without
            // Commit and all ops are discarded together.
            using (_changeCounter.Suppress())
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // The cursor and the current token are checked before any op runs; a non-null
                // refusal string aborts the whole plan.
                var cursor = ReadCursor(database, transaction);
                var refusal = HostSyncRules.CheckApply(cursor, payload, plan.BaseSha256, ChangeToken());
                if (refusal != null) throw new InvalidOperationException(refusal);
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (var op in plan.Ops)
                {
                    string? tackHandle;
                    // PlanOpApplier is tried first on every op. When it handles the op, its
                    // optional handle is recorded and the built-in cases below are skipped.
                    if (PlanOpApplier.TryApply(op, database, transaction, modelSpace, out tackHandle))
                    {
                        if (tackHandle != null) writtenHandles.Add(tackHandle);
                        continue;
                    }
                    if (op.Kind == LeafPlanOpKind.Remove)
                    {
                        // Plan handles are hexadecimal text, e.g. "2A" parses to 42; a malformed
                        // handle throws here and rolls back the plan.
                        var target = long.Parse(
                            op.Handle,
                            NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture);
                        var objectId = database.GetObjectId(false, new Handle(target), 0);
                        if (objectId.IsNull || objectId.IsErased)
                            throw new InvalidOperationException("plan removal target is unavailable");
                        var removed = transaction.GetObject(objectId, OpenMode.ForRead, false);
                        // Closed semantic dispatch, never runtime-owned names.
                        var removedType = removed.GetType();
                        // Only these four exact types get a DXF name; any other type, subclasses
                        // included, yields an empty string. LeafPlanRemoveRules.Check then decides
                        // using that name and whether the owner is model space.
                        string dxf = removedType == typeof(Polyline) ? "LWPOLYLINE"
                            : removedType == typeof(Line) ? "LINE"
                            : removedType == typeof(Circle) ? "CIRCLE"
                            : removedType == typeof(Arc) ? "ARC" : string.Empty;
                        bool inModelSpace = removed.OwnerId ==
                            SymbolUtilityServices.GetBlockModelSpaceId(database);
                        var refusalReason = LeafPlanRemoveRules.Check(dxf, inModelSpace);
                        if (refusalReason != null)
                            throw new InvalidOperationException(refusalReason);
                        // The object was opened for read so the rule check could run first; it is
                        // upgraded to write only once removal is allowed.
                        removed.UpgradeOpen();
                        removed.Erase();
                        continue;
                    }
                    // Apart from removal, only the three add kinds are handled; any other kind
                    // aborts the plan.
                    if (op.Kind != LeafPlanOpKind.AddOpen &&
                        op.Kind != LeafPlanOpKind.Add &&
                        op.Kind != LeafPlanOpKind.AddLine)
                        throw new InvalidOperationException("plan_op_not_supported");
                    // Finds or creates the op's layer before the entity is built, so the entity
                    // can be placed on it.
                    var layerId = EnsureLayer(database, transaction, op.Layer);
                    Entity entity;
                    if (op.Kind == LeafPlanOpKind.AddOpen ||
                        op.Kind == LeafPlanOpKind.Add)
                    {
                        var normal = op.Normal!;
                        var points = op.Points!;
                        // Points are 2D coordinates in the plane of the normal, which is
                        // normalised first, offset by the op's elevation. Every vertex gets zero
                        // bulge and zero widths, so all segments are straight.
                        var polyline = new Polyline(points.Count);
                        entity = polyline;
                        try
                        {
                            polyline.Normal = new Autodesk.AutoCAD.Geometry.Vector3d(normal[0], normal[1], normal[2]).GetNormal();
                            polyline.Elevation = op.Elevation;
                            for (var index = 0; index < points.Count; index++)
                                polyline.AddVertexAt(index,
                                    new Autodesk.AutoCAD.Geometry.Point2d(points[index][0], points[index][1]), 0, 0, 0);
                            // Add yields a closed polyline and AddOpen an open one.
                            polyline.Closed = op.Kind == LeafPlanOpKind.Add;
                        }
                        catch
                        {
                            // The polyline is not yet in the database, so it is disposed here
                            // before the exception propagates.
                            polyline.Dispose();
                            throw;
                        }
                    }
                    else if (op.Kind == LeafPlanOpKind.AddLine)
                    {
                        var start = op.Start!;
                        var end = op.End!;
                        // A line takes its start and end as full 3D points, unlike the polyline's
                        // 2D vertices.
                        entity = new Line(
                            new Autodesk.AutoCAD.Geometry.Point3d(start[0], start[1], start[2]),
                            new Autodesk.AutoCAD.Geometry.Point3d(end[0], end[1], end[2]));
                    }
                    else throw new InvalidOperationException("plan_op_not_supported");
                    using (entity)
                    {
                        entity.LayerId = layerId;
                        modelSpace.AppendEntity(entity);
                        transaction.AddNewlyCreatedDBObject(entity, true);
                        // The handle exists only after AppendEntity; it is stored as upper-case
                        // hex, e.g. "2B".
                        writtenHandles.Add(entity.Handle.ToString().ToUpperInvariant());
                    }
                }
                // Every entity event is ignored while the scope is open, so this is the same token
                // that was checked before the ops; the cursor records it as the state the plan
                // produced.
                var committedToken = ChangeToken();
                // The cursor update is written in the same transaction as the ops, so both commit
                // or neither does.
                WriteCursor(database, transaction, HostSyncRules.AfterApply(cursor, payload, committedToken));
                transaction.Commit();
            }
            // Handles are listed in op order and include those reported by PlanOpApplier.
            return new HostPlanApplyResult(writtenHandles);
        }

        internal static ObjectId EnsureLayer(Database database, Transaction transaction, string name)
        {
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as it is, whatever its colour or linetype.
            if (layerTable.Has(name)) return layerTable[name];
            var linetypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
            layerTable.UpgradeOpen();
            // New layers get ACI colour 7 and the Continuous linetype; the layer table is upgraded
            // to write only on this path.
            var layer = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7),
                LinetypeObjectId = linetypes["Continuous"],
            };
            using (layer)
            {
                var id = layerTable.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
                return id;
            }
        }

        public HostSyncCursor? ReadCursor()
        {
            // Opens its own transaction and never commits it, since reading makes no changes.
            using var transaction = _document.Database.TransactionManager.StartTransaction();
            return ReadCursor(_document.Database, transaction);
        }

        private static HostSyncCursor? ReadCursor(Database database, Transaction transaction)
        {
            var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            // Returns null when no cursor exists, when the entry is not an Xrecord, when the data
            // is not exactly six values typed Text, Int32, Text, Text, Text, Text, or when
            // ValidateCursor rejects it.
            if (!dictionary.Contains(CursorRecordName)) return null;
            if (transaction.GetObject(dictionary.GetAt(CursorRecordName), OpenMode.ForRead) is not Xrecord record) return null;
            using var buffer = record.Data;
            var values = buffer?.AsArray();
            if (values == null ||
                values.Length != 6 ||
                values[0].TypeCode != (short)DxfCode.Text ||
                values[0].Value is not string drawingStoreId ||
                values[1].TypeCode != (short)DxfCode.Int32 ||
                values[1].Value is not int version ||
                values[2].TypeCode != (short)DxfCode.Text ||
                values[2].Value is not string pendingSha ||
                values[3].TypeCode != (short)DxfCode.Text ||
                values[3].Value is not string pendingToken ||
                values[4].TypeCode != (short)DxfCode.Text ||
                values[4].Value is not string syncedToken ||
                values[5].TypeCode != (short)DxfCode.Text ||
                values[5].Value is not string syncedSha)
                return null;
            // Empty strings become null, which reverses WriteCursor's mapping of null fields to
            // empty strings.
            var cursor = new HostSyncCursor(
                EmptyToNull(drawingStoreId),
                version,
                EmptyToNull(pendingSha),
                EmptyToNull(pendingToken),
                EmptyToNull(syncedToken),
                EmptyToNull(syncedSha));
            // A malformed stored cursor is reported as absent rather than as an error.
            try
            {
                ValidateCursor(cursor);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            return cursor;
        }

        public void WriteCursor(HostSyncCursor cursor)
        {
            using (_changeCounter.Suppress())
            using (var transaction = _document.Database.TransactionManager.StartTransaction())
            {
                WriteCursor(_document.Database, transaction, cursor);
                transaction.Commit();
            }
        }

        private static void WriteCursor(Database database, Transaction transaction, HostSyncCursor cursor)
        {
            // Validation runs before the dictionary is touched, so an invalid cursor throws
            // without creating or changing the record.
            ValidateCursor(cursor);
            var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            Xrecord record;
            // An existing record is overwritten in place; otherwise the dictionary is upgraded to
            // write and a new entry is added.
            if (dictionary.Contains(CursorRecordName))
            {
                record = (Xrecord)transaction.GetObject(dictionary.GetAt(CursorRecordName), OpenMode.ForWrite);
            }
            else
            {
                dictionary.UpgradeOpen();
                record = new Xrecord();
                dictionary.SetAt(CursorRecordName, record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
            // Field order must match the index checks in ReadCursor: store id, version, pending
            // SHA, pending token, synced token, synced SHA.
            using var buffer = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, cursor.DrawingStoreId ?? ""),
                new TypedValue((int)DxfCode.Int32, cursor.Version),
                new TypedValue((int)DxfCode.Text, cursor.PendingExportSha256 ?? ""),
                new TypedValue((int)DxfCode.Text, cursor.PendingExportChangeToken ?? ""),
                new TypedValue((int)DxfCode.Text, cursor.SyncedChangeToken ?? ""),
                new TypedValue((int)DxfCode.Text, cursor.SyncedContentSha256 ?? ""));
            record.Data = buffer;
        }

        private static string? EmptyToNull(string value) => value.Length == 0 ? null : value;

        /// <summary>
        /// The store id is null or 1–63 chars: the first is a lowercase letter or digit, and later
        /// ones may also be '_' or '-'. Version is 0 without an id and at least 1 with one. Each
        /// SHA is null or 64 lowercase hex digits. Pending SHA and pending token are set together,
        /// synced SHA and synced token need a store id, and tokens are never empty. E.g. id
        /// "site-1" with version 0 fails.
        /// </summary>
        private static void ValidateCursor(HostSyncCursor cursor)
        {
            if (cursor == null) throw new ArgumentNullException(nameof(cursor));
            var drawingStoreId = cursor.DrawingStoreId;
            var pendingSha256 = cursor.PendingExportSha256;
            var contentSha256 = cursor.SyncedContentSha256;
            var valid = drawingStoreId == null ||
                (drawingStoreId.Length >= 1 && drawingStoreId.Length <= 63 &&
                    IsIdStart(drawingStoreId[0]) &&
                    !drawingStoreId.Any(c => !IsIdStart(c) && c != '_' && c != '-'));
            valid = valid && (drawingStoreId != null ? cursor.Version >= 1 : cursor.Version == 0) &&
                (pendingSha256 == null || pendingSha256.Length == 64 &&
                    !pendingSha256.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) &&
                (pendingSha256 == null) == (cursor.PendingExportChangeToken == null) &&
                (contentSha256 == null || contentSha256.Length == 64 &&
                    !contentSha256.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) &&
                (drawingStoreId != null || contentSha256 == null) &&
                cursor.PendingExportChangeToken != "" &&
                cursor.SyncedChangeToken != "" &&
                (drawingStoreId != null || cursor.SyncedChangeToken == null);
            if (!valid) throw new InvalidOperationException("malformed sync cursor");
        }

        private static bool IsIdStart(char c) =>
            c >= 'a' && c <= 'z' || c >= '0' && c <= '9';

        /// <summary>
        /// The token is the epoch, a colon, then the decimal count, e.g. a 32-hex-digit GUID
        /// followed by ":5". Each ChangeCounter has its own epoch, so tokens from an earlier
        /// counter do not match.
        /// </summary>
        public string ChangeToken()
        {
            return _changeCounter.Epoch + ":" +
                   Interlocked.Read(ref _changeCounter.Value)
                       .ToString(CultureInfo.InvariantCulture);
        }

        public HostDxfExport ExportDxf()
        {
            // Each export uses a fresh GUID file name under the temp directory, so concurrent
            // exports do not collide.
            var directory = Path.Combine(Path.GetTempPath(), "ZalleTor", "export");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".dxf");
            // Object events raised while exporting are not counted, the same as during plan
            // application.
            using var suppression = _changeCounter.Suppress();
            try
            {
                // 16 is the decimal precision passed to DxfOut.
                _document.Database.DxfOut(path, 16, DwgVersion.Current);
                // Size is checked on disk before reading and again on the bytes read, so an
                // oversize file is rejected before it is loaded.
                if (new FileInfo(path).Length > MaximumExportBytes)
                    throw new InvalidOperationException("DXF export exceeds size limit");
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length > MaximumExportBytes)
                    throw new InvalidOperationException("DXF export exceeds size limit");
                using var sha256 = SHA256.Create();
                return new HostDxfExport
                {
                    Bytes = bytes,
                    Sha256 = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(),
                };
            }
            finally
            {
                // The temp file is deleted on success and on failure alike.
                File.Delete(path);
            }
        }

        public void ApplySelection(JObject payload, bool focus)
        {
            string[] handles;
            if (!HostSelectionPayload.TryRead(payload, out handles))
                throw new ArgumentException("invalid selection payload", nameof(payload));
            // An object id in the payload overrides the handle list, which is replaced by the
            // handles bound to that id.
            var handleObjectId = HostSelectionPayload.ReadObjectId(payload);
            if (handleObjectId != null)
            {
                handles = DrawingObjectBindingStore.Resolve(_document.Database, handleObjectId);
                if (handles == null || handles.Length == 0)
                    throw new InvalidOperationException("selection object mapping is unavailable");
            }
            var ids = new List<ObjectId>(handles.Length);
            Extents3d? focusExtents = null;
            // Read-only; the transaction is never committed. Every handle is resolved before the
            // selection changes, so one bad handle throws and leaves the current selection as it
            // was.
            using (var transaction = _document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var handleValue in handles)
                {
                    long raw;
                    // Handles are hex text, e.g. "1F" is 31.
                    if (!long.TryParse(handleValue, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw))
                        throw new InvalidOperationException("selection handle is not hexadecimal");
                    ObjectId id;
                    try
                    {
                        id = _document.Database.GetObjectId(false, new Handle(raw), 0);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        throw new InvalidOperationException("selection handle is unavailable");
                    }
                    if (id.IsNull || id.IsErased)
                        throw new InvalidOperationException("selection object is unavailable");
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) throw new InvalidOperationException("selection target is not an entity");
                    ids.Add(id);
                    // Extents are gathered only when focusing, and each one is merged into a
                    // running box with Union.
                    if (focus)
                    {
                        var extents = entity.GeometricExtents;
                        focusExtents = focusExtents == null
                            ? extents
                            : Union(focusExtents.Value, extents);
                    }
                }
            }
            // An empty handle list sets an empty selection and skips the zoom.
            _document.Editor.SetImpliedSelection(ids.ToArray());
            if (focus && focusExtents != null) Focus(_document.Editor, focusExtents.Value);
        }

        /// <summary>
        /// Builds the smallest axis-aligned box that holds both boxes, taking min and max per
        /// coordinate.
        /// </summary>
        private static Extents3d Union(Extents3d left, Extents3d right)
        {
            return new Extents3d(
                new Autodesk.AutoCAD.Geometry.Point3d(
                    Math.Min(left.MinPoint.X, right.MinPoint.X),
                    Math.Min(left.MinPoint.Y, right.MinPoint.Y),
                    Math.Min(left.MinPoint.Z, right.MinPoint.Z)),
                new Autodesk.AutoCAD.Geometry.Point3d(
                    Math.Max(left.MaxPoint.X, right.MaxPoint.X),
                    Math.Max(left.MaxPoint.Y, right.MaxPoint.Y),
                    Math.Max(left.MaxPoint.Z, right.MaxPoint.Z)));
        }

        private static void Focus(Editor editor, Extents3d extents)
        {
            using (var view = editor.GetCurrentView())
            {
                // Pads the box by 20% with a 1-unit floor per side, so a single point still gets a
                // visible view; only X and Y are used.
                var modelWidth = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, 1.0) * 1.2;
                var modelHeight = Math.Max(extents.MaxPoint.Y - extents.MinPoint.Y, 1.0) * 1.2;
                // The padded box is enlarged in whichever direction keeps the view's aspect ratio.
                // E.g. a 10×2 box becomes 12×2.4; with aspect 2, 12/2.4 = 5 > 2, so the height
                // becomes 12/2 = 6.
                var aspectRatio = view.Width / Math.Max(view.Height, 0.0001);
                if (modelWidth / modelHeight > aspectRatio)
                    modelHeight = modelWidth / Math.Max(aspectRatio, 0.0001);
                else
                    modelWidth = modelHeight * aspectRatio;
                view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
                view.Width = modelWidth;
                view.Height = modelHeight;
                editor.SetCurrentView(view);
            }
        }

        /// <summary>
        /// Counts entity edits made on one database outside suppression scopes; database events
        /// increment Value atomically and ChangeToken reads it.
        /// </summary>
        private sealed class ChangeCounter
        {
            public long Value;
            /// <summary>
            /// A new epoch is created for each counter, so a recreated counter starts a fresh token
            /// space even though Value restarts at 0.
            /// </summary>
            public readonly string Epoch = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Number of open suppression scopes; counting resumes only when it returns to 0, so
            /// scopes may nest.
            /// </summary>
            private int _applyingDepth;
            private readonly Database _database;
            private readonly ObjectId _nodId;

            public IDisposable Suppress() => new SuppressionScope(this);

            public ChangeCounter(Database database)
            {
                _database = database;
                _nodId = database.NamedObjectsDictionaryId;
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

            /// <summary>
            /// Only entities count, and nothing is counted while any scope is open. The named
            /// objects dictionary and objects it owns are excluded, which covers the sync cursor
            /// record.
            /// </summary>
            private void Track(DBObject obj)
            {
                if (obj is Entity &&
                    Volatile.Read(ref _applyingDepth) == 0 &&
                    obj.ObjectId != _nodId &&
                    obj.OwnerId != _nodId)
                    Interlocked.Increment(ref Value);
            }

            private sealed class SuppressionScope : IDisposable
            {
                private ChangeCounter? _counter;

                public SuppressionScope(ChangeCounter counter)
                {
                    _counter = counter;
                    Interlocked.Increment(ref counter._applyingDepth);
                }

                public void Dispose()
                {
                    // Exchange makes Dispose idempotent: a second call finds null and does not
                    // decrement again.
                    var counter = Interlocked.Exchange(ref _counter, null);
                    if (counter != null) Interlocked.Decrement(ref counter._applyingDepth);
                }
            }
        }
    }
}
