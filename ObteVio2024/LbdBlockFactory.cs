using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LBD block factory utility.
    /// Creates the standard 0.5×0.5 square + X block plus the LEAF_LBD XData register.
    /// </summary>
    public static class LbdBlockFactory
    {
        /// <summary>Block record name.</summary>
        public const string BlockName = "LBD";

        /// <summary>XData app name.</summary>
        public const string XDataAppName = "LEAF_LBD";

        /// <summary>Default half-width. Block geometry: [-0.25, +0.25]² square.</summary>
        public const double DefaultHalfWidth = 0.25;

        /// <summary>
        /// Ensure the LBD block record exists in the drawing.
        /// Returns the block record ObjectId. Caller owns the transaction.
        /// </summary>
        public static ObjectId EnsureLbdBlockExists(Transaction tr, Database db, double halfWidth = DefaultHalfWidth)
        {
            if (tr == null) throw new ArgumentNullException(nameof(tr));
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (halfWidth <= 0.0) throw new ArgumentOutOfRangeException(nameof(halfWidth), "halfWidth must be positive");

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Existing definitions are returned as they are, so a different halfWidth on a later
            // call has no effect once "LBD" is in the drawing.
            if (bt.Has(BlockName))
                return bt[BlockName];

            // The table is opened for read first so the common case, where the block already
            // exists, never takes a write lock; upgrade only when a record must be added.
            bt.UpgradeOpen();

            var blockDef = new BlockTableRecord
            {
                Name = BlockName,
                Origin = Point3d.Origin,
                Units = db.Insunits
            };
            // The record must be added to the table and to the transaction before entities are
            // appended to it, otherwise AppendEntity has no database-resident owner.
            ObjectId blockDefId = bt.Add(blockDef);
            tr.AddNewlyCreatedDBObject(blockDef, add: true);

            double hw = halfWidth;

            // Square boundary
            var poly = new Polyline();
            poly.LayerId = db.LayerZero;
            // Vertices run counter-clockwise from the lower-left corner; with the default 0.25 the
            // square spans -0.25 to +0.25, so it is 0.5 units wide.
            poly.AddVertexAt(0, new Point2d(-hw, -hw), 0.0, 0.0, 0.0);
            poly.AddVertexAt(1, new Point2d(hw, -hw), 0.0, 0.0, 0.0);
            poly.AddVertexAt(2, new Point2d(hw, hw), 0.0, 0.0, 0.0);
            poly.AddVertexAt(3, new Point2d(-hw, hw), 0.0, 0.0, 0.0);
            poly.Closed = true;
            // ByBlock colour on layer 0 lets each inserted reference take its colour and layer
            // from the insert, not from the definition.
            poly.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            blockDef.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, add: true);

            // X cross
            var lineA = new Line(new Point3d(-hw, -hw, 0.0), new Point3d(hw, hw, 0.0));
            lineA.LayerId = db.LayerZero;
            lineA.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            blockDef.AppendEntity(lineA);
            tr.AddNewlyCreatedDBObject(lineA, add: true);

            var lineB = new Line(new Point3d(-hw, hw, 0.0), new Point3d(hw, -hw, 0.0));
            lineB.LayerId = db.LayerZero;
            lineB.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            blockDef.AppendEntity(lineB);
            tr.AddNewlyCreatedDBObject(lineB, add: true);

            return blockDefId;
        }

        /// <summary>
        /// Ensure the RegApp "LEAF_LBD" exists in the drawing's RegAppTable.
        /// RegApp registration is a prerequisite to XData stamping.
        /// </summary>
        public static void EnsureLbdRegApp(Transaction tr, Database db)
        {
            if (tr == null) throw new ArgumentNullException(nameof(tr));
            if (db == null) throw new ArgumentNullException(nameof(db));

            // Same read-then-upgrade pattern as the block table; a second call finds the name and
            // returns without writing.
            var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(XDataAppName))
                return;

            table.UpgradeOpen();
            var record = new RegAppTableRecord { Name = XDataAppName };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, add: true);
        }

        /// <summary>
        /// Build an XData ResultBuffer for one LBD instance.
        /// LEAF_LBD payload: parent feeder handle (hex string) + device-type marker (2 for LBD).
        /// </summary>
        public static ResultBuffer BuildLbdXData(string parentFeederHandleHex)
        {
            // An empty handle would produce a 1005 entry that DecodeLbdXData rejects, so it is
            // refused here at build time.
            if (string.IsNullOrEmpty(parentFeederHandleHex))
                throw new System.ArgumentException("parentFeederHandleHex must be non-empty", nameof(parentFeederHandleHex));

            // Order matters: the 1001 app name must come first so the following values are
            // attached to LEAF_LBD; 1005 holds a handle and 1071 a 32-bit integer.
            return new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, XDataAppName),
                new TypedValue((int)DxfCode.ExtendedDataHandle, parentFeederHandleHex),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, 2)
            );
        }

        // ---- XData encode/decode ----

        /// <summary>
        /// Decoded XData fields for a single LBD entity.
        /// </summary>
        public readonly struct LbdXDataFields
        {
            public string ParentFeederHandleHex { get; }
            public int DeviceTypeMarker { get; }

            public LbdXDataFields(string handle, int marker)
            {
                ParentFeederHandleHex = handle;
                DeviceTypeMarker = marker;
            }
        }

        /// <summary>
        /// Accepts a LbdXDataFields struct and returns the (code, value) tuple list that
        /// BuildLbdXData would emit, without requiring a DWG context.
        /// </summary>
        public static List<(int Code, object Value)> EncodeLbdXData(LbdXDataFields fields)
        {
            // Mirrors the BuildLbdXData check so encoded lists and real XData fail on the same
            // input.
            if (string.IsNullOrEmpty(fields.ParentFeederHandleHex))
                throw new System.ArgumentException("ParentFeederHandleHex must be non-empty", nameof(fields));

            return new List<(int, object)>
            {
                (1001, XDataAppName),
                (1005, fields.ParentFeederHandleHex),
                (1071, fields.DeviceTypeMarker)
            };
        }

        /// <summary>
        /// Accepts a list of (Code, Value) tuples matching the LEAF_LBD XData contract and
        /// returns a LbdXDataFields struct. Throws InvalidOperationException on any contract
        /// violation (wrong app name, missing handle, missing marker).
        /// </summary>
        public static LbdXDataFields DecodeLbdXData(IList<(int Code, object Value)> encoded)
        {
            if (encoded == null) throw new System.ArgumentNullException(nameof(encoded));
            // Fewer than three entries cannot hold app, handle and marker, so this fails early
            // with ArgumentException rather than the later InvalidOperationException.
            if (encoded.Count < 3)
                throw new System.ArgumentException("Encoded XData must have at least 3 entries (app, handle, marker)", nameof(encoded));

            string app = null;
            string handle = null;
            int? marker = null;

            foreach (var kv in encoded)
            {
                switch (kv.Code)
                {
                    case 1001:
                        // A later 1001 overwrites an earlier one, so the last app name in the list
                        // is the one checked.
                        app = kv.Value as string;
                        break;
                    case 1005:
                        // Only the first handle and first marker are kept; duplicates after them
                        // are ignored.
                        if (handle == null)
                            handle = kv.Value as string;
                        break;
                    case 1071:
                        if (!marker.HasValue)
                            marker = System.Convert.ToInt32(kv.Value);
                        break;
                }
            }

            // A missing 1001 leaves app null, which also fails this comparison.
            if (app != XDataAppName)
                throw new System.InvalidOperationException($"Unexpected XData app name '{app}', wanted '{XDataAppName}'");
            if (string.IsNullOrEmpty(handle))
                throw new System.InvalidOperationException("Missing parent feeder handle in XData");
            if (!marker.HasValue)
                throw new System.InvalidOperationException("Missing device-type marker in XData");

            return new LbdXDataFields(handle, marker.Value);
        }
    }
}
