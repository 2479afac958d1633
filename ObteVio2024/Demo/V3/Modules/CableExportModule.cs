/*
 * Defines a three-step tutorial module that walks through opening the cable export form, moving
 * from its rows to drawing objects, and saving the design state. The module builds its step
 * objects once, on the first read of Steps, and hands them out in a fixed order. Because of that
 * order, the zero-based index used by the drawing-action hook lines up with each step's one-based
 * StepNumber. Before the first step it asks for DrawingAction.Extents(). On completion it extends
 * the base completion data with string, homerun and inverter totals read from the shared
 * DemoStateV3.
 */
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;
using ObteVio;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module for Cable Export and drawing object navigation.
    /// Exports cable lengths to Excel and teaches double-click navigation.
    /// </summary>
    public class CableExportModule : BaseModule
    {
        /// <summary>
        /// Cache for the step list; it stays null until Steps is first read, then holds the same
        /// three instances for the life of the module.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "cable-export";
        public override string Title => "Cable Export";
        public override string SectionName => "Core Workflow";
        public override string Icon => "⤓";
        public override int EstimatedMinutes => 3;

        public override string ConceptSummary => "Export cable schedules and navigate to drawing objects";

        public override string ConceptExplanation =>
            "The export form turns your drawing into a structured cable schedule. " +
            "Every polyline is measured, every circuit is grouped by inverter and MPPT.\n\n" +
            "This data feeds cable sizing calculations and material ordering. You can " +
            "double-click any row to zoom directly to that element in the drawing.";

        public override string RealWorldContext =>
            "In a real project, cable export is the bridge between your AutoCAD design " +
            "and the electrical engineering deliverables. The schedule provides circuit " +
            "lengths that determine wire gauge, conduit fill, and material quantities " +
            "for the BOM.";

        /// <summary>
        /// A new list is built on every read, so editing the returned list leaves this module's
        /// prerequisites unchanged; the single entry is a module id string in the same form as this
        /// module's own "cable-export".
        /// </summary>
        public override List<string> HardPrerequisiteIds => new List<string> { "homerun-routing" };

        public override List<IDemoStep> Steps
        {
            get
            {
                // The first read of Steps builds the list, and that includes an indirect read
                // through BaseModule.TotalSteps; later reads return that same list and the same
                // step instances.
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order is the walkthrough order: position 0 is OpenExportStep (StepNumber 1),
            // position 1 is the navigation step and position 2 is the save step, so reordering
            // here shifts which step GetPreStepDrawingAction targets.
            return new List<IDemoStep>
            {
                new OpenExportStep(),
                new NavigateDrawingObjectsStep(),
                new ExcelExportStep()
            };
        }

        public override DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            // The index is zero-based, so 0 means the step shown first, OpenExportStep; every
            // other index falls through to null, the same no-action result BaseModule returns.
            if (stepIndex == 0)
            {
                return DrawingAction.Extents();
            }

            return null;
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base call comes first because it adds the seconds since state.ModuleStartTime to
            // this module's entry in ModuleTimesSeconds and creates the completion object whose
            // headline is then replaced here.
            var completion = base.OnModuleCompleted(state);
            completion.Headline = "Cable Export Complete";
            // Indexer assignment adds each key or overwrites an existing one; the totals are
            // formatted with ToString, so a total of 12 appears as "12".
            completion.Stats["Strings"] = state.TotalStrings.ToString();
            completion.Stats["Homeruns"] = state.TotalHomeruns.ToString();
            completion.Stats["Inverters"] = state.TotalInverters.ToString();
            completion.NextTeaser = "Core workflow complete! Explore Hardware & Sizing modules for advanced features.";
            return completion;
        }

        #region Step Definitions

        /// <summary>
        /// Step 1: Open the cable export form (StringExport command).
        /// </summary>
        private class OpenExportStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "OpenExport";
            public override string Title => "Open Cable Export";
            public override string CommandToExecute => "CABLEEXPORT";
            public override string PrimaryButtonLabel => "Open Export";

            public override string Explanation =>
                "Open the cable export form to review your design's cable schedule.\n\n" +
                "The form displays all circuits organized by inverter and MPPT:\n\n" +
                "• **Inverter/MPPT**: Which inverter and MPPT channel (e.g., \"1A\")\n" +
                "• **Circuit**: Full circuit identifier\n" +
                "• **Which**: String or Homerun designation\n" +
                "• **Mod/String**: Panel count per string\n" +
                "• **Length (ft)**: Total cable length\n" +
                "• **Circuit Length**: Aggregated per inverter input";

            public override string DetailedHelp =>
                "The export form reads all string and homerun polylines from the drawing " +
                "and calculates their lengths. Circuit lengths are the sum of string + " +
                "homerun for each circuit.";

            /// <summary>
            /// Runs StringExport through the inherited ExecuteCommand helper and reports success at
            /// once with a completed true task; the returned value does not depend on what the user
            /// does in the form.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(cmd => cmd.StringExport());
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Step 2: Teach double-click navigation to drawing objects.
        /// </summary>
        private class NavigateDrawingObjectsStep : BaseStep
        {
            /// <summary>
            /// Text-only step: it sets no CommandToExecute and overrides neither
            /// ExecutePrimaryAction nor validation, so all it supplies is instructional text and
            /// the Continue label.
            /// </summary>
            public override int StepNumber => 2;
            public override string StepName => "NavigateDrawingObjects";
            public override string Title => "Navigate to Drawing Objects";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Double-click any row in the export form to zoom directly to that element " +
                "in the drawing.\n\n" +
                "This is a fast way to:\n\n" +
                "• Verify that a string is routed correctly\n" +
                "• Check that a homerun path is realistic\n" +
                "• Identify circuits with unusually long cable runs\n" +
                "• Find the physical location of any circuit by its ID\n\n" +
                "The viewport centers on the selected element and zooms to fit it.";

            public override string DetailedHelp =>
                "Navigation works for both string polylines and homerun polylines. The " +
                "selected row is highlighted in the form and the corresponding drawing " +
                "entity is centered in the viewport.";
        }

        /// <summary>
        /// Step 3: Export to Excel for engineering handoff.
        /// </summary>
        private class ExcelExportStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "ExcelExport";
            public override string Title => "Excel Export";
            /// <summary>
            /// CommandToExecute names the save-state command that matches the button label and
            /// DetailedHelp, while the Excel file itself comes from the form's Export button
            /// described in Explanation.
            /// </summary>
            public override string CommandToExecute => "LEAFPROPERTIESWRITE";
            public override string PrimaryButtonLabel => "Save Design State";
            /// <summary>
            /// The only step in this module marked skippable; the other two leave CanSkip at its
            /// inherited value.
            /// </summary>
            public override bool CanSkip => true;

            public override string Explanation =>
                "Click the **Export** button in the form to save a .xlsx file with 5 sheets:\n\n" +
                "• **Strings**: All string data (inverter, MPPT, panel count, length)\n" +
                "• **Homeruns**: All homerun cable paths with lengths\n" +
                "• **Circuits**: Combined string + homerun per circuit\n" +
                "• **Inverters**: Summary per inverter (total strings, total length)\n" +
                "• **Summary**: Project-level totals and statistics\n\n" +
                "This spreadsheet is the primary handoff to the engineer for cable sizing.";

            public override string DetailedHelp =>
                "⚠ Run LEAFPROPERTIESWRITE to save your design state before closing. This persists " +
                "string assignments, inverter positions, and homerun geometry so you can resume " +
                "later without re-running commands.";
        }

        #endregion
    }
}
