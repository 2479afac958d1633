/*
 * Defines a two-step setup module whose behaviour depends on the track it is built with. The first
 * step copies that track's demo drawing into the temp folder, opens it or activates an open copy,
 * then applies the track's presets. The second step either applies the presets again or applies
 * them and then opens the settings dialog. The track is given to the constructor and handed to
 * both steps when the step list is first built. Completion adds a fixed headline, two fixed stats
 * and a teaser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Visualization;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: Project Setup - Opening the demo drawing and configuring settings (~2 min)
    /// Track-aware: loads the correct drawing and presets based on selected track.
    /// </summary>
    public class ProjectSetupModule : BaseModule
    {
        /// <summary>
        /// Fixed at construction; it picks both the drawing opened and the preset applicator used
        /// by the steps.
        /// </summary>
        private readonly DemoTrack _track;

        public ProjectSetupModule(DemoTrack track) { _track = track; }

        public override string ModuleId => "project-setup";
        public override string Title => "Project Setup";
        public override string SectionName => "Core Workflow";
        public override string Icon => "⚙";
        public override int EstimatedMinutes => 2;
        public override string ConceptSummary => "Open a drawing and configure system settings";
        public override string ConceptExplanation => @"Leaf needs to know your system type - roof vs ground, panel orientation, inverter topology. These settings affect how panels are detected and how strings are generated.

The demo drawing is a sample layout. The same process works with your own drawings.";
        public override string RealWorldContext => "In a real project, you'd open your own DWG file with panels already placed on a known layer, then configure settings to match your hardware and site.";

        /// <summary>
        /// A new single-item list on each read.
        /// </summary>
        public override List<string> HardPrerequisiteIds => new List<string> { "authentication" };

        private List<IDemoStep> _steps;
        public override List<IDemoStep> Steps
        {
            // The first get builds both steps with the current track and later gets reuse them;
            // the track cannot change afterwards because the field is readonly.
            get { if (_steps == null) _steps = CreateSteps(); return _steps; }
        }

        private List<IDemoStep> CreateSteps()
        {
            // Both steps get the same track, so the drawing opened and the presets applied always
            // match.
            return new List<IDemoStep>
            {
                new OpenDemoDrawingStep(_track),
                new ConfigureSettingsStep(_track)
            };
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base data is built first, and the fields below are then set on it.
            var completion = base.OnModuleCompleted(state);
            completion.Headline = "Project Ready";
            // Both stats are fixed strings and are not checked against the drawing or the
            // settings.
            completion.Stats["Drawing"] = "Loaded";
            completion.Stats["Settings"] = "Configured";
            completion.NextTeaser = "Next: organize panels into wiring neighborhoods";
            return completion;
        }

        #region Steps

        /// <summary>
        /// Open the track-specific demo drawing (copied to temp folder).
        /// </summary>
        private class OpenDemoDrawingStep : BaseStep
        {
            private readonly DemoTrack _track;
            public OpenDemoDrawingStep(DemoTrack track) { _track = track; }

            public override int StepNumber => 1;
            public override string StepName => "OpenDrawing";
            public override string Title => "Open Demo Drawing";
            public override string PrimaryButtonLabel => "Open Drawing";
            public override bool RequiresValidation => true;
            public override string Explanation => $@"This opens a sample layout so you can follow along hands-on.

The drawing is copied to a temp folder so you can edit freely without affecting the original.";
            public override string DetailedHelp => @"The demo drawing contains pre-placed panels on a known layer. The same workflow applies to any drawing with panels.";

            /// <summary>
            /// Every path returns true, including the failure paths that only show a message box;
            /// Validate decides whether the step passed. Presets are applied only after the drawing
            /// has been opened or activated, and are skipped when any earlier step fails.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                var drawingInfo = GetDrawingInfoForTrack(_track);
                // The resolved path can be empty, which the check below treats the same as a
                // missing file.
                var sourcePath = DemoDrawings.ResolveDemoDrawingPath(drawingInfo.FileName);

                // On an empty or missing path, a warning shows the path (blank if empty) and the
                // method stops without copying, opening or applying presets.
                if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                {
                    MessageBox.Show(
                        $"Demo drawing not found at:\n{sourcePath}\n\n" +
                        "Please ensure the demo drawing file is in the correct location.",
                        "Demo Drawing Not Found",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return Task.FromResult(true);
                }

                // Copying into the temp folder leaves the source drawing untouched; a copy left
                // from an earlier run is overwritten because overwrite is true, unless it is open.
                var tempFolder = Path.GetTempPath();
                // Only the file name is kept, so a source such as C:\demo\a.dwg becomes a.dwg
                // inside the user's temp folder. Two sources with the same file name would map to
                // the same copy.
                var destPath = Path.Combine(tempFolder, Path.GetFileName(sourcePath));
                // Stays null unless a document already open has exactly the destination path.
                Document openCopy = null;

                // The open-document scan and the copy share one try, so an error in either is
                // reported as a copy failure.
                try
                {
                    // Names are compared without regard to case, as Windows paths are.
                    foreach (Document openDoc in Application.DocumentManager)
                    {
                        // Only the first match is kept; later documents with the same name are
                        // ignored.
                        if (openCopy == null && string.Equals(openDoc.Name, destPath, StringComparison.OrdinalIgnoreCase)) openCopy = openDoc;
                    }
                    // The copy is skipped when that file is already open, so the open document is
                    // reused as it is and edits made in it are not replaced by the source.
                    if (openCopy == null) File.Copy(sourcePath, destPath, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Failed to copy demo drawing to temp folder:\n{ex.Message}",
                        "Error Copying Drawing",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // A failed copy stops the step before anything is opened or any preset is
                    // applied.
                    return Task.FromResult(true);
                }

                // If the temp copy is already open, it is activated instead of being opened a
                // second time.
                if (openCopy != null)
                {
                    Application.DocumentManager.MdiActiveDocument = openCopy;
                }
                else
                {
                    try
                    {
                        // The second argument is false, so the copy is opened for editing rather
                        // than read-only.
                        var doc = Application.DocumentManager.Open(destPath, false);
                        // The new document is made active only if Open returned one; otherwise the
                        // previously active document stays active.
                        if (doc != null) Application.DocumentManager.MdiActiveDocument = doc;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            $"Failed to open demo drawing:\n{ex.Message}",
                            "Error Opening Drawing",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // An open failure stops the method here, so no presets are applied to
                        // whatever document is active.
                        return Task.FromResult(true);
                    }
                }

                // Apply track presets after opening
                DemoPresets.GetPresetApplicator(_track)?.Invoke();

                return Task.FromResult(true);
            }

            /// <summary>
            /// Passes when any active document has a name; it does not check that the active
            /// document is the demo copy.
            /// </summary>
            public override bool Validate(DemoState state)
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                return doc != null && !string.IsNullOrEmpty(doc.Name);
            }

            /// <summary>
            /// The same message is returned for every failure, because Validate only checks for an
            /// open drawing.
            /// </summary>
            public override string GetErrorMessage(DemoState state) => "No drawing is open. Click 'Open Drawing' to load the demo drawing.";

            /// <summary>
            /// Maps the two named tracks to their drawings; every other track value falls through
            /// to the rooftop drawing.
            /// </summary>
            private static DemoDrawingInfo GetDrawingInfoForTrack(DemoTrack track)
            {
                switch (track)
                {
                    case DemoTrack.GroundMount: return DemoDrawings.GroundMount;
                    case DemoTrack.SolarEdge: return DemoDrawings.SolarEdge;
                    default: return DemoDrawings.Rooftop;
                }
            }
        }

        /// <summary>
        /// Configure settings with track-specific preset values.
        /// </summary>
        private class ConfigureSettingsStep : BaseStep
        {
            /// <summary>
            /// The same track the module was built with; it selects the preset applicator and the
            /// options set for the dialog.
            /// </summary>
            private readonly DemoTrack _track;
            public ConfigureSettingsStep(DemoTrack track) { _track = track; }

            public override int StepNumber => 2;
            public override string StepName => "ConfigureSettings";
            public override string Title => "Configure Settings";
            public override string PrimaryButtonLabel => "Use Demo Defaults";
            public override string SecondaryButtonLabel => "Open Settings";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;
            public override string Explanation => $@"Demo defaults are pre-configured for this track:

• Panel detection mode and layer
• String length (panels per string)
• Inverter MPPT count and strings per MPPT

Click 'Use Demo Defaults' to apply them instantly, or 'Open Settings' to review and customize each option.";

            public override string DetailedHelp => "In a real project, you'd configure these settings to match your specific hardware and site requirements. The demo defaults are tuned for the sample drawing.";

            /// <summary>
            /// Applies the track presets and returns true; ?.Invoke makes a missing applicator a
            /// no-op rather than an error.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                DemoPresets.GetPresetApplicator(_track)?.Invoke();
                return Task.FromResult(true);
            }

            /// <summary>
            /// Presets are applied before the dialog opens, so the dialog starts from the track's
            /// demo values.
            /// </summary>
            public override Task<bool> ExecuteSecondaryAction(DemoState state)
            {
                // Apply presets then open settings dialog
                DemoPresets.GetPresetApplicator(_track)?.Invoke();

                // The active document stays locked for as long as the modal dialog is shown; the
                // using block releases the lock even if the dialog throws.
                using (Application.DocumentManager.MdiActiveDocument.LockDocument())
                {
                    // Only the ground-mount track gets the ground-mount options; every other track
                    // uses the rooftop set.
                    var presets = _track == DemoTrack.GroundMount ? BranchOptionsPresets.GroundMount : BranchOptionsPresets.Rooftop;
                    BranchSettings ui = new BranchSettings(true, presets);
                    Application.ShowModalDialog(ui);
                }

                return Task.FromResult(true);
            }
        }

        #endregion
    }
}
