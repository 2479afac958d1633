/*
 * Counts particular kinds of entities in the active drawing's model space and turns those counts
 * into pass/fail results for a demo walkthrough. Each counting method opens a read-only
 * transaction, walks model space, and matches either the entity's layer name or its block
 * definition name, ignoring case. Layer and block names come from application settings, so the
 * rules follow the user's configuration. Each Validate method calls its Count method and turns a
 * zero count into a failure that carries guidance text. No state is kept between calls. Each call
 * reads the document that is active at that moment.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Demo
{
    /// <summary>
    /// Helper class for checking drawing object counts during demo validation.
    /// </summary>
    public static class DrawingValidationHelper
    {
        #region Counting Methods

        /// <summary>
        /// Counts BlockReference entities on a specific layer.
        /// </summary>
        public static int CountBlocksOnLayer(string layerName)
        {
            int count = 0;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active document there is nothing to scan, so zero is returned instead of an
            // exception.
            if (doc == null) return 0;
            
            Database db = doc.Database;

            // Only the model space record is iterated, so blocks placed in paper-space layouts or
            // nested inside other block definitions are not counted.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ms)
                {
                    // Ids that open to non-entity objects give null from the as-cast, the pattern
                    // test below then fails, and they are skipped.
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is BlockReference br)
                    {
                        // Check layer name
                        string actualLayer = GetLayerName(tr, br.LayerId);
                        // Compares the resolved layer record's name, ignoring case, so "panels"
                        // and "PANELS" both match. A null layerName never matches because
                        // GetLayerName never returns null.
                        if (string.Equals(actualLayer, layerName, StringComparison.OrdinalIgnoreCase))
                        {
                            count++;
                        }
                    }
                }
                tr.Commit();
            }

            return count;
        }

        /// <summary>
        /// Counts Polyline entities on a specific layer.
        /// </summary>
        public static int CountPolylinesOnLayer(string layerName)
        {
            int count = 0;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Polyline is AutoCAD's lightweight polyline, so Polyline2d and Polyline3d
                    // entities on the layer are not counted.
                    if (ent is Polyline pline)
                    {
                        string actualLayer = GetLayerName(tr, pline.LayerId);
                        if (string.Equals(actualLayer, layerName, StringComparison.OrdinalIgnoreCase))
                        {
                            count++;
                        }
                    }
                }
                tr.Commit();
            }

            return count;
        }

        /// <summary>
        /// Counts panel groups (BlockReferences on the configured PanelGroupLayer from settings).
        /// </summary>
        public static int CountPanelGroups()
        {
            // The setting is read on every call, so a changed layer name takes effect on the next
            // count.
            string panelGroupLayer = Properties.Settings.Default.PanelGroupLayer;
            return CountBlocksOnLayer(panelGroupLayer);
        }

        /// <summary>
        /// Counts strings (Polylines on the configured StringLayer from settings).
        /// </summary>
        public static int CountStrings()
        {
            string stringLayer = Properties.Settings.Default.StringLayer;
            return CountPolylinesOnLayer(stringLayer);
        }

        /// <summary>
        /// Counts inverters (BlockReferences whose block name matches the InverterBlock or CombinerBlock setting).
        /// </summary>
        public static int CountInverters()
        {
            // Both names are read once, before the scan, and compared against every block
            // reference in model space.
            string inverterBlock = Properties.Settings.Default.InverterBlock;
            string combinerBlock = Properties.Settings.Default.CombinerBlock;
            int count = 0;
            
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is BlockReference br)
                    {
                        // Get block name
                        BlockTableRecord blockDef = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (blockDef != null)
                        {
                            // The name comes from the block definition the reference points to,
                            // not from the reference's layer, so the layer an inverter sits on
                            // does not matter.
                            string blockName = blockDef.Name;

                            // Check if block name matches configured inverter/combiner blocks
                            bool isConfiguredBlock = 
                                string.Equals(blockName, inverterBlock, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(blockName, combinerBlock, StringComparison.OrdinalIgnoreCase);
                            
                            // A reference matching either setting is counted once. If both
                            // settings hold the same name it is still counted once, not twice.
                            if (isConfiguredBlock)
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
        /// Counts homerun cables.
        /// Checks for TRUNK and BRANCH layers from initialize command,
        /// then falls back to configured homerun layer from Drawing Options settings.
        /// </summary>
        public static int CountHomeruns()
        {
            // Check for trunk and branch layers (created by initialize command)
            int trunkCount = CountPolylinesOnLayer("HOMERUN-TRUNK");
            int branchCount = CountPolylinesOnLayer("HOMERUN-BRANCH");
            
            // If either layer has polylines, their sum is returned and the configured layer is
            // never consulted. For example, 3 trunk plus 5 branch polylines gives 8. The fallback
            // below runs only when both counts are zero.
            if (trunkCount > 0 || branchCount > 0)
            {
                return trunkCount + branchCount;
            }
            
            // Fall back to checking configured homerun layer
            var props = new DrawingProperties();
            // The layer name is chosen in order: DrawingProperties' Default.HomeRunLayer, then the
            // application setting, then the literal "Homeruns". A null or empty value at each step
            // moves on to the next.
            string homerunLayer = props.Default.HomeRunLayer;
            if (string.IsNullOrEmpty(homerunLayer))
            {
                homerunLayer = Properties.Settings.Default.HomeRunLayer;
            }
            if (string.IsNullOrEmpty(homerunLayer))
            {
                homerunLayer = "Homeruns";
            }
            
            return CountPolylinesOnLayer(homerunLayer);
        }

        /// <summary>
        /// Checks if a layer exists and has any entities on it.
        /// </summary>
        public static bool LayerHasObjects(string layerName)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                // A layer absent from the layer table cannot hold entities, so the model space
                // scan is skipped.
                if (!lt.Has(layerName))
                {
                    tr.Commit();
                    return false;
                }

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ms)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Any entity type counts here, not only blocks or polylines.
                    string actualLayer = GetLayerName(tr, ent.LayerId);
                    if (string.Equals(actualLayer, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Returns at the first match instead of scanning the rest. The transaction
                        // is committed before leaving the using block.
                        tr.Commit();
                        return true;
                    }
                }
                tr.Commit();
            }

            return false;
        }

        /// <summary>
        /// Resolves a layer id to its name. A null or invalid id, or one that does not open as a
        /// layer record, yields an empty string, so callers always get a non-null value to compare.
        /// </summary>
        private static string GetLayerName(Transaction tr, ObjectId layerId)
        {
            if (layerId.IsNull || !layerId.IsValid) return string.Empty;
            LayerTableRecord ltr = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
            return ltr?.Name ?? string.Empty;
        }

        #endregion

        #region Validation Methods

        /// <summary>
        /// Validation result with count and recommendations.
        /// </summary>
        public class ValidationResult
        {
            public bool IsValid { get; set; }
            public int ObjectCount { get; set; }
            public string Message { get; set; }

            /// <summary>
            /// The Validate methods below build successes with the positive count and failures with
            /// ObjectCount 0.
            /// </summary>
            public ValidationResult(bool isValid, int count, string message)
            {
                IsValid = isValid;
                ObjectCount = count;
                Message = message;
            }
        }

        /// <summary>
        /// Validates panel groups were created.
        /// </summary>
        public static ValidationResult ValidatePanelGroups()
        {
            // Each Validate method follows the same shape. A count above zero gives a success
            // whose message includes the count. Zero gives a failure with guidance text.
            int count = CountPanelGroups();
            if (count > 0)
            {
                return new ValidationResult(true, count, 
                    $"Found {count} panel group(s).");
            }
            return new ValidationResult(false, 0,
                "No panel groups were created. Make sure your drawing contains panels " +
                "(closed polylines or blocks) and that the Drawing Options settings match " +
                "your panel layout.");
        }

        /// <summary>
        /// Validates strings were created via SINGLESTRING/MULTISTRING.
        /// </summary>
        public static ValidationResult ValidateStrings()
        {
            int count = CountStrings();
            if (count > 0)
            {
                return new ValidationResult(true, count,
                    $"Found {count} string(s).");
            }
            return new ValidationResult(false, 0,
                "No strings were created. Make sure panel groups exist and contain " +
                "enough panels for at least one string.");
        }

        /// <summary>
        /// Validates inverters were placed.
        /// </summary>
        public static ValidationResult ValidateInverters()
        {
            int count = CountInverters();
            if (count > 0)
            {
                return new ValidationResult(true, count,
                    $"Found {count} inverter(s).");
            }
            return new ValidationResult(false, 0,
                "No inverters were placed. Use ADDINVERTER to place inverters in the drawing.");
        }

        /// <summary>
        /// Validates homerun cables were created.
        /// </summary>
        public static ValidationResult ValidateHomeruns()
        {
            // Relies on the trunk/branch-then-configured-layer fallback, so a success may come
            // from either source.
            int count = CountHomeruns();
            if (count > 0)
            {
                return new ValidationResult(true, count,
                    $"Found {count} homerun cable(s).");
            }
            return new ValidationResult(false, 0,
                "No homerun cables were created. Make sure strings are assigned to " +
                "inverters before running HOMERUNS.");
        }

        #endregion
    }
}
