/*
 * Final SolarEdge step, fixed at number 8, that runs the string export command to show cable data.
 * Its primary action returns false, while the Finish Demo button falls back to BaseStep's
 * secondary action, which returns true.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step for exporting cable data - demonstrates the payoff
    /// </summary>
    public class SolarEdgeCableExportStep : BaseStep
    {
        public override int StepNumber => 8;
        public override string StepName => "CableExport";
        public override string Title => "Export Cable Data";
        public override string CommandToExecute => "CABLEEXPORT";
        
        public override string PrimaryButtonLabel => "Open Export";
        public override string SecondaryButtonLabel => "Finish Demo";
        /// <summary>
        /// CanSkip is left at BaseStep's false even though a secondary button is shown; that button
        /// uses BaseStep.ExecuteSecondaryAction.
        /// </summary>
        public override bool ShowSecondaryButton => true;
        
        public override string Explanation => 
            "Export your string and homerun data.\n\n" +
            "Branch provides:\n\n" +
            "• Accurate cable length measurements from your CAD drawing\n" +
            "• Interactive navigation to each string/homerun\n" +
            "• Data formatted for cable sizing calculations\n\n" +
            "Double-click any row to zoom to that element. Click 'Finish Demo' when done.";
            
        public override string DetailedHelp =>
            "Use this data for cable sizing calculations and material ordering.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.StringExport());
            // False even when the command ran, so the caller gets no success result from opening
            // the export.
            return Task.FromResult(false);
        }
    }
}
