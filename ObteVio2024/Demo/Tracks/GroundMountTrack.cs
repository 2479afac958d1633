using System.Collections.Generic;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Ground-mount demo track: portrait panels on racking, strings to combiner boxes, combiners to a
    /// central (L2) inverter. Uses groundmount_demo.dwg. Steps 8-10 and 16 are the shared steps that
    /// take their step number, in the order the Rooftop track uses them.
    /// </summary>
    public class GroundMountTrack : IDemoTrack
    {
        private List<IDemoStep> _steps;

        public DemoTrack TrackType => DemoTrack.GroundMount;
        public string TrackName => "Ground Mount Design";
        public string Description => "Learn the ground-mount workflow: panel groups on racking, combiner boxes, a central inverter and feeder cables.";
        public string RequiredDrawingPath => DemoDrawings.ResolveDemoDrawingPath("groundmount_demo.dwg");
        public bool HasBuiltInDrawing => true;
        public bool RequiresAdditionalFiles => false;
        public string AdditionalFilesDescription => string.Empty;
        public List<IDemoStep> Steps => _steps ?? (_steps = CreateSteps());
        public int TotalSteps => Steps.Count;

        /// <summary>1-based; out of range gives null.</summary>
        public IDemoStep GetStep(int stepNumber) => stepNumber < 1 || stepNumber > Steps.Count ? null : Steps[stepNumber - 1];

        public void OnTrackStarted(DemoState state)
        {
        }

        public void OnTrackCompleted(DemoState state)
        {
            System.Windows.Forms.MessageBox.Show(
                "Congratulations! You've completed the Ground Mount Design demo.\n\nClick OK to view the full command reference.",
                "Demo Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new CommandList());
        }

        public DemoDrawingInfo GetDrawingInfo() => DemoDrawings.GroundMount;

        /// <summary>List position n-1 must hold the step whose StepNumber is n.</summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new GroundMountWelcomeStep(),
                new GroundMountBranchSettingsStep(),
                new GroundMountPanelGroupCreateStep(),
                new GroundMountAddPanelsStep(),
                new GroundMountSolveStep(),
                new GroundMountEditStringsStep(),
                new GroundMountPlaceCombinerStep(),
                new AddInverterDeferStep(8, DemoTrack.GroundMount),
                new AssignStringsStep(9),
                new InverterBalancingStep(10),
                new GroundMountHomerunsStep(),
                new GroundMountHomerunAdjustStep(),
                new GroundMountPlaceL2Step(),
                new GroundMountAssignL2Step(),
                new GroundMountL2HomerunsStep(),
                new MoveInverterStep(16),
                new GroundMountCableExportStep()
            };
        }
    }
}
