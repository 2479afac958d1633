/*
 * Defines the inverter placement lesson of the guided demo, whose titles and text switch to
 * combiner-box wording when the module is built for the GroundMount track. The module builds its
 * four nested steps lazily, in a fixed order: manual placement, deferred placement, string
 * assignment and bulk placement. Each step's primary action issues a drawing command through the
 * base step's helpers. The module adds a drawing action before the first step and after the first
 * and fourth. On completion it counts the inverters in the drawing and writes that count into the
 * shared demo state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    public class InverterPlacementModule : BaseModule
    {
        /// <summary>
        /// Set once at construction and passed on to the two placement steps, so a module instance
        /// shows one track's wording for its whole life; another track needs another instance.
        /// </summary>
        private readonly DemoTrack _track;
        /// <summary>
        /// Cached step list, null until Steps is first read.
        /// </summary>
        private List<IDemoStep> _steps;

        public InverterPlacementModule(DemoTrack track)
        {
            _track = track;
        }

        public override string ModuleId => "inverter-placement";
        /// <summary>
        /// Only GroundMount switches to the combiner wording; every other DemoTrack value gets the
        /// inverter title and text.
        /// </summary>
        public override string Title => _track == DemoTrack.GroundMount
            ? "Combiner Placement" : "Inverter Placement";
        public override string SectionName => "Core Workflow";
        public override string Icon => "⌖";
        public override int EstimatedMinutes => 5;

        public override string ConceptSummary =>
            "Place inverters and assign strings to them";

        public override string ConceptExplanation =>
            _track == DemoTrack.GroundMount
                ? "Combiner boxes collect DC strings before routing to a central inverter. Each combiner has a fixed number of inputs. Placement position affects homerun cable lengths and ultimately material cost.\n\nYou can place combiners one at a time with manual string selection, defer assignment for bulk optimization later, or let Branch place them all at once."
                : "Inverters convert DC from strings to AC for the grid. Each inverter has MPPT (Maximum Power Point Tracker) inputs - independent channels that handle different irradiance conditions. Placement position affects homerun cable lengths and ultimately material cost.\n\nYou can place inverters one at a time with manual string selection, defer assignment for bulk optimization later, or let Branch place them all at once.";

        public override string RealWorldContext =>
            _track == DemoTrack.GroundMount
                ? "In a real project, combiner boxes are typically placed at the end of tracker rows for convenient cable routing. The number of inputs per combiner determines how many strings each box can collect."
                : "In a real project, inverter placement is driven by physical constraints - wall space, conduit routing, and AHJ setbacks. Branch places inverters near their assigned string clusters based on proximity, but you can reposition them freely.";

        /// <summary>
        /// Each of these list properties builds a new list on every read, so a caller that changes
        /// the returned list does not change what the module reports next time.
        /// </summary>
        public override List<string> HardPrerequisiteIds =>
            new List<string> { "string-generation" };

        /// <summary>
        /// Module ids are matched against other modules' ModuleId strings, as the MPPT module's
        /// hard prerequisite matches this module's id.
        /// </summary>
        public override List<string> InvalidatesModuleIds => new List<string> {
            "mppt-balancing", "homerun-routing", "central-inverters", "cable-export"
        };

        public override List<IDemoStep> Steps
        {
            // Builds the list on first read and hands back the same list and step instances
            // afterward, so callers always see the order set in CreateSteps.
            get
            {
                if (_steps == null)
                    _steps = CreateSteps();
                return _steps;
            }
        }

        /// <summary>
        /// List position is the zero-based stepIndex used by the drawing-action methods below,
        /// while StepNumber is one-based: index 0 is ManualPlacementStep (StepNumber 1) and index 3
        /// is BulkPlacementStep (StepNumber 4). Only the two placement steps receive the track; the
        /// other two keep fixed inverter wording.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new ManualPlacementStep(_track),      // Step 1: Manual string selection
                new DeferredPlacementStep(_track),    // Step 2: Defer (AddLater)
                new AutoAssignmentStep(),             // Step 3: Assign strings to all
                new BulkPlacementStep()               // Step 4: Bulk add all
            };
        }

        /// <summary>
        /// Only stepIndex 0 gets an action, a Sequence of a save named pre_inverters followed by a
        /// zoom to String with 0.15; every other index returns null.
        /// </summary>
        public override DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            if (stepIndex == 0)
            {
                return DrawingAction.Sequence(
                    DrawingAction.Save("pre_inverters"),
                    DrawingAction.ZoomTo("String", 0.15)
                );
            }
            return null;
        }

        /// <summary>
        /// Indices 0 and 3 are the manual and bulk placement steps. Index 1, the deferred step,
        /// also runs ADDINVERTER but gets null here, as does index 2, so only the first and fourth
        /// steps flash Inverters, with the argument 3.
        /// </summary>
        public override DrawingAction GetPostStepDrawingAction(int stepIndex)
        {
            if (stepIndex == 0 || stepIndex == 3)  // After any inverter placement
            {
                return DrawingAction.Flash("Inverters", 3);
            }
            return null;
        }

        /// <summary>
        /// Starts from the base completion data and overwrites its headline and teaser; the count
        /// is read from the drawing at completion, not tallied across steps. With five devices on
        /// GroundMount the headline becomes '5 Combiner Boxes Placed' and Stats gets 'Combiner
        /// Boxes' = '5'; other tracks use the key 'Inverters'. The same count goes into
        /// state.TotalInverters.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            var count = DrawingValidationHelper.CountInverters();
            var label = _track == DemoTrack.GroundMount ? "Combiner Boxes" : "Inverters";
            data.Headline = $"{count} {label} Placed";
            data.Stats[label] = count.ToString();
            state.TotalInverters = count;
            data.NextTeaser = "Next: redistribute strings for even MPPT loading";
            return data;
        }

        /// <summary>
        /// Step 1: Manual placement - click on map, manually select strings.
        /// </summary>
        private class ManualPlacementStep : BaseStep
        {
            private readonly DemoTrack _track;

            public ManualPlacementStep(DemoTrack track)
            {
                _track = track;
            }

            /// <summary>
            /// One-based, equal to this step's list position in CreateSteps plus one.
            /// </summary>
            public override int StepNumber => 1;
            public override string StepName => "ManualPlacement";
            public override string Title => _track == DemoTrack.GroundMount
                ? "Place Combiner Box (Manual Assignment)"
                : "Place Inverter (Manual Assignment)";

            public override string Explanation
            {
                get
                {
                    var device = _track == DemoTrack.GroundMount ? "combiner box" : "inverter";
                    return $"Place a {device} and manually select which strings to assign.\n\n" +
                           $"1. Click to place the {device} in the drawing\n" +
                           $"2. When prompted, choose **Manual**\n" +
                           $"3. Select the strings you want to assign to this {device}\n\n" +
                           $"This gives you full control over which strings go to which {device}.";
                }
            }

            public override string DetailedHelp =>
                "Strings update their color and tags when assigned. " +
                "Use MOVEINV to reposition after placement.";

            public override string CommandToExecute => "ADDINVERTER";
            public override string PrimaryButtonLabel => _track == DemoTrack.GroundMount
                ? "Add Combiner" : "Add Inverter";
            /// <summary>
            /// Paired with the Validate and GetErrorMessage overrides below, which no other step in
            /// this module provides.
            /// </summary>
            public override bool RequiresValidation => true;

            /// <summary>
            /// Issues the inverter-add command and reports true at once without inspecting the
            /// command's outcome; whether an inverter now exists is judged by Validate.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(c => c.InverterAdd());
                return Task.FromResult(true);
            }

            /// <summary>
            /// Validate and GetErrorMessage each call ValidateInverters afresh, so the message
            /// describes the drawing at the moment it is asked for.
            /// </summary>
            public override bool Validate(DemoState state) =>
                DrawingValidationHelper.ValidateInverters().IsValid;

            public override string GetErrorMessage(DemoState state) =>
                DrawingValidationHelper.ValidateInverters().Message;
        }

        /// <summary>
        /// Step 2: Deferred placement - place another inverter, but skip string selection.
        /// </summary>
        private class DeferredPlacementStep : BaseStep
        {
            private readonly DemoTrack _track;

            public DeferredPlacementStep(DemoTrack track)
            {
                _track = track;
            }

            public override int StepNumber => 2;
            public override string StepName => "DeferredPlacement";
            public override string Title => _track == DemoTrack.GroundMount
                ? "Place Combiner Box (Defer Assignment)"
                : "Place Inverter (Defer Assignment)";

            public override string Explanation
            {
                get
                {
                    var device = _track == DemoTrack.GroundMount ? "combiner box" : "inverter";
                    return $"Now try the deferred assignment workflow.\n\n" +
                           $"1. Click to place another {device}\n" +
                           $"2. When prompted for string assignment mode, choose **AddLater**\n\n" +
                           $"The {device} is placed but its strings remain unassigned (shown as '-').\n\n" +
                           "In the next step you'll use ASSIGNSTRINGS to assign them in bulk.";
                }
            }

            public override string DetailedHelp =>
                "Deferring assignment is useful when you want to place all inverters first, " +
                "then assign strings across all of them at once for better distribution.";

            /// <summary>
            /// Same command as the manual step; the deferred behavior comes only from the user
            /// picking AddLater at the command's prompt, so nothing in this class enforces it.
            /// </summary>
            public override string CommandToExecute => "ADDINVERTER";
            public override string PrimaryButtonLabel => _track == DemoTrack.GroundMount
                ? "Add Combiner" : "Add Inverter";
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            /// <summary>
            /// Skippable, unlike the manual step, and it has no Validate override, so placing this
            /// second device is optional.
            /// </summary>
            public override bool CanSkip => true;

            /// <summary>
            /// Like the manual step, returns true right after issuing the command.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(c => c.InverterAdd());  // AddLater is a sub-mode selected in the form
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Step 3: Assign strings to inverters using the batch tool.
        /// </summary>
        private class AutoAssignmentStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "AutoAssignment";
            public override string Title => "Assign Strings to Inverters";

            public override string Explanation =>
                "Assign unassigned strings ('-') to your placed inverters.\n\n" +
                "You'll be prompted to choose a mode:\n\n" +
                "• **Auto**: Assigns strings to the nearest inverter based on proximity\n" +
                "• **Manual**: Select an inverter, then pick strings to assign to it\n\n" +
                "Try Auto mode for the fastest result.";

            public override string DetailedHelp =>
                "Auto mode uses the cloud API to distribute strings. " +
                "Manual mode lets you pick strings one inverter at a time.";

            /// <summary>
            /// This step receives no track, so its title and text use inverter wording on every
            /// track.
            /// </summary>
            public override string CommandToExecute => "ASSIGNSTRINGS";
            public override string PrimaryButtonLabel => "Assign Strings";
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            /// <summary>
            /// Starts string assignment and returns true at once; the Auto or Manual choice is made
            /// inside the command, not here.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(c => c.AssignStrings());
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Step 4: Bulk add all remaining inverters.
        /// </summary>
        private class BulkPlacementStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "BulkPlacement";
            public override string Title => "Add All Inverters";

            public override string Explanation =>
                "Automatically place all remaining inverters at once.\n\n" +
                "Branch calculates positions for any unassigned strings and places " +
                "the required number of inverters to cover them.\n\n" +
                "Use this after manually placing key inverters, or to quickly complete " +
                "inverter placement for the entire drawing.";

            public override string DetailedHelp =>
                "Inverters are positioned near their assigned string clusters based " +
                "on proximity. You can use MOVEINV to adjust positions afterward.";

            public override string CommandToExecute => "ADDALLINVERTERS";
            public override string PrimaryButtonLabel => "Add All Inverters";
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            /// <summary>
            /// The only asynchronous primary action in the module: it awaits the bulk add through
            /// the progress-waiting helper with the argument 300, then returns true.
            /// ConfigureAwait(false) lets the continuation resume off the captured context, so code
            /// added after the await must not rely on that context.
            /// </summary>
            public override async Task<bool> ExecutePrimaryAction(DemoState state)
            {
                await ExecuteAsyncCommandAndWaitForProgress(c => c.InverterAddAll(), 300).ConfigureAwait(false);
                return true;
            }
        }
    }
}
