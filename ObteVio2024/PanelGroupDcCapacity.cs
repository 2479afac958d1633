using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Per-frame module slot posture resolved from committed PanelGroup metadata.
    /// Slots are matrix cell capacity, not a guarantee that every slot contains a module.
    /// </summary>
    public class PanelGroupDcCapacity
    {
        // PVcase supports six module strings per tracker. Leaf's current export/metadata
        // contract does not store an operator-selected string count, so resolve the
        // actual hardware capacity here and let callers derive strings-per-inverter.
        private const int PvcaseTrackerSourceCircuitCount = 6;

        public string TrackerHandle { get; set; }
        public int ModuleSlots { get; set; }
        public int ModulePowerWatts { get; set; }
        /// <summary>
        /// Defaults to the fixed tracker count, because the stored metadata has no string count.
        /// </summary>
        public int StringCount { get; set; } = PvcaseTrackerSourceCircuitCount;

        /// <summary>
        /// For example, 90 slots at 550 W gives 49.5 kW. Slots count capacity, so this is an upper
        /// bound.
        /// </summary>
        public double TotalDcKw => (ModuleSlots * ModulePowerWatts) / 1000.0;

        public int ModulesPerString
        {
            get
            {
                if (ModuleSlots <= 0 || StringCount <= 0) return 0;
                // Integer division drops leftover slots. For example, 100 slots across 6 strings
                // gives 16 per string, leaving 4 unassigned.
                return ModuleSlots / StringCount;
            }
        }
    }

    /// <summary>
    /// Reads committed PanelGroup extension-dictionary records from a transaction.
    /// No naming, matching, or application lookup rules live here.
    /// </summary>
    public static class PanelGroupDcCapacityReader
    {
        private const string PanelGroupXrecordName = "LEAF-PANELGROUP";

        public static IReadOnlyList<PanelGroupDcCapacity> ReadFromModelSpace(
            Database db, Transaction tr, int fallbackModulePowerWatts)
        {
            var result = new List<PanelGroupDcCapacity>();
            if (db == null || tr == null)
            {
                return result;
            }

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null || !bt.Has(BlockTableRecord.ModelSpace))
            {
                return result;
            }

            var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
            if (ms == null)
            {
                return result;
            }

            foreach (ObjectId entId in ms)
            {
                BlockReference br = null;
                try
                {
                    // Erased entities are not opened: a tracker entity can be erased
                    // mid-iteration.
                    br = tr.GetObject(entId, OpenMode.ForRead, false) as BlockReference;
                    if (br == null || br.ExtensionDictionary == ObjectId.Null)
                    {
                        continue;
                    }

                    var ext = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead, false) as DBDictionary;
                    if (ext == null || !ext.Contains(PanelGroupXrecordName))
                    {
                        continue;
                    }

                    var xrec = tr.GetObject(ext.GetAt(PanelGroupXrecordName), OpenMode.ForRead, false) as Xrecord;
                    var resultBuffer = xrec?.Data;
                    if (resultBuffer == null)
                    {
                        continue;
                    }

                    var values = resultBuffer.AsArray();
                    if (values == null || values.Length < 2)
                    {
                        continue;
                    }

                    // The record holds two chunked strings in order: the panel DWG path, then the
                    // JSON. The path must be read first so that the index advances to the JSON.
                    int index = 0;
                    BranchCmdCore.ReadChunkedStringPublic(values, ref index); // panel DWG path
                    string json = BranchCmdCore.ReadChunkedStringPublic(values, ref index); // panel group JSON
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        continue;
                    }

                    var pg = JsonConvert.DeserializeObject<PanelGroupJson>(json);
                    if (pg == null || pg.ModuleSlots <= 0)
                    {
                        continue;
                    }

                    // A stored power of zero or less falls back to the caller's default. If both
                    // are missing, the tracker is skipped rather than reported with zero power.
                    int power = pg.ModulePowerWatts > 0
                        ? pg.ModulePowerWatts
                        : fallbackModulePowerWatts;
                    if (power <= 0)
                    {
                        continue;
                    }

                    result.Add(new PanelGroupDcCapacity
                    {
                        TrackerHandle = !string.IsNullOrWhiteSpace(pg.TrackerHandle)
                            ? pg.TrackerHandle
                            : br.Handle.ToString(),
                        ModuleSlots = pg.ModuleSlots,
                        ModulePowerWatts = power
                    });
                }
                catch
                {
                    // One unreadable tracker must not discard the rest of the design's
                    // electrical evidence. Missing evidence remains a caller-visible gap.
                }
            }

            return result;
        }
    }
}
