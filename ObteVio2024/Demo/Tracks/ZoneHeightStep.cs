using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using ObteVio;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Last step: Elevation Zones (optional)
    /// Opens the ZoneHeight dialog for managing elevation zones.
    /// Users create named zones and assign strings to them, which adds
    /// vertical offsets to circuit length calculations (appears as +/-
    /// values in the Cable Export). Entirely optional — users can skip it.
    /// </summary>
    public class ZoneHeightStep : BaseStep
    {
        /// <summary>
        /// Numbered 18 so it comes right before the cable export (19), where zone offsets show up
        /// as +/- values.
        /// </summary>
        public override int StepNumber => 18;
        public override string StepName => "ZoneHeight";
        public override string Title => "Elevation Zones (Optional)";
        public override string CommandToExecute => "ZONEHEIGHT";
        public override string PrimaryButtonLabel => "Open Zone Manager";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;

        public override string Explanation =>
            "Add vertical height offsets to account for roof elevation changes.\n\n" +
            "Create named zones (e.g. \"Building A Roof\") and assign strings to them. " +
            "Each zone adds a vertical offset to the circuit length calculation.\n\n" +
            "Note: Elevation offsets are applied to each home run (+/-) independently.";

        public override string DetailedHelp =>
            "Zones are labels - they don't define spatial boundaries. " +
            "Use them to track which strings have additional vertical routing. " +
            "Zone data appears in the Cable Export schedule.";

        /// <summary>
        /// Opens the zone manager and reports done; zones are optional, so there is nothing to
        /// validate.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.ZoneHeight());
            return Task.FromResult(true);
        }
    }
}
