/*
 * Rebuilds the terrain face mesh from an elevation grid already stored in the drawing, without
 * importing terrain data again. The LEAFTERRAINMESH command asks for meters per drawing unit,
 * reads the grid from the named objects dictionary under LEAFTOPO then grid, clears the previous
 * mesh and draws a new one through the TerrainCommand helpers. Once a document is active, the
 * cancelled, missing-grid, success and exception paths each record one telemetry event with its
 * command status, inside the telemetry and performance scopes.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Performance;
using Test1.Telemetry;

namespace ObteVio.Pvcase
{
    public class LeafTerrainMeshCommand
    {
        [CommandMethod("LEAFTERRAINMESH")]
        public void LeafTerrainMesh()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to report to, so the command ends
            // silently and records no telemetry.
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFTERRAINMESH"))
            using (PerformanceCommandRunner.Begin("LEAFTERRAINMESH", doc))
            {
                try
                {
                    double meterPerDrawingUnit = PromptUnits(ed);
                    // A NaN unit scale is how the prompt's result is read as a cancellation here,
                    // and nothing in the drawing is changed on that path.
                    if (double.IsNaN(meterPerDrawingUnit))
                    {
                        Telemetry.TrackEvent("LEAFTERRAINMESH", new Dictionary<string, string>
                        {
                            { "command_status", "Cancelled" }
                        });
                        return;
                    }

                    double[] grid;
                    int rows;
                    int cols;
                    double xMin;
                    double xMax;
                    double yMin;
                    double yMax;
                    // The grid is read before anything is cleared, so a drawing without a usable
                    // grid keeps its existing mesh.
                    if (!TryReadGrid(db, out grid, out rows, out cols,
                            out xMin, out xMax, out yMin, out yMax))
                    {
                        ed.WriteMessage(
                            "\nLEAFTERRAINMESH: no LEAFTOPO grid found in this drawing. " +
                            "Run LEAFTOPO first to import terrain data, then LEAFTERRAINMESH to re-render.");
                        Telemetry.TrackEvent("LEAFTERRAINMESH", new Dictionary<string, string>
                        {
                            { "command_status", "Failed" }
                        });
                        return;
                    }

                    // Clearing runs before drawing, and its returned count is what the completion
                    // message reports as replaced faces.
                    int removed = TerrainCommand.ClearTerrainMesh(db);
                    TerrainCommand.DrawGridMesh(db, grid, rows, cols,
                        xMin, xMax, yMin, yMax, meterPerDrawingUnit);
                    // A grid of rows by cols points forms (rows-1)*(cols-1) cells, one face
                    // counted per cell; a 3x4 grid gives 2*3 = 6.
                    int facesCount = (rows - 1) * (cols - 1);

                    ed.WriteMessage(
                        $"\nLEAFTERRAINMESH complete - replaced {removed} old face(s), " +
                        $"{facesCount} faces drawn on LEAF-TOPO " +
                        $"from {rows}x{cols} elevation grid.");
                    Telemetry.TrackEvent("LEAFTERRAINMESH", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_mesh_faces", facesCount.ToString() }
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFTERRAINMESH error: " + ex.GetType().Name + ": " + ex.Message);
                    Telemetry.TrackEvent("LEAFTERRAINMESH", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                }
            }
        }

        private static double PromptUnits(Editor ed)
        {
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);
        }

        private static bool TryReadGrid(Database db, out double[] elevations,
            out int rows, out int cols, out double xMin, out double xMax,
            out double yMin, out double yMax)
        {
            // Out values are reset first so early false returns leave them at null or zero; only
            // the final size check fails after they are filled.
            elevations = null;
            rows = cols = 0;
            xMin = xMax = yMin = yMax = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId,
                    OpenMode.ForRead) as DBDictionary;
                // Each early exit commits the read-only transaction before returning false.
                if (nod == null || !nod.Contains("LEAFTOPO"))
                {
                    tr.Commit();
                    return false;
                }
                DBDictionary topoDict = tr.GetObject(nod.GetAt("LEAFTOPO"),
                    OpenMode.ForRead) as DBDictionary;
                if (topoDict == null || !topoDict.Contains("grid"))
                {
                    tr.Commit();
                    return false;
                }
                Xrecord xrec = tr.GetObject(topoDict.GetAt("grid"),
                    OpenMode.ForRead) as Xrecord;
                var data = xrec?.Data?.AsArray();
                // At least four values are required because the row and column counts sit at
                // indexes 2 and 3; indexes 0 and 1 are not read here.
                if (data == null || data.Length < 4)
                {
                    tr.Commit();
                    return false;
                }

                rows = Convert.ToInt32(data[2].Value);
                cols = Convert.ToInt32(data[3].Value);
                int gridCount = rows * cols;
                // The layout is four header values, then rows*cols elevations, then xMin, xMax,
                // yMin, yMax; for 3 rows and 4 cols, elevations fill indexes 4 to 15 and bounds
                // start at 16, so at least 20 values are needed.
                int boundsStart = 4 + gridCount;
                if (data.Length < boundsStart + 4)
                {
                    tr.Commit();
                    return false;
                }

                elevations = new double[gridCount];
                for (int i = 0; i < gridCount; i++)
                    elevations[i] = Convert.ToDouble(data[4 + i].Value);

                xMin = Convert.ToDouble(data[boundsStart].Value);
                xMax = Convert.ToDouble(data[boundsStart + 1].Value);
                yMin = Convert.ToDouble(data[boundsStart + 2].Value);
                yMax = Convert.ToDouble(data[boundsStart + 3].Value);
                tr.Commit();

                // Fewer than two rows or columns cannot form a single cell, so such a grid is
                // reported as unusable although the out values are already filled.
                return rows >= 2 && cols >= 2;
            }
        }
    }
}
