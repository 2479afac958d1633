/*
 * Defines a three-step, explanation-only module about how exported cable lengths feed an
 * engineer's wire-sizing work. Steps is filled lazily on first read. Only the last of the three
 * steps names a command, and none of them overrides validation or a primary action. The module
 * leaves the hard prerequisite list at the base's empty default and names cable-export only as a
 * soft prerequisite. Its completion data adds a fixed topic count to the base result.
 */
using ObteVio.Demo.Steps;
using System.Collections.Generic;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Cable Sizing Concepts module - explains what cable sizing engineers need from export.
    /// </summary>
    public class CableSizingConceptsModule : BaseModule
    {
        /// <summary>
        /// Holds the step list after the first read of Steps; it is null before that.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "cable-sizing-concepts";
        public override string Title => "Cable Sizing Concepts";
        public override string SectionName => "Hardware & Sizing";
        public override string Icon => "⎔";
        public override int EstimatedMinutes => 3;
        public override string ConceptSummary => "How cable export data feeds your engineer's sizing calculations";

        public override string ConceptExplanation =>
            "Cable sizing determines wire gauge based on NEC ampacity tables, voltage drop limits, " +
            "and short-circuit protection. Leaf exports the circuit lengths - your engineer uses " +
            "those lengths with NEC 310 tables to determine wire gauge.";

        public override string RealWorldContext =>
            "Your EE will run these calculations. Leaf gives them accurate lengths so they don't " +
            "have to scale off drawings.";

        /// <summary>
        /// Soft list only; HardPrerequisiteIds is not overridden, so the hard list stays the base's
        /// fresh empty one.
        /// </summary>
        public override List<string> SoftPrerequisiteIds => new List<string> { "cable-export" };

        public override List<IDemoStep> Steps
        {
            get
            {
                // The first access builds the list, and every later access returns the same three
                // instances, so BaseModule.TotalSteps reads 3.
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            // Order here is the presentation order and matches the StepNumber values 1, 2 and 3
            // declared in each step.
            return new List<IDemoStep>
            {
                new WhatCableExportProvidesStep(),
                new VoltageDropBasicsStep(),
                new CableSizingToolOverviewStep()
            };
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base call first records elapsed module time in state.ModuleTimesSeconds, then
            // supplies the object whose default headline, Title plus " Complete", is overwritten
            // on the next line.
            ModuleCompletionData completion = base.OnModuleCompleted(state);
            completion.Headline = "Cable Sizing Concepts Complete";
            // A fixed string, not derived from Steps.Count; it reads "3" only because CreateSteps
            // lists three steps, so changing the step list does not update it.
            completion.Stats["Topics covered"] = "3";
            completion.NextTeaser = "Next: explore configuration options in Settings Deep Dive";
            return completion;
        }

        #region Step Definitions

        /// <summary>
        /// Step 1: Explain the 3 data points engineers need and why this is different from planning.
        /// </summary>
        private class WhatCableExportProvidesStep : BaseStep
        {
            /// <summary>
            /// Pure text step: it has no command and no validation, only the Continue label and two
            /// text blocks.
            /// </summary>
            public override int StepNumber => 1;
            public override string StepName => "WhatCableExportProvides";
            public override string Title => "What Cable Export Provides";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "The cable export (Module 9) gives circuit lengths in feet. For each circuit, your engineer needs:\n\n" +
                "• Length - from the export table\n" +
                "• Current - from module Isc (with NEC 690.8(A) 1.25× factor)\n" +
                "• Voltage - from Vmp × string length\n\n" +
                "These three values determine wire gauge per NEC ampacity tables.";

            public override string DetailedHelp =>
                "NEC 690.8(A) requires that conductors handle at least 1.25 × Isc for continuous duty. " +
                "This safety factor accounts for sustained peak production conditions. " +
                "The export table provides the length; current and voltage come from the module and string configuration.";
        }

        /// <summary>
        /// Step 2: Explain the voltage drop formula and what the engineer calculates.
        /// </summary>
        private class VoltageDropBasicsStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "VoltageDropBasics";
            public override string Title => "Voltage Drop Basics";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// The formula is display text only; no voltage drop is computed anywhere in this
            /// module.
            /// </summary>
            public override string Explanation =>
                "What your engineer calculates:\n\n" +
                "VD = 2 × Length(ft) × Current(A) × Resistance(Ω/1000ft) / Voltage(V)\n\n" +
                "NEC recommended limits:\n\n" +
                "• Feeder circuits ≤ 3%\n" +
                "• Branch circuits ≤ 2%\n" +
                "• Combined (feeder + branch) ≤ 5%\n\n" +
                "Longer homeruns mean more voltage drop, which may require larger wire gauge.";

            public override string DetailedHelp =>
                "Key variables in the voltage drop calculation:\n\n" +
                "• Conductor material - copper has lower resistance than aluminum\n" +
                "• Insulation type - THWN, XHHW, USE-2 have different temperature ratings\n" +
                "• Temperature rating - higher-rated insulation allows smaller gauge at the same ampacity\n\n" +
                "The '2×' in the formula accounts for the round-trip distance (out and back).";
        }

        /// <summary>
        /// Step 3: Teach where to open the cable sizing tool.
        /// </summary>
        private class CableSizingToolOverviewStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "CableSizingToolOverview";
            public override string Title => "Cable Sizing Tool Overview";
            /// <summary>
            /// The only step in this module with a CommandToExecute and CanSkip set; with no
            /// ExecutePrimaryAction override, the inherited BaseStep behavior decides what the Open
            /// Cable Export button does.
            /// </summary>
            public override string CommandToExecute => "CABLEEXPORT";
            public override string PrimaryButtonLabel => "Open Cable Export";
            public override bool CanSkip => true;

            public override string Explanation =>
                "The standalone cable sizing tool provides NEC-compliant wire sizing with ampacity lookup, " +
                "voltage drop calculation, and short-circuit analysis. It reads string data from the plugin's " +
                "exports.\n\n" +
                "Leaf exports cable lengths. The engineer does the sizing.";

            public override string DetailedHelp =>
                "The cable sizing tool is a separate application that imports the Excel export from CABLEEXPORT. " +
                "It applies NEC 310 ampacity tables, calculates voltage drop for each circuit, and produces a " +
                "wire schedule with recommended gauge, conduit size, and protection ratings.";
        }

        #endregion
    }
}
