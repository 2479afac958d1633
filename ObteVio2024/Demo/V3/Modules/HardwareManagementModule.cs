/*
 * Describes a five-step tutorial module on the hardware databases: browsing inverters, adding
 * custom inverters and modules, editing entries, and the fields that are filled from the selected
 * inverter. Like the other modules, it pairs fixed descriptive properties with a step list that is
 * built once on first read and then reused. Each nested step supplies only its number, title,
 * button label and text, and none overrides a command or an action. On completion it takes the
 * base completion data and sets a headline, a teaser and a topic count.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: Hardware Management — adding and managing inverter/module databases
    /// </summary>
    public class HardwareManagementModule : BaseModule
    {
        /// <summary>
        /// Cache for the step list. It stays null until Steps is first read and is then reused for
        /// the life of the module object.
        /// </summary>
        private List<IDemoStep> _steps;

        /// <summary>
        /// Other modules refer to this module by this id string, so renaming it breaks any list
        /// that mentions it.
        /// </summary>
        public override string ModuleId => "hardware-management";
        public override string Title => "Hardware Management";
        public override string SectionName => "Hardware & Sizing";
        public override string Icon => "\u2699";
        /// <summary>
        /// The estimate is a whole number of minutes set by hand. It is not derived from the five
        /// steps.
        /// </summary>
        public override int EstimatedMinutes => 6;
        public override string ConceptSummary => "Add and manage inverters, modules, and optimizers";
        public override string ConceptExplanation =>
            "Leaf's hardware databases contain inverters and modules from major manufacturers. " +
            "You can use built-in entries or add your own. Hardware selection affects string sizing, " +
            "MPPT configuration, and optimizer compatibility.";
        public override string RealWorldContext =>
            "Adding your project's specific hardware ensures string sizing and MPPT " +
            "calculations match your actual equipment.";

        /// <summary>
        /// Builds the list on the first read and returns the same cached instance afterwards, so
        /// step objects and their order stay stable across calls.
        /// </summary>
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
            // The position in this list is the presentation order. StepNumber 1 to 5 in each
            // nested class is written by hand to match it, so reordering here means renumbering
            // those classes.
            return new List<IDemoStep>
            {
                new BrowseInverterDatabaseStep(),
                new AddCustomInverterStep(),
                new AddCustomModuleStep(),
                new EditExistingHardwareStep(),
                new AutoPopulationStep()
            };
        }

        /// <summary>
        /// The base class fills the shared completion fields first. This override then replaces the
        /// headline and teaser and writes the topic count through the Stats indexer, which
        /// overwrites rather than throws if the key already exists.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var result = base.OnModuleCompleted(state);
            result.Headline = "Hardware Management Complete";
            // Five matches the number of steps that CreateSteps returns, but it is a literal and
            // not Steps.Count, so it must be updated by hand with any change to that list.
            result.Stats["Topics covered"] = "5";
            result.NextTeaser = "Next: learn how string sizing uses your hardware specs";
            return result;
        }

        /// <summary>
        /// Step 1: Browse Inverter Database
        /// </summary>
        private class BrowseInverterDatabaseStep : BaseStep
        {
            /// <summary>
            /// All five steps use Continue as the primary label and leave CanSkip alone. This
            /// differs from the skippable steps in the profile and homerun modules.
            /// </summary>
            public override int StepNumber => 1;
            public override string StepName => "BrowseInverterDatabase";
            public override string Title => "Browse Inverter Database";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Open BranchSettings and find the Inverter dropdown. Type part of a manufacturer or model name to filter the list.\n\n" +
                "When you select an inverter, the spec summary shows its key electrical parameters: Max DC Voltage, MPPT count, and DC inputs per MPPT.";

            /// <summary>
            /// The backslashes are doubled because this is a regular string literal, so the text
            /// shows single backslashes in the path. The environment variable appears as literal
            /// text and is not expanded here.
            /// </summary>
            public override string DetailedHelp =>
                "Database sources:\n\n" +
                "• Inverters: SQLite database at %LOCALAPPDATA%\\ObteVio\\inverter_database.db\n" +
                "• Modules: CEC (California Energy Commission) embedded resource plus custom entries\n" +
                "• Optimizers: SQLite database shared with inverters";
        }

        /// <summary>
        /// Step 2: Add a Custom Inverter
        /// </summary>
        private class AddCustomInverterStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "AddCustomInverter";
            public override string Title => "Add a Custom Inverter";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Each field line is a separate concatenated literal ending in a newline, so adding a
            /// field means adding one more line in the same pattern.
            /// </summary>
            public override string Explanation =>
                "Click 'Add Inverter' to open the inverter entry form. Fields:\n\n" +
                "• Company / Series / Model Name - concatenated as the full name\n" +
                "• Maximum DC Power (kW) - nameplate DC input rating\n" +
                "• Maximum DC Voltage (V) - absolute max, determines string length ceiling\n" +
                "• Minimum DC Voltage for Feed (V) - startup voltage, determines string length floor\n" +
                "• MPPT Voltage Range (min~max V) - operating range\n" +
                "• Number of MPPT Trackers - independent channels\n" +
                "• DC Inputs per MPPT - physical string connections per channel\n" +
                "• Maximum AC Power (kW) - output rating\n" +
                "• Nominal AC Voltage (V) - grid voltage (480, 600, etc.)\n" +
                "• Maximum AC Current (A)";

            /// <summary>
            /// Repeats the database path that BrowseInverterDatabaseStep's help gives, so the two
            /// strings must change together.
            /// </summary>
            public override string DetailedHelp =>
                "Required fields are flagged in red if left blank: Max DC Voltage, Number of MPPT Trackers, " +
                "and DC Inputs per MPPT. Custom entries are saved to the local SQLite database at %LOCALAPPDATA%\\ObteVio\\inverter_database.db.";
        }

        /// <summary>
        /// Step 3: Add a Custom Module
        /// </summary>
        private class AddCustomModuleStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "AddCustomModule";
            public override string Title => "Add a Custom Module";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Only Pmax and Voc are marked as required in this text. Voc is singled out because
            /// string length depends on it, which is the sizing topic named in this module's
            /// completion teaser.
            /// </summary>
            public override string Explanation =>
                "Click 'Add Module' to open the module entry form. Fields:\n\n" +
                "• Manufacturer / Model - concatenated as the full name\n" +
                "• Pmax (W) - STC power rating (required)\n" +
                "• Voc (V) - open-circuit voltage (required) - determines string length\n" +
                "• Vpmax (V) - voltage at max power point\n" +
                "• Ipmax (A) - current at max power point (not Isc)\n" +
                "• BVoc - temperature coefficient of Voc in %/°C (negative, typically -0.26 to -0.35)";

            /// <summary>
            /// The worked example holds: -132.5 / 1000 = -0.1325 V/°C. Dividing by 49.7 V gives
            /// about -0.002666, and multiplying by 100 gives -0.2666, shown rounded to -0.267 %/°C.
            /// </summary>
            public override string DetailedHelp =>
                "BVoc conversion: if your datasheet gives mV/°C, convert to %/°C:\n" +
                "(%/°C) = (mV/1000) / Voc × 100\n\n" +
                "Example: -132.5 mV/°C with Voc = 49.7V:\n" +
                "(-132.5/1000) / 49.7 × 100 = -0.267 %/°C";
        }

        /// <summary>
        /// Step 4: Edit Existing Hardware
        /// </summary>
        private class EditExistingHardwareStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "EditExistingHardware";
            public override string Title => "Edit Existing Hardware";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Describes the name fields as locked on edit. Nothing in this step enforces that
            /// lock; the step only supplies text.
            /// </summary>
            public override string Explanation =>
                "Select an inverter or module, then click 'View/Edit' to open its form.\n\n" +
                "Manufacturer and model fields are locked on edit - change electrical parameters only. " +
                "This prevents accidental renaming that would break references in saved projects.";

            public override string DetailedHelp =>
                "If you need to change a manufacturer or model name, add a new entry with the correct name " +
                "and delete the old one. Existing projects referencing the old name will prompt you to re-select hardware.";
        }

        /// <summary>
        /// Step 5: Understanding Auto-Population
        /// </summary>
        private class AutoPopulationStep : BaseStep
        {
            public override int StepNumber => 5;
            public override string StepName => "AutoPopulation";
            public override string Title => "Understanding Auto-Population";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// The values filled in here correspond to the Number of MPPT Trackers and DC Inputs
            /// per MPPT fields that AddCustomInverterStep lists for the entry form.
            /// </summary>
            public override string Explanation =>
                "When you select an inverter, the MPPT count and Strings/MPPT fields auto-fill and become read-only. " +
                "These values come from the inverter's datasheet.\n\n" +
                "Clear the inverter selection to manually set MPPT count and Strings/MPPT for custom configurations.";

            public override string DetailedHelp =>
                "Auto-populated fields are grayed out in BranchSettings to indicate they are hardware-defined. " +
                "The solver uses these values to determine how many strings each inverter can accept and " +
                "how they are distributed across MPPT channels.";
        }
    }
}
