/*
 * Collects key/value answers on the command line into a RoofFillOptions until an empty key. Run
 * then validates the options and reads the closed polylines on the region and keep-out layers from
 * model space. It passes them to RoofFillPlanner and draws each planned module as a four-vertex
 * closed polyline, all in one transaction. A rejected pair is reported while prompting goes on, a
 * cancelled prompt ends the command before anything is drawn, and Run returns either the
 * validation error or a count summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// -LEAFROOFFILL: takes RoofFillScript's key/value answers (a key, then its value) until Enter,
    /// validates them, reads the closed polylines on the Regions and KeepOuts layers, plans the
    /// modules with RoofFillPlanner and draws each as a closed polyline on the resolved output layer.
    /// (Written for the build: the command reference names it and no file defines it.)
    /// </summary>
    public class RoofFillCommand
    {
        [CommandMethod("ObteVio", "-LEAFROOFFILL", CommandFlags.Modal)]
        public void RoofFillCommandLine()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (Telemetry.BeginCommandScope("-LEAFROOFFILL"))
            {
                Editor editor = doc.Editor;
                var options = new RoofFillOptions();
                while (true)
                {
                    PromptResult key = editor.GetString(new PromptStringOptions(
                        "\nRoof fill key [Regions/KeepOuts/Layer/Orientation/Long/Short/ColumnPitch/RowPitch/Angle/Setback/Clearance] <Fill>:"));
                    // Enter on the key prompt gives an OK status with an empty string, which ends
                    // input and starts the fill.
                    if (key.Status == PromptStatus.OK && key.StringResult.Length == 0) break;
                    // When the key prompt was not OK, its result stands in as the value, so the
                    // status check below cancels without asking a second question.
                    PromptResult value = key.Status == PromptStatus.OK
                        ? editor.GetString(new PromptStringOptions("\n" + key.StringResult + ":") { AllowSpaces = true }) : key;
                    if (value.Status != PromptStatus.OK)
                    {
                        editor.WriteMessage("\n-LEAFROOFFILL: cancelled");
                        return;
                    }
                    // A failed pair is only reported; values accepted earlier stay in options and
                    // the loop keeps asking.
                    if (!RoofFillScript.TryApply(key.StringResult, value.StringResult, options, out string error))
                        editor.WriteMessage("\n-LEAFROOFFILL: " + error);
                }
                // An exception before Commit leaves the transaction uncommitted when it is
                // disposed, so a failed fill adds no entities.
                try { editor.WriteMessage("\n-LEAFROOFFILL: " + Run(doc, options)); }
                catch (System.Exception ex) { editor.WriteMessage("\n-LEAFROOFFILL error: " + ex.Message); }
            }
        }

        /// <summary>Validates, plans and draws; returns the validation error or the count and rejections.</summary>
        public static string Run(Document doc, RoofFillOptions options)
        {
            // Validation runs before any transaction opens, so invalid options leave the drawing
            // untouched.
            if (!RoofFillScript.TryValidate(options, out string error)) return error;
            string layer = RoofFillScript.ResolveOutputLayer(options.OutputLayer, Properties.Settings.Default.ModuleLayer,
                new DrawingProperties(doc).Default.PanelLayerContains).Layer;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Kept in a variable because its count is reported in the summary.
                var regions = Closed(tr, ms, options.RegionLayer);
                // The angle is converted from degrees to radians here, so 90 becomes π/2.
                RoofFillResult result = RoofFillPlanner.Plan(new RoofFillRequest
                {
                    Regions = regions, KeepOuts = Closed(tr, ms, options.KeepOutLayer), Landscape = options.Landscape,
                    ModuleLong = options.ModuleLong, ModuleShort = options.ModuleShort, ColumnPitch = options.ColumnPitch,
                    RowPitch = options.RowPitch, AngleRad = options.AngleDeg * Math.PI / 180.0,
                    EdgeSetback = options.Setback, KeepOutClearance = options.Clearance,
                });
                // The layer is ensured before any module is appended, so each new polyline names
                // an existing layer.
                Pvcase.VegetationMass.EnsureLayer(tr, db, layer, 5);
                foreach (FilledModule module in result.Modules)
                {
                    var pl = new Polyline { Closed = true, Layer = layer };
                    // Only the first four corners are used, with zero bulge and width, so every
                    // module has straight edges.
                    for (int i = 0; i < 4; i++) pl.AddVertexAt(i, new Point2d(module.Corners[i].X, module.Corners[i].Y), 0, 0, 0);
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                }
                tr.Commit();
                return string.Format(CultureInfo.InvariantCulture,
                    "placed {0} module(s) in {1} region(s) on {2}; rejected {3} outside, {4} in the setback, {5} at a keep-out.",
                    result.Modules.Count, regions.Count, layer, result.RejectedOutside, result.RejectedSetback, result.RejectedKeepOut);
            }
        }

        /// <summary>The closed polylines on a layer, as point lists (none when no layer is named).</summary>
        private static List<IReadOnlyList<FillPoint>> Closed(Transaction tr, BlockTableRecord ms, string layer)
        {
            var result = new List<IReadOnlyList<FillPoint>>();
            // With no layer named, the list is empty, so keep-outs can be left out and the planner
            // receives none.
            if (layer == null) return result;
            // Only closed lightweight polylines match, with the layer compared case-insensitively.
            // Vertices are read as 2D points, so any arc bulges become straight chords.
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.Closed && string.Equals(pl.Layer, layer, StringComparison.OrdinalIgnoreCase))
                    result.Add(Enumerable.Range(0, pl.NumberOfVertices).Select(i => new FillPoint(pl.GetPoint2dAt(i).X, pl.GetPoint2dAt(i).Y)).ToList());
            return result;
        }
    }
}
