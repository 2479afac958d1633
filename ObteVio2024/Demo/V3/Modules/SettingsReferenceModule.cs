/*
 * Presents the configuration settings as a read-only guided module. The module describes itself
 * through overridden metadata properties and serves five nested informational steps from a list
 * that is built lazily. Two of the steps name a settings command the host can run from the primary
 * button. The other three steps only show text. When the module finishes, it takes the base
 * completion summary and writes its own headline, category count and teaser into it.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Settings reference module explaining every STRINGOPTIONS configuration setting
    /// in a narrative form. Steps are concept-rich with no hands-on execution required.
    /// </summary>
    public class SettingsReferenceModule : BaseModule
    {
        /// <summary>
        /// Holds the step list after the first read of Steps; it stays null until then.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "settings-reference";
        public override string Title => "Settings Reference";
        public override string SectionName => "Configuration";
        public override string Icon => "⚙";
        public override int EstimatedMinutes => 4;
        public override string ConceptSummary => "Every setting in STRINGOPTIONS explained";

        public override string ConceptExplanation =>
            "STRINGOPTIONS (or BRANCHOPTIONS) controls everything from panel detection " +
            "to tag formatting. Understanding each setting lets you configure Leaf " +
            "for any project type.";

        public override string RealWorldContext =>
            "Most users start with a preset and only change a few settings. " +
            "Knowing what each setting does helps you troubleshoot when panel detection " +
            "or stringing doesn't match your expectations.";

        /// <summary>
        /// Returns the same list instance on every read after the first, so any per-step state in
        /// those objects lasts for the life of this module object.
        /// </summary>
        public override List<IDemoStep> Steps
        {
            get
            {
                // The list is built on the first access only. Later reads skip CreateSteps.
                if (_steps == null)
                    _steps = CreateSteps();
                return _steps;
            }
        }

        /// <summary>
        /// List order is the presentation order. Each step's StepNumber matches its position here,
        /// counting from 1 through 5.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new PanelDetectionSettingsStep(),
                new StringConfigurationStep(),
                new TagConfigurationStep(),
                new HardwareConfigurationStep(),
                new GuidedModeStep()
            };
        }

        /// <summary>
        /// Starts from the base completion data so that shared fields stay filled in, then
        /// overrides the headline, one stat and the teaser for this module.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            data.Headline = "Settings Reference Complete";
            // The literal "5" is not computed from the list. It happens to match the five steps in
            // CreateSteps, so it has to be edited by hand if steps are added or removed.
            data.Stats["Setting categories"] = "5";
            data.NextTeaser = "Next: save your configuration as a reusable preset";
            return data;
        }

        #region Steps

        /// <summary>
        /// Step 1: Panel Detection settings.
        /// </summary>
        private class PanelDetectionSettingsStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "PanelDetectionSettings";
            public override string Title => "Panel Detection Settings";

            /// <summary>
            /// The primary button here runs BRANCHOPTIONS, while step 5 runs STRINGOPTIONS. The
            /// module's explanation treats both names as opening the same settings.
            /// </summary>
            public override string CommandToExecute => "BRANCHOPTIONS";
            public override string PrimaryButtonLabel => "Open Settings";
            /// <summary>
            /// Only steps 1 and 5 override CanSkip. Steps 2 to 4 keep whatever BaseStep returns.
            /// </summary>
            public override bool CanSkip => true;

            public override string Explanation =>
                "These settings control how PANELGROUPCREATE finds and groups panels:\n\n" +
                "• Installation Design (Roof/Ground) - changes detection logic for " +
                "landscape vs portrait orientation\n" +
                "• Max Panel Gap - maximum distance between panels to be grouped " +
                "together (in drawing units)\n" +
                "• Alignment Tolerance - how misaligned panels can be and still " +
                "form a row\n" +
                "• Extract from Blocks - enables detection of panels inside block " +
                "definitions (essential for ground mount)\n" +
                "• Module Layer - the layer name where your panel entities live";

            /// <summary>
            /// This troubleshooting text is ordered so the user checks the layer name before the
            /// block-extraction option.
            /// </summary>
            public override string DetailedHelp =>
                "If PANELGROUPCREATE finds 0 panels, check Module Layer first. " +
                "It must match your drawing's panel layer exactly. For ground mount " +
                "drawings with racking blocks, enable Extract from Blocks.";
        }

        /// <summary>
        /// Step 2: String configuration settings.
        /// </summary>
        private class StringConfigurationStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "StringConfiguration";
            public override string Title => "String Configuration";

            /// <summary>
            /// No CommandToExecute is set, so this step only displays text. The same holds for
            /// steps 3 and 4.
            /// </summary>
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Controls how strings are drawn and labeled:\n\n" +
                "• String Layer - layer name for string polylines (default: 'String')\n" +
                "• String Width - polyline width for string connections\n" +
                "• Tag Height - text height for string labels\n" +
                "• Label Placement - EndOfSegment places tags at string endpoints, " +
                "AlongSegment places them along the middle of the string path";

            public override string DetailedHelp =>
                "If tags overlap near inverters, increase Tag Height or switch to " +
                "AlongSegment placement. String Width affects visual clarity but " +
                "not electrical calculations.";
        }

        /// <summary>
        /// Step 3: Tag configuration settings.
        /// </summary>
        private class TagConfigurationStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "TagConfiguration";
            public override string Title => "Tag Configuration";

            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "String tags are assembled from three configurable components:\n\n" +
                "• Inverter number (Inv#) - which inverter the string is assigned to\n" +
                "• String number (String#) - sequential string ID within the inverter\n" +
                "• MPPT number (MPPT#) - which MPPT input the string connects to\n\n" +
                "Each component can be separated by configurable delimiters " +
                "(e.g., dash, dot, slash). The tag format controls how labels " +
                "appear on your drawings.";

            /// <summary>
            /// The example here uses dashes. The string generation module's tag step uses dots in
            /// the same Inverter-MPPT-String order.
            /// </summary>
            public override string DetailedHelp =>
                "Example tag: '1-A-3' means Inverter 1, MPPT A, String 3. " +
                "The delimiter and ordering are configurable in STRINGOPTIONS. " +
                "Some firms use dots (1.A.3) or slashes (1/A/3) to match " +
                "their standard sheet notes.";
        }

        /// <summary>
        /// Step 4: Hardware configuration settings.
        /// </summary>
        private class HardwareConfigurationStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "HardwareConfiguration";
            public override string Title => "Hardware Configuration";

            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Hardware-related settings that affect stringing and inverter assignment:\n\n" +
                "• String Length - panels per string (use STRINGSIZER to calculate)\n" +
                "• MPPT Count - auto-populated when you select an inverter\n" +
                "• Strings per MPPT - auto-populated from inverter specs\n" +
                "• Combiner Box - enables combiner box topology for ground mount\n" +
                "• L2 Mapping - secondary distribution panel assignment\n" +
                "• SolarEdge Options - continuous numbering, optimizer model, " +
                "PDF color matching (visible only in SolarEdge mode)";

            /// <summary>
            /// The 15 mentioned here is the same preset string length that the string generation
            /// and sizing modules describe for the demo.
            /// </summary>
            public override string DetailedHelp =>
                "Don't manually set String Length to the demo default (15) on " +
                "real projects. Always run STRINGSIZER first - it calculates " +
                "the correct length based on your hardware specs, location, " +
                "and design standard.";
        }

        /// <summary>
        /// Step 5: Guided mode tour.
        /// </summary>
        private class GuidedModeStep : BaseStep
        {
            public override int StepNumber => 5;
            public override string StepName => "GuidedMode";
            public override string Title => "Guided Mode";

            /// <summary>
            /// This is the last step. Its primary button opens the settings through STRINGOPTIONS,
            /// and it can be skipped like step 1.
            /// </summary>
            public override string CommandToExecute => "STRINGOPTIONS";
            public override string PrimaryButtonLabel => "Open Guided Mode";
            public override bool CanSkip => true;

            public override string Explanation =>
                "BranchSettings includes a 4-step guided wizard that walks through " +
                "configuration in the right order:\n\n" +
                "1. Panels - set module layer, installation type, detection parameters\n" +
                "2. Hardware - select inverter and module from the database\n" +
                "3. Strings - configure string length, MPPT layout, tag format\n" +
                "4. Panel Groups - review grouping parameters before running PANELGROUPCREATE\n\n" +
                "Guided mode is the recommended path for first-time users. " +
                "Expert users can switch to the full settings view to access all options at once.";

            public override string DetailedHelp =>
                "Open guided mode by running STRINGOPTIONS (or BRANCHOPTIONS). " +
                "The guided wizard highlights which fields are most important " +
                "and hides advanced options until you need them.";
        }

        #endregion
    }
}
