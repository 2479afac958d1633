/*
 * Defines guided demo steps as BaseStep subclasses. Each step supplies a fixed number, title,
 * button labels and help text, and overrides only the actions it needs. A primary action either
 * runs a plugin command through ExecuteCommand, awaits a long-running command through
 * ExecuteAsyncCommandAndWaitForProgress with a 300 second limit, or shows a dialog. Steps that set
 * RequiresValidation check the drawing with DrawingValidationHelper, and some of them copy the
 * resulting object count into the shared DemoState. GetErrorMessage repeats the same check to get
 * its message. Only BranchSettingsStep keeps a field: the DemoTrack passed to it, which selects
 * its text, its preset applicator and the form's preset.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using ObteVio;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step 2: Configure Branch Settings
    /// Opens the BranchSettings form where users configure crop, block, ground mount,
    /// and combiner box options. Presets are applied before the form opens so values
    /// are pre-populated and ready for modification.
    /// </summary>
    public class BranchSettingsStep : BaseStep
    {
        /// <summary>
        /// The track given at construction and never changed. It is compared only against
        /// DemoTrack.GroundMount, so every other track value gets the rooftop text and the Rooftop
        /// form preset.
        /// </summary>
        private readonly DemoTrack _track;

        public BranchSettingsStep(DemoTrack track)
        {
            _track = track;
        }

        public override int StepNumber => 2;
        public override string StepName => "BranchSettings";
        public override string Title => "Configure Branch Settings";
        public override string CommandToExecute => "STRINGOPTIONS";
        public override string PrimaryButtonLabel => "Open Settings";
        public override string SecondaryButtonLabel => "Use Defaults & Skip";
        /// <summary>
        /// The secondary button is shown, but this class does not override ExecuteSecondaryAction,
        /// so 'Use Defaults &amp; Skip' runs whatever BaseStep provides.
        /// </summary>
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation
        {
            get
            {
                // Only GroundMount gets the help on block extraction and combiner boxes; any other
                // track falls to the roof text, which covers MPPTs instead.
                if (_track == DemoTrack.GroundMount)
                {
                    return "Configure all Branch settings in one place.\n\n" +
                           "• Panels: Select 'Ground' mode for portrait-oriented panels.\n\n" +
                           "• Extract from Blocks: Enable this when panels are inside block definitions (typical for racking/tracker layouts).\n\n" +
                           "• Combiner Box: Use instead of direct inverter connection. Typical for ground mount systems where strings route to combiner boxes first.\n\n" +
                           "• Strings: Set your string length (panels per string).";
                }
                else
                {
                    return "Configure all Branch settings in one place.\n\n" +
                           "• Panels: Select 'Roof' mode for landscape-oriented panels.\n\n" +
                           "• Inverter: Set the number of MPPTs and strings per MPPT.\n\n" +
                           "• Strings: Set your string length (panels per string).";
                }
            }
        }

        public override string DetailedHelp =>
            "The form walks you through each section with detailed explanations.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // The track's presets are applied before the form is built, so the form opens with the
            // updated values. The null-conditional skips the call when GetPresetApplicator returns
            // no delegate for this track.
            DemoPresets.GetPresetApplicator(_track)?.Invoke();

            // The modal form is shown while the active document is locked, so it can write to the
            // drawing from outside a command context; with no document open the step fails.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return Task.FromResult(false);
            // ShowModalDialog blocks until the form closes, so the using block holds the document
            // lock for the whole time the form is open. It releases the lock on exit even if the
            // form throws.
            using (DocumentLock doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                // For example, DemoTrack.GroundMount gives BranchOptionsPresets.GroundMount, and
                // any other value gives BranchOptionsPresets.Rooftop.
                var preset = _track == DemoTrack.GroundMount
                    ? BranchOptionsPresets.GroundMount
                    : BranchOptionsPresets.Rooftop;
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(
                    new BranchSettings(guidedMode: true, presets: preset));
            }
            // Reports success once the form has closed, whatever the user did in it; this step has
            // no Validate override.
            return Task.FromResult(true);
        }
    }
    /// <summary>
    /// Step 3 runs the panel-group command. Because RequiresValidation is set, it checks that
    /// groups exist before the step counts as done.
    /// </summary>
    public class PanelGroupCreateStep : BaseStep
    {
        public override int StepNumber => 3;
        public override string StepName => "PanelGroupCreate";
        public override string Title => "Create Panel Groups";
        public override string CommandToExecute => "PANELGROUPCREATE";
        public override string PrimaryButtonLabel => "Create Groups";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Panel Groups organize your panels into logical groups that will each be strung independently.\n\n" +
            "Branch will:\n\n" +
            "• Detect all panels in your drawing\n" +
            "• Group them by proximity and alignment\n" +
            "• Create outlines and labels showing +/- panel counts for even strings";

        public override string DetailedHelp =>
            "The +/- numbers show how many panels to add/remove for even string lengths.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // The command runs through the delegate given to ExecuteCommand. The step returns true
            // at once and leaves the result to Validate.
            ExecuteCommand(cmd => cmd.LeafMatrixGenStandard());
            return Task.FromResult(true);
        }

        public override bool Validate(DemoState state)
        {
            // The group count is written even when the check fails, so state.NumPanelGroups always
            // holds the result of the latest validation.
            var result = DrawingValidationHelper.ValidatePanelGroups();
            // Track how many groups were created
            state.NumPanelGroups = result.ObjectCount;
            return result.IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            // The check is run again rather than reusing Validate's result, so the message
            // reflects the drawing as it is now. This path does not update NumPanelGroups.
            var result = DrawingValidationHelper.ValidatePanelGroups();
            return result.Message;
        }
    }

    /// <summary>
    /// Step 4: Add/Remove Panels for Even Strings
    /// Optional step where users can select existing panels between groups (claim)
    /// or click to create new panels at valid grid positions (place) to balance string lengths.
    /// </summary>
    public class AddPanelsStep : BaseStep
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
            "Transfer panels between groups to achieve even string counts.\n\n" +
            "Look at the +/- numbers in each group header:\n\n" +
            "• '+' means you can add panels to this group\n" +
            "• '-' means you should remove panels from this group\n\n" +
            "Two modes available:\n\n" +
            "• Claim - select existing panels to move between groups\n" +
            "• Place - click to insert brand-new panels at valid grid positions\n\n" +
            "You can also use REMOVEPANEL to remove individual panels from a group entirely.";

        public override string DetailedHelp =>
            "This step is optional. Balanced groups result in more efficient string utilization.\n\n" +
            "Use 'Place' mode when you need to add panels that don't exist in the drawing yet.\n\n" +
            "REMOVEPANEL lets you click panels to remove them from their group - useful when a panel is in a bad location or needs to be excluded from stringing.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Runs the add-panels command with no validation afterwards. The step is optional and
            // returns true right after starting it.
            ExecuteCommand(cmd => cmd.PanelGroupAddCmd());
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Step 5: Generate Strings (SOLVE)
    /// Runs SOLVE to generate optimized string connections for all panel groups.
    /// Validates the strings that were created and records their count.
    /// </summary>
    public class SolveStep : BaseStep
    {
        public override int StepNumber => 5;
        public override string StepName => "Solve";
        public override string Title => "Generate Strings";
        public override string CommandToExecute => "SOLVE";
        public override string PrimaryButtonLabel => "Solve";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "SOLVE generates optimized string connections within each panel group.\n\n" +
            "The algorithm:\n\n" +
            "• Minimizes jumps between rows (faster installation)\n" +
            "• Reduces UV-rated wire runs (lower material cost)\n" +
            "• Uses the string length you configured earlier";

        public override string DetailedHelp =>
            "Strings are drawn as polylines. Tags show string/inverter/MPPT information.";

        public override async Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Awaits the solve command and its progress for at most 300 seconds.
            // ConfigureAwait(false) lets the rest of the method run off the calling context, which
            // is safe here only because the remainder touches no UI.
            await ExecuteAsyncCommandAndWaitForProgress(
                cmd => cmd.PanelGroupsSolveCmd(),
                maxWaitSeconds: 300).ConfigureAwait(false);

            // Returns true after the wait in every case that completes normally; whether strings
            // were actually made is left to Validate.
            return true;
        }

        public override bool Validate(DemoState state)
        {
            var result = DrawingValidationHelper.ValidateStrings();
            // The string count is stored on each validation, including a failed one, so
            // NumStringsAdded follows the latest check.
            state.NumStringsAdded = result.ObjectCount;
            return result.IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            var result = DrawingValidationHelper.ValidateStrings();
            return result.Message;
        }
    }
    /// <summary>
    /// Step 6 overrides no primary action and no command, so 'Next' uses BaseStep's behaviour; only
    /// the secondary button does work here.
    /// </summary>
    public class EditStringsStep : BaseStep
    {
        public override int StepNumber => 6;
        public override string StepName => "EditStrings";
        public override string Title => "Edit Strings (Optional)";
        public override string PrimaryButtonLabel => "Next";
        public override string SecondaryButtonLabel => "Try Editing";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "You can manually edit strings if the automatic result needs adjustment:\n\n" +
            "• DELETESTRING: Remove strings that need to be redrawn\n" +
            "• SINGLESTRING: Add all selected panels to ONE string\n" +
            "• MULTISTRING: Create strings using current string length\n" +
            "• FLIPSTRING: Reverse a string's direction";

        public override string DetailedHelp =>
            "Use these when the automatic algorithm doesn't match your requirements.";

        public override Task<bool> ExecuteSecondaryAction(DemoState state)
        {
            // The flag is set on the shared state before the toolbox opens. ShowModelessDialog
            // returns immediately, so the method returns true while the toolbox stays open for the
            // user.
            state.SuppressFormReshow = true;

            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(
                new StringEditingToolbox());

            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Step 7: Place Inverter (Manual Assignment)
    /// Runs ADDINVERTER with manual assignment mode. The user picks strings
    /// to assign them to the inverter. Validates the placed inverters.
    /// </summary>
    public class AddInverterStep : BaseStep
    {
        public override int StepNumber => 7;
        public override string StepName => "AddInverter";
        public override string Title => "Place Inverter (Manual Assignment)";
        public override string CommandToExecute => "ADDINVERTER";
        public override string PrimaryButtonLabel => "Add Inverter";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Place an inverter and manually select which strings to assign.\n\n" +
            "1. Click to place the inverter in the drawing\n" +
            "2. When prompted, choose **Manual**\n" +
            "3. Select the strings you want to assign to this inverter\n\n" +
            "This gives you full control over which strings go to which inverter.";

        public override string DetailedHelp =>
            "Strings update their color and tags when assigned. Use MOVEINV to reposition.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.InverterAdd());
            return Task.FromResult(true);
        }

        public override bool Validate(DemoState state)
        {
            // Only the inverter check decides the result. Unlike the panel-group and solve steps,
            // no count is written to DemoState here.
            var invResult = DrawingValidationHelper.ValidateInverters();
            if (!invResult.IsValid)
                return false;

            return true;
        }

        public override string GetErrorMessage(DemoState state)
        {
            var invResult = DrawingValidationHelper.ValidateInverters();
            return invResult.Message;
        }
    }

    /// <summary>
    /// Step 10: Add All Inverters (optional)
    /// Calls InverterAddAll to place the remaining inverters for unassigned strings.
    /// Users can skip if they placed enough inverters manually in the previous step.
    /// </summary>
    public class AddAllInvertersStep : BaseStep
    {
        public override int StepNumber => 10;
        public override string StepName => "AddAllInverters";
        public override string Title => "Add All Inverters";
        public override string CommandToExecute => "ADDALLINVERTERS";
        public override string PrimaryButtonLabel => "Add All Inverters";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Automatically place all remaining inverters at once.\n\n" +
            "This command calculates optimal positions for any unassigned strings " +
            "and places the required number of inverters to cover them.\n\n" +
            "Use this after manually placing key inverters, or to quickly complete inverter placement.";

        public override string DetailedHelp =>
            "Inverters are positioned based on string locations. You can use MOVEINV to adjust positions afterward.";

        /// <summary>
        /// Uses the same await pattern as SolveStep, with a 300 second limit. There is no Validate
        /// override, so the step succeeds once the wait returns.
        /// </summary>
        public override async Task<bool> ExecutePrimaryAction(DemoState state)
        {
            await ExecuteAsyncCommandAndWaitForProgress(
                cmd => cmd.InverterAddAll(),
                maxWaitSeconds: 300).ConfigureAwait(false);

            return true;
        }
    }

    /// <summary>
    /// Step 12: Create Homeruns (required)
    /// Creates schematic trunk cable routes from string endpoints to their assigned inverters.
    /// Validates that homeruns exist.
    /// </summary>
    public class HomerunsStep : BaseStep
    {
        public override int StepNumber => 12;
        public override string StepName => "Homeruns";
        public override string Title => "Create Home Runs";
        public override string CommandToExecute => "HOMERUNS";
        public override string PrimaryButtonLabel => "Create Homeruns";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Create homerun cable routes from string endpoints to inverters.\n\n" +
            "IMPORTANT: Homeruns are SCHEMATIC representations for calculating circuit lengths.\n\n" +
            "They show the electrical connection path, not the physical cable routing on your roof.";

        public override string DetailedHelp =>
            "Homeruns connect to both ends of each string. Used for cable sizing calculations.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Starts the homerun command; Validate then confirms through DrawingValidationHelper
            // that homeruns exist.
            ExecuteCommand(cmd => cmd.Homeruns());
            return Task.FromResult(true);
        }

        public override bool Validate(DemoState state)
        {
            // Only IsValid is used here; the object count is not recorded.
            var result = DrawingValidationHelper.ValidateHomeruns();
            return result.IsValid;
        }

        public override string GetErrorMessage(DemoState state)
        {
            var result = DrawingValidationHelper.ValidateHomeruns();
            return result.Message;
        }
    }

    /// <summary>
    /// Step 13: Homerun Adjustment (optional)
    /// Opens the HomerunAdjustingToolbox modeless dialog for fine-tuning homerun routes.
    /// </summary>
    public class HomerunAdjustStep : BaseStep
    {
        public override int StepNumber => 13;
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
            "• DELETE VERTEX: Remove a waypoint to simplify routing";

        public override string DetailedHelp =>
            "Adjusting homeruns creates more accurate cable length calculations when the direct path isn't realistic.";

        public override Task<bool> ExecuteSecondaryAction(DemoState state)
        {
            // Same pattern as the string-editing step: the flag is set first, then the modeless
            // toolbox opens and the action returns true without waiting for it to close.
            state.SuppressFormReshow = true;

            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(
                new HomerunAdjustingToolbox());

            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Step 19: Cable Export (required)
    /// Runs the cable export command. The secondary button finishes the demo.
    /// </summary>
    public class CableExportStep : BaseStep
    {
        public override int StepNumber => 19;
        public override string StepName => "CableExport";
        public override string Title => "Export Cable Data";
        public override string CommandToExecute => "CABLEEXPORT";
        public override string PrimaryButtonLabel => "Open Export";
        public override string SecondaryButtonLabel => "Finish Demo";
        public override bool ShowSecondaryButton => true;

        public override string Explanation =>
            "Export your string and homerun data to a spreadsheet.\n\n" +
            "The export includes:\n\n" +
            "• String lengths and assignments\n" +
            "• Homerun cable lengths\n\n" +
            "Double-click any row to zoom to that element. Click 'Finish Demo' when done.";

        public override string DetailedHelp =>
            "Use this data for cable sizing calculations and material ordering.";

        /// <summary>
        /// Starting the export returns false, so the step does not report completion from the
        /// primary button. Only the secondary button's true result finishes it.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.StringExport());
            return Task.FromResult(false); // Finish button handles completion
        }

        public override Task<bool> ExecuteSecondaryAction(DemoState state)
        {
            // Does no work; its sole effect is returning true from the 'Finish Demo' button.
            return Task.FromResult(true);
        }
    }
}
