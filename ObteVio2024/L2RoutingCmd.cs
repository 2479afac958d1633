using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// ROUTEL2 command - Draws feeder cables from CB (L1 collectors) to Inverters (L2 collectors).
    /// Uses stored L1ToL2Assignments to draw feeder cables.
    /// </summary>
    public class L2RoutingCmd : AcadCommandBase
    {
        /// <summary>
        /// Feeder polylines are placed on this layer and also get this color index directly, so
        /// they stay magenta even if the layer color changes.
        /// </summary>
        private const string FEEDER_LAYER = "Feeder";
        private const short FEEDER_COLOR = 6; // Magenta

        /// <summary>
        /// Main entry point for ROUTEL2 command.
        /// </summary>
        public void Run()
        {
            // Stops before any layer or XData setup when no inverters exist, so a failed run
            // leaves the drawing unchanged.
            if ((App.gL2CollectorList == null || App.gL2CollectorList.Count == 0))
            {
                mDoc.Editor.WriteMessage("\nNo L2 collectors (inverters) found. Place inverters first using ADDINVERTER.");
                return;
            }

            // Use stored assignments from ASSIGNL2
            var assignments = mDrawingProperties.Default.L1ToL2Assignments;
            // Routing only follows stored pairings. A missing or empty map ends the command
            // instead of guessing the nearest inverter.
            if (assignments == null || assignments.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo L1-to-L2 assignments found. Run ASSIGNL2 first.");
                return;
            }

            // Registers the application name that the XData below uses. Without it, assigning
            // XData to a new entity fails.
            RegisterApp(mDb);

            // Create and get the Feeder layer
            var feederLayerId = GetLayer(mDb, FEEDER_LAYER, FEEDER_COLOR);

            int routedCount = 0;

            using (mDoc.LockDocument())
            {
                using (var trans = mDb.TransactionManager.StartTransaction())
                {
                    var bt = trans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var space = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // Route feeder cables using stored assignments
                    foreach (var kvp in assignments)
                    {
                        // The map is keyed by L1 number, so each CB gets at most one feeder per
                        // run. Running again adds duplicate feeders.
                        int l1Number = kvp.Key;
                        int l2Number = kvp.Value;

                        // Find the collectors by number
                        var cb = App.gInverterList.Find(l1 => l1.mNumber == l1Number);
                        var inv = App.gL2CollectorList.Find(l2 => l2.mNumber == l2Number);

                        // Pairs whose CB or inverter number is no longer in the drawing are
                        // reported and skipped. They do not count toward routedCount.
                        if (cb == null)
                        {
                            mDoc.Editor.WriteMessage($"\nWarning: L1 collector {l1Number} not found in drawing, skipping.");
                            continue;
                        }
                        if (inv == null)
                        {
                            mDoc.Editor.WriteMessage($"\nWarning: L2 collector {l2Number} not found in drawing, skipping.");
                            continue;
                        }

                        // Create polyline from CB to Inverter
                        var feeder = new Polyline();
                        // Defaults are applied first so the explicit layer and color below
                        // override them.
                        feeder.SetDatabaseDefaults();
                        feeder.AddVertexAt(0, cb.mInsertPt, 0, 0, 0);
                        feeder.AddVertexAt(1, inv.mInsertPt, 0, 0, 0);
                        feeder.LayerId = feederLayerId;
                        feeder.ColorIndex = FEEDER_COLOR;

                        // Add to drawing first, then attach XData
                        space.AppendEntity(feeder);
                        trans.AddNewlyCreatedDBObject(feeder, true);

                        // Apply XData after adding to drawing so handles are available
                        var xd = new CableXData(AppConstants.Feeder, $"F{cb.mNumber}/{inv.mNumber}", 
                            cb.mHandle, inv.mHandle, "");
                        feeder.XData = xd.BuildResultBuffer();

                        // Divides by 12, which treats drawing units as inches. For example, 1200
                        // units prints as 100.0 ft.
                        double length = feeder.Length / 12.0;
                        mDoc.Editor.WriteMessage($"\nFeeder: CB {cb.mNumber} → INV {inv.mNumber} ({length:F1} ft)");
                        routedCount++;
                    }

                    // All feeders are committed together. An exception before this line discards
                    // every feeder from the run.
                    trans.Commit();
                }
            }

            // Reports only feeders actually drawn, not the number of assignments.
            mDoc.Editor.WriteMessage($"\n{routedCount} feeder cable(s) routed.");
        }
    }
}
