/*
 * Defines a three-step module about saving and loading project setting presets. Only the second
 * step names a command to run, and none of the three overrides the primary action. The step list
 * is built on the first read of Steps and reused after that. The module lists one soft
 * prerequisite. On completion, it adds a fixed headline, one stat and a teaser to the base
 * completion data.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: Project Presets - Save and load project configurations (~3 min)
    /// </summary>
    public class ProjectPresetsModule : BaseModule
    {
        public override string ModuleId => "project-presets";
        public override string Title => "Project Presets";
        public override string SectionName => "Configuration";
        public override string Icon => "📁";
        public override int EstimatedMinutes => 3;
        public override string ConceptSummary => "Save and load complete project configurations";
        public override string ConceptExplanation => @"Project presets capture your complete configuration in a single JSON file. Load a preset to instantly configure Leaf for a specific project type.";
        public override string RealWorldContext => "Teams that work on multiple project types (rooftop residential, commercial ground mount, SolarEdge) save a preset for each. New projects start with a preset load instead of manual configuration.";

        /// <summary>
        /// A new single-item list on each read, so callers cannot change the module's prerequisite
        /// through the returned list.
        /// </summary>
        public override List<string> SoftPrerequisiteIds => new List<string> { "settings-reference" };

        /// <summary>
        /// Null until Steps is first read, then it holds the list every later read returns.
        /// </summary>
        private List<IDemoStep> _steps;
        public override List<IDemoStep> Steps
        {
            // The first get builds the step list and later gets return the same instances.
            get { if (_steps == null) _steps = CreateSteps(); return _steps; }
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order sets the step order: built-in presets first, then saving, then loading
            // and deleting.
            return new List<IDemoStep>
            {
                new BuiltInPresetsStep(),
                new SavePresetStep(),
                new LoadDeletePresetsStep()
            };
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base data is built first, so the headline and teaser set here replace any the
            // base supplied.
            var completion = base.OnModuleCompleted(state);
            completion.Headline = "Project Presets Complete";
            // A fixed string, not counted from any preset store, so it stays "3" whatever presets
            // exist on the machine.
            completion.Stats["Built-in presets"] = "3";
            completion.NextTeaser = "Next: maintain multiple designs in a single drawing with profiles";
            return completion;
        }

        #region Steps

        /// <summary>
        /// Shows text only: no command, no action override and no skip setting of its own.
        /// </summary>
        private class BuiltInPresetsStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "BuiltInPresets";
            public override string Title => "Built-In Presets";
            public override string PrimaryButtonLabel => "Continue";
            public override string Explanation => @"Leaf ships with three built-in presets:

• Rooftop - landscape panels, string inverters, EndOfSegment tags, roof installation type. Best for residential and commercial rooftop.

• Ground Mount - portrait panels, combiner box topology, ground installation type. Designed for utility-scale ground arrays.

• SolarEdge - SolarEdge mode enabled, optimizer model selection, continuous string numbering, PDF color matching. For SolarEdge Designer imports.";
            public override string DetailedHelp => "Each preset configures all settings at once: installation type, string length, tag format, label placement, hardware defaults, and detection parameters. Loading a preset overwrites your current settings completely.";
        }

        /// <summary>
        /// The only step that names a command; it does not override the primary action, so what the
        /// button does is inherited, and CanSkip lets the user pass without saving.
        /// </summary>
        private class SavePresetStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "SavePreset";
            public override string Title => "Save Your Own Preset";
            public override string CommandToExecute => "STRINGOPTIONS";
            public override string PrimaryButtonLabel => "Open Settings";
            public override bool CanSkip => true;
            public override string Explanation => @"After configuring settings for your project type, save them as a named preset:

1. Configure all settings in STRINGOPTIONS
2. Click 'Save Preset' and enter a name
3. The preset is saved as a JSON file at:
   %LOCALAPPDATA%\ObteVio\presets\[name].json

Your custom presets appear alongside built-in presets in the preset dropdown.";
            public override string DetailedHelp => "Preset files are portable. Copy a .json file from the presets folder to share configurations with team members. Place shared presets in the same folder to make them available in the dropdown.";
        }

        /// <summary>
        /// Text only, like the first step; it names no command, so loading or deleting is left to
        /// the user.
        /// </summary>
        private class LoadDeletePresetsStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "LoadDeletePresets";
            public override string Title => "Load and Delete Presets";
            public override string PrimaryButtonLabel => "Continue";
            public override string Explanation => @"Loading a preset overwrites ALL current settings with the saved values. This is a complete replacement, not a merge.

Custom presets can be deleted from the preset menu. Built-in presets (Rooftop, Ground Mount, SolarEdge) cannot be deleted - they are embedded in the plugin and always available.";
            public override string DetailedHelp => "If you accidentally load the wrong preset, there is no undo. Save your current configuration as a preset before loading a different one if you want to preserve your settings.";
        }

        #endregion
    }
}
