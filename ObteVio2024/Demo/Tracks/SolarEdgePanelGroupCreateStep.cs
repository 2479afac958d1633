/*
 * SolarEdge step fixed at number 3 that creates panel groups ahead of the PDF import step at
 * number 4. It cannot be skipped and does no validation, so the true from its primary action is
 * all it reports.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step for creating panel groups - used in SolarEdge track before import
    /// </summary>
    public class SolarEdgePanelGroupCreateStep : BaseStep
    {
        public override int StepNumber => 3;
        public override string StepName => "PanelGroupCreate";
        public override string Title => "Create Panel Groups";
        /// <summary>
        /// The name shown is PANELGROUPCREATE, while the primary action below calls
        /// LeafMatrixGenStandard; changing one does not change the other.
        /// </summary>
        public override string CommandToExecute => "PANELGROUPCREATE";
        
        public override string PrimaryButtonLabel => "Create Groups";
        
        public override string Explanation => 
            "Before importing SolarEdge data, we need to create panel groups.\n\n" +
            "Branch will:\n\n" +
            "• Detect all panels in your drawing\n" +
            "• Group them by proximity and alignment\n" +
            "• Create outlines that the import will use to match strings";
            
        public override string DetailedHelp =>
            "Panel groups establish the foundation for the SolarEdge import.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Runs only when a drawing is active.
            ExecuteCommand(cmd => cmd.LeafMatrixGenStandard());
            return Task.FromResult(true);
        }
    }
}
