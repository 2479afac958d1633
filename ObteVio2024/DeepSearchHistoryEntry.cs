/*
 * Records one before/after comparison: scores with their improvement percentage, string counts,
 * matrix snapshots kept as JSON text, and a reverted flag; the constructor stamps each new
 * instance with its own id and a UTC creation time.
 */
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System;

namespace ObteVio {
    public class DeepSearchHistoryEntry {
        public string EntryId { get; set; }
        public DateTime Timestamp { get; set; }
        public string JobId { get; set; }
        public string PanelGroupBlockHandle { get; set; }

        public double BeforeScore { get; set; }
        public double AfterScore { get; set; }
        public double ImprovementPct { get; set; }

        public int BeforeStringCount { get; set; }
        public int AfterStringCount { get; set; }

        public string BeforeMatrixJson { get; set; }
        public string AfterMatrixJson { get; set; }
        public bool IsReverted { get; set; }

        public DeepSearchHistoryEntry() {
            // The "N" format writes the GUID as 32 hex digits without hyphens.
            EntryId = Guid.NewGuid().ToString("N");
            Timestamp = DateTime.UtcNow;
        }
    }
}
