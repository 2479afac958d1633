/*
 * Scans ModelSpace in transactions that only read, deriving a collector point and a list of
 * horizontal rack spans. ReadCollector selects block references by layer and block name and
 * returns the mean of their insertion points. ReadRackExtents takes every entity on a tracker
 * layer and records the X range of its geometric extents. The two methods share no state. For a
 * null database, ReadCollector returns null and ReadRackExtents returns an empty list.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;
using ObteVio.LightweightCabling;

namespace ObteVio
{
    /// <summary>
    /// Reads the collector position and the rack extents from the drawing's ModelSpace.
    /// </summary>
    public static class SwitchgearReader
    {
        /// <summary>
        /// Average XY of every ModelSpace block reference on a transformer layer, or
        /// on an inverter layer with a skid/PCS block name. No matches -> null.
        /// </summary>
        public static XY? ReadCollector(Database db)
        {
            if (db == null)
            {
                return null;
            }
            List<Autodesk.AutoCAD.Geometry.Point2d> transformPositions =
                new List<Autodesk.AutoCAD.Geometry.Point2d>();
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable =
                    transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // A missing block table leaves modelSpace null, and the method then falls through
                // to the no-match result.
                BlockTableRecord modelSpace = blockTable == null ? null :
                    transaction.GetObject(
                        blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead)
                    as BlockTableRecord;
                if (modelSpace != null)
                {
                    foreach (ObjectId id in modelSpace)
                    {
                        BlockReference blockReference =
                            transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blockReference == null)
                        {
                            continue;
                        }
                        // Matching uppercases both strings and tests for substrings, so a layer
                        // named E-Transformer-01 counts as TRANSFORM.
                        string layer = (blockReference.Layer
                            ?? "").ToUpperInvariant();
                        string name = "";
                        // Reading Name is guarded: if it throws, name stays empty, so that block
                        // can still match on a TRANSFORM layer but never by the inverter rule.
                        try
                        {
                            name = (blockReference.Name
                                ?? "").ToUpperInvariant();
                        }
                        catch
                        {
                        }
                        // Worked cases: layer TRANSFORMERS matches whatever the block name is.
                        // Layer INVERTERS with the name PCS_SKID matches. Layer INVERTERS with the
                        // name INV_A is skipped.
                        if (layer.Contains("TRANSFORM")
                            || (layer.Contains("INVERTER")
                                && (name.Contains("SKID") || name.Contains("PCS"))))
                        {
                            // Only X and Y of the insertion point are kept; Z is dropped.
                            transformPositions.Add(
                                new Autodesk.AutoCAD.Geometry.Point2d(
                                    blockReference.Position.X,
                                    blockReference.Position.Y));
                        }
                    }
                }
                transaction.Commit();
            }
            // No matching blocks gives null rather than an origin point, so callers can tell that
            // the collector is absent.
            if (transformPositions.Count == 0)
            {
                return null;
            }
            // Plain arithmetic mean: blocks at (0,0) and (10,4) give (5,2). Several blocks at one
            // spot pull the mean toward it.
            double sumx = 0.0;
            double sumy = 0.0;
            for (int i = 0; i < transformPositions.Count; i++)
            {
                sumx += transformPositions[i].X;
                sumy += transformPositions[i].Y;
            }
            return new XY(
                sumx / transformPositions.Count,
                sumy / transformPositions.Count);
        }

        /// <summary>
        /// X extent of every ModelSpace entity on a tracker layer.
        /// </summary>
        public static List<RackExtent> ReadRackExtents(Database db)
        {
            // Created first so that a null database or no matches still returns an empty list
            // rather than null.
            List<RackExtent> racks = new List<RackExtent>();
            if (db == null)
            {
                return racks;
            }
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable =
                    transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = blockTable == null ? null :
                    transaction.GetObject(
                        blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead)
                    as BlockTableRecord;
                if (modelSpace != null)
                {
                    foreach (ObjectId id in modelSpace)
                    {
                        // Any entity type qualifies, not only block references, so each line or
                        // polyline on a tracker layer adds its own extent.
                        Entity entity =
                            transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null)
                        {
                            continue;
                        }
                        if ((entity.Layer ?? "").ToUpperInvariant().Contains(
                            "TRACKER"))
                        {
                            // GeometricExtents can throw for an entity without computable bounds;
                            // such entities are skipped without stopping the scan.
                            try
                            {
                                // Only the X span is kept: an entity from X 100 to 104.5 yields
                                // MinX 100 and MaxX 104.5, and its Y range is discarded.
                                Extents3d geometricExtents = entity.GeometricExtents;
                                racks.Add(new RackExtent
                                {
                                    MinX = geometricExtents.MinPoint.X,
                                    MaxX = geometricExtents.MaxPoint.X
                                });
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            return racks;
        }
    }
}
