/*
 * Registers two AutoCAD commands built around TorqueTubeGeometryCalculator.Compute. LEAFTUBE3D
 * asks for metres per drawing unit, takes tube height from the drawing defaults and radius from
 * the active module, then reads tracker rows and any terrain grid. Compute gives one metre-based
 * segment per row; the command divides every coordinate by metres-per-unit and draws each segment
 * as a Solid3d cylinder on layer LEAF-TUBES, all inside a single transaction.
 * LEAFTORQUETUBEGEOMDEMO draws nothing: it runs Compute on fixed synthetic rows and grids and
 * writes inputs and resulting segments as indented JSON to a file in the TEMP folder.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static Test1.Telemetry.Telemetry;

namespace ObteVio
{
    public class TorqueTubeCommand
    {
        /// <summary>
        /// AutoCAD Color Index used only when EnsureTubeLayer creates the layer; the solids are
        /// ByLayer, so they show this colour unless the layer is later recoloured.
        /// </summary>
        private const short TubeColorAci = 8;

        [CommandMethod("LEAFTUBE3D")]
        public void LeafTube3DCommand()
        {
            // Works on the drawing that is active when the command starts; db and ed stay tied to
            // that document for the whole run.
            Document doc      = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db       = doc.Database;
            Editor ed         = doc.Editor;

            // The telemetry scope encloses the whole try, so it is closed on every exit: the early
            // returns, success and both error handlers.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTUBE3D"))
            {
                try
                {
                    // If the prompt yields no value the command ends here, sending neither a
                    // success nor a failure event.
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double mpu))
                        return;
                    var _drawProps = new DrawingProperties();
                    var _defaultProps = _drawProps.Default;
                    TrackerModuleSpec _activeModule = ModuleCommand.GetActiveModule(_defaultProps);
                    // A stored height of zero or below is replaced by 1.5 m, so this command
                    // always passes Compute a positive height.
                    double heightM = _defaultProps.TorqueTubeHeightM > 0 ? _defaultProps.TorqueTubeHeightM : 1.5;
                    // The radius is not checked here; a zero or negative value makes Compute throw
                    // ArgumentOutOfRangeException, which the general handler below reports.
                    double radiusM = _activeModule.TorqueTubeRadiusM;
                    ed.WriteMessage($"\nTorque tube centreline height: {heightM:F2} m above ground");
                    // Radius is shown in millimetres, e.g. 0.08 m prints as 80 mm, while the
                    // closing summary shows the diameter, 160 mm.
                    ed.WriteMessage($"\nTorque tube outer radius     : {radiusM * 1000:F0} mm");
                    ed.WriteMessage("\n(Change height/radius with LEAFMODULE.)");

                    // Read tracker rows
                    List<TrackerRow> rows = TrackerRowReader.ReadTrackerRows(db, mpu);
                    // The count is printed before the empty check, so with no rows the user sees
                    // "Found 0" followed by the hint.
                    ed.WriteMessage($"\nFound {rows.Count} tracker row(s) on layer {"LEAF-TRACKERS"}.");
                    // Returning here happens before any transaction starts, so the drawing is
                    // unchanged and no telemetry event is sent.
                    if (rows.Count == 0)
                    {
                        ed.WriteMessage("\nNo tracker rows found on layer LEAF-TRACKERS. Run LEAFTRACK or LEAFSAT first.");
                        return;
                    }

                    // Optionally read terrain grid for terrain-following geometry
                    TerrainGridInterpolator terrain = TrackerCommand.TryReadTerrainInterpolator(db, mpu);
                    // With null terrain Compute puts both ends of every tube at heightM; with a
                    // grid it adds the interpolated elevation at each endpoint, or 0 where none is
                    // returned.
                    if (terrain != null)
                        ed.WriteMessage("\nLEAFTOPO terrain found - tubes will follow terrain profile.");
                    else
                        ed.WriteMessage("\nNo LEAFTOPO terrain - tubes drawn at constant height.");

                    // Compute geometry
                    List<TorqueTubeSegment> segments =
                        TorqueTubeGeometryCalculator.Compute(
                            rows, heightM, radiusM, terrain, mpu);

                    // Draw cylinders into drawing
                    int drawn = 0;
                    // The layer and all cylinders are added in one transaction; if anything throws
                    // before Commit, disposing the transaction aborts it and nothing from this run
                    // stays in the drawing.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // Model space is opened for write because each cylinder is appended to it.
                        BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        // Runs before the loop because AppendCylinder assigns the LEAF-TUBES layer
                        // name to every solid, so the layer must already exist.
                        EnsureTubeLayer(db, tr);

                        foreach (TorqueTubeSegment seg in segments)
                        {
                            // Compute returns metres; dividing by mpu turns them back into drawing
                            // units. With mpu 0.3048, the point (3.048, 0, 1.5) m becomes (10, 0,
                            // about 4.92) units, so height is converted just like X and Y.
                            double sx = seg.StartPt.Item1 / mpu;
                            double sy = seg.StartPt.Item2 / mpu;
                            double sz = seg.StartPt.Item3 / mpu;
                            double ex = seg.EndPt.Item1 / mpu;
                            double ey = seg.EndPt.Item2 / mpu;
                            double ez = seg.EndPt.Item3 / mpu;
                            // Length and radius use the same factor, so the cylinder's size
                            // matches its converted endpoints.
                            double lenDu = seg.LengthM / mpu;
                            double radDu = seg.RadiusM / mpu;

                            // A row whose start and end coincide yields a near-zero length. It is
                            // skipped, so AppendCylinder never normalises a zero vector, and it is
                            // not counted in drawn.
                            if (lenDu < 1e-6) continue;

                            var start3 = new Point3d(sx, sy, sz);
                            var end3 = new Point3d(ex, ey, ez);
                            // AppendCylinder returns true on every path, so drawn equals the
                            // number of segments that passed the length check.
                            if (AppendCylinder(ms, tr, start3, end3, lenDu, radDu))
                                drawn++;
                        }

                        tr.Commit();
                    }

                    // The report and the success event use drawn, which is lower than rows.Count
                    // when short rows were skipped.
                    ed.WriteMessage($"\nLEAFTUBE3D complete -- {drawn} torque tube cylinder(s) on layer {"LEAF-TUBES"}.");
                    ed.WriteMessage($"\n  Height: {heightM:F2} m  |  OD: {radiusM * 2 * 1000:F0} mm");
                    // Success telemetry records status, cylinders drawn and rows read, each as a
                    // string.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTUBE3D", new System.Collections.Generic.Dictionary<string,string> { ["command_status"]="Succeeded", ["count_tubes"]=drawn.ToString(), ["count_rows"]=rows.Count.ToString() });
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // AutoCAD runtime errors are handled first, since the System.Exception handler
                    // would also match them if it came first.
                    ed.WriteMessage("\nLEAFTUBE3D AutoCAD error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTUBE3D", new System.Collections.Generic.Dictionary<string,string> { ["command_status"]="Failed" });
                }
                catch (System.Exception ex)
                {
                    // Any other failure lands here with a Failed event, including Compute's range
                    // checks. Nothing partial remains, because an open transaction is never
                    // committed on this path.
                    ed.WriteMessage("\nLEAFTUBE3D error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTUBE3D", new System.Collections.Generic.Dictionary<string,string> { ["command_status"]="Failed" });
                }
            }
        }

        // -----------------------------------------------------------------------
        // AppendCylinder
        // Creates a Solid3d cylinder along an arbitrary 3D axis and centres it
        // at the midpoint of the two endpoints.
        // -----------------------------------------------------------------------
        private static bool AppendCylinder(BlockTableRecord btr, Transaction tr,
                                            Point3d startPt, Point3d endPt,
                                            double lenDu, double radDu)
        {
            // Unit direction from start to end; the caller's length check ensures the two points
            // differ.
            Vector3d axis = (endPt - startPt).GetNormal();

            // Create cylinder pointed along Z by default
            var solid = new Solid3d();
            // Equal base and top radii make CreateFrustum build a cylinder of height lenDu along
            // Z, centred on the origin. That is why the transform moves it to the segment's
            // midpoint rather than its start.
            solid.CreateFrustum(lenDu, radDu, radDu, radDu);

            // Z-axis of solid is default; we need to rotate to match axis
            Vector3d zAxis = Vector3d.ZAxis;
            // Midpoint of the segment, where the centred cylinder has to end up.
            Point3d midPt = new Point3d(
                (startPt.X + endPt.X) * 0.5,
                (startPt.Y + endPt.Y) * 0.5,
                (startPt.Z + endPt.Z) * 0.5);

            Matrix3d xform;
            // For a vertical axis, up or down, Z already lies along it and the cross product below
            // would be zero, so only a translation is applied; the cylinder is symmetric end to
            // end.
            if (axis.IsParallelTo(zAxis, Tolerance.Global))
            {
                // Pure vertical -- only translate
                xform = Matrix3d.Displacement(midPt.GetAsVector());
            }
            else
            {
                // Rotation from Z to target axis
                Vector3d rotAxis = zAxis.CrossProduct(axis).GetNormal();
                // Turns Z onto the axis about their common perpendicular. Example: axis +X gives
                // rotAxis Z×X = +Y and angle 90°, and a 90° turn about Y carries (0,0,1) to
                // (1,0,0).
                double angle = zAxis.GetAngleTo(axis);
                Matrix3d rot = Matrix3d.Rotation(angle, rotAxis, Point3d.Origin);
                // Matrix products apply right to left, so the solid is rotated about the origin,
                // where it is centred, and then moved to the midpoint. Swapping the factors would
                // rotate it after the move and misplace it.
                xform = Matrix3d.Displacement(midPt.GetAsVector()) * rot;
            }

            solid.TransformBy(xform);
            solid.Layer = "LEAF-TUBES";
            // Colour index 256 with ByLayer makes the solid take the LEAF-TUBES layer colour.
            solid.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

            // The entity is appended to model space first and then registered with the
            // transaction, so it is committed or aborted with everything else.
            btr.AppendEntity(solid);
            tr.AddNewlyCreatedDBObject(solid, true);
            return true;
        }

        // -----------------------------------------------------------------------
        // EnsureTubeLayer
        // -----------------------------------------------------------------------
        private static void EnsureTubeLayer(Database db, Transaction tr)
        {
            // The table is opened read-only first, so nothing is written when the layer already
            // exists; an existing LEAF-TUBES keeps its own colour and settings.
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt.Has("LEAF-TUBES")) return;

            // The table is upgraded to write only on the path that adds the record.
            lt.UpgradeOpen();
            var rec = new LayerTableRecord
            {
                Name  = "LEAF-TUBES",
                Color = Color.FromColorIndex(ColorMethod.ByAci, TubeColorAci)
            };
            // The new record is added to the table and then registered with the same transaction,
            // so the new layer is discarded if the command fails before Commit.
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }

    // -----------------------------------------------------------------------
    // TorqueTubeGeomDemoCommand - LEAFTORQUETUBEGEOMDEMO
    //
    // Probe scenario emitter for TorqueTubeGeometryCalculator.Compute. Creates
    // synthetic TrackerRow lists spanning the calculator's regimes
    // (no-terrain/zero-height/mpu-scaled/multi-row/terrain/outside-grid/partial outside),
    // runs Compute, and writes a JSON list of probes (input + actual output) to a file
    // in the TEMP folder.
    // -----------------------------------------------------------------------
    public class TorqueTubeGeomDemoCommand
    {
        /// <summary>
        /// Touches no drawing data; it only runs Compute on fixed inputs and saves inputs and
        /// outputs as JSON.
        /// </summary>
        [CommandMethod("LEAFTORQUETUBEGEOMDEMO")]
        public void LeafTorqueTubeGeomDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document ed is null; the probes are still computed and written, but
            // no messages appear.
            Editor ed = doc?.Editor;
            try
            {
                // Each case appends one anonymous object; the braces around each case only scope
                // its local rows so the name can be reused.
                var probes = new System.Collections.Generic.List<object>();

                // P01: flat single row, mpu=1, height=1.5, radius=0.08, terrain=null
                // Start=(0,0,1.5), End=(10,0,1.5), LengthM=10, RowIndex=0
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 10, 0, 0)
                    };
                    // Every case passes the same string as name and tag; both end up in the JSON.
                    AddProbe(probes, "flat_single_row", "flat_single_row", rows, 1.5, 0.08, null, 1.0);
                }

                // P02: zero-height flat
                // height=0 boundary accepted (>=0 gate passes)
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 10, 0, 0)
                    };
                    // With no terrain both endpoints get z = 0, and LengthM stays 10.
                    AddProbe(probes, "zero_height_flat", "zero_height_flat", rows, 0.0, 0.08, null, 1.0);
                }

                // P03: MPU=0.3048 (feet) scaling
                // StartPt/EndPt X/Y multiplied by MPU; LengthM scaled by MPU
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 10, 0, 0)
                    };
                    // End X 10 becomes 3.048 m and LengthM 3.048, while z stays 1.5 because height
                    // is already in metres.
                    AddProbe(probes, "mpu_feet", "mpu_feet", rows, 1.5, 0.08, null, 0.3048);
                }

                // P04: two rows in parallel
                // rows processed in input order, RowIndex 0 then 1 preserved
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 0, 20, 0),
                        Row(5, 0, 5, 20, 1)
                    };
                    // Both rows run 20 units along Y at mpu 1, so each segment has LengthM 20, one
                    // at x = 0 and one at x = 5.
                    AddProbe(probes, "two_rows_parallel", "two_rows_parallel", rows, 1.5, 0.08, null, 1.0);
                }

                // P05: terrain flat 2x2 grid z=100, row inside the grid
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(2, 2, 8, 2, 0)
                    };
                    // The grid description is passed to AddProbe again only to be written into the
                    // JSON; Compute uses the interpolator instance.
                    var terrainFlat = new TerrainGridInterpolator(
                        new double[] { 100, 100, 100, 100 }, 2, 2, 0, 10, 0, 10, 1.0);
                    AddProbe(probes, "terrain_flat_patch", "terrain_flat_patch", rows,
                        2.0, 0.08, terrainFlat, 1.0, new double[] { 100, 100, 100, 100 }, 2, 2, 0, 10, 0, 10);
                }

                // P06: terrain sloped 2x2 grid (elevations 100 and 110)
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 0, 10, 0)
                    };
                    double[] slopedZ = new double[] { 100, 100, 110, 110 };
                    var terrainSlope = new TerrainGridInterpolator(
                        slopedZ, 2, 2, 0, 10, 0, 10, 1.0);
                    // Each endpoint's z is 1 plus whatever InterpolateZ returns there, so LengthM
                    // exceeds 10 only if the two ends get different elevations.
                    AddProbe(probes, "terrain_sloped", "terrain_sloped", rows,
                        1.0, 0.08, terrainSlope, 1.0, slopedZ, 2, 2, 0, 10, 0, 10);
                }

                // P07: terrain with both endpoints outside grid (x=100,y=100 and x=200,y=100)
                // Exercises the fallback when no terrain elevation is available.
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(100, 100, 200, 100, 0)
                    };
                    double[] terrainFixedZ = new double[] { 50, 50, 50, 50 };
                    var terrainOutside = new TerrainGridInterpolator(
                        terrainFixedZ, 2, 2, 0, 10, 0, 10, 1.0);
                    // Where InterpolateZ returns null for an endpoint, Compute adds 0, placing
                    // that end at heightM alone, here z = 1.
                    AddProbe(probes, "terrain_outside_grid", "terrain_outside_grid", rows,
                        1.0, 0.08, terrainOutside, 1.0, terrainFixedZ, 2, 2, 0, 10, 0, 10);
                }

                // P08: terrain partial outside the grid (x=5 in-grid, x=50 outside)
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(5, 5, 50, 5, 0)
                    };
                    double[] terrainPartialZ = new double[] { 50, 50, 50, 50 };
                    var terrainPartial = new TerrainGridInterpolator(
                        terrainPartialZ, 2, 2, 0, 10, 0, 10, 1.0);
                    // The two endpoints may be treated differently by the interpolator, so their z
                    // values can differ within one segment.
                    AddProbe(probes, "terrain_partial_outside", "terrain_partial_outside", rows,
                        1.0, 0.08, terrainPartial, 1.0, terrainPartialZ, 2, 2, 0, 10, 0, 10);
                }

                // P09: RowIndex variety preserved through Compute (3 distinct values)
                // every emitted segment's RowIndex matches its source TrackerRow's
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 10, 0, 0),
                        Row(0, 5, 10, 5, 1),
                        Row(0, 10, 10, 10, 2)
                    };
                    // Compute appends segments in input order, so the output holds RowIndex 0, 1
                    // and 2 in that order.
                    AddProbe(probes, "multi_row_ordering", "multi_row_ordering", rows,
                        1.5, 0.08, null, 1.0);
                }

                // P10: large mpu (1609.34, metres per mile)
                // LengthM scales by mpu and StartPt/EndPt X/Y componentwise
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 10, 0, 0)
                    };
                    // End X 10 becomes 16093.4 m and LengthM 16093.4; z stays 1.5.
                    AddProbe(probes, "large_mpu_scaling", "large_mpu_scaling", rows,
                        1.5, 0.08, null, 1609.34);
                }

                // P11: radius preserved through Compute
                // RadiusM passthrough (0.5 in == 0.5 out, no scaling applied)
                {
                    var rows = new System.Collections.Generic.List<TrackerRow>
                    {
                        Row(0, 0, 5, 0, 0)
                    };
                    // LengthM is 5 and RadiusM stays 0.5, because Compute stores the radius
                    // without mpu scaling.
                    AddProbe(probes, "radius_preserved", "radius_preserved", rows,
                        1.0, 0.5, null, 1.0);
                }

                // Serialize the probe list to JSON and write to scratch path
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null, Path.Combine throws, and
                // the catch below reports it.
                string probePath = System.IO.Path.Combine(
                    System.Environment.GetEnvironmentVariable("TEMP"),
                    "leaftorquetubegeom_probes.json");
                // Overwrites the same file on every run.
                System.IO.File.WriteAllText(probePath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFTORQUETUBEGEOMDEMO: emitted {probes.Count} TorqueTubeGeometryCalculator probes to {probePath}");
                    // These labels are only printed; nothing in this command evaluates them.
                    ed.WriteMessage("\n  Invariants: I1 no-terrain / I2 zero-height / I3 mpu-scaled / I4 multi-row / I5 flat terrain / I6 sloped terrain / I7 outside-grid fallback / I8 partial outside / I9 RowIndex preserved / I10 3D > 2D on slope / I11 radius passthrough / I12 mpu linearity / I13 count preserved / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception exTop)
            {
                // Any failure, such as a Compute range check or a file write error, ends the
                // command with this message; probes gathered so far are not written.
                if (ed != null) ed.WriteMessage($"\nLEAFTORQUETUBEGEOMDEMO error: {exTop.Message}");
            }
        }

        /// <summary>
        /// Builds a row from axis endpoints and an index. Compute reads only AxisStart, AxisEnd and
        /// RowIndex, so the other fields get fixed values that do not affect results.
        /// </summary>
        private static ObteVio.TrackerRow Row(double sx, double sy, double ex, double ey, int idx)
        {
            var r = new ObteVio.TrackerRow();
            r.AxisStart      = (sx, sy);
            r.AxisEnd        = (ex, ey);
            r.ModuleSlots    = 1;
            r.LengthMeters   = 1.0;
            r.RailOverhangM  = 0.0;
            r.RowIndex       = idx;
            return r;
        }

        /// <summary>
        /// Runs Compute once for the given rows and appends a record of inputs and outputs. The
        /// grid parameters are not checked against terrain and are written only when terrain is
        /// non-null.
        /// </summary>
        private static void AddProbe(System.Collections.Generic.List<object> probes, string name, string tag,
            System.Collections.Generic.List<ObteVio.TrackerRow> rows,
            double heightM, double radiusM, ObteVio.TerrainGridInterpolator terrain,
            double mpu,
            double[] gridElevs = null, int gridRows = 0, int gridCols = 0,
            double xMin = 0, double xMax = 0, double yMin = 0, double yMax = 0)
        {
            // Any argument error from Compute propagates to the command's catch, ending the whole
            // run.
            var segs = ObteVio.TorqueTubeGeometryCalculator.Compute(
                rows: rows, heightM: heightM, radiusM: radiusM, terrain: terrain, metersPerUnit: mpu);

            // Build an input summary for each row
            var inputSummary = new System.Collections.Generic.List<object>();
            foreach (var r in rows)
            {
                // The anonymous property names become the JSON keys, so renaming them changes the
                // file format.
                inputSummary.Add(new
                {
                    axis_start_x = r.AxisStart.Item1, axis_start_y = r.AxisStart.Item2,
                    axis_end_x   = r.AxisEnd.Item1,   axis_end_y   = r.AxisEnd.Item2,
                    row_index    = r.RowIndex
                });
            }

            // Capture actual outputs
            var outputs = new System.Collections.Generic.List<object>();
            // One entry per segment, in Compute's order, which follows the input row order.
            foreach (var s in segs)
            {
                outputs.Add(new
                {
                    start_x = s.StartPt.Item1, start_y = s.StartPt.Item2, start_z = s.StartPt.Item3,
                    end_x   = s.EndPt.Item1,   end_y   = s.EndPt.Item2,   end_z   = s.EndPt.Item3,
                    length_m = s.LengthM, radius_m = s.RadiusM, row_index = s.RowIndex
                });
            }

            // Stays null without terrain, which Json.NET writes as a null terrain field by
            // default.
            object terrainSummary = null;
            if (terrain != null)
            {
                terrainSummary = new
                {
                    grid_elevs = gridElevs, grid_rows = gridRows, grid_cols = gridCols,
                    x_min = xMin, x_max = xMax, y_min = yMin, y_max = yMax
                };
            }

            probes.Add(new
            {
                name      = name,
                tag       = tag,
                input_rows = inputSummary,
                height_m  = heightM,
                radius_m  = radiusM,
                mpu       = mpu,
                terrain   = terrainSummary,
                segments  = outputs
            });
        }
    }
}
