/*
 * Explains string-length sizing as a guided module of four steps, softly dependent on the
 * hardware-management module. Only the first step has a command, which opens the string sizer and
 * can be skipped. The other three steps only display explanations of results, the temperature
 * formula and how results are saved. As in the other modules, the step list is created once on
 * first read, and completion replaces the headline, one stat and the teaser in the base summary.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// String sizing module explaining how Leaf calculates the maximum number
    /// of panels per string based on NEC 690.7(A)(3). Covers the five design
    /// standards, input parameters, and how results feed into the string
    /// generation workflow.
    /// </summary>
    public class StringSizingModule : BaseModule
    {
        /// <summary>
        /// Null until Steps is first read, and then holds the four step instances.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "string-sizing";
        public override string Title => "String Sizing";
        public override string SectionName => "Hardware & Sizing";
        public override string Icon => "⚡";
        public override int EstimatedMinutes => 7;
        public override string ConceptSummary => "Calculate string lengths per NEC 690.7(A)(3)";
        public override string ConceptExplanation =>
            "NEC 690.7(A)(3) limits the number of modules per string based on " +
            "cold-weather Voc rise. As temperature drops, Voc rises, and fewer " +
            "modules fit within the inverter's DC voltage limit. Leaf's StringSizer " +
            "calculates this for 5 design standards, each using different " +
            "temperature assumptions.";
        public override string RealWorldContext =>
            "Each standard uses different temperature assumptions. " +
            "Your AHJ or project requirements may specify which to use.";

        /// <summary>
        /// The expression body builds a new list on every read, so changes made by callers to the
        /// returned list are lost.
        /// </summary>
        public override List<string> SoftPrerequisiteIds => new List<string> { "hardware-management" };
        /// <summary>
        /// Creates the steps on first access only and returns the cached list after that.
        /// </summary>
        public override List<IDemoStep> Steps
        {
            get
            {
                if (_steps == null)
                    _steps = CreateSteps();
                return _steps;
            }
        }

        /// <summary>
        /// Order follows the sizing workflow: inputs, results, temperature effect, and then what is
        /// saved.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new InputParametersStep(),
                new InterpretResultsStep(),
                new TemperatureEffectsStep(),
                new PersistedResultsStep()
            };
        }

        /// <summary>
        /// Replaces only the headline, one stat and the teaser, and leaves the other base fields as
        /// they are.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            data.Headline = "String Sizing Complete";
            // A hand-written count that matches the five standards listed in step 2. It is not
            // derived from code.
            data.Stats["Design standards covered"] = "5";
            data.NextTeaser = "Next: learn how optimizer-based systems change the sizing constraint";
            return data;
        }

        #region Steps

        /// <summary>
        /// Step 1: Walk through StringSizer input parameters.
        /// </summary>
        private class InputParametersStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "InputParameters";
            public override string Title => "Input Parameters";

            /// <summary>
            /// Only step 1 sets a command. Steps 2 to 4 only show text and keep BaseStep's default
            /// for CanSkip.
            /// </summary>
            public override string CommandToExecute => "STRINGSIZER";
            public override string PrimaryButtonLabel => "Open String Sizer";
            public override bool CanSkip => true;

            /// <summary>
            /// Notes that the demo used a preset length, the same preset that the generation
            /// module's solve step mentions.
            /// </summary>
            public override string Explanation =>
                "In the demo, we used preset string lengths. In production, run " +
                "STRINGSIZER before SOLVE to calculate the correct value for your " +
                "location and hardware.\n\n" +
                "StringSizerInputForm fields:\n\n" +
                "• Zip Code - fetches local weather data. Location determines minimum " +
                "temperature, which determines worst-case Voc.\n" +
                "• Module Selection - CEC database or custom. Key values: Voc (base " +
                "voltage), BVoc (temp coefficient).\n" +
                "• Inverter Selection - determines MaxDCVoltage ceiling. SolarEdge " +
                "triggers optimizer mode.\n" +
                "• Racking Configuration - Array Type (Fixed Tilt vs Tracker), " +
                "Thermal Model (open_rack_glass_polymer, close_mount, " +
                "insulated_back), Tilt/Azimuth or GCR settings.";

            /// <summary>
            /// Describes the external call and the thermal models as text only. No request is made
            /// from this step.
            /// </summary>
            public override string DetailedHelp =>
                "The API call goes to api.stringsizing.example/string-length with your " +
                "Auth0 token. The thermal model affects how cell temperature is " +
                "estimated from ambient - open rack has the best airflow and " +
                "lowest cell temps, insulated back has the worst airflow and " +
                "highest cell temps.";
        }

        /// <summary>
        /// Step 2: Interpret the string length result and design standards.
        /// </summary>
        private class InterpretResultsStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "InterpretResults";
            public override string Title => "Interpret Results";

            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Lists the standards in the same order and number (five) that the completion stat
            /// reports.
            /// </summary>
            public override string Explanation =>
                "The result form shows your string length for 5 design standards. " +
                "Switch between them in the dropdown - the selected value persists " +
                "for your design.\n\n" +
                "• Standard - default PVTools temperature model. Most commonly used.\n" +
                "• Conservative - extra safety margin, assumes higher cell temps, " +
                "shorter strings.\n" +
                "• Day-Temp - uses NOAA daily maximum temperatures by zip code. " +
                "Regional variation.\n" +
                "• NSRDB - National Solar Resource Database hourly simulation. Often " +
                "yields longer strings.\n" +
                "• ASHRAE - most conservative, theoretical peak temperature " +
                "calculation.";

            public override string DetailedHelp =>
                "The result form layout:\n\n" +
                "• Hero panel (right): large string length number with design standard " +
                "dropdown\n" +
                "• Module Electrical Data card: Voc, Isc, Pmp, Vmp, Imp, temperature " +
                "coefficients\n" +
                "• Inverter Specs card: DC specs (Pmax, Vmax, Vstart, MPPT range) and " +
                "AC specs\n" +
                "• NEC citation: 'All values calculated in accordance with NEC " +
                "690.7(A)(3)'";
        }

        /// <summary>
        /// Step 3: Explain how temperature affects max modules per string.
        /// </summary>
        private class TemperatureEffectsStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "TemperatureEffects";
            public override string Title => "Temperature Effects";

            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// As an illustration of the formula: a MaxDCVoltage of 600 with an adjusted Voc of 40
            /// gives floor(600 / 40) = 15 modules. A higher adjusted Voc lowers that result.
            /// </summary>
            public override string Explanation =>
                "Colder climates mean higher Voc, which means fewer modules per " +
                "string. This is counterintuitive - cold weather increases voltage, " +
                "risking the inverter's DC input limit.\n\n" +
                "The formula:\n" +
                "Max Modules = floor(MaxDCVoltage / (Voc + (Tmin − 25) × BVoc/1000))\n\n" +
                "When Tmin drops below 25°C, the temperature correction is negative, " +
                "making the denominator larger (higher adjusted Voc), so fewer modules " +
                "fit.";

            /// <summary>
            /// Works through the coefficient as a percentage per degree: a drop of 45 degrees times
            /// 0.29 percent gives about 13 percent.
            /// </summary>
            public override string DetailedHelp =>
                "BVoc is the temperature coefficient of Voc, given in %/°C (always " +
                "negative for silicon modules). A typical value is -0.29 %/°C. At " +
                "-20°C ambient, that is a 45°C drop from STC (25°C), increasing Voc " +
                "by about 13%. A 15-module string at STC might exceed the inverter's " +
                "voltage limit in those conditions.";
        }

        /// <summary>
        /// Step 4: Show that results feed into settings and CableSchedule.
        /// </summary>
        private class PersistedResultsStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "PersistedResults";
            public override string Title => "Persisted Results";

            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Names NumPanelsInSequence as the saved setting. This module itself only displays the
            /// text and writes nothing.
            /// </summary>
            public override string Explanation =>
                "When you close the result form, the string length is saved to your " +
                "project settings (NumPanelsInSequence). This value is used by SOLVE, " +
                "shown in BranchSettings, and exported in cable schedules.\n\n" +
                "Module electrical data (Vmp, Pmp, Imp, Voc, BVoc) is also persisted " +
                "for downstream calculations like cable sizing and power summaries.";

            public override string DetailedHelp =>
                "You can override the string length manually in BranchSettings at " +
                "any time. Running STRINGSIZER again will recalculate and overwrite " +
                "the saved value. The last-used design standard is also remembered.";
        }

        #endregion
    }
}
