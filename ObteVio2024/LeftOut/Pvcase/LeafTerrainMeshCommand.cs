/*
 * Re-renders the stored LEAFTOPO terrain grid as a mesh. The command asks for meters per drawing
 * unit, reads the grid and its bounds from the drawing's named-object dictionary, clears the old
 * mesh through TerrainCommand, and redraws it from that data. Telemetry records the outcome:
 * Cancelled when the prompt returns NaN, Failed when no grid is found or an exception occurs, and
 * Succeeded with the face count.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Performance;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFTERRAINMESH — re-renders the LEAF-TOPO elevation mesh from grid data
    /// ALREADY stored by LEAFTOPO, without re-running LEAFTOPO. The previous
    /// mesh faces are cleared and replaced by a fresh render of the stored grid.
    /// </summary>
    public class LeafTerrainMeshCommand
    {
        [CommandMethod("LEAFTERRAINMESH")]
        public void LeafTerrainMesh()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is nothing to act on, so the command returns silently
            // and tracks no telemetry.
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Both scopes wrap the whole body, so every exit, including the early returns,
            // disposes them.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTERRAINMESH"))
            using (PerformanceCommandRunner.Begin("LEAFTERRAINMESH", doc))
            {
                try
                {
                    // A NaN result means the user cancelled the units prompt.
                    double metersPerUnit = PromptUnits(ed);
                    if (double.IsNaN(metersPerUnit)) { Test1.Telemetry.Telemetry.TrackEvent("LEAFTERRAINMESH", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Cancelled" } }); return; }

                    // The grid is read before anything is cleared, so a missing or malformed grid
                    // leaves the existing mesh untouched.
                    if (!TryReadGrid(db, out double[] elevations, out int rows, out int cols,
                                     out double xMin, out double xMax, out double yMin, out double yMax))
                    {
                        ed.WriteMessage("\nLEAFTERRAINMESH: no LEAFTOPO grid found in this drawing. " +
                                        "Run LEAFTOPO first to import terrain data, then LEAFTERRAINMESH to re-render.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFTERRAINMESH", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Failed" } });
                        return;
                    }

                    // Old faces are cleared before the new render so repeated runs do not stack
                    // meshes, and the removed count is reported.
                    int removed = TerrainCommand.ClearTerrainMesh(db);

                    TerrainCommand.DrawGridMesh(db, elevations, rows, cols,
                                                 xMin, xMax, yMin, yMax, metersPerUnit);

                    // Each cell between adjacent rows and columns becomes one face, so a 3x4 grid
                    // gives 2*3 = 6 faces. The count is computed from the grid size rather than
                    // returned by DrawGridMesh.
                    int rendered = (rows - 1) * (cols - 1);
                    ed.WriteMessage($"\nLEAFTERRAINMESH complete - replaced {removed} old face(s), " +
                                    $"{rendered} faces drawn on {"LEAF-TOPO"} " +
                                    $"from {rows}x{cols} elevation grid.");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTERRAINMESH", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Succeeded" }, { "count_mesh_faces", rendered.ToString() } });
                }
                catch (System.Exception ex)
                {
                    // The exception is reported by type name and message and is not rethrown.
                    ed.WriteMessage($"\nLEAFTERRAINMESH error: {ex.GetType().Name}: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTERRAINMESH", new System.Collections.Generic.Dictionary<string, string> { { "command_status", "Failed" } });
                }
            }
        }

        private static double PromptUnits(Editor ed)
            => TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed);

        // Reads the LEAFTOPO named-object dictionary directly.
        // Layout: rows, cols | rows*cols elevations | xMin,xMax,yMin,yMax
        private static bool TryReadGrid(Database db, out double[] elevations,
                                         out int rows, out int cols,
                                         out double xMin, out double xMax,
                                         out double yMin, out double yMax)
        {
            // Out parameters must be assigned on every path, so callers see these zero or null
            // values whenever the method returns false early.
            elevations = null; rows = cols = 0;
            xMin = xMax = yMin = yMax = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                // Each failure branch commits the read-only transaction before returning false.
                if (nod == null || !nod.Contains("LEAFTOPO"))
                {
                    tr.Commit();
                    return false;
                }

                var dict = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                if (dict == null || !dict.Contains("grid"))
                {
                    tr.Commit();
                    return false;
                }

                var xrechord = tr.GetObject(dict.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                // The null-conditional chain turns a missing entry, or one that is not an Xrecord,
                // into null, which the length check then rejects.
                var arr      = xrechord?.Data?.AsArray();
                if (arr == null || arr.Length < 4)
                {
                    tr.Commit();
                    return false;
                }

                // The first four entries form the header, with the row count at index 2 and the
                // column count at index 3. Elevations start at index 4.
                rows = Convert.ToInt32(arr[2].Value);
                cols = Convert.ToInt32(arr[3].Value);
                // For example, rows 3 and cols 4 give expectedFloats 16. The array then needs at
                // least 20 entries: elevations at 4 to 15 and bounds at 16 to 19.
                int expectedFloats = 4 + rows * cols;   // header + N elevations
                if (arr.Length < expectedFloats + 4)
                {
                    tr.Commit();
                    return false;
                }

                elevations = new double[rows * cols];
                for (int i = 0; i < rows * cols; i++)
                    elevations[i] = Convert.ToDouble(arr[4 + i].Value);

                // The four bounds follow directly after the last elevation.
                xMin = Convert.ToDouble(arr[expectedFloats + 0].Value);
                xMax = Convert.ToDouble(arr[expectedFloats + 1].Value);
                yMin = Convert.ToDouble(arr[expectedFloats + 2].Value);
                yMax = Convert.ToDouble(arr[expectedFloats + 3].Value);

                tr.Commit();
                // A grid needs at least two rows and two columns to form a cell. Smaller grids
                // return false even though the outputs are already filled.
                return rows >= 2 && cols >= 2;
            }
        }
    }
}
