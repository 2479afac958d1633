/*
 * Counts objects in the model space of the active AutoCAD document to check whether a demo step
 * produced its result. Each count opens a read transaction, walks every model-space entity and
 * compares layer names or block-definition names case-insensitively, taking those names from the
 * add-in settings or from fixed layer names. The Validate methods wrap a count in a
 * ValidationResult: valid, with the count and a "Found N" message, when the count is positive;
 * otherwise invalid, with 0 and a hint for the user. With no active document every count is 0, so
 * every validation fails.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.Demo
{
    /// <summary>
    /// Helper to validate demo drawing state.
    /// </summary>
    public static class DrawingValidationHelper
    {
        /// <summary>
        /// Counts all block references on a specific layer.
        /// </summary>
        public static int CountBlocksOnLayer(string layerName)
        {
            int count = 0;
            // MdiActiveDocument is null when no drawing is open; the method returns 0 instead of
            // touching a database.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in btr)
                {
                    // The "as" cast gives null for every entity that is not a block reference, so
                    // lines, polylines and text are skipped. The layer is resolved from LayerId
                    // through GetLayerName, and the match ignores case, e.g. "panels" matches a
                    // layer named "PANELS".
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br != null && string.Equals(GetLayerName(tr, br.LayerId), layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
                // Nothing was opened for write, so committing only ends the read transaction.
                tr.Commit();
            }
            return count;
        }

        /// <summary>
        /// Counts all lightweight polylines on a specific layer.
        /// </summary>
        public static int CountPolylinesOnLayer(string layerName)
        {
            int count = 0;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in btr)
                {
                    // Polyline is the lightweight polyline type; Polyline2d and Polyline3d
                    // entities are different classes and fail this cast, so they are not counted.
                    Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl != null && string.Equals(GetLayerName(tr, pl.LayerId), layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
                tr.Commit();
            }
            return count;
        }

        /// <summary>
        /// Counts panel groups in the drawing.
        /// </summary>
        public static int CountPanelGroups()
        {
            // Panel groups are block references on the panel group layer
            return CountBlocksOnLayer(Properties.Settings.Default.PanelGroupLayer);
        }

        /// <summary>
        /// Counts strings in the drawing.
        /// </summary>
        public static int CountStrings()
        {
            // Any lightweight polyline on the configured StringLayer counts as a string, whatever
            // command drew it.
            return CountPolylinesOnLayer(Properties.Settings.Default.StringLayer);
        }
        
        /// <summary>
        /// Counts inverters (plus combiner boxes for ground mount).
        /// </summary>
        public static int CountInverters()
        {
            // Both names come from the add-in settings and are compared with the definition's
            // name, reached through br.BlockTableRecord, not with the layer. Inverters and
            // combiner boxes go into one total, e.g. 2 inverters plus 3 combiner boxes return 5.
            string inverterBlock = Properties.Settings.Default.InverterBlock;
            string combinerBlock = Properties.Settings.Default.CombinerBlock;
            int count = 0;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in btr)
                {
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br != null)
                    {
                        BlockTableRecord def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (def != null)
                        {
                            string blockName = def.Name;
                            // Check for inverter block or combiner box block
                            if (string.Equals(blockName, inverterBlock, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(blockName, combinerBlock, StringComparison.OrdinalIgnoreCase))
                            {
                                count++;
                            }
                        }
                    }
                }
                tr.Commit();
            }
            return count;
        }

        /// <summary>
        /// Counts homeruns in the drawing.
        /// </summary>
        public static int CountHomeruns()
        {
            // Homeruns are polylines on layers like "HOMERUN-TRUNK" and "HOMERUN-BRANCH"
            int tier = CountPolylinesOnLayer("HOMERUN-TRUNK");
            // Trunk and branch counts are summed, e.g. 4 trunk plus 6 branch return 10. The
            // fallback below runs only when both counts are zero.
            int box = CountPolylinesOnLayer("HOMERUN-BRANCH");
            if (tier > 0 || box > 0)
            {
                return tier + box;
            }

            // Fallback: legacy demo drawing homeruns may be on the configured HomeRunLayer.
            var drawingProps = new DrawingProperties();
            // The fallback layer is chosen in order: the drawing-level DrawingProperties value,
            // then the add-in setting, then the literal "Homeruns". A null or empty value at any
            // step moves on to the next one, and the count on the chosen layer is returned even if
            // it is 0.
            string homeRunLayer = drawingProps.Default.HomeRunLayer;
            if (string.IsNullOrEmpty(homeRunLayer))
            {
                homeRunLayer = Properties.Settings.Default.HomeRunLayer;
            }
            if (string.IsNullOrEmpty(homeRunLayer))
            {
                homeRunLayer = "Homeruns"; // Default fallback
            }
            return CountPolylinesOnLayer(homeRunLayer);
        }

        /// <summary>
        /// Checks if a specific layer has any objects on it.
        /// </summary>
        public static bool LayerHasObjects(string layerName)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;

            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // A layer missing from the layer table cannot hold entities, so the method returns
                // false at once without scanning model space.
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (!lt.Has(layerName))
                {
                    tr.Commit();
                    return false;
                }

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in btr)
                {
                    // Unlike the count methods, this accepts any entity type and stops at the
                    // first match.
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (string.Equals(GetLayerName(tr, ent.LayerId), layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        tr.Commit();
                        return true;
                    }
                }
                tr.Commit();
            }
            return false;
        }

        /// <summary>
        /// Needs the caller's open transaction. A null or invalid id, or an object that is not a
        /// layer record, yields an empty string, so the caller's name comparison fails instead of
        /// throwing.
        /// </summary>
        private static string GetLayerName(Transaction tr, ObjectId layerId)
        {
            if (layerId.IsNull || !layerId.IsValid)
            {
                return string.Empty;
            }

            LayerTableRecord layer = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
            return layer?.Name ?? string.Empty;
        }
        
        /// <summary>
        /// Validates panel group creation.
        /// </summary>
        public static ValidationResult ValidatePanelGroups()
        {
            // Every Validate method follows the same pattern: a positive count gives a valid
            // result carrying that count, and zero gives an invalid result with count 0 and a
            // hint.
            int count = CountPanelGroups();
            if (count > 0)
            {
                return new ValidationResult(
                    true,
                    count,
                    $"Found {count} panel group(s).");
            }

            return new ValidationResult(
                false,
                0,
                "No panel groups were created. Make sure your drawing contains panels (closed polylines or blocks) and that the Drawing Options settings match your panel layout.");
        }

        /// <summary>
        /// Validates string creation.
        /// </summary>
        public static ValidationResult ValidateStrings()
        {
            int count = CountStrings();
            if (count > 0)
            {
                return new ValidationResult(
                    true,
                    count,
                    $"Found {count} string(s).");
            }

            return new ValidationResult(
                false,
                0,
                "No strings were created. Make sure panel groups exist and contain enough panels for at least one string.");
        }

        /// <summary>
        /// Validates inverter placement.
        /// </summary>
        public static ValidationResult ValidateInverters()
        {
            // The count includes combiner boxes, so the number in the "inverter(s)" message is the
            // sum of both block kinds.
            int count = CountInverters();
            if (count > 0)
            {
                return new ValidationResult(
                    true,
                    count,
                    $"Found {count} inverter(s).");
            }

            return new ValidationResult(
                false,
                0,
                "No inverters were placed. Use ADDINVERTER to place inverters in the drawing.");
        }

        /// <summary>
        /// Validates homerun creation.
        /// </summary>
        public static ValidationResult ValidateHomeruns()
        {
            // Uses CountHomeruns, so a drawing with no HOMERUN-TRUNK or HOMERUN-BRANCH polylines
            // can still pass through the fallback layer.
            int count = CountHomeruns();
            if (count > 0)
            {
                return new ValidationResult(
                    true,
                    count,
                    $"Found {count} homerun cable(s).");
            }

            return new ValidationResult(
                false,
                0,
                "No homerun cables were created. Make sure strings are assigned to inverters before running HOMERUNS.");
        }

        /// <summary>
        /// Result of validation checks.
        /// </summary>
        public class ValidationResult
        {
            public bool IsValid { get; set; }
            public int ObjectCount { get; set; }
            public string Message { get; set; }

            /// <summary>
            /// Holds the outcome as given; in the Validate methods above, ObjectCount is 0 whenever
            /// IsValid is false.
            /// </summary>
            public ValidationResult(bool isValid, int count, string message)
            {
                IsValid = isValid;
                ObjectCount = count;
                Message = message;
            }
        }
    }
}
