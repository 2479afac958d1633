/*
 * Defines a four-step module that places a central (Level 2) inverter, explains how Level 1
 * devices are assigned to it, explains the feeder cables between them, and offers an optional
 * inverter move. The DemoTrack given to the constructor sets the wording: the ground-mount track
 * calls Level 1 devices combiner boxes, and every other track calls them string inverters. The
 * same track is handed to the two steps whose text uses that term. IsAvailable hides the module on
 * one track. The first step is validated against the global L2 collector list, and drawing-action
 * hooks zoom to extents before that step and flash the Inverters target after it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;
using ObteVio;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module for Central Inverter placement, assignment, and feeder cable routing.
    /// Introduces the two-level hierarchy: String Inverters (L1) feed Central Inverters (L2).
    /// </summary>
    public class CentralInverterModule : BaseModule
    {
        /// <summary>
        /// The track is fixed at construction; it is read by ConceptExplanation and
        /// RealWorldContext and copied into AutoAssignL1ToL2Step and FeederCableRoutingStep, so all
        /// wording for one module instance follows one track.
        /// </summary>
        private readonly DemoTrack _track;
        private List<IDemoStep> _steps;

        public CentralInverterModule(DemoTrack track)
        {
            _track = track;
        }

        public override string ModuleId => "central-inverters";
        public override string Title => "Central Inverters";
        public override string SectionName => "Core Workflow";
        public override string Icon => "⌂";
        public override int EstimatedMinutes => 3;

        public override string ConceptSummary => "Two-level hierarchy: string inverters feed central inverter";

        public override string ConceptExplanation
        {
            get
            {
                // Only DemoTrack.GroundMount yields "combiner boxes", and any other value yields
                // "string inverters"; with GroundMount the text reads "Level 1 (L1) combiner boxes
                // handle individual string groups".
                string l1Type = _track == DemoTrack.GroundMount ? "combiner boxes" : "string inverters";
                return
                    $"Larger systems use a two-level hierarchy. Level 1 (L1) {l1Type} handle individual string groups, " +
                    $"then a Level 2 (L2) central inverter collects the output via feeder cables.\n\n" +
                    $"This is common on commercial rooftops and ground mount systems where multiple {l1Type} " +
                    $"feed into a single collection point.";
            }
        }

        public override string RealWorldContext
        {
            get
            {
                string l1Type = _track == DemoTrack.GroundMount ? "combiner boxes" : "string inverters";
                return
                    $"In a real project, central inverters are placed at the main electrical room or pad. " +
                    $"The {l1Type} are automatically assigned to the nearest central inverter. Feeder cable " +
                    $"lengths from this assignment determine conductor sizing for the larger-gauge feeder circuits.";
            }
        }

        /// <summary>
        /// Rebuilt on each access; like the cable export module, this one lists homerun-routing as
        /// its only hard prerequisite.
        /// </summary>
        public override List<string> HardPrerequisiteIds => new List<string> { "homerun-routing" };

        /// <summary>
        /// Checks the track argument, not the stored _track, and returns false for exactly one
        /// track value, so availability depends on the track the caller passes in.
        /// </summary>
        public override bool IsAvailable(DemoTrack track)
        {
            // Not available for the SolarEdge track
            return track != DemoTrack.SolarEdge;
        }

        public override List<IDemoStep> Steps
        {
            get
            {
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order gives the zero-based indices used by the drawing-action hooks, where
            // index 0 is PlaceCentralInverterStep; the two middle steps receive the module's track
            // so their explanations use the same device term as the module text.
            return new List<IDemoStep>
            {
                new PlaceCentralInverterStep(),
                new AutoAssignL1ToL2Step(_track),
                new FeederCableRoutingStep(_track),
                new RepositionInverterStep()
            };
        }

        public override DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            // Only before step index 0 does this ask for DrawingAction.Extents(); all other
            // indices get null, which matches the base default.
            if (stepIndex == 0)
            {
                return DrawingAction.Extents();
            }

            return null;
        }

        public override DrawingAction GetPostStepDrawingAction(int stepIndex)
        {
            // After step index 0, the placement step, this returns DrawingAction.Flash with
            // "Inverters" and 3 passed exactly as given; other indices return null.
            if (stepIndex == 0)
            {
                return DrawingAction.Flash("Inverters", 3);
            }

            return null;
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base call records elapsed time into state.ModuleTimesSeconds; this override adds
            // no Stats entries and only replaces the headline and teaser.
            var completion = base.OnModuleCompleted(state);
            completion.Headline = "Central Inverter Configured";
            completion.NextTeaser = "Next: export cable schedules and navigate to drawing objects";
            return completion;
        }

        #region Step Definitions

        /// <summary>
        /// Step 1: Place a Central Inverter (L2) using ADDINVERTER with CentralInverter type.
        /// </summary>
        private class PlaceCentralInverterStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "PlaceCentralInverter";
            public override string Title => "Place Central Inverter";
            public override string CommandToExecute => "ADDINVERTER";
            public override string PrimaryButtonLabel => "Add Central Inverter";
            /// <summary>
            /// RequiresValidation is true here, and this is the only step in the module that
            /// overrides Validate and GetErrorMessage.
            /// </summary>
            public override bool RequiresValidation => true;

            public override string Explanation =>
                "Place a central inverter that collects output from your L1 devices.\n\n" +
                "1. When prompted, choose **CentralInverter**\n" +
                "2. Click to place the central inverter in the drawing\n\n" +
                "The central inverter is the Level 2 collector - string inverters and combiner boxes " +
                "(L1) feed into it.";

            public override string DetailedHelp =>
                "You can place multiple central inverters for very large systems. Each L1 device " +
                "is assigned to its nearest L2 automatically.";

            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // Runs InverterAdd through the inherited ExecuteCommand and returns a completed
                // true task immediately; whether a central inverter now exists is judged
                // separately by Validate.
                ExecuteCommand(cmd => cmd.InverterAdd());
                return Task.FromResult(true);
            }

            public override bool Validate(DemoState state)
            {
                // Passes when the global App.gL2CollectorList exists and holds at least one entry;
                // a null list and an empty list both fail, and an entry that was already there
                // before this step also satisfies the check.
                return App.gL2CollectorList != null && App.gL2CollectorList.Count > 0;
            }

            public override string GetErrorMessage(DemoState state)
            {
                // A fixed message returned regardless of state, telling the user which prompt
                // option to pick.
                return "No central inverter placed. Make sure to select 'CentralInverter' when prompted.";
            }
        }

        /// <summary>
        /// Step 2: Auto-assign L1 to L2 with ASSIGNL2.
        /// </summary>
        private class AutoAssignL1ToL2Step : BaseStep
        {
            /// <summary>
            /// Stored from the module's track so the explanation below uses the same device term as
            /// the module text.
            /// </summary>
            private readonly DemoTrack _track;

            public AutoAssignL1ToL2Step(DemoTrack track)
            {
                _track = track;
            }

            public override int StepNumber => 2;
            public override string StepName => "AutoAssignL1ToL2";
            public override string Title => "Auto-Assign L1 to L2";
            public override string CommandToExecute => "RouteL2Feeders";
            public override string PrimaryButtonLabel => "Assign L2";
            /// <summary>
            /// CanSkip is true and no primary action is overridden, so this step carries text and a
            /// command name only.
            /// </summary>
            public override bool CanSkip => true;

            public override string Explanation
            {
                get
                {
                    // Both forms come from the same GroundMount test: the capitalized plural
                    // starts the first sentence and the singular fills the bullets, so on a
                    // non-ground-mount track the Manual bullet reads "pick string inverters".
                    string l1Type = _track == DemoTrack.GroundMount ? "Combiner boxes" : "String inverters";
                    string l1Singular = _track == DemoTrack.GroundMount ? "combiner box" : "string inverter";
                    return
                        $"{l1Type} are automatically assigned to the nearest central inverter when feeder " +
                        $"cables are routed.\n\n" +
                        $"You can also use ASSIGNL2 to manually control assignments:\n\n" +
                        $"• **Auto**: Assigns each {l1Singular} to the nearest central inverter\n" +
                        $"• **Manual**: Select a central inverter, then pick {l1Singular}s";
                }
            }

            public override string DetailedHelp =>
                "ASSIGNL2 is useful when the auto-assignment doesn't match your site layout - " +
                "for example, when physical conduit routing makes a farther inverter more " +
                "practical than the geometrically nearest one.";
        }

        /// <summary>
        /// Step 3: Feeder cable routing from L1 to L2 - explain the cable types.
        /// </summary>
        private class FeederCableRoutingStep : BaseStep
        {
            private readonly DemoTrack _track;

            public FeederCableRoutingStep(DemoTrack track)
            {
                _track = track;
            }

            public override int StepNumber => 3;
            public override string StepName => "FeederCableRouting";
            public override string Title => "Feeder Cable Routing";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation
            {
                get
                {
                    // Lowercase plural term, chosen from the stored track with the same
                    // GroundMount test the module uses.
                    string l1Type = _track == DemoTrack.GroundMount ? "combiner boxes" : "string inverters";
                    return
                        $"Feeder cables from {l1Type} to the central inverter were created automatically " +
                        $"when you ran HOMERUNS in the previous module.\n\n" +
                        $"These are larger-gauge cables that carry the aggregated output from multiple " +
                        $"{l1Type} to the central collection point.";
                }
            }

            public override string DetailedHelp =>
                "Feeder cable lengths appear in the cable export alongside string-level homerun " +
                "data. They are measured the same way - as schematic paths for circuit length " +
                "calculations.";
        }

        /// <summary>
        /// Step 4: Repositioning L1 or L2 with MOVEINV (optional).
        /// </summary>
        private class RepositionInverterStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "RepositionInverter";
            public override string Title => "Reposition Inverters (Optional)";
            public override string CommandToExecute => "MOVEINV";
            public override string PrimaryButtonLabel => "Move Inverter";
            /// <summary>
            /// The secondary button is shown and labeled Skip, and CanSkip is true, so the step
            /// offers an explicit way past the move.
            /// </summary>
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            public override string Explanation =>
                "Reposition any inverter to a better location.\n\n" +
                "1. Select the inverter block you want to move\n" +
                "2. Click to place it at the new position\n\n" +
                "Homeruns are automatically re-routed to the new location after the move.\n\n" +
                "This works for both L1 (string inverters / combiner boxes) and L2 (central inverters).\n\n" +
                "You can also use POSITIONINV to snap an inverter to a specific coordinate.";

            public override string DetailedHelp =>
                "MOVEINV requires homeruns to exist so it can recalculate cable routes. " +
                "Use this when the auto-placed position isn't ideal for your physical layout.";

            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // Runs InverterMove through ExecuteCommand and reports true at once, without
                // checking whether an inverter was moved.
                ExecuteCommand(cmd => cmd.InverterMove());
                return Task.FromResult(true);
            }
        }

        #endregion
    }
}
