using System.Collections.Generic;
using System.Threading.Tasks;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Rooftop demo track - landscape-oriented panels, direct inverter strings.
    /// Uses rooftop_demo.dwg as the base drawing.
    /// </summary>
    public class RooftopTrack : IDemoTrack
    {
        /// <summary>
        /// Null until Steps is first read, then the same list is returned on every later read.
        /// </summary>
        private List<IDemoStep> _steps;

        /// <summary>
        /// The track type identifier
        /// </summary>
        public DemoTrack TrackType => DemoTrack.Rooftop;

        /// <summary>
        /// Display name shown in track selection
        /// </summary>
        public string TrackName => "Rooftop Design";

        /// <summary>
        /// Description shown in track selection
        /// </summary>
        public string Description => "Learn the complete workflow for designing rooftop solar systems with landscape-oriented panels.";

        /// <summary>
        /// The demo drawing path for this track
        /// </summary>
        public string RequiredDrawingPath => GetDemoDrawingPath();

        /// <summary>
        /// Rooftop track uses built-in rooftop_demo.dwg
        /// </summary>
        public bool HasBuiltInDrawing => true;

        /// <summary>
        /// No additional files required
        /// </summary>
        public bool RequiresAdditionalFiles => false;

        /// <summary>
        /// No additional files needed
        /// </summary>
        public string AdditionalFilesDescription => string.Empty;

        /// <summary>
        /// All steps for this track in order
        /// </summary>
        public List<IDemoStep> Steps
        {
            get
            {
                // The list is built only once, so any state a step object keeps lasts for the life
                // of this track instance. No locking is done here.
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        /// <summary>
        /// Total number of steps
        /// </summary>
        public int TotalSteps => Steps.Count;

        /// <summary>
        /// Gets a step by its number
        /// </summary>
        public IDemoStep GetStep(int stepNumber)
        {
            // Step numbers are 1-based. Zero, a negative number or anything past the count gives
            // null rather than throwing. For example, with 19 steps, GetStep(1) returns Steps[0]
            // and GetStep(20) returns null.
            if (stepNumber < 1 || stepNumber > Steps.Count)
                return null;
            return Steps[stepNumber - 1];
        }

        /// <summary>
        /// Called when track is selected/started
        /// </summary>
        public void OnTrackStarted(DemoState state)
        {
        }

        /// <summary>
        /// Called when track is completed
        /// </summary>
        public void OnTrackCompleted(DemoState state)
        {
            // The message box is modal, so the command list only opens after the user clicks OK.
            System.Windows.Forms.MessageBox.Show(
                "Congratulations! You've completed the Rooftop Design demo.\n\n" +
                "Click OK to view the full command reference.",
                "Demo Complete",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);

            // This is shown modeless so the user can keep working in the drawing while the
            // reference stays open.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new CommandList());
        }

        /// <summary>
        /// Gets the demo drawing information
        /// </summary>
        public DemoDrawingInfo GetDrawingInfo()
        {
            return DemoDrawings.Rooftop;
        }

        // ============================================================================
        // PRIVATE METHODS
        // ============================================================================

        private string GetDemoDrawingPath()
        {
            return DemoDrawings.ResolveDemoDrawingPath("rooftop_demo.dwg");
        }

        /// <summary>
        /// List order is the order the steps are run in. GetStep(n) returns entry n-1, so inserting
        /// or removing an entry shifts every later step number.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            // Several steps take their step number as an argument (8, 9, 11, 17). Those numbers
            // must match each step's position in this list, and must be updated by hand if entries
            // move.
            return new List<IDemoStep>
            {
                new RooftopWelcomeStep(),
                new BranchSettingsStep(DemoTrack.Rooftop),
                new PanelGroupCreateStep(),
                new AddPanelsStep(),
                new SolveStep(),
                new EditStringsStep(),
                new AddInverterStep(),
                new AddInverterDeferStep(8, DemoTrack.Rooftop),
                new AssignStringsStep(9),
                new AddAllInvertersStep(),
                new InverterBalancingStep(11),
                new HomerunsStep(),
                new HomerunAdjustStep(),
                new RooftopPlaceL2Step(),
                new RooftopAssignL2Step(),
                new RooftopL2HomerunsStep(),
                new MoveInverterStep(17),
                new ZoneHeightStep(),
                new CableExportStep()
            };
        }
    }

    /// <summary>
    /// Welcome step for rooftop demo - copies drawing and opens it
    /// </summary>
    public class RooftopWelcomeStep : BaseStep
    {
        public override int StepNumber => 1;
        public override string StepName => "Welcome";
        public override string Title => "Welcome to the Rooftop Demo";

        public override string Explanation =>
            "This demo will guide you through the complete workflow for designing rooftop solar systems with Branch.\n\n" +
            "You'll learn to:\n\n" +
            "• Configure your project settings\n" +
            "• Create and adjust panel groups\n" +
            "• Generate optimized strings\n" +
            "• Place inverters and create homeruns\n" +
            "• Export cable data for sizing";

        public override string DetailedHelp =>
            "The demo uses a sample rooftop layout. The same process applies to your own drawings.";

        public override string PrimaryButtonLabel => "Let's Start";

        /// <summary>
        /// Every exit returns true, including the missing-file, copy-failure and open-failure
        /// paths. Each failure is only reported in a message box.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            string demoDwgPath = GetDemoDrawingPath();

            // This catches both an unresolved (null or empty) path and a path to a file that does
            // not exist. Either way nothing is copied or opened.
            if (string.IsNullOrEmpty(demoDwgPath) || !System.IO.File.Exists(demoDwgPath))
            {
                System.Windows.Forms.MessageBox.Show(
                    $"Demo drawing not found at:\n{demoDwgPath}\n\n" +
                    "Please ensure the demo.dwg file is in the correct location.",
                    "Demo Drawing Not Found",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return Task.FromResult(true);
            }

            // The drawing is opened from a copy in the temp folder, so the demo never edits the
            // source file. The copy keeps the source file name, so each run reuses the same temp
            // path.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                System.IO.Path.GetFileName(demoDwgPath));
            Autodesk.AutoCAD.ApplicationServices.Document openCopy = null;
            try
            {
                // Overwriting resets the temp copy to the clean source drawing on every start. If
                // that copy is open in AutoCAD it is left as it is and activated below.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document openDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    // Document names are compared case-insensitively, matching how Windows treats
                    // paths.
                    if (openCopy == null && string.Equals(openDoc.Name, tempPath, System.StringComparison.OrdinalIgnoreCase)) openCopy = openDoc;
                }
                if (openCopy == null) System.IO.File.Copy(demoDwgPath, tempPath, overwrite: true);
            }
            catch (System.Exception copyEx)
            {
                System.Windows.Forms.MessageBox.Show(
                    $"Failed to copy demo drawing to temp folder:\n{copyEx.Message}",
                    "Error Copying Drawing",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return Task.FromResult(true);
            }

            // If the temp copy is already open, that document is made active instead of opening a
            // second one.
            if (openCopy != null)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = openCopy;
            }
            else
            {
                try
                {
                    // The false argument opens the drawing for writing, so the demo commands can
                    // change it.
                    var newDoc = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
                        tempPath, false);
                    // MdiActiveDocument is only set when Open returns a document.
                    if (newDoc != null)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = newDoc;
                    }
                }
                catch (System.Exception openEx)
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"Failed to open demo drawing:\n{openEx.Message}",
                        "Error Opening Drawing",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return Task.FromResult(true);
                }
            }

            // Presets are applied only on the success path, after the drawing is active. If any
            // earlier step fails, the method returns before this line and no presets are set.
            DemoPresets.ApplyRooftopPresets();
            return Task.FromResult(true);
        }

        private string GetDemoDrawingPath()
        {
            return DemoDrawings.ResolveDemoDrawingPath("rooftop_demo.dwg");
        }
    }
}
