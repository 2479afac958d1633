using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// <c>LEAFLAYOUTINFO</c> — toggle the Layout Information palette entry.
    ///
    /// <para>
    /// The palette itself is non-modal:
    /// <c>EnsureCreated()</c> is idempotent, and a second invocation while
    /// the palette is open hides it (palette Toggle pattern - same as the
    /// Electrical Sizing Calculator,
    /// <see cref="LeafElectricalSizingCalcCommand"/>). The
    /// Excel/Word/Difference Check operations the user wants on it
    /// (per docs/17) are <em>not</em> invoked from this command directly;
    /// this module's responsibility ends at "the palette is here."
    /// </para>
    /// </summary>
    public class LeafLayoutInfoCommand
    {
        /// <summary>
        /// AutoCAD entry point. Toggles the Layout Information palette
        /// entry.
        /// </summary>
        [CommandMethod("LEAFLAYOUTINFO")]
        public void LeafLayoutInfo()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document the palette is not toggled and no telemetry is sent.
            if (doc == null) return;

            using (Telemetry.BeginCommandScope("LEAFLAYOUTINFO"))
            {
                // The message and telemetry read IsVisible after the toggle, so they report the
                // new state and not the one before.
                LeafLayoutInfoPaletteSet.Toggle();
                doc.Editor.WriteMessage(LeafLayoutInfoPaletteSet.IsVisible
                    ? "\nLEAFLAYOUTINFO: Layout information palette shown."
                    : "\nLEAFLAYOUTINFO: Layout information palette hidden.");

                Telemetry.TrackEvent("LEAFLAYOUTINFO", new System.Collections.Generic.Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "palette_visible", LeafLayoutInfoPaletteSet.IsVisible.ToString() }
                });
            }
        }
    }
}
