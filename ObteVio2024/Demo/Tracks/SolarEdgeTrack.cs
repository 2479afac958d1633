/*
 * Builds the SolarEdge import track: a track object that stores the chosen variant (1:1 or 2:1)
 * and lazily creates a fixed list of eight steps, plus the first two of those steps.
 * OnTrackStarted writes the variant into state.TrackData, and the welcome step reads it back under
 * the same key to choose which demo drawing to copy into the temp folder and open or activate. The
 * welcome step then applies the SolarEdge presets. The settings step applies them again before
 * showing the Branch settings form with the rooftop preset. Steps are looked up by their 1-based
 * position in the list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Demo.Steps;
using ObteVio;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Demo track that imports an existing SolarEdge design from PDF
    /// and continues with the Branch tools.
    /// </summary>
    public class SolarEdgeTrack : IDemoTrack
    {
        /// <summary>
        /// Set only by the constructors. It picks the drawing file, the DemoDrawingInfo and the
        /// value stored in TrackData, so all three stay consistent.
        /// </summary>
        private SolarEdgeVariant _variant;
        /// <summary>
        /// Null until Steps is first read, then holds the one list reused for the life of the
        /// track.
        /// </summary>
        private List<IDemoStep> _steps;

        /// <summary>
        /// With no argument the track uses the 1:1 variant.
        /// </summary>
        public SolarEdgeTrack() : this(SolarEdgeVariant.OneToOne)
        {
        }

        public SolarEdgeTrack(SolarEdgeVariant variant)
        {
            _variant = variant;
        }

        public DemoTrack TrackType => DemoTrack.SolarEdge;
        public string TrackName => "SolarEdge Import";
        public string Description => "Import an existing SolarEdge design from PDF and continue with Branch tools.";
        public bool HasBuiltInDrawing => true;
        public bool RequiresAdditionalFiles => true;
        public string AdditionalFilesDescription => "SolarEdge Designer PDF (System Layout page)";

        /// <summary>
        /// TwoToOne selects the 2:1 drawing, and any other variant selects the 1:1 drawing.
        /// </summary>
        public string RequiredDrawingPath =>
            DemoDrawings.ResolveDemoDrawingPath(_variant == SolarEdgeVariant.TwoToOne
                ? "solaredge_2to1_demo.dwg"
                : "solaredge_1to1_demo.dwg");

        public SolarEdgeVariant Variant => _variant;

        public List<IDemoStep> Steps
        {
            get
            {
                // Builds the list on the first read; every later read returns the same list
                // instances.
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        public int TotalSteps => Steps.Count;

        public IDemoStep GetStep(int stepNumber)
        {
            // The argument is a 1-based list position, not a step's StepNumber. For example, 1
            // returns the welcome step, 8 returns the cable export step, and 0 or 9 return null.
            if (stepNumber < 1 || stepNumber > Steps.Count)
            {
                return null;
            }
            return Steps[stepNumber - 1];
        }

        public void OnTrackStarted(DemoState state)
        {
            // The key must match the one GetDemoDrawingPath reads. If the key were missing there,
            // the welcome step would fall back to the 1:1 drawing.
            state.TrackData["SolarEdgeVariant"] = _variant;
        }

        public void OnTrackCompleted(DemoState state)
        {
            // The message box is modal, so the command list opens only after the user clicks OK.
            MessageBox.Show(
                "Congratulations! You've completed the SolarEdge Import demo.\n\nClick OK to view the full command reference.",
                "Demo Complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new CommandList());
        }

        public DemoDrawingInfo GetDrawingInfo()
        {
            // Uses the same TwoToOne test as RequiredDrawingPath, so the drawing info matches the
            // file that is opened.
            return _variant == SolarEdgeVariant.TwoToOne
                ? DemoDrawings.SolarEdge2to1
                : DemoDrawings.SolarEdge1to1;
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order is run order: GetStep(n) returns entry n-1, and TotalSteps is 8.
            return new List<IDemoStep>
            {
                new SolarEdgeWelcomeStep(),
                new SolarEdgeBranchSettingsStep(),
                new SolarEdgePanelGroupCreateStep(),
                new SolarEdgeImportPdfStep(),
                new SolarEdgeAddInverterStep(),
                new SolarEdgeHomerunsStep(),
                new SolarEdgeHomerunAdjustStep(),
                new SolarEdgeCableExportStep()
            };
        }
    }

    /// <summary>
    /// Step 1: Welcome and open SolarEdge demo drawing
    /// Copies the demo drawing for the selected variant (1:1 or 2:1) to the temp folder
    /// and opens that copy, activating it if it is already open. Applies SolarEdge presets
    /// so subsequent dialogs are pre-filled.
    /// </summary>
    public class SolarEdgeWelcomeStep : BaseStep
    {
        public override int StepNumber => 1;
        public override string StepName => "Welcome";
        public override string Title => "Welcome to SolarEdge Import";

        public override string Explanation =>
            "This demo shows how to import existing SolarEdge designs.\n\n" +
            "What you'll need:\n\n" +
            "• A DWG file with your panel layout\n" +
            "• A SolarEdge Designer PDF with System Layout\n\n" +
            "What gets imported: panel positions, string connections, optimizer placements, and inverter information.";

        public override string DetailedHelp =>
            "Export the PDF from SolarEdge Designer: Summary & Report → Project Layout → Generate Report.";

        public override string PrimaryButtonLabel => "Let's Start";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Get the demo drawing path based on selected variant
            string demoDrawingPath = GetDemoDrawingPath(state);

            // A missing path or file shows a warning and still returns true, so the demo moves on
            // without opening a drawing.
            if (string.IsNullOrEmpty(demoDrawingPath) || !System.IO.File.Exists(demoDrawingPath))
            {
                MessageBox.Show(
                    $"Demo drawing not found at:\n{demoDrawingPath}\n\nPlease ensure the SolarEdge demo files are in the correct location.",
                    "Demo Drawing Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return Task.FromResult(true);
            }

            // Copy the demo drawing to the temp folder, then activate it if already open or open it if not.
            string normalizedPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                System.IO.Path.GetFileName(demoDrawingPath));
            // Receives the first open document whose name equals the temp path, ignoring case;
            // null means the copy is not open.
            Autodesk.AutoCAD.ApplicationServices.Document openCopy = null;

            try
            {
                // A temp copy still open in AutoCAD is not overwritten, so it reaches the
                // activation check below.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document openDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    // The null test keeps the first match if several documents compare equal.
                    if (openCopy == null && string.Equals(openDoc.Name, normalizedPath, StringComparison.OrdinalIgnoreCase)) openCopy = openDoc;
                }
                // Copies only when the temp file is not open. overwrite: true replaces a copy left
                // from an earlier run.
                if (openCopy == null) System.IO.File.Copy(demoDrawingPath, normalizedPath, overwrite: true);
            }
            catch (Exception copyEx)
            {
                // A failed copy, or a failure while enumerating documents, shows the error and
                // returns true.
                MessageBox.Show(
                    $"Failed to copy demo drawing to temp folder:\n{copyEx.Message}",
                    "Error Copying Drawing",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return Task.FromResult(true);
            }

            if (openCopy != null)
            {
                // An already-open copy is activated instead of opened a second time.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = openCopy;
            }
            else
            {
                try
                {
                    // The second argument is forReadOnly, so false opens the copy for editing.
                    var newDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(normalizedPath, false);
                    // Makes the copy active only when Open returned a document.
                    if (newDoc != null)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = newDoc;
                    }
                }
                catch (Exception ex)
                {
                    // An open failure reports the message and returns true, and the presets below
                    // are not applied.
                    MessageBox.Show(
                        $"Failed to open demo drawing:\n{ex.Message}",
                        "Error Opening Drawing",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return Task.FromResult(true);
                }
            }

            // Apply SolarEdge presets
            DemoPresets.ApplySolarEdgePresets();

            return Task.FromResult(true);
        }

        private string GetDemoDrawingPath(DemoState state)
        {
            // Get the SolarEdge variant from state
            SolarEdgeVariant variant = SolarEdgeVariant.OneToOne;
            // Without a stored variant the 1:1 drawing is used; OnTrackStarted normally stores
            // one.
            if (state.TrackData.ContainsKey("SolarEdgeVariant"))
            {
                variant = (SolarEdgeVariant)state.TrackData["SolarEdgeVariant"];
            }

            // For example, a stored TwoToOne gives "solaredge_2to1_demo.dwg", which
            // ResolveDemoDrawingPath turns into a full path.
            string fileName = variant == SolarEdgeVariant.TwoToOne
                ? "solaredge_2to1_demo.dwg"
                : "solaredge_1to1_demo.dwg";

            return DemoDrawings.ResolveDemoDrawingPath(fileName);
        }
    }

    /// <summary>
    /// Step 2: Configure Branch Settings (SolarEdge variant)
    /// Applies the SolarEdge presets and opens BranchSettings with the rooftop preset.
    /// </summary>
    public class SolarEdgeBranchSettingsStep : BaseStep
    {
        public override int StepNumber => 2;
        public override string StepName => "BranchSettings";
        public override string Title => "Configure Branch Settings";
        public override string CommandToExecute => "STRINGOPTIONS";
        public override string PrimaryButtonLabel => "Open Settings";
        public override string SecondaryButtonLabel => "Use Defaults & Skip";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Configure Branch settings to match your SolarEdge design.\n\n" +
            "• Panels: Select 'Roof' mode for landscape-oriented panels.\n\n" +
            "• Inverter: Set the number of MPPTs and strings per MPPT to match your SolarEdge design.\n\n" +
            "• Strings: Set your string length (panels per string).";

        public override string DetailedHelp =>
            "Matching these settings ensures the import validates correctly.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Presets are applied again here so the form shows SolarEdge values even if the
            // welcome step returned early before applying them.
            DemoPresets.ApplySolarEdgePresets();

            // With no active document the step fails before locking. Otherwise the lock is held
            // until the modal form closes, and the Rooftop preset is used whatever the variant.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return Task.FromResult(false);
            using (DocumentLock doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(
                    new BranchSettings(guidedMode: true, presets: BranchOptionsPresets.Rooftop));
            }

            return Task.FromResult(true);
        }
    }
}
