/*
 * Builds a fresh list of step panels for each palette flow, in the order the steps are shown.
 * GetSteps picks a builder by FlowType. The ground-mount electrical flow reuses the rooftop list
 * and wraps each panel to prefix its name, and the PDF-import flow wraps a panel-group panel to
 * override its step number. Because every call creates new panel objects, callers own the returned
 * list and its panels.
 */
using System.Collections.Generic;
using ObteVio.Palette.Steps;
using ObteVio.Palette.Steps.GroundMount;
using ObteVio.Palette.Steps.PvcaseParity;

namespace ObteVio.Palette
{
    /// <summary>
    /// Factory for the step panel list per flow type.
    /// </summary>
    public static class FlowDefinitions
    {
        /// <summary>
        /// All steps for the given flow type, in order.
        /// </summary>
        public static List<IStepPanel> GetSteps(FlowType flow)
        {
            // Checked in this order; Rooftop and any FlowType not listed here both fall through to
            // the rooftop steps.
            if (flow == FlowType.GroundMountPhysical) return GetGroundMountPhysicalSteps();
            if (flow == FlowType.SolarEdge) return GetSolarEdgePdfImportSteps();
            if (flow == FlowType.PvcaseParity) return GetPvcaseParitySteps();
            if (flow == FlowType.GroundMount) return GetGroundMountElectricalSteps();
            return GetRooftopSteps();
        }

        private static List<IStepPanel> GetRooftopSteps()
        {
            return new List<IStepPanel>
            {
                new ZonesStepPanel(),
                new PanelGroupsStepPanel(),
                new SolveStepPanel(),
                new InverterStepPanel(),
                new CombinerStepPanel(),
                new HomerunsStepPanel(),
                new ExportStepPanel(),
                new ReOptStepPanel(),
            };
        }

        private static List<IStepPanel> GetGroundMountElectricalSteps()
        {
            // GM electrical flow — same panel set as Rooftop, with "GM: " step names.
            var steps = GetRooftopSteps();
            // Each entry is replaced in place by a wrapper around the original panel, so a
            // StepName of X shows as "GM: X". The list is new on each call, so the rooftop flow's
            // own panels are never renamed.
            for (int i = 0; i < steps.Count; i++)
            {
                steps[i] = new StepNameOverridePanel(steps[i], "GM: " + steps[i].StepName);
            }
            return steps;
        }

        private static List<IStepPanel> GetSolarEdgePdfImportSteps()
        {
            // The panel-group panel is reused here as the first step, with its shown number forced
            // to "1".
            return new List<IStepPanel>
            {
                new StepNumberOverridePanel(new PanelGroupsStepPanel(), "1"),
                new SolarEdgeImportStepPanel(),
                new SolarEdgeReviewStepPanel(),
                new SolarEdgeExportStepPanel(),
            };
        }

        private static List<IStepPanel> GetPvcaseParitySteps()
        {
            return new List<IStepPanel>
            {
                new PvcaseParityStep0_SiteFromMap(),
                new PvcaseParityStep1_FrameAndGenerate(),
                new PvcaseParityStep2_DrawRoad(),
                new PvcaseParityStep3_Fence(),
                new PvcaseParityStep4_ShadingObjects(),
                new PvcaseParityStep5_Piling(),
                new PvcaseParityStep6_ShadingAnalysis(),
                new PvcaseParityStep7_SlopeAnalysis(),
                new PvcaseParityStep8_Strings(),
                new PvcaseParityStep9_DevicesCabling(),
                new PvcaseParityStep10_Export(),
                new PvcaseParityStep11_ProjectSummary(),
            };
        }

        /// <summary>
        /// The physical ground-mount steps are a separate panel set from the electrical
        /// ground-mount flow and share no panels with it.
        /// </summary>
        private static List<IStepPanel> GetGroundMountPhysicalSteps()
        {
            return new List<IStepPanel>
            {
                new GroundMountSiteStepPanel(),
                new GroundMountLayoutStepPanel(),
                new GroundMountGradingStepPanel(),
                new GroundMountReview3DStepPanel(),
                new GroundMountShadingStepPanel(),
                new GroundMountExportStepPanel(),
            };
        }
    }
}
