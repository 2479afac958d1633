/*
 * SolarEdge step fixed at number 4 that runs the SolarEdge PDF import command; per its
 * explanation, the command itself prompts for the file and for inverter placement. The step cannot
 * be skipped, does no validation, and reports true once the command call returns.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step for importing SolarEdge PDF - the core of the SolarEdge track
    /// Demonstrates inverter placement as part of the import workflow
    /// </summary>
    public class SolarEdgeImportPdfStep : BaseStep
    {
        /// <summary>
        /// This fixed number sits between panel group creation at 3 and inverter placement at 5,
        /// matching the other hard-coded SolarEdge steps.
        /// </summary>
        public override int StepNumber => 4;
        public override string StepName => "ImportPdf";
        public override string Title => "Import SolarEdge PDF";
        public override string CommandToExecute => "IMPORTSOLAREDGEPDF";
        
        public override string PrimaryButtonLabel => "Import PDF";
        
        public override string Explanation => 
            "Import your SolarEdge Designer PDF.\n\n" +
            "The command will:\n\n" +
            "1. Prompt you to select the PDF file\n" +
            "2. Parse panel positions and string data\n" +
            "3. Create panel entities at correct positions\n" +
            "4. Prompt you to place inverter(s)\n\n" +
            "TIP: Place inverters near the center of panel groups to minimize homerun lengths.";
            
        public override string DetailedHelp =>
            "The import works best with PDFs exported with all layout options enabled.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // The outcome of the import is not checked here.
            ExecuteCommand(cmd => cmd.ImportSolarEdgePdf());
            return Task.FromResult(true);
        }
    }
}
