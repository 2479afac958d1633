using System.Collections.Generic;

namespace ObteVio.Palette
{
    public partial class PaletteController
    {
        /// <summary>A copy of the step statuses of the current flow, keyed by step index.</summary>
        public IReadOnlyDictionary<int, StepStatus> GetStepStatuses()
        {
            return new Dictionary<int, StepStatus>(State?.StepStatuses ?? new Dictionary<int, StepStatus>());
        }
    }
}

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Whether the SolarEdge review step may preview its panels: the import gate must be ready
    /// (confirmed import, same string count, no duplicates), and the palette must not have marked the
    /// import step stale since it was completed.
    /// </summary>
    internal static class SolarEdgePanelPreviewReadiness
    {
        /// <summary>Index of the Import step in the SolarEdge flow (FlowDefinitions: panel groups, import, review, export).</summary>
        internal const int ImportStepIndex = 1;

        internal static bool IsReady(IReadOnlyDictionary<int, StepStatus> stepStatuses, DrawingPropertiesJson defaults,
            int stringCount, int duplicateStringCount)
        {
            if (!SolarEdgeImportGate.Evaluate(defaults, stringCount, duplicateStringCount).IsReady) return false;
            return stepStatuses == null
                || !stepStatuses.TryGetValue(ImportStepIndex, out StepStatus importStatus)
                || importStatus != StepStatus.Stale;
        }
    }
}
