using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFCOLLISIONRANGE: reads the piles on LEAF-PILING (PileDrawingReader) and marks each pile
    /// whose length, reveal + embedment from its LEAFPILING XData, lies outside the active frame
    /// preset's window (PilingConfig.MinPileLengthM to MaxPileLengthM) with a red rectangle round
    /// the pile on LEAF-COLLISION, as LEAFCOLLISION marks overlaps. No prompts. (Written for the
    /// build: the Civil palette's "Indicate out-of-range piles" button runs it and no file
    /// defines it.)
    /// </summary>
    public class LeafCollisionRangeCommand
    {
        [CommandMethod("LEAFCOLLISIONRANGE")]
        public void LeafCollisionRange()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCOLLISIONRANGE"))
            {
                try
                {
                    List<PileDrawingRecord> piles = PileDrawingReader.ReadPileEntities(doc.Database);
                    if (piles.Count == 0)
                    {
                        doc.Editor.WriteMessage("\nLEAFCOLLISIONRANGE: no piles found on layer " + PileDrawingReader.PilingLayer + ". Run LEAFPILING first.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISIONRANGE", new Dictionary<string, string> { ["command_status"] = "Failed" });
                        return;
                    }
                    PilingConfig window = new FramePresetStore().GetActive().Piling ?? new PilingConfig();
                    int drawn = Mark(doc.Database, piles, window.MinPileLengthM, window.MaxPileLengthM);
                    doc.Editor.WriteMessage(string.Format(CultureInfo.InvariantCulture, drawn == 0
                        ? "\nLEAFCOLLISIONRANGE: scanned {1} pile(s) - none outside {2:0.##}-{3:0.##} m."
                        : "\nLEAFCOLLISIONRANGE: {0} of {1} pile(s) outside {2:0.##}-{3:0.##} m - drew {0} marker(s) on '{4}'.",
                        drawn, piles.Count, window.MinPileLengthM, window.MaxPileLengthM, LeafCollisionCommand.CollisionLayerName));
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISIONRANGE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_collisions"] = drawn.ToString(CultureInfo.InvariantCulture),
                    });
                }
                catch (System.Exception ex)
                {
                    doc.Editor.WriteMessage("\nLEAFCOLLISIONRANGE error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISIONRANGE", new Dictionary<string, string> { ["command_status"] = "Failed" });
                }
            }
        }

        /// <summary>Draws a red rectangle round each pile whose reveal + embedment lies outside minM..maxM; returns the number drawn.</summary>
        public static int Mark(Database db, List<PileDrawingRecord> piles, double minM, double maxM)
        {
            var boxes = new List<CollisionDetector.Collision>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (PileDrawingRecord pile in piles)
                {
                    double length = pile.RevealM + pile.EmbedmentM;
                    if (length >= minM && length <= maxM) continue;
                    var circle = (Entity)tr.GetObject(db.GetObjectId(false, new Handle(Convert.ToInt64(pile.Handle, 16)), 0), OpenMode.ForRead);
                    Extents3d x = circle.GeometricExtents;
                    boxes.Add(new CollisionDetector.Collision { MinX = x.MinPoint.X, MinY = x.MinPoint.Y, MaxX = x.MaxPoint.X, MaxY = x.MaxPoint.Y });
                }
                tr.Commit();
            }
            return boxes.Count == 0 ? 0 : LeafCollisionCommand.DrawCollisions(db, boxes);
        }
    }
}
