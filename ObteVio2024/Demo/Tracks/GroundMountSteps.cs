/*
 * Defines the ground-mount demo's own steps as BaseStep subclasses, each supplying a step number,
 * button labels, explanatory text and, where needed, a primary or secondary action and validation.
 * The welcome step resolves groundmount_demo.dwg and copies it to the temp folder unless that copy
 * is already open. It then activates the drawing and applies ground-mount presets, and the
 * settings step reapplies those presets before showing BranchSettings under a document lock. Later
 * steps start commands through ExecuteCommand or the async progress helper, open modeless
 * toolboxes, or only show text. Validating steps read results back from DrawingValidationHelper,
 * or from App.gL2CollectorList for the L2 step, and some store counts in DemoState for later use.
 */
using System.Threading.Tasks;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.Tracks
{
    // ============================================================================
    // GROUND MOUNT STEP IMPLEMENTATIONS
    // ============================================================================

    /// <summary>
    /// Welcome step for ground mount demo.
    /// Copies and opens groundmount_demo.dwg.
    /// </summary>
    public class GroundMountWelcomeStep : BaseStep
    {
        /// <summary>
        /// GroundMountTrack.GetStep returns Steps[stepNumber - 1], so this number must equal the
        /// step's position in GroundMountTrack's list. Numbers 8 to 10 and 16 belong to the shared
        /// steps that list inserts between these classes.
        /// </summary>
        public override int StepNumber => 1;
        public override string StepName => "Welcome";
        public override string Title => "Welcome to the Ground Mount Demo";

        /// <summary>
        /// Each "\n\n" leaves a blank line between paragraphs in the displayed text, and the
        /// bullets are literal characters inside the string.
        /// </summary>
        public override string Explanation =>
            "This demo will guide you through designing ground-mount solar systems.\n\n" +
            "Key differences from rooftop:\n\n" +
            "• Portrait-oriented panels (taller than wide)\n" +
            "• Panels may be inside block definitions (racking)\n" +
            "• Uses combiner boxes instead of direct inverter connection";

        public override string DetailedHelp =>
            "Ground mount systems have simpler layouts but require different configuration.";

        public override string PrimaryButtonLabel => "Let's Start";

        /// <summary>
        /// Every path through this method returns a completed true task, including the three error
        /// paths that show a message box. Only the path that gets past the copy and open steps
        /// reaches the preset call.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Open demo drawing
            string demoDwgPath = GetDemoDrawingPath();

            // A null or empty resolved path and a path to a missing file are handled the same way.
            // The user sees the path, which may be blank, in a warning. Nothing is copied or
            // opened, and presets are not applied.
            if (string.IsNullOrEmpty(demoDwgPath) || !System.IO.File.Exists(demoDwgPath))
            {
                System.Windows.Forms.MessageBox.Show(
                    $"Demo drawing not found at:\n{demoDwgPath}\n\n" +
                    "Please ensure the groundmount_demo.dwg file is in the correct location.",
                    "Demo Drawing Not Found",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                // Returns true even though no drawing was opened, so the flow continues the same
                // way as on success.
                return Task.FromResult(true);
            }

            // Copy demo drawing to temp folder
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(demoDwgPath));
            // Holds the first open document whose name equals the temp path. It stays null when no
            // such document is open, and that null decides below between activating an existing
            // document and opening a new one.
            Autodesk.AutoCAD.ApplicationServices.Document openCopy = null;
            // Both the scan of open documents and the file copy sit inside one try, so an
            // exception from either ends up in the same "Error Copying Drawing" message.
            try
            {
                // The source drawing is copied to a fixed temp file name and overwritten each run,
                // so a restart begins from the unmodified source. A temp copy that is still open is
                // left as it is and activated below.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document openDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    // The openCopy == null test keeps the first match, and OrdinalIgnoreCase means
                    // a name that differs from the temp path only in letter case still counts as
                    // the same file.
                    if (openCopy == null && string.Equals(openDoc.Name, tempPath, System.StringComparison.OrdinalIgnoreCase)) openCopy = openDoc;
                }
                // Copying only when no open document matches avoids overwriting a file the editor
                // has open, where the copy would likely fail. With overwrite true, a leftover temp
                // file from an earlier run is replaced by the source drawing.
                if (openCopy == null) System.IO.File.Copy(demoDwgPath, tempPath, overwrite: true);
            }
            catch (System.Exception copyEx)
            {
                // Shows the exception text from File.Copy or the document scan, for example a
                // locked or read-only temp file, and then returns without opening anything.
                System.Windows.Forms.MessageBox.Show(
                    $"Failed to copy demo drawing to temp folder:\n{copyEx.Message}",
                    "Error Copying Drawing",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return Task.FromResult(true);
            }

            // Reusing the already-open temp document keeps the user's current edits in that
            // drawing instead of opening a second copy of the same file.
            if (openCopy != null)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = openCopy;
            }
            else
            {
                try
                {
                    // The false argument is the read-only flag of
                    // DocumentCollectionExtension.Open, so the temp copy is opened for editing.
                    var newDoc = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
                        tempPath, false);
                    // When Open returns null, the active document is left unchanged, but execution
                    // still falls through to the preset call below.
                    if (newDoc != null)
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = newDoc;
                    }
                }
                catch (System.Exception openEx)
                {
                    // Any exception from opening or activating the drawing is reported here, and
                    // the method returns before presets are applied.
                    System.Windows.Forms.MessageBox.Show(
                        $"Failed to open demo drawing:\n{openEx.Message}",
                        "Error Opening Drawing",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    return Task.FromResult(true);
                }
            }

            // Apply ground mount presets after the drawing opens
            DemoPresets.ApplyGroundMountPresets();

            // This point is reached after an existing copy was activated or a new one opened,
            // including when Open returned null. In every such case presets were applied just
            // before.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Uses the same file name as GroundMountTrack.RequiredDrawingPath, so the track and this
        /// step resolve the same drawing.
        /// </summary>
        private string GetDemoDrawingPath()
        {
            return DemoDrawings.ResolveDemoDrawingPath("groundmount_demo.dwg");
        }
    }

    /// <summary>
    /// Branch Settings step for ground mount - opens combined popup with all settings.
    /// </summary>
    public class GroundMountBranchSettingsStep : BaseStep
    {
        public override int StepNumber => 2;
        public override string StepName => "BranchSettings";
        public override string Title => "Configure Branch Settings";
        /// <summary>
        /// This step does not run the command named here in its primary action. It shows the
        /// BranchSettings form directly.
        /// </summary>
        public override string CommandToExecute => "STRINGOPTIONS";
        public override string PrimaryButtonLabel => "Open Settings";
        public override string SecondaryButtonLabel => "Use Defaults & Skip";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Configure all Branch settings for ground mount.\n\n" +
            "• Panels: Select 'Ground' mode for portrait-oriented panels.\n\n" +
            "• Extract from Blocks: Enable this when panels are inside block definitions " +
            "(typical for racking/tracker layouts).\n\n" +
            "• Combiner Box: Use instead of direct inverter connection. " +
            "Typical for ground mount systems where strings route to combiner boxes first.\n\n" +
            "• Strings: Set your string length (panels per string).";

        public override string DetailedHelp =>
            "The form walks you through each section with detailed explanations.";

        /// <summary>
        /// Presets are applied before the active-document check, so they take effect even when the
        /// method then returns false because no drawing is active.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Apply ground mount presets before opening the settings form
            DemoPresets.ApplyGroundMountPresets();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // A false result is returned only when no document is active. In that case the
                // form is never shown.
                return Task.FromResult(false);
            }
            // The lock is held for the whole time the modal form is open, so any changes the form
            // makes to the drawing happen while the document is locked. The using block releases
            // the lock when the form closes or throws.
            using (doc.LockDocument())
            {
                // The GroundMount options preset is passed with guided mode on, so the form opens
                // with ground-mount choices rather than the rooftop ones the shared
                // BranchSettingsStep can use.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(
                    new BranchSettings(guidedMode: true, BranchOptionsPresets.GroundMount));
            }
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Panel Group Creation step for ground mount.
    /// </summary>
    public class GroundMountPanelGroupCreateStep : BaseStep
    {
        public override int StepNumber => 3;
        public override string StepName => "PanelGroupCreate";
        public override string Title => "Create Panel Groups";
        public override string CommandToExecute => "PANELGROUPCREATE";
        public override string PrimaryButtonLabel => "Create Groups";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Create panel groups from your ground mount layout.\n\n" +
            "For ground mount systems:\n\n" +
            "• Panels along each tracker row typically form one group\n" +
            "• Gaps larger than your Max Panel Gap create separate groups\n" +
            "• Portrait panels are detected when 'Ground' mode is selected";

        public override string DetailedHelp =>
            "If panels aren't detected, check that 'Extract panels from blocks' is enabled.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // The command is passed as a lambda to the base class's ExecuteCommand, and the method
            // returns true without waiting for any result from the command.
            ExecuteCommand(cmd => cmd.LeafMatrixGenStandard());
            return Task.FromResult(true);
        }

        /// <summary>
        /// Validation counts panel groups in the drawing and records the count in DemoState even
        /// when the result is not valid, so a zero count is stored on failure.
        /// </summary>
        public override bool Validate(DemoState state)
        {
            var result = DrawingValidationHelper.ValidatePanelGroups();
            state.NumPanelGroups = result.ObjectCount;
            return result.IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            // The text is fixed rather than taken from the validation result, and it lists the
            // ground-specific causes: the design mode, block extraction, and whether panels exist.
            return "No panel groups were created. Check that:\n" +
                   "- 'Ground' installation design is selected\n" +
                   "- 'Extract panels from blocks' is enabled\n" +
                   "- Your drawing contains panel blocks or polylines";
        }
    }

    /// <summary>
    /// AddPanels step for ground mount - balance panel groups.
    /// </summary>
    public class GroundMountAddPanelsStep : BaseStep
    {
        public override int StepNumber => 4;
        public override string StepName => "AddPanels";
        public override string Title => "Adjust Panels for Even Strings";
        public override string CommandToExecute => "ADDPANELS";
        public override string PrimaryButtonLabel => "Add Panels";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Balance panel groups for even string counts.\n\n" +
            "Important for large ground mount arrays to ensure:\n\n" +
            "• Consistent string lengths across the array\n" +
            "• Optimal inverter/combiner utilization\n" +
            "• Minimal wasted capacity\n\n" +
            "Two modes available:\n\n" +
            "• Claim - select existing panels to move between groups\n" +
            "• Place - click to insert brand-new panels at valid grid positions\n\n" +
            "You can also use REMOVEPANEL to remove individual panels from a group entirely.";

        public override string DetailedHelp =>
            "Transfer panels from groups with excess (-) to groups that need more (+).\n\n" +
            "Use 'Place' mode when you need to add panels that don't exist in the drawing yet.\n\n" +
            "REMOVEPANEL lets you click panels to remove them from their group - " +
            "useful when a panel is in a bad location or needs to be excluded from stringing.";

        /// <summary>
        /// Starts the add-panels command and returns at once. No validation is defined, so this
        /// step does not check that the groups were balanced.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.PanelGroupAddCmd());
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Solve step for ground mount.
    /// </summary>
    public class GroundMountSolveStep : BaseStep
    {
        public override int StepNumber => 5;
        public override string StepName => "Solve";
        public override string Title => "Generate Strings";
        public override string CommandToExecute => "SOLVE";
        public override string PrimaryButtonLabel => "Solve";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Generate optimized string connections.\n\n" +
            "For ground mount systems, the algorithm uses a faster approach " +
            "that works well with the simpler, more regular layouts typical of utility-scale installations.";

        public override string DetailedHelp =>
            "Strings are created using the string length configured in Branch Command Center.";

        /// <summary>
        /// The method awaits the base class helper with the solve command and the value 300. It
        /// returns true only after that task completes, and any exception from the task propagates.
        /// </summary>
        public override async Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // ConfigureAwait(false) means the code after the await may run off the captured
            // context. The only thing left after it is returning true, so no UI or drawing access
            // happens there.
            await ExecuteAsyncCommandAndWaitForProgress(cmd => cmd.PanelGroupsSolveCmd(), 300).ConfigureAwait(false);
            return true;
        }

        public override bool Validate(DemoState state)
        {
            // The string count is written to DemoState on every validation call, whether or not
            // validation passes.
            var result = DrawingValidationHelper.ValidateStrings();
            state.NumStringsAdded = result.ObjectCount;
            return result.IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            // Validation runs again here rather than reusing an earlier result, so the message
            // reflects the drawing's state at the moment the error is shown.
            return DrawingValidationHelper.ValidateStrings().Message;
        }
    }

    /// <summary>
    /// Edit Strings step for ground mount (optional editing tools).
    /// </summary>
    public class GroundMountEditStringsStep : BaseStep
    {
        public override int StepNumber => 6;
        public override string StepName => "EditStrings";
        public override string Title => "Edit Strings (Optional)";
        public override string PrimaryButtonLabel => "Next";
        public override string SecondaryButtonLabel => "Try Editing";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Manually edit strings if needed:\n\n" +
            "• DELETESTRING: Remove strings that need to be redrawn\n" +
            "• SINGLESTRING: Add all selected panels to ONE string\n" +
            "• MULTISTRING: Create strings using current string length\n" +
            "• FLIPSTRING: Reverse a string's direction";

        public override string DetailedHelp =>
            "Ground mount layouts are usually regular, so manual editing is rarely needed.";

        /// <summary>
        /// Only the secondary action is overridden. The editing itself happens in the toolbox, and
        /// the Next button does no string work in this class.
        /// </summary>
        public override Task<bool> ExecuteSecondaryAction(DemoState state)
        {
            // The flag is set on shared state before the toolbox opens. ShowModelessDialog returns
            // immediately, so this method completes while the toolbox stays open.
            state.SuppressFormReshow = true;
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new StringEditingToolbox());
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Place Combiner Box step for ground mount - demonstrates manual assignment.
    /// User places combiner and chooses Manual to select strings.
    /// </summary>
    public class GroundMountPlaceCombinerStep : BaseStep
    {
        public override int StepNumber => 7;
        public override string StepName => "PlaceCombiner";
        public override string Title => "Place Combiner Box (Manual Assignment)";
        /// <summary>
        /// This step and the L2 step use the same ADDINVERTER command and InverterAdd call. What
        /// gets placed depends on the user's answer at the prompt, and each step validates a
        /// different result.
        /// </summary>
        public override string CommandToExecute => "ADDINVERTER";
        public override string PrimaryButtonLabel => "Add Combiner";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Place a combiner box and manually select which strings to assign.\n\n" +
            "1. Click to place the combiner box in the drawing\n" +
            "2. When prompted, choose **Manual**\n" +
            "3. Select the strings you want to assign to this combiner\n\n" +
            "This gives you full control over which strings go to which combiner box.";

        public override string DetailedHelp =>
            "Combiner boxes are typically placed at the end of each row for convenient routing.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.InverterAdd());
            return Task.FromResult(true);
        }

        /// <summary>
        /// Passes when ValidateInverters reports valid. Unlike the earlier steps, no count is
        /// stored in DemoState.
        /// </summary>
        public override bool Validate(DemoState state)
        {
            return DrawingValidationHelper.ValidateInverters().IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            return "No combiner boxes were placed. Use Add Combiner to place combiner boxes in the drawing.";
        }
    }

    /// <summary>
    /// L1 Homeruns step for ground mount - creates wire routes from strings to combiner boxes.
    /// </summary>
    public class GroundMountHomerunsStep : BaseStep
    {
        /// <summary>
        /// The number jumps from 7 to 11 because GroundMountTrack inserts AddInverterDeferStep(8),
        /// AssignStringsStep(9) and InverterBalancingStep(10) at positions 8 to 10 of its list.
        /// </summary>
        public override int StepNumber => 11;
        public override string StepName => "Homeruns";
        public override string Title => "Create Home Runs";
        public override string CommandToExecute => "HOMERUNS";
        public override string PrimaryButtonLabel => "Create Homeruns";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Create homerun cable routes from string endpoints to combiner boxes.\n\n" +
            "IMPORTANT: Homeruns are SCHEMATIC representations for calculating circuit lengths.\n\n" +
            "They show the electrical connection path, not the physical cable routing on your site.";

        public override string DetailedHelp =>
            "Homeruns connect to both ends of each string. Used for cable sizing calculations.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.Homeruns());
            return Task.FromResult(true);
        }

        public override bool Validate(DemoState state)
        {
            return DrawingValidationHelper.ValidateHomeruns().IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            // Uses the message from a fresh ValidateHomeruns call, so the text matches the
            // drawing's current state.
            return DrawingValidationHelper.ValidateHomeruns().Message;
        }
    }

    /// <summary>
    /// Homerun Adjust step for ground mount.
    /// </summary>
    public class GroundMountHomerunAdjustStep : BaseStep
    {
        public override int StepNumber => 12;
        public override string StepName => "HomerunAdjust";
        public override string Title => "Adjust Home Runs (Optional)";
        public override string PrimaryButtonLabel => "Next";
        public override string SecondaryButtonLabel => "Try Adjusting";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Fine-tune homerun routing with 4 operations:\n\n" +
            "• MOVE SEGMENT: Drag a trunk segment perpendicular to slide it\n" +
            "• ANGLE VERTEX: Drag a vertex freely to create angled routing\n" +
            "• INSERT VERTEX: Add a waypoint along a segment\n" +
            "• DELETE VERTEX: Remove a waypoint to simplify routing\n\n" +
            "For ground mount, this helps route cables along tracker rows or around equipment pads.";

        public override string DetailedHelp =>
            "Adjusting homeruns creates more accurate cable length calculations when the direct path isn't realistic.";

        /// <summary>
        /// As with the string toolbox, the flag is set first and the modeless toolbox keeps running
        /// after the method returns true.
        /// </summary>
        public override Task<bool> ExecuteSecondaryAction(DemoState state)
        {
            state.SuppressFormReshow = true;
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(new HomerunAdjustingToolbox());
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Place Level 2 Inverter step for ground mount.
    /// User selects Inverter type (not CombinerBox).
    /// </summary>
    public class GroundMountPlaceL2Step : BaseStep
    {
        public override int StepNumber => 13;
        public override string StepName => "PlaceL2";
        public override string Title => "Place Central Inverter (L2)";
        public override string CommandToExecute => "ADDINVERTER";
        public override string PrimaryButtonLabel => "Add Inverter";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Place a central inverter that collects from your combiner boxes.\n\n" +
            "1. When prompted, choose **Inverter** (not CombinerBox)\n" +
            "2. Click to place the inverter in the drawing\n\n" +
            "This is the Level 2 collector - combiner boxes feed into it.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.InverterAdd());
            return Task.FromResult(true);
        }

        public override bool Validate(DemoState state)
        {
            // Checks the global App.gL2CollectorList rather than the drawing. A null list and an
            // empty list both fail, so a combiner box placed here by mistake does not satisfy this
            // step.
            return App.gL2CollectorList != null && App.gL2CollectorList.Count > 0;
        }

        public override string GetErrorMessage(DemoState state)
        {
            return "No L2 inverters placed. Make sure to select 'Inverter' when prompted.";
        }
    }

    /// <summary>
    /// Assign Level 2 step for ground mount - optional manual assignment.
    /// Combiner boxes are automatically assigned to the nearest central inverter
    /// when feeder cables are routed in the next step.
    /// This step demonstrates the ASSIGNL2 tool for manual control.
    /// </summary>
    public class GroundMountAssignL2Step : BaseStep
    {
        public override int StepNumber => 14;
        public override string StepName => "AssignL2";
        public override string Title => "Assign Combiner Boxes to Central Inverter";
        public override string PrimaryButtonLabel => "Next";
        public override bool CanSkip => true;

        public override string Explanation =>
            "Combiner boxes are automatically assigned to the nearest central inverter\n" +
            "when feeder cables are routed in the next step.\n\n" +
            "You can also use ASSIGNL2 to manually control assignments:\n\n" +
            "• **Auto**: assigns each combiner box to the nearest inverter\n" +
            "• **Manual**: select an inverter, then pick combiner boxes";

        /// <summary>
        /// No action is taken and the result is always true, so this step only shows its text.
        /// Assignment happens later or through ASSIGNL2 run by the user.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Level 2 Homeruns step for ground mount.
    /// </summary>
    public class GroundMountL2HomerunsStep : BaseStep
    {
        public override int StepNumber => 15;
        /// <summary>
        /// This StepName contains a space, unlike the single-word names of the other steps.
        /// </summary>
        public override string StepName => "Feeder Cables";
        public override string Title => "Route Feeder Cables";
        public override string PrimaryButtonLabel => "Next";
        public override bool CanSkip => true;

        public override string Explanation =>
            "Feeder cables from combiner boxes to the central inverter are routed\n" +
            "automatically when you create homeruns (already done in step 11).\n\n" +
            "These are larger-gauge cables that carry the aggregated current from\n" +
            "combiner boxes to the central inverter.";

        /// <summary>
        /// Always returns true without doing anything, because the feeder routing described in the
        /// explanation is done by the homerun step.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Cable Export step for ground mount.
    /// </summary>
    public class GroundMountCableExportStep : BaseStep
    {
        /// <summary>
        /// Number 16 sits between this step and GroundMountL2HomerunsStep (15), and
        /// GroundMountTrack fills it with MoveInverterStep(16). This step must stay last in that
        /// list.
        /// </summary>
        public override int StepNumber => 17;
        public override string StepName => "CableExport";
        public override string Title => "Export Cable Data";
        public override string CommandToExecute => "CABLEEXPORT";
        public override string PrimaryButtonLabel => "Open Export";
        public override string SecondaryButtonLabel => "Finish Demo";
        public override bool ShowSecondaryButton => true;

        public override string Explanation =>
            "Export your string and homerun data.\n\n" +
            "For ground mount systems, this data is essential for:\n\n" +
            "• Cable sizing calculations\n" +
            "• Material takeoffs\n" +
            "• Construction documentation\n\n" +
            "Double-click any row to zoom to that element. Click 'Finish Demo' when done.";

        public override string DetailedHelp =>
            "Use this data for cable sizing calculations and material ordering.";

        /// <summary>
        /// Starts the export command and then returns false. Every other primary action in this
        /// file that gets to run its work returns true.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.StringExport());
            return Task.FromResult(false);
        }
    }
}
