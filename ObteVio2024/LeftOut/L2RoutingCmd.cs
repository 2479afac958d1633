/*
 * Validates that inverters and stored assignments exist, then makes sure the application name is
 * registered and the feeder layer exists. Under a document lock and one transaction, it looks up
 * both ends of each L1-to-L2 assignment by number in the global collector lists. For each pair
 * found it appends a straight polyline, attaches cable XData and prints the length. Every feeder
 * is committed together at the end, and a final count is printed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Draws a feeder cable from every L1 collector to the L2 collector
    /// (inverter) it is assigned to, tags it with cable XData and reports its
    /// length. Run after ASSIGNL2.
    /// </summary>
    public class L2RoutingCmd : AcadCommandBase
    {
        private const string FEEDER_LAYER = "Feeder";
        private const short FEEDER_COLOR = 6; // Magenta

        public void Run()
        {
            // Both guards return before the document is locked or changed, so a missing
            // prerequisite leaves the drawing untouched.
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo L2 collectors (inverters) found. Place inverters first using ADDINVERTER.");
                return;
            }

            var assignments = mDrawingProperties.Default.L1ToL2Assignments;
            if (assignments == null || assignments.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo L1-to-L2 assignments found. Run ASSIGNL2 first.");
                return;
            }

            // The registration has to happen before XData is written, so the application name used
            // in the cable XData is known to the database.
            AcadCommandBase.RegisterApp(mDb);
            ObjectId feederLayerId = AcadCommandBase.GetLayer(mDb, FEEDER_LAYER, FEEDER_COLOR);

            int feederCount = 0;
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // Each entry pairs an L1 number (key) with an L2 number (value); Find returns
                    // the first collector whose mNumber matches, so a duplicated number always
                    // resolves to the earlier list entry.
                    foreach (var kvp in assignments)
                    {
                        int l1Number = kvp.Key;
                        int l2Number = kvp.Value;
                        Inverter l1Inv = App.gInverterList.Find(
                            inv => inv.mNumber == l1Number);
                        Inverter l2Inv = App.gL2CollectorList.Find(
                            inv => inv.mNumber == l2Number);

                        // A missing end only skips that pair with a warning, so the other
                        // assignments are still drawn and feederCount counts drawn feeders only.
                        if (l1Inv == null)
                        {
                            mDoc.Editor.WriteMessage(
                                $"\nWarning: L1 collector {l1Number} not found in drawing, skipping.");
                            continue;
                        }
                        if (l2Inv == null)
                        {
                            mDoc.Editor.WriteMessage(
                                $"\nWarning: L2 collector {l2Number} not found in drawing, skipping.");
                            continue;
                        }

                        // Two vertices with zero bulge and zero widths give a single straight
                        // segment from the L1 insertion point to the L2 insertion point.
                        Polyline feeder = new Polyline();
                        feeder.SetDatabaseDefaults();
                        feeder.AddVertexAt(0, l1Inv.mInsertPt, 0, 0, 0);
                        feeder.AddVertexAt(1, l2Inv.mInsertPt, 0, 0, 0);
                        feeder.LayerId = feederLayerId;
                        feeder.ColorIndex = FEEDER_COLOR;
                        // The entity is appended and registered with the transaction before XData
                        // is set, so it is database-resident when tagged.
                        ms.AppendEntity(feeder);
                        tr.AddNewlyCreatedDBObject(feeder, true);

                        // The cable tag joins both numbers, e.g. L1 3 to L2 1 gives "F3/1", and
                        // the handles of the two collectors are stored as the cable ends.
                        CableXData cableData = new CableXData(
                            AppConstants.Feeder, $"F{l1Number}/{l2Number}",
                            l1Inv.mHandle, l2Inv.mHandle, "");
                        feeder.XData = cableData.BuildResultBuffer();

                        // Drawing units are treated as inches here, e.g. a length of 1500 units
                        // reports as 125.0 ft.
                        double lengthFt = feeder.Length / 12.0;
                        mDoc.Editor.WriteMessage(
                            $"\nFeeder: CB {l1Number} → INV {l2Number} ({lengthFt:F1} ft)");
                        feederCount++;
                    }

                    // Nothing persists until this commit; an exception thrown earlier disposes the
                    // transaction and discards every feeder made so far.
                    tr.Commit();
                }
            }

            mDoc.Editor.WriteMessage($"\n{feederCount} feeder cable(s) routed.");
        }
    }
}
