/*
 * Defines a three-step tutorial module on elevation zones. It is available on every track and
 * lists the homerun-routing module as a soft prerequisite. Steps are built on the first read of
 * Steps and then cached. The first two steps both name ZONEHEIGHT, and their primary action
 * invokes the zone-height command through ExecuteCommand and reports success. The third step only
 * shows text on how zone offsets add to cable lengths. On completion, the base data gets a fixed
 * headline, topic count and teaser.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Demo.Steps;
using ObteVio.UI.Forms;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module 7 — Zone Heights. Elevation zones for multi-level roofs and terrain.
    /// </summary>
    public class ZoneHeightsModule : BaseModule
    {
        /// <summary>
        /// Null until Steps is first read, then reused for every later read.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "zone-heights";
        public override string Title => "Zone Heights";
        public override string SectionName => "Configuration";
        public override string Icon => "▲";
        public override int EstimatedMinutes => 3;

        /// <summary>
        /// A new list is built on each read. The id must equal the ModuleId string of the
        /// referenced module, here the homerun-routing one.
        /// </summary>
        public override List<string> SoftPrerequisiteIds => new List<string> { "homerun-routing" };

        public override string ConceptSummary => "Elevation offsets for multi-level roofs and terrain";
        public override string ConceptExplanation =>
            "Elevation zones account for vertical height differences. Each zone adds a height offset to circuit length calculations. " +
            "Without zones, cable lengths only measure horizontal distance.";
        public override string RealWorldContext =>
            "A 30-foot height difference adds significant cable to every circuit. Without zones, your material order will be short.";

        /// <summary>
        /// Returns true for every track value; the argument is never inspected.
        /// </summary>
        public override bool IsAvailable(DemoTrack track) => true;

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

        /// <summary>
        /// Order matches StepNumber 1 to 3 declared in the step classes below, so a reorder has to
        /// update both.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new CreateZonesStep(),
                new AssignStringsStep(),
                new CableImpactStep()
            };
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            data.Headline = "Zone Heights Complete";
            // Fixed text matching the three steps built in CreateSteps; it does not update itself
            // if steps are added or removed.
            data.Stats["Topics covered"] = "3";
            data.NextTeaser = "Next: evaluate project financials with NREL ReOpt";
            return data;
        }

        #region Steps

        private class CreateZonesStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "CreateZones";
            public override string Title => "Create Zones";
            public override string CommandToExecute => "ZONEHEIGHT";
            public override string PrimaryButtonLabel => "Open Zone Heights";

            public override string Explanation =>
                "Open the Zone Height form to create elevation zones:\n\n" +
                "• Click 'Add Zone' to create a new zone\n" +
                "• Name the zone (e.g., 'Building A High Roof')\n" +
                "• Set the elevation offset in drawing units\n" +
                "• Colors auto-cycle: red, green, cyan, blue, magenta, white, orange, teal, purple\n\n" +
                "Each zone represents a different elevation level in your project.";

            public override string DetailedHelp =>
                "Elevation offsets are in drawing units (feet or meters depending on your drawing). " +
                "A zone with offset 30 adds 30 units to the circuit length of every string assigned to that zone.";

            /// <summary>
            /// Calls ZoneHeight through the base helper, then returns an already completed task
            /// with true. The state argument is unused, and the result never reflects what happens
            /// in the command.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(cmd => cmd.ZoneHeight());
                return Task.FromResult(true);
            }
        }

        private class AssignStringsStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "AssignStrings";
            public override string Title => "Assign Strings to Zones";
            /// <summary>
            /// Same command and primary action as CreateZonesStep; the two steps differ only in
            /// their text and button label.
            /// </summary>
            public override string CommandToExecute => "ZONEHEIGHT";
            public override string PrimaryButtonLabel => "Assign Strings";

            public override string Explanation =>
                "With zones created, assign strings to them:\n\n" +
                "• Select a zone in the list and click 'Assign Strings'\n" +
                "• Pick string polylines from the drawing\n" +
                "• Only strings can be assigned - homeruns are not zone-eligible\n" +
                "• A string can only belong to one zone at a time\n\n" +
                "Temporary boundary polylines appear around assigned strings with the zone name and offset label for visual confirmation.";

            public override string DetailedHelp =>
                "To reassign a string to a different zone, assign it to the new zone. " +
                "The previous assignment is automatically removed. " +
                "Unassigned strings have no elevation offset (zero additional cable length).";

            /// <summary>
            /// Identical to CreateZonesStep's action: the state is ignored and the returned value
            /// is always true, unless the call throws.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(cmd => cmd.ZoneHeight());
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Overrides no command or primary action, so it only presents its text and relies on
        /// BaseStep for button behaviour.
        /// </summary>
        private class CableImpactStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "CableImpact";
            public override string Title => "Impact on Cable Calculations";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "When zones exist, the cable export includes additional columns:\n\n" +
                "• Zone - the zone name assigned to each string\n" +
                "• Elev. Offset - the vertical height offset for that zone\n" +
                "• Adj. Circuit Length - horizontal length + vertical offset\n\n" +
                "Adjusted circuit length ensures cable orders account for vertical runs between roof levels or terrain elevation changes.";

            public override string DetailedHelp =>
                "The adjustment is additive: if a string's horizontal circuit length is 150 feet and its zone offset is 30 feet, " +
                "the adjusted circuit length is 180 feet. This directly affects wire sizing and material quantities in the cable export.";
        }

        #endregion
    }
}
