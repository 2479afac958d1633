/*
 * Shared palette types: the flow choices, saveable flow settings, the per-step panel contract, and
 * enums for flow change reasons, step footer state and step status.
 */
using System.Windows.Forms;

namespace ObteVio.Palette
{
    public enum FlowType
    {
        Rooftop,
        GroundMount,
        SolarEdge,
        GroundMountPhysical,
        PvcaseParity
    }

    /// <summary>
    /// Internal, so only step types in this assembly can opt in to being deactivated for an
    /// overlay.
    /// </summary>
    internal interface IOverlayAwareStep
    {
        void DeactivateForOverlay();
    }

    public interface IPaletteFlowSettings
    {
        string InstallationDesign { get; set; }
        bool ExtractPanelsFromRackBlocks { get; set; }
        bool UseL2Collectors { get; set; }
        bool UseCombinerBox { get; set; }
        bool SolarEdgeContinuousNumbering { get; set; }
        bool SolarEdgeMatchPdfColors { get; set; }
        long OptimizationFrequency { get; set; }

        void Save();
    }

    public interface IStepPanel
    {
        string StepName { get; }
        /// <summary>
        /// Typed as string, unlike the int StepNumber in IDemoStep.
        /// </summary>
        string StepNumber { get; }
        UserControl Control { get; }
        StepStatus Status { get; set; }
        bool CanAdvance { get; }

        bool HasDrawingPrerequisites();
        void Activate();
        void Deactivate();
    }

    public enum PaletteFlowChangeReason
    {
        DocumentAlignment,
        SavedStateRestore,
        UserInitiated
    }

    public enum StepFooterState
    {
        NeedsAction,
        Ready,
        ReadyWithWarnings,
        BlockedByModal,
        Complete,
        Stale
    }

    public enum StepStatus
    {
        /// <summary>
        /// NotStarted is zero, so a new status field starts as NotStarted.
        /// </summary>
        NotStarted,
        Complete,
        Stale
    }
}
