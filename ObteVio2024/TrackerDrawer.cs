/*
 * Draws tracker rows as scaled, rotated references to one shared unit-square block, each tagged
 * with per-row extended data. DrawRows does all its work in one transaction: it makes sure the
 * layer, the registered application name and the block definition exist, then inserts one
 * reference per row and commits. The application name has to be registered before any XData using
 * it is attached, so RegisterApp runs before the row loop. EnsureTrackerBlock, EnsureLayer and
 * RegisterApp each create their record only when the name is missing and otherwise reuse the
 * existing one.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    internal static class TrackerDrawer
    {
        internal const string LayerName = "LEAF-TRACKERS";
        internal const string XDataApp = "LEAFTRACKERROW";
        internal const string BlockName = "LEAFSAT";
        /// <summary>
        /// Written into every row's XData under the schema_version key.
        /// </summary>
        internal const short XDataSchemaVersion = 2;
        /// <summary>
        /// Written into every row's XData as max_tilt_deg; SatCommand also uses it to compute the
        /// shade-limit angle.
        /// </summary>
        internal const double DefaultMaxTiltDeg = 60.0;

        /// <summary>
        /// Every value after the two leading integers in a row's XData is written as one of these
        /// ASCII keys followed by its value.
        /// </summary>
        internal const string XDataKeySchemaVersion = "schema_version";
        internal const string XDataKeyBlockName = "block_name";
        internal const string XDataKeySourceCommand = "source_command";
        internal const string XDataKeyTrackerModel = "tracker_model";
        internal const string XDataKeyAxisStartX = "axis_start_x";
        internal const string XDataKeyAxisStartY = "axis_start_y";
        internal const string XDataKeyAxisEndX = "axis_end_x";
        internal const string XDataKeyAxisEndY = "axis_end_y";
        internal const string XDataKeyCrossAxisWidthDu = "cross_axis_width_du";
        internal const string XDataKeyRowLengthM = "row_length_m";
        internal const string XDataKeyRailOverhangM = "rail_overhang_m";
        internal const string XDataKeyPitchM = "row_pitch_m";
        internal const string XDataKeyAzimuthDeg = "axis_azimuth_deg";
        internal const string XDataKeyMaxTiltDeg = "max_tilt_deg";
        internal const string XDataKeyGcr = "gcr";
        internal const string XDataKeyModuleAlongAxisM = "module_along_axis_m";
        internal const string XDataKeyModuleCrossAxisM = "module_cross_axis_m";
        internal const string XDataKeyModuleGapM = "module_gap_m";

        public static void DrawRows(
            Database db,
            List<TrackerRow> rows,
            TrackerModuleSpec module,
            double metersPerUnit,
            double azimuthDeg,
            double pitchM,
            string sourceCommand)
        {
            // The block is one drawing unit tall, so this becomes the Y scale factor; for example,
            // a 2.0 m module at 0.5 m per unit gives 4.0 units.
            double crossAxisWidthDu = module.CrossAxisM / metersPerUnit;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // If the block table cannot be read, the transaction is aborted and nothing is
                // drawn.
                if (bt == null)
                {
                    tr.Abort();
                    return;
                }

                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                if (ms == null)
                {
                    tr.Abort();
                    return;
                }

                // All three are created inside this transaction, so they are rolled back along
                // with the rows if it never commits.
                var layerId = EnsureLayer(db, tr);
                RegisterApp(db, tr);
                var blockId = EnsureTrackerBlock(db, tr);

                foreach (var row in rows)
                {
                    // The row axis vector in drawing units; its length becomes the X scale because
                    // the block is one unit long.
                    double lengthColXDu = row.AxisEnd.X - row.AxisStart.X;
                    double lengthColYDu = row.AxisEnd.Y - row.AxisStart.Y;
                    double lengthDu = System.Math.Sqrt(lengthColXDu * lengthColXDu + lengthColYDu * lengthColYDu);
                    // Zero-length rows are skipped, since they would give a zero X scale and no
                    // defined direction.
                    if (lengthDu <= 1e-9) continue;

                    // The reference is inserted at the axis midpoint because the block geometry is
                    // centred on its origin.
                    var br = new BlockReference(
                        new Point3d(
                            (row.AxisStart.X + row.AxisEnd.X) * 0.5,
                            (row.AxisStart.Y + row.AxisEnd.Y) * 0.5,
                            0),
                        blockId);
                    br.LayerId = layerId;
                    br.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                    // Turns the block's X axis onto the row axis; for example, start (0,0) and end
                    // (0,10) give π/2 radians and an X scale of 10.
                    br.Rotation = System.Math.Atan2(lengthColYDu, lengthColXDu);
                    br.ScaleFactors = new Scale3d(lengthDu, crossAxisWidthDu, 1.0);

                    // A separate buffer is built for each row, and it is disposed once it has been
                    // assigned.
                    var rb = BuildRowXData(row, module, pitchM, azimuthDeg, crossAxisWidthDu, sourceCommand);
                    br.XData = rb;
                    rb.Dispose();

                    ms.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the existing definition when one with this name is already present, without
        /// checking what it contains.
        /// </summary>
        private static ObjectId EnsureTrackerBlock(Database db, Transaction tr)
        {
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt.Has(BlockName))
                return bt[BlockName];

            // The block table is upgraded to write mode only when a new definition must be added.
            bt.UpgradeOpen();
            var btr = new BlockTableRecord
            {
                Name = BlockName,
                Origin = Point3d.Origin,
                Units = db.Insunits
            };
            var blockId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            // A unit square from -0.5 to 0.5 on both axes; the reference's scale factors stretch
            // it to row length by module width.
            var rect = new Polyline(4);
            rect.AddVertexAt(0, new Point2d(-0.5, -0.5), 0, 0, 0);
            rect.AddVertexAt(1, new Point2d(-0.5, 0.5), 0, 0, 0);
            rect.AddVertexAt(2, new Point2d(0.5, 0.5), 0, 0, 0);
            rect.AddVertexAt(3, new Point2d(0.5, -0.5), 0, 0, 0);
            rect.Closed = true;
            rect.LayerId = db.LayerZero;
            // ByBlock colour, together with layer 0, makes the geometry show the inserted
            // reference's layer and colour.
            rect.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(rect);
            tr.AddNewlyCreatedDBObject(rect, true);

            // The centre line along the block's X axis lies on the tracker axis after rotation.
            var spine = new Line(new Point3d(-0.5, 0, 0), new Point3d(0.5, 0, 0));
            spine.LayerId = db.LayerZero;
            spine.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(spine);
            tr.AddNewlyCreatedDBObject(spine, true);

            return blockId;
        }

        /// <summary>
        /// The buffer starts with the application name, then row index and module slots as
        /// unlabeled 16-bit integers at fixed positions, then key/value pairs, so readers must take
        /// the first two values by position.
        /// </summary>
        private static ResultBuffer BuildRowXData(
            TrackerRow row,
            TrackerModuleSpec module,
            double pitchM,
            double azimuthDeg,
            double crossAxisWidthDu,
            string sourceCommand)
        {
            // Ground coverage ratio is recomputed from the pitch; for example, 2.0 m / 5.0 m =
            // 0.4, and a pitch of zero or less gives 0.
            double gcr = pitchM > 0.0 ? module.CrossAxisM / pitchM : 0.0;

            return new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, XDataApp),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, ClampToInt16(row.RowIndex)),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, ClampToInt16(row.ModuleSlots)),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeySchemaVersion),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, XDataSchemaVersion),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyBlockName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, BlockName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeySourceCommand),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, sourceCommand ?? string.Empty),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyTrackerModel),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "single_axis_tracker"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyAxisStartX),
                new TypedValue((int)DxfCode.ExtendedDataReal, row.AxisStart.X),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyAxisStartY),
                new TypedValue((int)DxfCode.ExtendedDataReal, row.AxisStart.Y),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyAxisEndX),
                new TypedValue((int)DxfCode.ExtendedDataReal, row.AxisEnd.X),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyAxisEndY),
                new TypedValue((int)DxfCode.ExtendedDataReal, row.AxisEnd.Y),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyCrossAxisWidthDu),
                new TypedValue((int)DxfCode.ExtendedDataReal, crossAxisWidthDu),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyRowLengthM),
                new TypedValue((int)DxfCode.ExtendedDataReal, row.LengthMeters),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyRailOverhangM),
                new TypedValue((int)DxfCode.ExtendedDataReal, row.RailOverhangM),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyPitchM),
                new TypedValue((int)DxfCode.ExtendedDataReal, pitchM),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyAzimuthDeg),
                new TypedValue((int)DxfCode.ExtendedDataReal, azimuthDeg),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyMaxTiltDeg),
                new TypedValue((int)DxfCode.ExtendedDataReal, DefaultMaxTiltDeg),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyGcr),
                new TypedValue((int)DxfCode.ExtendedDataReal, gcr),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyModuleAlongAxisM),
                new TypedValue((int)DxfCode.ExtendedDataReal, module.AlongAxisM),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyModuleCrossAxisM),
                new TypedValue((int)DxfCode.ExtendedDataReal, module.CrossAxisM),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataKeyModuleGapM),
                new TypedValue((int)DxfCode.ExtendedDataReal, module.GapM));
        }

        /// <summary>
        /// Saturates rather than wraps; for example, 40000 becomes 32767 and -40000 becomes -32768.
        /// </summary>
        private static short ClampToInt16(int value)
        {
            if (value < short.MinValue) return short.MinValue;
            if (value > short.MaxValue) return short.MaxValue;
            return (short)value;
        }

        /// <summary>
        /// An existing layer is returned unchanged; a new one is created with ACI colour 3.
        /// </summary>
        private static ObjectId EnsureLayer(Database db, Transaction tr)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt.Has(LayerName))
                return lt[LayerName];

            lt.UpgradeOpen();
            var ltr = new LayerTableRecord
            {
                Name = LayerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 3)
            };
            var id = lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
            return id;
        }

        /// <summary>
        /// Registers the XData application name once per drawing; attaching XData under an
        /// unregistered name is rejected by AutoCAD.
        /// </summary>
        private static void RegisterApp(Database db, Transaction tr)
        {
            var rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (rat.Has(XDataApp))
                return;

            rat.UpgradeOpen();
            var record = new RegAppTableRecord { Name = XDataApp };
            rat.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
    }
}
