/*
 * Describes a four-step tutorial module on keeping several electrical designs in one drawing, as
 * fixed descriptive text plus a step list built on first read and then reused. Callers read Steps
 * to get the ordered step objects. Each step is a nested BaseStep subclass that supplies its
 * number, title, button label and explanatory text. When the module finishes, OnModuleCompleted
 * takes the base completion data and overwrites the headline, the teaser and a topic count. The
 * cached step list is the module's only field.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: Design Profiles — creating and switching between profiles
    /// </summary>
    public class DesignProfilesModule : BaseModule
    {
        /// <summary>
        /// Cache for the step list. It stays null until Steps is first read, then holds the same
        /// list for the life of the module object.
        /// </summary>
        private List<IDemoStep> _steps;

        /// <summary>
        /// Modules name one another by id strings like this one in their prerequisite and
        /// invalidation lists. Renaming it breaks any such list that mentions it.
        /// </summary>
        public override string ModuleId => "design-profiles";
        public override string Title => "Design Profiles";
        public override string SectionName => "Configuration";
        public override string Icon => "\U0001F4C4";
        public override int EstimatedMinutes => 4;
        public override string ConceptSummary => "Multiple designs within a single drawing file";
        /// <summary>
        /// The text is joined from literals at compile time. The A_String layer name quoted here
        /// follows the same prefix scheme that LayerResolutionStep lists.
        /// </summary>
        public override string ConceptExplanation =>
            "Design profiles let you maintain multiple complete electrical designs within a single drawing. " +
            "Each profile gets prefixed layers (A_String, B_String...) and its own saved state. " +
            "Switch between profiles to compare designs.";
        public override string RealWorldContext =>
            "Present Option A and Option B to a client without duplicating the drawing file. " +
            "Each profile preserves its own strings, inverter assignments, MPPT balancing, " +
            "zone heights, and ReOpt results independently.";

        /// <summary>
        /// Builds the step list on first access and returns the cached instance afterwards, so
        /// every caller gets the same step objects in the same order.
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
            // The order here is the presentation order. Each step's StepNumber (1 to 4) is written
            // by hand to match its position, so reordering or inserting a step means renumbering
            // the steps.
            return new List<IDemoStep>
            {
                new WhyProfilesExistStep(),
                new CreatingProfileStep(),
                new SwitchingProfilesStep(),
                new LayerResolutionStep()
            };
        }

        /// <summary>
        /// Lets the base class fill the shared completion fields first, then replaces the
        /// module-specific ones. Assigning through the Stats indexer overwrites any value the base
        /// stored under the same key instead of throwing.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var result = base.OnModuleCompleted(state);
            result.Headline = "Design Profiles Complete";
            // Hard-coded to the four steps in CreateSteps. It is a literal, not Steps.Count, so it
            // must be kept in step with any change to that list.
            result.Stats["Topics covered"] = "4";
            result.NextTeaser = "Next: add elevation zones for multi-level roofs";
            return result;
        }

        /// <summary>
        /// Step 1: Why Profiles Exist
        /// </summary>
        private class WhyProfilesExistStep : BaseStep
        {
            /// <summary>
            /// Step numbers are one-based, unlike the zero-based stepIndex that drawing-action
            /// hooks such as those in HomerunRoutingModule receive.
            /// </summary>
            public override int StepNumber => 1;
            public override string StepName => "WhyProfilesExist";
            public override string Title => "Why Profiles Exist";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Design profiles solve a common problem: you need to compare different design options " +
                "on the same drawing without starting over.\n\n" +
                "Common use cases:\n\n" +
                "• Compare two inverter brands on the same roof layout\n" +
                "• Present Option A (standard) and Option B (value-engineered) to a client\n" +
                "• Try conservative vs aggressive string lengths on the same panels\n\n" +
                "Each profile has independent string/inverter counts, MPPT assignments, " +
                "elevation zones, L2 mappings, and ReOpt results.";

            /// <summary>
            /// LEAFPROPERTIESWRITE appears only in help text. This step does not override
            /// CommandToExecute.
            /// </summary>
            public override string DetailedHelp =>
                "Profiles are stored in the drawing file via LEAFPROPERTIESWRITE. " +
                "They persist across sessions and can be switched at any time " +
                "without losing work.";
        }

        /// <summary>
        /// Step 2: Creating a Profile
        /// </summary>
        private class CreatingProfileStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "CreatingProfile";
            public override string Title => "Creating a Profile";
            /// <summary>
            /// Of the four steps, only this one names a command, and it is also the only one here
            /// that sets CanSkip.
            /// </summary>
            public override string CommandToExecute => "LEAFPROFILE";
            public override string PrimaryButtonLabel => "Open Profile Manager";
            public override bool CanSkip => true;

            /// <summary>
            /// The prefix sequence (A to Z, then P1, P2) is described in text only. Nothing in this
            /// module assigns prefixes.
            /// </summary>
            public override string Explanation =>
                "When you create a new profile:\n\n" +
                "• Auto-assigns a prefix: A → Z, then P1, P2, etc.\n" +
                "• Captures current ProjectPreset (all settings) and drawing state " +
                "(counters, zones, L2 mappings)\n" +
                "• Optional: 'Adopt existing' renames current non-prefixed layers " +
                "(String → A_String, Panel Group → A_Panel Group)\n" +
                "• The new profile becomes the active profile\n\n" +
                "Use LEAFPROFILE or the DesignProfileManager to create and manage profiles.";

            public override string DetailedHelp =>
                "Adopting existing layers is recommended when creating your first profile. " +
                "It converts your current work into Profile A so nothing is lost. " +
                "Subsequent profiles start fresh with their own prefix.";
        }

        /// <summary>
        /// Step 3: Switching Profiles
        /// </summary>
        private class SwitchingProfilesStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "SwitchingProfiles";
            public override string Title => "Switching Profiles";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Switching between profiles is a multi-step process that happens automatically:\n\n" +
                "1. Current profile saved - state and settings captured\n" +
                "2. Current profile's layers frozen - entities become invisible\n" +
                "3. Target profile's layers thawed - entities become visible\n" +
                "4. Settings restored from target's saved ProjectPreset\n" +
                "5. Drawing state restored - string/inverter counters, zones, L2 assignments\n" +
                "6. Session caches rebuilt\n\n" +
                "The viewport updates to show only the target profile's design.";

            public override string DetailedHelp =>
                "Switching is non-destructive. Both profiles retain their complete state. " +
                "You can switch back and forth as many times as needed.";
        }

        /// <summary>
        /// Step 4: Layer Resolution
        /// </summary>
        private class LayerResolutionStep : BaseStep
        {
            /// <summary>
            /// This is the last step of the module. Its text lists the eight layers that receive a
            /// profile prefix, using A_ as the sample prefix.
            /// </summary>
            public override int StepNumber => 4;
            public override string StepName => "LayerResolution";
            public override string Title => "Layer Resolution";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "When a profile is active, Leaf automatically prefixes layer names. " +
                "You don't need to change layer names manually.\n\n" +
                "Affected layers:\n\n" +
                "• String → A_String\n" +
                "• Panel Group → A_Panel Group\n" +
                "• Feeder → A_Feeder\n" +
                "• HOMERUN-TRUNK → A_HOMERUN-TRUNK\n" +
                "• HOMERUN-BRANCH → A_HOMERUN-BRANCH\n" +
                "• Optimizers → A_Optimizers\n" +
                "• LEAF-ZONEHEIGHT → A_LEAF-ZONEHEIGHT\n" +
                "• Inverters → A_Inverters";

            /// <summary>
            /// The HOMERUN-TRUNK and HOMERUN-BRANCH names listed here are the same layer names that
            /// HomerunRoutingModule's step text describes, so both texts need to agree if layer
            /// naming changes.
            /// </summary>
            public override string DetailedHelp =>
                "Layer resolution is transparent to all commands. SOLVE creates strings on " +
                "'A_String' when Profile A is active, and 'B_String' when Profile B is active. " +
                "This keeps designs completely isolated within the same drawing file.";
        }
    }
}
